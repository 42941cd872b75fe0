/*
 * Reads the download link, start program and target version from run.ini, then runs the upgrade on
 * a background thread. The thread downloads the zip into a temp folder, unpacks it into the parent
 * of the program folder, deletes the temp folder and launches the program. When unpacking succeeds
 * it also clears the download keys and records the new version. Progress is passed to the progress
 * bar through the Dispatcher.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;

namespace AutoUpdater
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string TEMP_DIRECTORY = "temp";
        private readonly string currVersion = "";
        private readonly string currVersionName = "";
        private readonly string exeName = "";
        private readonly string url = "";

        public MainWindow()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            exeName = readINIContent(Global.DOWNLOAD_SECTION, Global.START_UP_NAME);
            url = readINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_LINK_KEY);
            currVersion = readINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_KEY);
            currVersionName= readINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_NAME_KEY);
            // Without a start program or a link there is nothing to do, so the process exits
            // before any window is shown.
            if (String.IsNullOrEmpty(exeName)||String.IsNullOrEmpty(url))
            {
                MessageBox.Show("启动参数错误");
                Environment.Exit(0);
            }

            start();
        }

        private string readINIContent(string section,string key)
        {
            StringBuilder sb = new StringBuilder(1024);
            // BaseDirectory is joined by plain concatenation, so run.ini is looked up beside the
            // executable.
            string path = AppDomain.CurrentDomain.BaseDirectory + Global.RUN_INI_FILE;
            bool b = FileOperator.ReadINI(section, key, "", sb, 1024, path);
            if (b)
            {
                return sb.ToString();
            }

            // A missing file, key or empty value all come back as an empty string.
            return "";
        }

        private void writeINIContent(string section, string key,string content)
        {

            string path = AppDomain.CurrentDomain.BaseDirectory + Global.RUN_INI_FILE;

            FileOperator.WriteINI(section,key, content, path);

        }

        private void clearINIContent(string section, string key)
        {

            string path = AppDomain.CurrentDomain.BaseDirectory + Global.RUN_INI_FILE;

            // Writes an empty value rather than removing the key, which readINIContent later reads
            // as an empty string.
            FileOperator.WriteINI(section, key, "", path);

        }

        private void start()
        {
            try
            {
                ParameterizedThreadStart p = new ParameterizedThreadStart(StartDownload);
                Thread startNewThread = new Thread(p);
                // As a background thread it does not keep the process alive if the window is
                // closed.
                startNewThread.IsBackground = true;
                startNewThread.Start();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }


        }

        private void StartDownload(object obj)
        {
            DirectoryInfo currDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            string tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TEMP_DIRECTORY);

            if (!Directory.Exists(tempDirectory))
            {

                Directory.CreateDirectory(tempDirectory);
            
            }

            ShowProgress(0);
            Downloader dl = new Downloader(url, tempDirectory);
            // Ranges of 204800 bytes each; SetProgress splits the file by this size.
            dl.Step = 1024 * 200; //下载块大小
            SetProgress(dl);

            //将文件解压到安装目录
            bool unZipped = ZipHelper.UnZip(tempDirectory+"\\"+Global.DOWNLOAD_ZIP_NAME, currDir.Parent.FullName,null);

            //删除文件
            FileOperator.DeleteFolder(tempDirectory);

            //启动更新后的应用程序，退出升级程序
            RunProcess(currDir.Parent.FullName, exeName);
            //解压失败时保留下载信息，不记录新版本
            if (!unZipped)
                Environment.Exit(0);

            // The download keys are only cleared after a successful unzip, so a failed run keeps
            // them for the next start.
            clearINIContent(Global.DOWNLOAD_SECTION, Global.START_UP_NAME);
            clearINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_LINK_KEY);
            clearINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_KEY);
            clearINIContent(Global.DOWNLOAD_SECTION, Global.DOWNLOAD_VERSION_NAME_KEY);

            // Records the version that has just been installed under the versioninfo section.
            writeINIContent(Global.VERSION_INFO_SECTION, Global.VERSIONS, currVersion);
            writeINIContent(Global.VERSION_INFO_SECTION, Global.VERSION_NAME, currVersionName);
            Environment.Exit(0);
        }

        /// <summary>
        /// Sends HEAD first. In ranged mode it fetches range 0 synchronously, stops there if that
        /// already finished the file, and otherwise queues the remaining ranges on the thread pool
        /// and waits for all of them. In whole-file mode it performs a single retried download.
        /// </summary>
        private void SetProgress(Downloader dl)
        {
            dl.GetTotalSize();

            if (dl.isSection)
            {
                Dictionary<string, object> mydir = new Dictionary<string, object>();
                // Range 0 stores from as a boxed int while the later ranges store long values,
                // which is why runTask parses through ToString.
                mydir.Add("from", 0);
                mydir.Add("to", dl.Step - 1);
                mydir.Add("index", 0);
                mydir.Add("dl", dl);
                runTask(mydir);
                if (dl.IsFinished || dl.CurrentSize == dl.TotalSize)
                {
                    if (dl.fs != null)
                    {
                        dl.fs.Close();
                    }
                    return;
                }

                // Rounds up, e.g. 500000 bytes with 204800-byte steps gives 2 remainder 90400, so
                // 3 ranges.
                int stepCount = (int)(dl.TotalSize / dl.Step);

                if(dl.TotalSize%dl.Step !=0)
                {
                    stepCount++;
                }

                // Caps the pool at 10 worker and 10 IO threads.
                ThreadPool.SetMaxThreads(10, 10);

                for (int i = 1; i < stepCount; i++)
                {
                    long from = i * dl.Step;
                    long to = from + dl.Step - 1;
                    // Trims the last range, e.g. 409600 to 614399 becomes 409600 to 499999 for a
                    // 500000-byte file.
                    if (to > dl.TotalSize)
                    {
                        to = dl.TotalSize - 1;

                    }

                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d.Add("from", from);
                    d.Add("to", to);
                    d.Add("index", i);
                    d.Add("dl", dl);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(runTask), d);
                }

                // Polls every 100 ms until every range, including range 0 done above, has called
                // addStepCount.
                while (dl.getStepCount() < stepCount)
                    Thread.Sleep(100);

                dl.IsFinished = true;
                if (dl.fs != null)
                {
                    dl.fs.Close();
                }
            }

            else
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("dl", dl);
                runTask_All(d);
                if (dl.IsFinished || dl.CurrentSize == dl.TotalSize)
                {
                    if (dl.fs != null)
                    {
                        dl.fs.Close();
                    }
                }

            }

        }

        /// <summary>
        /// Retries the whole-file download once a second, with no limit, until it succeeds.
        /// </summary>
        private void runTask_All(object obj)
        {
            Dictionary<string, object> mObj = obj as Dictionary<string, object>;

            Downloader dl = mObj["dl"] as Downloader;

            bool finish = false;
            while (!finish)
            {
                finish = dl.Download();

                if (finish)
                {
                    ShowProgress(100);
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Retries one byte range once a second until it succeeds, then counts it as finished and
        /// reports progress.
        /// </summary>
        private void runTask(object obj)
        {
            Dictionary<string, object> mObj = obj as Dictionary<string, object>;

            // Values are converted through ToString because the dictionary holds boxed int or
            // long, and a direct unboxing cast would only work for one of them.
            long from = long.Parse(mObj["from"].ToString());
            long to = long.Parse(mObj["to"].ToString());
            int index = int.Parse(mObj["index"].ToString());
            Downloader dl = mObj["dl"] as Downloader;

            bool finish = false;


            while (!finish)
            {
                finish = dl.Download(from, to, index);
                if (finish)
                {
                    dl.addStepCount();
                    ShowProgress((int)dl.CurrentProgress);


                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private void ShowProgress(int currentStep)
        {
            // Invoke blocks the calling worker thread until the UI thread has updated the bar.
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    // The bar stays indeterminate until a positive value arrives.
                    if (currentStep> 0)
                    {
                        pb.IsIndeterminate = false;

                    }

                    pb.Value = currentStep;
                    // Shows the value as a percentage of the bar's Maximum.
                    tb.Text = (pb.Value * 100 / pb.Maximum) + "%";


                }

            ));
           
        }

        private void RunProcess(String dir, String paths)
        {
            // The start name can list several programs separated by '|'; each one is resolved in
            // dir and only the first that exists is started.
            string[] s = Array.ConvertAll(paths.Split('|'), name => Path.Combine(dir, name));
            foreach (string path in s)
            {
                if(File.Exists(path))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = path;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = false;
                    process.StartInfo.RedirectStandardInput = false;
                    process.Start();
                    break;
                }
             
            }

        }



        private void fun_confirm(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Dragging the label with the left button held moves the borderless window.
        /// </summary>
        private void Label_MouseMove(object sender, MouseEventArgs e)
        {

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Window window = Window.GetWindow(this);
                window.DragMove();
            }
        }

    }
}
