/*
 * Tests the Downloader against a local HttpListener that serves 4500 seeded random bytes, either
 * whole or by byte range, and against a raw TCP server for the retry case. Each test instance
 * picks a free loopback port, starts the listener and a background Serve thread, and Dispose
 * closes the listener, which ends that thread, and deletes the temp folder. Two flags set before
 * Start() make the server refuse HEAD or ignore Range, so one server covers both the piece-wise
 * path and the two whole-file fallbacks. Each test ends by comparing the file on disk with the
 * served bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AutoUpdater.Tests
{
    public class DownloaderTests : IDisposable
    {
        // 4500 bytes: not a multiple of the 1000-byte pieces
        private readonly byte[] data = new byte[4500];
        /// <summary>
        /// Each test instance gets a fresh temp folder, which Dispose removes.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;
        /// <summary>
        /// A test sets these before Start(): refuseHead answers HEAD with 405, and ignoreRange
        /// answers a Range request with 200 and the whole file.
        /// </summary>
        private bool refuseHead;
        private bool ignoreRange;

        public DownloaderTests()
        {
            // A fixed seed gives the same bytes on every run, so a failing comparison can be
            // repeated.
            new Random(7).NextBytes(data);
            Directory.CreateDirectory(dir);
            // Binding to port 0 lets the OS choose a free port, which is released at once and
            // reused in the HttpListener prefix, since that prefix needs a fixed port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Answers HEAD with the size, and a Range request with its bytes, as a web server does (RFC 7233).
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener in Dispose makes GetContext throw, and that ends this
                // thread.
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                HttpListenerResponse response = ctx.Response;
                string range = ctx.Request.Headers["Range"];
                long from = 0, to = data.Length - 1;
                if (ctx.Request.HttpMethod == "HEAD" && refuseHead)
                {
                    response.StatusCode = 405;
                }
                else if (range != null && !ignoreRange)
                {
                    // A header of bytes=4000-4999 gives from 4000 and to 4999, which is clamped to
                    // 4499, so the reply is 206 with Content-Range bytes 4000-4499/4500 and a body
                    // of 500 bytes.
                    string[] ends = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(ends[0]);
                    to = Math.Min(long.Parse(ends[1]), to);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                }
                // HEAD gets the length without a body, since only GET writes one; a 405 gets
                // length 0.
                response.ContentLength64 = response.StatusCode == 405 ? 0 : to - from + 1;
                if (ctx.Request.HttpMethod == "GET")
                    response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
                response.Close();
            }
        }

        private Downloader Start()
        {
            Downloader dl = new Downloader(url + Global.DOWNLOAD_ZIP_NAME, dir);
            // A step of 1000 splits the 4500 bytes into five pieces, the last one 500 bytes long.
            dl.Step = 1000;
            dl.GetTotalSize();
            return dl;
        }

        private void AssertDownloaded(Downloader dl)
        {
            // Closing the downloader's stream flushes the written bytes and frees the file for
            // reading.
            dl.fs.Close();
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, Global.DOWNLOAD_ZIP_NAME)));
        }

        [Fact]
        public void DownloadsInPiecesOnTheThreadPool()
        {
            Downloader dl = Start();
            Assert.True(dl.isSection);
            Assert.Equal(data.Length, dl.TotalSize);

            // as MainWindow.SetProgress queues them
            Assert.True(dl.Download(0, dl.Step - 1, 0));
            dl.addStepCount();
            Assert.False(dl.IsFinished);
            // 4500 / 1000 is 4 with 500 left over, so stepCount is 5.
            int stepCount = (int)(dl.TotalSize / dl.Step);
            if (dl.TotalSize % dl.Step != 0)
                stepCount++;
            for (int i = 1; i < stepCount; i++)
            {
                long from = i * dl.Step;
                long to = from + dl.Step - 1;
                // For i = 4, to is 4999 and is cut to 4499.
                if (to > dl.TotalSize)
                    to = dl.TotalSize - 1;
                // The copy is needed because i is shared by every iteration, while each queued
                // lambda needs its own piece number.
                int index = i;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // When Download returns false, the worker retries every 10 ms until the piece
                    // is accepted.
                    while (!dl.Download(from, to, index))
                        Thread.Sleep(10);
                    dl.addStepCount();
                });
            }
            // The loop polls at most 300 times 100 ms, about 30 seconds, for all five pieces to be
            // counted.
            for (int wait = 0; dl.getStepCount() < stepCount && wait < 300; wait++)
                Thread.Sleep(100);

            Assert.Equal(stepCount, dl.getStepCount());
            Assert.Equal(dl.TotalSize, dl.CurrentSize);
            AssertDownloaded(dl);
        }

        [Fact]
        public void DownloadsTheWholeFileWhenHeadIsRefused()
        {
            // With HEAD refused, the downloader is expected to fall back to one whole-file
            // Download().
            refuseHead = true;
            Downloader dl = Start();
            Assert.False(dl.isSection);

            Assert.True(dl.Download());
            Assert.True(dl.IsFinished);
            AssertDownloaded(dl);
        }

        [Fact]
        public void FirstPieceBringsTheWholeFileWhenRangeIsIgnored()
        {
            // The server answers the first range request with status 200 and all 4500 bytes, and
            // the test expects that one call to finish the download.
            ignoreRange = true;
            Downloader dl = Start();
            Assert.True(dl.isSection);

            Assert.True(dl.Download(0, dl.Step - 1, 0));
            Assert.True(dl.IsFinished);
            Assert.Equal(dl.TotalSize, dl.CurrentSize);
            AssertDownloaded(dl);
        }

        [Fact]
        public void WholeFileRetryStartsOverInAFreshFile()
        {
            // a server whose first answer, one chunk of the whole file, breaks off halfway; the second is whole
            TcpListener raw = new TcpListener(IPAddress.Loopback, 0);
            raw.Start();
            new Thread(() =>
            {
                for (int i = 1; i <= 2; i++)
                    using (TcpClient client = raw.AcceptTcpClient())
                    {
                        NetworkStream ns = client.GetStream();
                        // The request is read so that the reply follows it; its content is
                        // ignored.
                        ns.Read(new byte[4096], 0, 4096);
                        // The first answer announces one chunk whose size is 4500 in hex, and the
                        // second a Content-Length of 4500; data.Length * i / 2 sends 2250 bytes
                        // and then closes the first time, and all 4500 bytes the second time.
                        string length = i == 1 ? "Transfer-Encoding: chunked\r\n\r\n" + data.Length.ToString("X")
                            : "Content-Length: " + data.Length + "\r\n";
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n" + length + "\r\n");
                        ns.Write(head, 0, head.Length);
                        ns.Write(data, 0, data.Length * i / 2);
                    }
                raw.Stop();
            }) { IsBackground = true }.Start();
            // with a longer upgrade.zip left by an earlier run
            File.WriteAllBytes(Path.Combine(dir, Global.DOWNLOAD_ZIP_NAME), new byte[data.Length * 2]);
            Downloader dl = new Downloader("http://127.0.0.1:" + ((IPEndPoint)raw.LocalEndpoint).Port + "/", dir);

            // The first call is expected to fail on the cut-off chunk, and the second to leave
            // exactly 4500 bytes rather than the 9000 zero bytes already in the file.
            Assert.False(dl.Download());
            Assert.True(dl.Download());
            AssertDownloaded(dl);
        }

        public void Dispose()
        {
            // Closing the listener ends the Serve loop, and then the temp folder is deleted with
            // everything in it.
            listener.Close();
            FileOperator.DeleteFolder(dir);
        }
    }
}
