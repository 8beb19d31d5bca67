/*
 * Update window. The constructor starts a background worker that loads the update XML from the
 * UpdateUrl setting and compares its version with the one passed in. On completion the window
 * either reports that the application is up to date, or enlarges itself and configures the
 * progress bar with the download URL and a temporary save path. The button's text serves as state:
 * the first click starts the download and changes the text. When the download completes, the form
 * waits for the running application to exit and clicks the button itself to install the file.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.IO;

namespace GMusicBoxUpdater
{
    public partial class frmUpdate : Form
    {
        string apppath = "";
        string version = "";
        public frmUpdate(string appPath, string Version)
        {
            InitializeComponent();
            apppath = appPath;
            version = Version;
            backgroundWorker1.RunWorkerAsync();
        }

        XmlNode vers = null;
        XmlNode appUrl = null;
        XmlNode time = null;
        XmlNode detail = null;

        /// <summary>
        /// Clicking in the start state swaps the text to the install value, so the PerformClick
        /// after DownloadComplete enters the second branch.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if(button1.Text=="开始")
            {
                progressBar1.Start();
                button1.Enabled = false;
                timer1.Enabled = true;
                button1.Text = "更新";
            }
            else if(button1.Text=="更新")
            {
                // If a file with the application's name and an .rsm extension exists beside it
                // (dir\app.exe gives dir\app.rsm), the download replaces that file instead of the
                // executable.
                if (File.Exists(System.IO.Path.GetDirectoryName(apppath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(apppath) + ".rsm"))
                {
                    File.Delete(Path.GetDirectoryName(apppath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(apppath) + ".rsm");
                    File.Move(progressBar1.SavePath,System.IO.Path.GetDirectoryName(apppath) + "\\"+System.IO.Path.GetFileNameWithoutExtension(apppath) + ".rsm");
                }
                else
                {
                    if (File.Exists(apppath)) File.Delete(apppath);
                    File.Move(progressBar1.SavePath, apppath);
                }
                if(MessageBox.Show("谷歌音乐盒已更新完毕。是否立即运行？",Text,MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
                Process.Start(apppath);
                button1.Enabled = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread because CompleteDownload invokes it there. It looks for a process
        /// whose main module path equals apppath. Retry checks again, Abort kills the process and
        /// waits for it to exit, and Ignore re-enables the button and returns without installing.
        /// Processes whose module cannot be read throw and are skipped.
        /// </summary>
        private void progressBar1_DownloadComplete(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            label2.Text = "下载完毕。";
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.MainModule.FileName == apppath)
                    {
                        while (!p.HasExited)
                        {
                            DialogResult r = MessageBox.Show("更新文件已下载完毕，现在需要安装更新，请先关闭谷歌音乐盒，单击“重试”按钮继续。\n您也可以单击“中止”按钮，程序将自动结束谷歌音乐盒，单击“忽略”按钮结束更新。\n\n注：自动结束进程将不会保存列表等数据。",Text, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Asterisk);
                            if (r == DialogResult.Abort) { p.Kill(); p.WaitForExit(); break; }
                            else if (r == DialogResult.Ignore) { button1.Enabled = true; return; }
                        }
                        break;
                    }
                }
                catch { }
            }
            button1.Enabled = true;
            button1.PerformClick();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Shows only the largest non-zero unit of RemainingTime, so 1 h 30 min displays as 1
            // hour.
            label2.Text = Math.Round(progressBar1.Speed, 2).ToString() + " KB/s，还有 ";
            if(progressBar1.RemainingTime.Hour>0)
                label2.Text += progressBar1.RemainingTime.Hour.ToString() + " 小时";
            else if (progressBar1.RemainingTime.Minute > 0)
                label2.Text += progressBar1.RemainingTime.Minute.ToString() + " 分钟";
            else
                label2.Text += progressBar1.RemainingTime.Second.ToString() + " 秒";
        }

        private delegate void ReportErrorCallBack(Exception ex);
        /// <summary>
        /// Called on the UI thread via Invoke from the worker; the full exception text goes to a
        /// log file beside the application.
        /// </summary>
        private void ReportError(Exception ex)
        {
            label3.Text = "自动更新失败，原因：\n\n" + ex.Message + "\n\n已在程序根目录生成了一个名为'GMUpdater.log'的报告，您可以将此文件发送至开发人员以便解决该问题。";
            File.WriteAllText(Path.GetDirectoryName(apppath) + "\\GMUpdater.log", ex.ToString(), Encoding.Default);
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader reader = XmlReader.Create(Properties.Settings.Default.UpdateUrl, settings))
                    doc.Load(reader);
                vers = doc.DocumentElement.SelectSingleNode("version");
                appUrl = doc.DocumentElement.SelectSingleNode("appUrl");
                time = doc.DocumentElement.SelectSingleNode("time");
                detail = doc.DocumentElement.SelectSingleNode("detail");

                if (version != null)
                {
                    string[] latest = vers.InnerText.Split('.');
                    string[] current = version.Split('.');
                    int i;
                    for (i = 0; i <= 3; i++) { if (int.Parse(latest[i]) != int.Parse(current[i])) { e.Result = int.Parse(latest[i]) > int.Parse(current[i]) ? 1 : 0; break; } }
                    if (i == 4) e.Result = 0;
                }
            }
            catch (Exception ex) { Invoke(new ReportErrorCallBack(ReportError), ex); e.Result = false; }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A false result means the error text is already shown, so neither branch runs;
            // otherwise the result is the int from the version check.
            if (!(e.Result is bool) || (bool)e.Result)
                if ((int)e.Result == 0)
                {
                    label3.Text = "谷歌音乐盒目前已是最新版本（" + version + "）";
                }
                else
                {
                    // Enlarges the window to show the download controls, which sat below the
                    // initial 45-pixel client height.
                    ClientSize = new Size(272, 182);
                    label3.Visible = false;
                    progressBar1.Url = appUrl.InnerText;
                    progressBar1.SavePath = Application.UserAppDataPath + "\\temp.exe";
                    label2.Text = vers.InnerText + "版于" + time.InnerText + "更新";
                    // The feed writes line breaks as the literal text "crlf".
                    if (detail != null) textBox1.Text = detail.InnerText.Replace("crlf", "\r\n");
                }
        }
    }
}
