/*
 * Drives the updater form end to end against an HttpListener on a free loopback port. Each test
 * publishes an update description, opens frmUpdate for a program in a temp folder, then pumps the
 * WinForms loop until a condition holds. The server thread reads the shared files dictionary and
 * download mode and counts requests for new.exe. A WinForms timer meanwhile clicks a button on
 * each message box that opens and records its text in asked. Publish must come before Open,
 * because Open waits for the check's result; parallel runs are off because tests share the
 * UpdateUrl setting, the user app-data folder and the open forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GMusicBoxUpdater.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose run around every
    /// test and no state carries over.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Multiplying by 7 and casting to byte wraps around, so the 5000 bytes vary: i = 37 gives
        /// 259, stored as 3. A truncated or shifted copy therefore fails the equality checks.
        /// </summary>
        readonly byte[] payload = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        readonly string url;
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string appPath;
        readonly List<string> asked = new List<string>();
        string download = "whole"; // how the server sends new.exe: whole, chunked (no length) or cut (dropped part way)
        /// <summary>
        /// The server thread increments this with Interlocked, and the test thread reads it inside
        /// Pump conditions.
        /// </summary>
        int downloadRequests;
        frmUpdate form;
        Process running;

        public UpdaterTests()
        {
            // Binding port 0 makes the OS pick a free port. The probe is stopped so that
            // HttpListener can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // Points the updater at this server's update.xml through its settings.
            Properties.Settings.Default["UpdateUrl"] = url + "update.xml";
            Directory.CreateDirectory(dir);
            appPath = Path.Combine(dir, "app.exe");
            File.WriteAllText(appPath, "old program");
            files["/new.exe"] = payload;
            // Clears temp*.exe left in the user app-data folder so that downloads start at
            // temp.exe; DownloadBesideExistingFileTakesNextName relies on that.
            foreach (string earlier in Directory.GetFiles(Application.UserAppDataPath, "temp*.exe")) File.Delete(earlier);
        }

        public void Dispose()
        {
            if (form != null) { Bar.Stop(); form.Dispose(); } // a failed download leaves its timers setting the bar from other threads
            // Ends the sleep process started by RunProgram if a test left it running.
            if (running != null && !running.HasExited) running.Kill();
            server.Stop();
            Directory.Delete(dir, true);
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives. After server.Stop in Dispose it
                    // throws, and the outer catch ends the thread.
                    HttpListenerContext c = server.GetContext();
                    string sent = "whole";
                    if (c.Request.Url.AbsolutePath == "/update.xml") Thread.Sleep(100); // as a remote server would, answers after the window is up
                    else { sent = download; Interlocked.Increment(ref downloadRequests); }
                    byte[] body;
                    try
                    {
                        // An unpublished path gets 404; body is then null, so nothing is written.
                        if (!files.TryGetValue(c.Request.Url.AbsolutePath, out body)) c.Response.StatusCode = 404;
                        else if (sent == "chunked") c.Response.SendChunked = true;
                        else c.Response.ContentLength64 = body.Length;
                        // In cut mode only 1000 of the 5000 announced bytes are sent before Abort
                        // resets the connection, so the client sees a short read.
                        if (body != null) c.Response.OutputStream.Write(body, 0, sent == "cut" ? 1000 : body.Length);
                        if (sent == "cut") c.Response.Abort(); else c.Response.Close();
                    }
                    catch (Exception) { } // the size query hangs up once it has the headers
                }
            }
            catch (Exception) { }
        }

        void Publish(string version)
        {
            // The literal text crlf in detail is expected to reach textBox1 as a line break, as
            // CheckFindsNewerVersion asserts.
            files["/update.xml"] = Encoding.UTF8.GetBytes("<update><version>" + version + "</version><appUrl>" + url
                + "new.exe</appUrl><time>2026.12.18</time><detail>first crlfsecond</detail></update>");
        }

        /// <summary>
        /// Runs pending UI messages on the test thread, so the form's events, timers and callbacks
        /// marshalled to it can proceed. The test fails after 30 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Answers each message box that opens while the loop runs, with the button that pick names.
        System.Windows.Forms.Timer Answer(Func<string, DialogResult> pick)
        {
            // A WinForms timer ticks only while the loop runs, here inside Pump's DoEvents.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The list is copied first because clicking a button closes its box and changes
                // OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (box.GetType().Name != "MessageBoxForm" || !box.Visible) continue;
                    // The box's text is read through the non-public msgbox_text field of its type.
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    asked.Add(text);
                    string answer = pick(text).ToString();
                    // The button is chosen by the DialogResult's enum name; for example, Ignore
                    // clicks the button labelled Ignore.
                    box.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
                }
            };
            timer.Start();
            return timer;
        }

        Control Find(string name) { return form.Controls[name]; }
        Downloader Bar { get { return (Downloader)Find("progressBar1"); } }

        void Open(string version)
        {
            form = new frmUpdate(appPath, version);
            form.Show();
            // The check has finished once label3 is hidden or no longer shows the waiting text.
            Pump(() => !Find("label3").Visible || Find("label3").Text != "正在检查更新，请稍候...");
        }

        void OpenNewer()
        {
            Publish("3.0.0.5");
            Open("1.0.0.0");
        }

        // Clicks 开始 and runs the download and the install, answering each box with pick.
        void ClickStart(Func<string, DialogResult> pick, Func<bool> done)
        {
            // Disposing the timer after Pump stops it from answering boxes in later steps.
            using (Answer(pick))
            {
                ((Button)Find("button1")).PerformClick();
                Pump(done);
            }
        }

        void RunProgram()
        {
            // Copies /bin/sleep over app.exe and runs it for 60 seconds, so a process started from
            // appPath is alive while the updater works.
            File.Copy("/bin/sleep", appPath, true);
            running = Process.Start(new ProcessStartInfo(appPath, "60") { UseShellExecute = false });
            // Gives the process time to start before the updater looks at it.
            Thread.Sleep(200);
        }

        [Fact]
        public void WrongStartShowsMessageAndNoWindow()
        {
            bool updaterOpen = true;
            // Calls the updater's entry point with only one argument. The box's answer records
            // whether any frmUpdate was open while the box showed.
            using (Answer(text => { updaterOpen = Application.OpenForms.OfType<frmUpdate>().Any(); return DialogResult.OK; }))
                typeof(frmUpdate).Assembly.EntryPoint.Invoke(null, new object[] { new[] { appPath } });
            Assert.Equal(new[] { "参数无效！" }, asked);
            Assert.False(updaterOpen);
        }

        [Theory]
        [InlineData("1.0.0.0", "1.0.0.0")]
        [InlineData("1.9.9.9", "2.0.0.0")] // the server's build is older, though its later parts are greater
        public void CheckUpToDate(string published, string version)
        {
            Publish(published);
            Open(version);
            Assert.Equal("谷歌音乐盒目前已是最新版本（" + version + "）", Find("label3").Text);
        }

        [Fact]
        public void CheckFindsNewerVersion()
        {
            OpenNewer();
            Assert.Equal("3.0.0.5版于2026.12.18更新", Find("label2").Text);
            Assert.Equal("first \r\nsecond", Find("textBox1").Text);
            // The download goes to temp.exe in the user app-data folder, joined with a backslash.
            Assert.Equal(url + "new.exe", Bar.Url);
            Assert.Equal(Application.UserAppDataPath + "\\temp.exe", Bar.SavePath);
        }

        [Theory]
        [InlineData(null)]    // the server answers 404
        [InlineData("three")] // the server's version is not a number
        public void CheckFailsReportsAndWritesLog(string published)
        {
            // With null, update.xml stays unpublished, so the check gets a 404.
            if (published != null) Publish(published);
            Open("1.0.0.0");
            Assert.StartsWith("自动更新失败，原因：", Find("label3").Text);
            // A failed check writes GMUpdater.log beside the program.
            Assert.True(File.Exists(Path.Combine(dir, "GMUpdater.log")));
        }

        [Fact]
        public void DownloadKeptWhenProgramStillRunsAndIgnored()
        {
            RunProgram();
            OpenNewer();
            // Ignore on the single box keeps the download but skips the install. The test waits
            // until button1 is enabled again, and the sleep process keeps running.
            ClickStart(text => DialogResult.Ignore, () => asked.Count == 1 && Find("button1").Enabled);
            Assert.Equal(payload, File.ReadAllBytes(Bar.SavePath));
            Assert.Equal("更新", Find("button1").Text);
            Assert.False(running.HasExited);
        }

        [Theory]
        [InlineData("whole")]
        [InlineData("chunked")]
        public void InstallReplacesProgramAndAsksToRun(string sent)
        {
            download = sent;
            OpenNewer();
            // Cancel declines the run prompt, which comes after the install has replaced app.exe.
            ClickStart(text => DialogResult.Cancel, () => asked.Count == 1);
            Assert.Equal(payload, File.ReadAllBytes(appPath));
            Assert.Contains("是否立即运行？", asked[0]);
            Assert.True(Bar.DownloadCompleted);
            // Deleting app.exe shows that the second download installs it anew.
            File.Delete(appPath);
            bool drained = false; // the progress timer's queued updates run first: Start's size query waits on the thread pool
            ThreadPool.QueueUserWorkItem(delegate { drained = true; });
            Pump(() => drained);
            using (Answer(text => DialogResult.Cancel))
            {
                Bar.Start(); // the same control downloads again
                Pump(() => asked.Count == 2);
            }
            Assert.Equal(payload, File.ReadAllBytes(appPath));
        }

        [Theory]
        [InlineData("missing", 100)] // 404 to the size query and to each of the 99 tries
        [InlineData("cut", 2)]       // the connection drops part way through the file
        public void FailedDownloadIsDeletedAndNotInstalled(string sent, int requests)
        {
            download = sent;
            if (sent == "missing") files.Remove("/new.exe");
            OpenNewer();
            string savePath = Bar.SavePath;
            // The test waits for both the expected request count and the deletion of the partial
            // file.
            ClickStart(text => DialogResult.Cancel, () => downloadRequests == requests && !File.Exists(savePath));
            // Neither failure mode raises any message box.
            Assert.Empty(asked);
            Assert.Equal("old program", File.ReadAllText(appPath));
            Assert.False(File.Exists(savePath));
        }

        [Fact]
        public void InstallReplacesRsmBesideProgram()
        {
            // With a .rsm file beside the program, that file takes the payload and app.exe is left
            // unchanged.
            string rsm = Path.Combine(dir, "app.rsm");
            File.WriteAllText(rsm, "old resources");
            OpenNewer();
            ClickStart(text => DialogResult.Cancel, () => asked.Count == 1);
            Assert.Equal(payload, File.ReadAllBytes(rsm));
            Assert.Equal("old program", File.ReadAllText(appPath));
        }

        [Fact]
        public void InstallAbortEndsRunningProgramFirst()
        {
            RunProgram();
            OpenNewer();
            // The first box, about the running program, gets Abort, which ends the process before
            // install. The run prompt then gets Cancel, so two boxes are expected.
            ClickStart(text => text.Contains("是否立即运行？") ? DialogResult.Cancel : DialogResult.Abort, () => asked.Count == 2);
            Assert.True(running.WaitForExit(5000));
            Assert.Equal(payload, File.ReadAllBytes(appPath));
        }

        [Fact]
        public void DownloadBesideExistingFileTakesNextName()
        {
            OpenNewer();
            string taken = Bar.SavePath;
            // With temp.exe already present, the download moves to temp (1).exe and the earlier
            // file is left untouched.
            File.WriteAllText(taken, "earlier download");
            ClickStart(text => DialogResult.Cancel, () => asked.Count == 1);
            Assert.Equal(Application.UserAppDataPath + "\\temp (1).exe", Bar.SavePath);
            Assert.Equal("earlier download", File.ReadAllText(taken));
            Assert.Equal(payload, File.ReadAllBytes(appPath));
        }
    }
}
