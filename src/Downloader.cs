/*
 * A progress bar that also runs a download. It wraps a MusicDownloader, passes on that
 * downloader's progress and completion events, and draws the percentage received on the bar. Start
 * picks a file name that is not already taken, begins the transfer and starts two thread-pool
 * timers. A 1 ms timer refreshes the bar, and a 1 s timer measures speed from the bytes gained
 * since its previous tick. Progress values arrive on other threads, so bar updates and completion
 * handling are marshalled to the UI thread through Invoke. On completion, DownloadComplete is
 * raised first, and then Stop swaps in a fresh inner downloader.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Timers;

namespace GMusicBoxUpdater
{
    class Downloader : ProgressBar
    {

        /// <summary>
        /// Replaced by a new instance in Stop, which is why the event handlers are attached again
        /// there and not only in the constructor.
        /// </summary>
        MusicDownloader md = new MusicDownloader();
        System.Timers.Timer t = new System.Timers.Timer();
        System.Timers.Timer t1 = new System.Timers.Timer();
        /// <summary>
        /// Bytes received at the previous 1 s tick; the next tick subtracts it from br to get the
        /// bytes gained in that second.
        /// </summary>
        long os = 0;
        double speed = 0;
        long br = 0;
        long ts = 0;
        /// <summary>
        /// The value set by Start is the one RemainingTime checks for, so any other status makes
        /// RemainingTime report DateTime.MaxValue.
        /// </summary>
        string status = "等待";
        string savepath;
        string url;

        public bool BeginDownload = false;
        public bool StartedDownload = false;
        public bool Paused = false;

        public event EventHandler DownloadComplete;
        public event EventHandler DownloadProgressChanged;

        public Downloader()
        {
            md.DownloadProgressChanged += new EventHandler(md_DownloadProgressChanged);
            md.DownloadComplete += new EventHandler(md_DownloadComplete);
            Maximum = 100;
        }

        /// <summary>
        /// Raised from HttpFile.receive on the download thread; it caches the counts that
        /// ProgressPercentage and the speed timer read.
        /// </summary>
        void md_DownloadProgressChanged(object sender, EventArgs e)
        {
            br = this.BytesReceived;
            ts = this.TotalSize;
            if (DownloadProgressChanged != null) DownloadProgressChanged(this, new EventArgs());
        }

        void md_DownloadComplete(object sender, EventArgs e)
        {
            CompleteDownload();
            SetValue(Maximum);
        }

        public string Url { get { return url; } set { url = value; } }
        public string SavePath { get { return savepath; } set { savepath = value; } }

        public long TotalSize { get { return md.TotalSize; } }
        public long BytesReceived { get { return md.DownloadedSize; } }
        /// <summary>
        /// With 256 of 1024 bytes received this gives 25; while the total is unknown (0) it returns
        /// 0 rather than dividing by zero.
        /// </summary>
        public double ProgressPercentage { get { if (ts == 0) return 0; else return ((double)br / ts) * 100; } }
        public double Speed { get { if (this.BytesReceived == this.TotalSize) return 0; else return speed; } }
        public DateTime RemainingTime
        {
            get
            {
                if (status == "下载中" && Speed > 0 && TotalSize > 0)
                {
                    DateTime dt = new DateTime();
                    long l = this.TotalSize - this.BytesReceived;
                    // Remaining bytes divided by KB/s, then by 1024, gives seconds: 2,048,000
                    // bytes left at 100 KB/s is 20 s. The result is an offset from DateTime's zero
                    // value, so its Hour, Minute and Second fields read as a duration.
                    if (speed > 0) dt = dt.AddSeconds(l / speed / 1024);
                    return dt;
                }
                else return DateTime.MaxValue;
            }
        }

        public bool DownloadCompleted { get { return md.DownloadCompleted; } }
        public string Status { get { return status; } }

        /// <summary>
        /// Blocks the caller while MusicDownloader makes a request to learn the size; it also sets
        /// BeginDownload, which Pause requires.
        /// </summary>
        public void PrepareDownload()
        {
            status = "连接中";
            BeginDownload = true;
            md.DownloadFrom = url;
            md.PrepareDownload();
            this.Value = 0;
            status = "就绪";

        }

        public void Start()
        {
            int i = 1;
            // Each candidate is built from the original path: if temp.exe exists it tries "temp
            // (1).exe", then "temp (2).exe", and keeps the first name not on disk.
            if (File.Exists(SavePath))
            {
                string s = SavePath;
                do
                {
                    SavePath = System.IO.Path.GetDirectoryName(s) + "\\" + System.IO.Path.GetFileNameWithoutExtension(s) + " (" + i.ToString() + ")" + System.IO.Path.GetExtension(s);
                    i++;
                }
                while (File.Exists(SavePath));
            }
            // Passing replace as true makes HttpFile create the target even if a file appears
            // there in the meantime.
            md.Start(url, savepath, true);
            // Elapsed runs on thread-pool threads, so both handlers update the bar only through
            // SetValue.
            t = new System.Timers.Timer();
            t.Enabled = true;
            t.Interval = 1;
            t.Elapsed += new System.Timers.ElapsedEventHandler(t_Elapsed);
            t.Start();

            t1 = new System.Timers.Timer();
            t1.Enabled = true;
            t1.Interval = 1000;
            t1.Elapsed += new System.Timers.ElapsedEventHandler(t1_Elapsed);
            t1.Start();

            status = "下载中";
            StartedDownload = true;
        }

        void t1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Example: 512,000 bytes now and 409,600 at the last tick give 100 KB/s.
            speed = (double)(br - os) / 1024;
            os = br;
            SetValue((int)this.ProgressPercentage);
        }

        void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SetValue((int)this.ProgressPercentage);
        }

        /// <summary>
        /// Leaves a fresh downloader with zero sizes, so a later Start makes a new size request.
        /// </summary>
        public void Stop()
        {
            md.Stop();
            md = new MusicDownloader();
            md.DownloadProgressChanged += new EventHandler(md_DownloadProgressChanged);
            md.DownloadComplete += new EventHandler(md_DownloadComplete);
            t.Dispose();
            t1.Dispose();
        }

        public void Pause()
        {
            // Only has effect after PrepareDownload; one call both pauses and resumes, and the
            // inner flag and Paused toggle together.
            if (BeginDownload == true)
            {
                md.Pause();
                Paused = !(Paused);
                if (Paused) status = "已暂停";
                else status = "下载中";
            }
        }

        private delegate void CompleteDownloadCallBack();
        /// <summary>
        /// When called from the download thread it re-runs itself on the UI thread; exceptions from
        /// Invoke are swallowed. DownloadComplete handlers run before Stop, and
        /// md.DownloadCompleted is true when Stop runs, so the inner Stop does not delete the saved
        /// file. After this.Stop, md is the new instance, so the last two assignments apply to it.
        /// </summary>
        public void CompleteDownload()
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new CompleteDownloadCallBack(CompleteDownload));
                }
                catch { }
            }
            else
            {
                BeginDownload = false;
                StartedDownload = false;
                status = "完成";
                if (DownloadComplete != null) DownloadComplete(this, new EventArgs());
                md.DownloadCompleted = true;
                md.DownloadedSize = md.TotalSize;
                t.Dispose();
                t1.Dispose();
                this.Stop();
                md.DownloadedSize = 0;
                md.DownloadCompleted = true;
                this.SetValue(Maximum);
                return;
            }
        }

        private delegate void SetValueCallBack(int value);
        /// <summary>
        /// Invoke is synchronous, so a timer thread waits here until the UI thread has applied the
        /// value.
        /// </summary>
        private void SetValue(int value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetValueCallBack(SetValue), value);
            }
            else Value = value;
        }
    }
}
