/*
 * Reads a data folder from win.ini, or falls back to fixed paths, downloads an XML config there
 * and turns its "app" elements into checkable entries. The download command runs on a background
 * worker: it gathers each checked app's URLs, sums their sizes for the progress bar and starts one
 * WebClient per file. When the last file of an app completes, the app's main file is run as an
 * installer, or a failure is logged. Installers run one at a time through canInstall and
 * installLock, and mainURLs counts the apps still open so that Install is enabled again after the
 * last one.
 */
namespace ItemsControlTest
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Input;
    using System.Collections.ObjectModel;
    using System.Xml.Linq;
    using System.Collections.Concurrent;

    /// <summary>
    /// One app entry built from the config; only Text and IsChecked raise PropertyChanged, while
    /// MainUrl and AdditionalUrls are set once when the entry is built.
    /// </summary>
    public class CheckBoxPropertyClass : INotifyPropertyChanged
    {
        public string text;

        public bool isChecked;

        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text = value;
                this.OnPropertyChanged("Text");
            }
        }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
                this.isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public string MainUrl { get; set; }

        public List<string> AdditionalUrls { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ViewModel : INotifyPropertyChanged
    {
        public int progressPercentage;

        public bool _isSelectetFirstTab;

        public bool _installAppEnabled;

        private Visibility _actionsVisible;

        public string _checkAllContent;

        public string text;

        public static bool isGDInstalled;

        private bool isAllChecked;

        /// <summary>
        /// Latest bytes received per file, keyed by the file name passed as UserState; each
        /// progress event replaces the file's value, and all values are summed for the overall
        /// percentage.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> allFilesBytesReceive;

        /// <summary>
        /// Total size of all files of the checked apps, as returned by Helper.GetSize; used as the
        /// divisor for ProgressPercentage.
        /// </summary>
        private int sizeAllFiles;

        public static string programFilesPath;

        private string tempPath = @"C:\fp\DATADIR\installerFiles";

        public static string INSTALLER_PATH;

        public static string CONFIG_PATH_URL;

        public static string GDVersion;

        public static string SSLVersion;

        public static string fpPath;

        public static bool isVisibleAppSection;

        public static string INSTALLER_LOCAL_PATH;

        public static XDocument xdoc;

        /// <summary>
        /// One list per checked app: its additional files first, then its main URL last, so Last()
        /// gives the installer.
        /// </summary>
        private List<List<string>> allUrls;

        /// <summary>
        /// Holds one entry per checked app; AppFinished removes one per finished app, and only the
        /// count matters.
        /// </summary>
        private ConcurrentQueue<string> mainURLs;

        /// <summary>
        /// False while an installer process runs; read and set under installLock so only one
        /// installer starts at a time.
        /// </summary>
        private bool canInstall = true;

        private readonly object installLock = new object();

        public ICommand DownloadCommand { get; private set; }

        public ICommand CheckAllCommand { get; private set; }

        public ObservableCollection<CheckBoxPropertyClass> CheckBoxPropertie { get; set; }

        public int ProgressPercentage
        {
            get
            {
                return this.progressPercentage;
            }

            set
            {
                this.progressPercentage = value;
                this.OnPropertyChanged("ProgressPercentage");
            }
        }

        public bool isSelectetFirstTab
        {
            get
            {
                return this._isSelectetFirstTab;
            }

            set
            {
                this._isSelectetFirstTab = value;
                this.OnPropertyChanged("isSelectetFirstTab");
            }
        }

        public bool installAppEnabled
        {
            get
            {
                return this._installAppEnabled;
            }

            set
            {
                this._installAppEnabled = value;
                this.OnPropertyChanged("installAppEnabled");
            }
        }

        public Visibility FirstTabVisible
        {
            get
            {
                return this._actionsVisible;
            }

            set
            {
                this._actionsVisible = value;
                this.OnPropertyChanged("FirstTabVisible");
            }
        }

        public string CheckAllContent
        {
            get
            {
                return this._checkAllContent;
            }

            set
            {
                this._checkAllContent = value;
                this.OnPropertyChanged("CheckAllContent");
            }
        }

        /// <summary>
        /// The setter appends instead of replacing, so Text works as a log: setting "a\n" and then
        /// "b\n" leaves "a\nb\n".
        /// </summary>
        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.text += value;
                this.OnPropertyChanged("Text");
            }
        }

        public ViewModel()
        {
            this.installAppEnabled = true;

            programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            CONFIG_PATH_URL = "http://installer.example/pliki/galileo/QB_.NET_Config.xml";

            Helper hlp = new Helper();
            // If the Focalpoint/DATADIR entry cannot be read, the exception leaves fpPath null and
            // the fixed-path fallback below is used.
            hlp.IniParser(@"C:\Windows\win.ini");
            try
            {
                fpPath = hlp.GetINISetting("Focalpoint", "DATADIR").ToLower();
            }
            catch (Exception)
            {
                fpPath = null;
            }

            if (fpPath == null)
            {
                // Without an ini entry, the app counts as installed only if viewpoint.exe exists
                // under C:\fp; otherwise files go to tempPath.
                if (hlp.FileOrDirectoryExists(@"C:\fp\swdir\viewpoint.exe"))
                {
                    isGDInstalled = true;
                    
                    fpPath = @"C:\fp";

                    INSTALLER_PATH = System.IO.Path.Combine(ViewModel.fpPath, @"DATADIR\installerFiles");
                    ViewModel.INSTALLER_LOCAL_PATH = System.IO.Path.Combine(INSTALLER_PATH, Path.GetFileName(CONFIG_PATH_URL));
                }
                else
                {
                    isGDInstalled = false;
                    INSTALLER_PATH = tempPath;
                    INSTALLER_LOCAL_PATH = System.IO.Path.Combine(INSTALLER_PATH, Path.GetFileName(CONFIG_PATH_URL));
                }
            }
            else
            {
                // Drops the last two path segments, for example "c:\fp\swdir\data" gives
                // "c:\fp\swdir" and then "c:\fp"; a value with fewer than two backslashes makes
                // Substring throw here.
                fpPath = fpPath.Substring(0, fpPath.LastIndexOf("\\"));
                fpPath = fpPath.Substring(0, fpPath.LastIndexOf("\\"));

                INSTALLER_PATH = System.IO.Path.Combine(fpPath, @"DATADIR\installerFiles");
                
                ViewModel.INSTALLER_LOCAL_PATH = System.IO.Path.Combine(INSTALLER_PATH, Path.GetFileName(CONFIG_PATH_URL));

                // The result depends on whether the folder derived above exists, not on the ini
                // entry alone.
                isGDInstalled = Directory.Exists(fpPath);
            }

            isSelectetFirstTab = isGDInstalled;

            // If the config cannot be fetched, the window closes and the constructor returns,
            // leaving CheckBoxPropertie and both commands unset.
            xdoc = GetSettingFile(CONFIG_PATH_URL, INSTALLER_LOCAL_PATH);

            if (xdoc == null)
            {
                Application.Current.MainWindow.Close();
                return;
            }

            this.CheckBoxPropertie = new ObservableCollection<CheckBoxPropertyClass>();

            try
            {
                // Every "app" needs a checkboxName and an isChecked attribute plus a link child;
                // because ToList runs before ForEach, one bad element adds no entries at all, and
                // the exception goes to the catch below.
                xdoc.Descendants("app")
                    .Select(appElement => new CheckBoxPropertyClass()
                    {
                        Text = appElement.Attribute("checkboxName").Value,
                        MainUrl = appElement.Element("link").Value,
                        IsChecked = Convert.ToBoolean(appElement.Attribute("isChecked").Value),
                        AdditionalUrls = appElement.Descendants("additionalFiles").Elements("link")
                                            .Select(link => link.Value)
                                            .ToList()
                    }).ToList().ForEach((checkBox) => CheckBoxPropertie.Add(checkBox));

                GDVersion = xdoc.Root.Element("GalileoInst").Element("appGD").Attribute("latestVersion").Value;
                SSLVersion = xdoc.Root.Element("GalileoInst").Element("appSSL").Attribute("latestVersion").Value;
            }
            catch (Exception ex)
            {
                // The constructor goes on after closing the window, so the commands are still
                // created.
                MessageBox.Show("Problem with reading config file.\n" + ex.ToString());
                Application.Current.MainWindow.Close();
            }

            this.CheckAllContent = "Check all";
            // Both commands use the DownloadCommand type with CanExecute always true; only the
            // delegate differs.
            this.CheckAllCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.CheckAllToggle()
            };

            this.allFilesBytesReceive = new ConcurrentDictionary<string, long>();

            this.DownloadCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.ProcessDownload()
            };
        }

        /// <summary>
        /// Creates the folder, downloads the config over any existing local copy and loads it; any
        /// exception shows a message and returns null.
        /// </summary>
        private static XDocument GetSettingFile(string url, string localPath)
        {
            AddDir(INSTALLER_PATH);

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(new Uri(url), localPath);
                }

                return File.Exists(localPath) ? XDocument.Load(Path.GetFullPath(localPath)) : null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Problem with reading config file.\n" + ex.ToString());
                return null;
            }
        }

        private static void AddDir(string dirPath)
        {
            // Does nothing when the folder already exists or the path is null.
            if (!Directory.Exists(dirPath) && dirPath != null)
            {
                Directory.CreateDirectory(dirPath);
            }
        }

        /// <summary>
        /// Toggles on the stored isAllChecked flag, not on the current boxes, so after manual
        /// changes one click may set boxes that are already set.
        /// </summary>
        private void CheckAllToggle()
        {
            if (!this.isAllChecked)
            {
                foreach (CheckBoxPropertyClass checkBox in this.CheckBoxPropertie)
                {
                    checkBox.IsChecked = true;
                }

                this.isAllChecked = true;
                this.CheckAllContent = "Uncheck all";
            }
            else
            {
                foreach (CheckBoxPropertyClass checkBox in this.CheckBoxPropertie)
                {
                    checkBox.IsChecked = false;
                }

                this.isAllChecked = false;
                this.CheckAllContent = "Check all";
            }
        }

        private void ProcessDownload()
        {
            // Runs the download setup on a thread-pool thread so the UI stays responsive.
            BackgroundWorker background = new BackgroundWorker { WorkerSupportsCancellation = true };
            background.DoWork += this.ProcessFileDownloading;
            background.RunWorkerAsync();
        }

        private void ProcessFileDownloading(object sender, DoWorkEventArgs e)
        {
            // Starts a fresh count of apps for this run and disables the Install button until
            // AppFinished sees the last app.
            this.mainURLs = new ConcurrentQueue<string>();
            this.installAppEnabled = false;
            Helper hlp = new Helper();

            AddDir(INSTALLER_PATH);
            hlp.addButtons(ViewModel.xdoc);

            this.allFilesBytesReceive.Clear();
            this.allUrls = new List<List<string>>();
            // Only apps checked at this moment are queued; the main URL is appended after the
            // additional files.
            IEnumerable<CheckBoxPropertyClass> checkedApp = this.CheckBoxPropertie.Where(cb => cb.IsChecked);
            foreach (CheckBoxPropertyClass app in checkedApp)
            {
                this.mainURLs.Enqueue(Path.GetFileName(app.MainUrl));
                List<string> tempUrlList = new List<string>();
                app.AdditionalUrls.ForEach((a) => tempUrlList.Add(a));
                tempUrlList.Add(app.MainUrl);

                this.allUrls.Add(tempUrlList);
            }

            // For example, two apps whose files total 1000 and 600 bytes give sizeAllFiles = 1600.
            int sizeAllFiles = 0;
            foreach (List<string> listUrls in this.allUrls)
            {
                sizeAllFiles += hlp.GetSize(listUrls);
            }

            this.sizeAllFiles = sizeAllFiles;

            foreach (List<string> listUrls in this.allUrls)
            {
                // The app's main file is handed on once the last of its files has arrived, or a failed
                // download in its place.
                int pending = listUrls.Count(u => !u.Equals(string.Empty));
                // Defaults to success, with the main file name as UserState; a failed or cancelled
                // file's own event args replace it, so the report names that file.
                AsyncCompletedEventArgs appResult = new AsyncCompletedEventArgs(null, false, Path.GetFileName(listUrls.Last()));
                foreach (string url in listUrls)
                {
                    if (!url.Equals(string.Empty))
                    {
                        this.Text = "Begin downloading file: " + Path.GetFileName(url) + ".\n";

                        // A separate WebClient per file, because one WebClient runs one
                        // asynchronous download at a time; it is disposed in its completion
                        // handler.
                        WebClient client = new WebClient();

                        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.ClientDownloadProgressChanged);

                        client.DownloadFileCompleted += (s, done) =>
                        {
                            client.Dispose();
                            if (done.Error != null || done.Cancelled)
                            {
                                appResult = done;
                            }

                            // Completions can arrive on different threads, so the count is
                            // decremented atomically; with three files it goes 3, 2, 1, 0, and
                            // only the call that reaches 0 hands the app on.
                            if (Interlocked.Decrement(ref pending) == 0)
                            {
                                this.ClientDownloadFileCompleted(s, appResult);
                            }
                        };

                        string fileName = Path.GetFileName(url);
                        // The file name as UserState keys the progress dictionary and names the
                        // file in completion messages.
                        client.DownloadFileAsync(new Uri(url), System.IO.Path.Combine(INSTALLER_PATH, fileName), fileName);
                    }
                }
            }

            // With nothing checked, no AppFinished call will come, so the button is enabled again
            // here.
            if (this.allUrls.Count == 0)
            {
                this.installAppEnabled = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// For example, files at 500 and 300 bytes of a 1600-byte total give 800 * 100 / 1600 = 50
        /// percent; any exception, including division by zero when the total is 0, is swallowed and
        /// the value is left unchanged.
        /// </summary>
        private void ClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                long bytesIn = e.BytesReceived;

                this.allFilesBytesReceive.AddOrUpdate(e.UserState.ToString(), bytesIn, (k, v) => bytesIn);

                this.ProgressPercentage = (int)(this.allFilesBytesReceive.ToList().Select(dict => dict.Value).Sum() * 100 / this.sizeAllFiles);
            }
            catch (Exception)
            {
            }
        }

        private void ClientDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // UserState is the app's main file name on success, or the failing file's name
            // otherwise.
            string fileName = e.UserState.ToString();

            // A failed app counts as finished without running any installer.
            if (e.Error != null || e.Cancelled)
            {
                this.Text = "Downloading the file \"" + fileName + "\" failed\n";
                this.AppFinished();
                return;
            }

            this.Text = "Downloading the file \"" + fileName + "\" was completed\n";
            this.Install(fileName);
        }

        public void Install(string installerFileName)
        {
            if (!Directory.Exists(INSTALLER_PATH))
            {
                Directory.CreateDirectory(INSTALLER_PATH);
            }

            // A thread that holds the lock sleeps until the running installer clears, and other
            // threads wait on the lock meanwhile; canInstall is set back at the end of this
            // method, outside the lock.
            lock (this.installLock)
            {
                while (!this.canInstall)
                {
                    Thread.Sleep(300);
                }

                this.canInstall = false;
            }

            ProcessStartInfo pscInst = new ProcessStartInfo { FileName = System.IO.Path.Combine(INSTALLER_PATH, installerFileName) };

            Process processInstaller;
            bool installed = false;
            try
            {
                processInstaller = new Process { StartInfo = pscInst };

                processInstaller.Start();
                processInstaller.WaitForExit();
                // Only exit code 0 counts as installed; a failure to start leaves installed false.
                installed = processInstaller.ExitCode == 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot create or start installer process.\n" + ex.ToString());
            }

            this.Text = "\"" + Path.GetFileNameWithoutExtension(installerFileName) + (installed ? "\" has been successfully installed.\n" : "\" could not be installed.\n");

            // Lets the next waiting app run its installer, whether or not this one succeeded.
            this.canInstall = true;

            this.AppFinished();
        }

        /// <summary>
        /// Counts one checked app as done; Install is enabled again after the last one.
        /// </summary>
        private void AppFinished()
        {
            string url;
            // Which entry is removed does not matter; only the remaining count decides when
            // Install is enabled again.
            this.mainURLs.TryDequeue(out url);

            if (this.mainURLs.Count == 0)
            {
                this.installAppEnabled = true;
            }
        }
    }
}
