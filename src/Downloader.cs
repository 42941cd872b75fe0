/*
 * Downloads one URL into an upgrade zip inside a given folder, either as a single full-body
 * request or as byte ranges that are each written at their own offset in the file. The constructor
 * opens the target file, and GetTotalSize then sends a HEAD request to fill totalSize and
 * isSection. After that the caller runs Download() or Download(from, to, index), possibly from
 * several threads at once. Each call locks the instance while it writes to the shared fs and adds
 * to currentSize, and callers record finished ranges through addStepCount.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace AutoUpdater
{
    public class Downloader : IDisposable
    {
        private string url;
        private long totalSize;
        private string filePath;
        /// <summary>
        /// Default read buffer of 102400 bytes; each Read from the response fills at most this much
        /// before it is written out.
        /// </summary>
        private int bufferSize = 1024 * 100;
        private string directory;
        long rangeFrom;

        // 每次下载的大小
        long step;

        /// <summary>
        /// Set to true by GetTotalSize whenever the HEAD request completes without an exception;
        /// the caller uses it to pick ranged or whole-file downloading.
        /// </summary>
        public bool isSection;


        //读过的大小
        public long readTotal;

        /// <summary>
        /// Running total of bytes written across all Download calls; it is only changed inside
        /// lock(this), so concurrent ranged downloads add to it one at a time.
        /// </summary>
        private long currentSize;
        private bool isFinished;

        /// <summary>
        /// Number of finished ranges, raised by callers through addStepCount and polled through
        /// getStepCount, both under the same lock as the writes.
        /// </summary>
        private int stepCount;

        /// <summary>
        /// Shared output stream for every download call; each call seeks to its own position before
        /// writing.
        /// </summary>
        public FileStream fs { get; set; }

        public bool IsFinished
        {
            get
            {
                return isFinished;
            }

            set
            {
                isFinished = value;
            }
        }

        public long TotalSize
        {
            get { return totalSize; }
        }

        public long CurrentSize
        {
            get { return currentSize; }
        }

        public float CurrentProgress
        {
            get
            {
                // Gives a percentage, e.g. 51200 of 204800 bytes gives 25; before the HEAD size is
                // known totalSize is 0, and 0 is returned instead of dividing.
                if (totalSize != 0)
                    return currentSize * 100f / totalSize;
                else
                    return 0;
            }
        }

        public string Directory
        {
            get { return directory; }
            set { directory = value; }
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
        }

        public long Step
        {
            get
            {
                return step;
            }

            set
            {
                step = value;
            }
        }

        public int BufferSize
        {
            get
            {
                return bufferSize;
            }

            set
            {
                // Zero or negative values are ignored and the previous size stays.
                if (value > 0)
                {
                    bufferSize = value;
                }
            }
        }

        public int getStepCount()
        {
            // Uses the same monitor as the write loops, so a count read here waits for any chunk
            // that is being written.
            lock (this)
                return stepCount;
        }

        public void addStepCount()
        {
            lock (this)
            {
                stepCount++;
            }
        }
        public string currVersion { get; private set; }

        public Downloader(string url, string directory)
        {
            // This setting is process-wide and raises the number of concurrent connections per
            // host to 200, so queued range requests are not held back by the small default.
            ServicePointManager.DefaultConnectionLimit = 200;
            Init(url, directory);
        }

        /// <summary>
        /// When url is null or empty it returns before anything is set, which leaves url, filePath
        /// and fs null.
        /// </summary>
        private void Init(string url, string directory)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            this.url = url;

            this.directory = directory;

            this.filePath = Path.Combine(this.directory, Global.DOWNLOAD_ZIP_NAME);
            // FileMode.Create truncates any earlier upgrade.zip, and FileShare.Read lets other
            // readers open the file while it is being written.
            fs = new FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.Read, 1024, System.IO.FileOptions.RandomAccess);
        }

        //验证远程证书的回调函数
        private static bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors error)
        {
            // A server certificate is accepted only when the TLS handshake reported no policy
            // errors at all.
            return error == SslPolicyErrors.None;
        }



        public bool Download()
        {
            if (this.url.StartsWith("https://"))
            {
                // The callback and protocol list are static ServicePointManager settings, so they
                // apply to every request in the process and not just this one.
                ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
                //设置32位和64位应用程序，支持ssl3.0tls1.0tls1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls |
                                                       SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            try
            {

                GC.Collect();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url);
                // 50 seconds to get a response; a whole-file download is allowed longer than the
                // 10 seconds given to a range.
                request.Timeout = 50000;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (response != null)
                {
                    byte[] buffer = new byte[bufferSize];
                    using (Stream ns = response.GetResponseStream())
                    {
                        lock (this)
                        {
                            // This local counter shadows the public readTotal field; only
                            // currentSize receives the count.
                            int readTotal = 0;
                            // A whole-file download always starts writing at offset 0.
                            fs.Seek(0, SeekOrigin.Begin);
                            int readSize = ns.Read(buffer, 0, buffer.Length);
                            while (readSize > 0)
                            {
                                fs.Write(buffer, 0, readSize);

                                readTotal += readSize;
                                readSize = ns.Read(buffer, 0, buffer.Length);
                                // Flushed after each chunk so the bytes reach the file before the
                                // next read.
                                fs.Flush();
                            }
                            currentSize += readTotal;
                        }

                        // Reaching the end of the response stream without an exception marks the
                        // whole download complete.
                        isFinished = true;
                        return true;
                    }
                }
            }

            catch
            {
                // Any network or IO error is reported as false, and the caller retries the whole
                // request.
                return false;
            }
            return false;
        }

        public bool Download(long from, long to,int index)
        {
            if (this.url.StartsWith("https://"))
            {
                ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
                //设置32位和64位应用程序，支持ssl3.0tls1.0tls1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls |
                                                       SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            try
            {
                GC.Collect();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url);
                // The range is inclusive at both ends, e.g. 0 to 204799 asks for 204800 bytes.
                request.AddRange("bytes", from, to);
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                if (response != null)
                {
                    byte[] buffer = new byte[bufferSize];
                    using (Stream ns = response.GetResponseStream())
                    {
                        lock (this)
                        {
                            int readTotal = 0;
                            // The write position comes from index times step rather than from;
                            // SetProgress passes from equal to index times Step, so both give the
                            // same offset.
                            fs.Seek(index * step, SeekOrigin.Begin);
                            int readSize = ns.Read(buffer, 0, buffer.Length);
                            while (readSize > 0)
                            {
                                fs.Write(buffer, 0, readSize);

                                readTotal += readSize;
                                readSize = ns.Read(buffer, 0, buffer.Length);
                                fs.Flush();
                            }
                            currentSize += readTotal;
                        }

                        // A response without Content-Range carries the full body instead of a
                        // partial range, so the file is already complete after this one call.
                        if (response.Headers["Content-Range"] == null)
                        {
                            isFinished = true;
                        }

                        response.Close();
                        return true;
                    }
                }
            }

            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sends HEAD to learn the size; ContentLength is -1 when the server gives no length, and
        /// any exception leaves totalSize at 0 and isSection false.
        /// </summary>
        public void GetTotalSize()
        {
            try
            {
                //创建HTTP对象
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                //把方法设置为HEAD
                request.Method = "HEAD";

                WebResponse response = request.GetResponse();
                //获取文件大小
                totalSize = response.ContentLength;
                response.Close();
                //支持断点续传
                isSection = true;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets a non-positive bufferSize to the default and returns a new array on each get.
        /// </summary>
        private byte[] Buffer
        {
            get
            {
                if (bufferSize <= 0)
                    bufferSize = 1024 * 100;
                return new byte[bufferSize];
            }
        }

        /// <summary>
        /// Closes the shared file stream if the constructor opened one.
        /// </summary>
        public void Dispose()
        {
            if (fs != null)
            {
                fs.Close();
            }
        }

    }
}
