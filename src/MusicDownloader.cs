/*
 * Downloads a URL to a file on a background thread. MusicDownloader holds the state shared with
 * its worker: source, target, sizes, the completion flag and the paused flag. HttpFile.receive
 * runs on downloadThread and reads those fields. It streams the response into the file in 512-byte
 * chunks, updates DownloadedSize and raises events through the owner's On methods, so handlers run
 * on that thread. The usual order is PrepareDownload (Start calls it while TotalSize is 0), then
 * Start, then Pause or Stop. A transfer that fails or is stopped before completing deletes its
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;

namespace GMusicBoxUpdater
{
    class MusicDownloader
    {
        public bool DownloadCompleted;
        public string SaveTo;
        public string DownloadFrom;

        public long DownloadedSize;
        public long TotalSize;

        public event EventHandler DownloadProgressChanged;
        public event EventHandler DownloadComplete;

        /// <summary>
        /// Reads ContentLength from a full response; an unknown length (-1) is clamped to 0, and
        /// any failure is swallowed, leaving TotalSize as it was.
        /// </summary>
        public void PrepareDownload()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.DownloadFrom);
                this.TotalSize = Math.Max(0, request.GetResponse().ContentLength);
                request.Abort();
            }
            catch
            { }
        }

        //暂停
        public void Pause()
        {
            // HttpFile's loop polls this flag; while it is set, the loop spins without reading or
            // writing.
            paused = !(paused);
        }

        public void Start(string from,string to,bool replace)
        {
            // Runs before SaveTo is reassigned, so it stops and removes the previous target. On
            // the first call no thread exists, Stop does nothing, and File.Exists(null) returns
            // false.
            if(DownloadCompleted==false) { Stop(); try { if (File.Exists(SaveTo)) File.Delete(SaveTo); } catch { } }
            this.SaveTo = to;
            this.DownloadFrom = from;
            // Stop resets TotalSize to 0, so a downloader that was stopped requests the size again
            // here.
            if (TotalSize == 0) PrepareDownload();
            this.DownloadedSize = 0;
            this.DownloadCompleted = false;

            httpfile = new HttpFile(this, replace);
            downloadThread = new Thread(new ThreadStart(httpfile.receive));
            downloadThread.Start();
        }

        /// <summary>
        /// Does nothing unless a thread was started. It signals HttpFile and closes its streams
        /// before aborting the thread, so a blocked read ends. It then marks the download completed
        /// so the next Start skips its own stop-and-delete step.
        /// </summary>
        public void Stop()
        {
            if (downloadThread != null)
            {
                httpfile.OnStopDownload();
                DownloadedSize = 0;
                TotalSize = 0;
                // This replacement HttpFile is never started; it only gives later calls a non-null
                // object.
                httpfile = new HttpFile(this, true);
                downloadThread.Abort();
                downloadThread = null;
                try { if (DownloadCompleted == false) File.Delete(this.SaveTo); }
                catch { }
                this.DownloadCompleted = true;
            }
        }

        Thread downloadThread = null;
        HttpFile httpfile = null;

        /// <summary>
        /// Public because HttpFile reads it directly from the download thread.
        /// </summary>
        public bool paused = false;

        public void OnDownloadProgressChanged()
        {
            if (this.DownloadProgressChanged != null) DownloadProgressChanged(this, new EventArgs());
        }

        public void OnDownloadComplete()
        {
            if (this.DownloadComplete != null) this.DownloadComplete(this, new EventArgs());
        }
    }

    /// <summary>
    /// Performs one transfer for its MusicDownloader; receive is the thread body and OnStopDownload
    /// is called from the stopping thread.
    /// </summary>
    class HttpFile
    {
        public MusicDownloader downloader;

        public string filename;
        public string strUrl;

        public FileStream fs;
        public HttpWebRequest request;
        public Stream ns;

        public byte[] nbytes;
        public int nreadsize;
        public int rs;

        public bool replace = false;
        /// <summary>
        /// Volatile because OnStopDownload sets it from another thread while receive's loop reads
        /// it.
        /// </summary>
        private volatile bool outreceive = false;

        public HttpFile(MusicDownloader m, bool rp)
        {
            downloader = m;
            rs = 0;
            this.replace = rp;
        }

        public void receive()
        {
            try
            {
                // On a new instance fs is null, so this throws and is ignored.
                fs.Close();
            }
            catch { }
            if (File.Exists(downloader.SaveTo) == false || replace)
            {
                filename = downloader.SaveTo;
                strUrl = downloader.DownloadFrom;
                ns = null;
                nbytes = new byte[512];
                nreadsize = 0;
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(filename))) Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
                fs = new FileStream(filename, FileMode.Create);
                // Pre-sizes the file to the expected length; the later position check against
                // TotalSize decides success.
                fs.SetLength(downloader.TotalSize);
                fs.Position = 0;
                // Tries to connect up to 99 times (j runs 1 to 99), retrying at once after any
                // exception.
                for (int j = 1; j < 100; j++)//开启连接次数100
                {
                    try
                    {
                        if (j == 100) break;
                        //指定URL请求文件
                        request = (HttpWebRequest)WebRequest.Create(strUrl);
                        request.AddRange(0);
                        ns = request.GetResponse().GetResponseStream();
                        // The first chunk is read here, so the loop below writes it before reading
                        // the next one.
                        nreadsize = ns.Read(nbytes, 0, nbytes.Length);
                    }
                    catch { ns = null; continue; }
                    break;
                }
                // No stream after every attempt means failure; the loop is skipped and the file is
                // deleted below.
                if (ns == null) outreceive = true;
                while (nreadsize > 0)
                {
                    if (outreceive) break;
                    try
                    {
                        if (downloader.paused == false)
                        {
                            fs.Write(nbytes, 0, nreadsize);
                            nreadsize = ns.Read(nbytes, 0, nbytes.Length);
                            // rs counts only reads after the first chunk, so DownloadedSize trails
                            // the bytes written by up to 512 until the end, where 512 is added.
                            rs += nreadsize;
                            downloader.DownloadedSize = rs;
                            downloader.OnDownloadProgressChanged();
                        }
                    }
                    catch { outreceive = true; }
                }
                // Example: TotalSize 1000 but the stream ended at 900 bytes, so the transfer
                // counts as failed. With TotalSize 0 (unknown) any length passes.
                if (fs.Position < downloader.TotalSize) outreceive = true;
                if (!outreceive) downloader.DownloadedSize += 512;
            }
            try { fs.Close(); fs.Dispose(); }
            catch { }
            try { if (ns != null) { ns.Close(); ns.Dispose(); } }
            catch { }
            try { request.Abort(); }
            catch { }
            // Success path: the last progress event, the completed flag and DownloadComplete are
            // raised in that order on this thread.
            if (outreceive == false)
            {
                downloader.DownloadedSize = downloader.TotalSize;
                downloader.OnDownloadProgressChanged();
                downloader.DownloadCompleted = true;
                downloader.OnDownloadComplete();
            }
            else
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Closing the streams and aborting the request makes a pending Read in receive throw,
        /// which also sets outreceive. The file is removed only if the download had not completed.
        /// </summary>
        public void OnStopDownload()
        {
            try
            {
                outreceive = true;
            }
            catch { }
            try { fs.Close(); fs.Dispose(); fs = null; }
            catch { }
            try { if (ns != null) { ns.Close(); ns.Dispose(); ns = null; } }
            catch { }
            try
            {
                request.Abort(); request = null;
            }
            catch { }
            try
            {
                
                if (downloader.DownloadCompleted==false)File.Delete(filename);
            }
            catch { }
        }
    }
}
