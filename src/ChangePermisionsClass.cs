/*
 * Backs a WPF view that manages a list of folder paths and a Windows service. Each bound property
 * raises PropertyChanged when set, and the commands built in ReRunConstructor call the row,
 * refresh, restart and permission methods. The constructor starts a one-second DispatcherTimer
 * whose tick, CheckStatusSsl, reads the service status into sslStatus and the button caption;
 * ReRunConstructor then fills GD_dirs through Initialize with the candidate paths that exist on
 * disk. Restarting the service and granting Modify rights on the listed folders each run on a new
 * thread while ShowSpiner is visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace ItemsControlTest {
    class ChangePermisionsClass : INotifyPropertyChanged, IDisposable {
        /// <summary>
        /// Static, so every instance shares it. It is set true when the service status is read and
        /// false when that read throws InvalidOperationException. It only matters together with the
        /// local DLL check.
        /// </summary>
        public static bool isSSLExists = true;
        /// <summary>
        /// Created once in the constructor and used by both the status tick and the restart thread.
        /// Refresh is called before each Status read so a cached status is not reported.
        /// </summary>
        private ServiceController sc;
        /// <summary>
        /// Set false by Initialize when the INI lookup or path trimming throws.
        /// </summary>
        static bool isGDInstalled = true;
        DispatcherTimer dispatcherTimer;
        string programFilesFolder;
        /// <summary>
        /// Holds the paths shown in the list. ReRunConstructor replaces it with a new collection.
        /// Initialize skips paths already present, but AddRow does not check for duplicates.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<string> _GD_dirs;
        private String _UserGroupsName;
        private string _RestartSLLButtonContent;
        private string _newRowText;
        private System.Windows.Visibility _ShowSpiner;
        private string _statusText;
        private string _sslStatus;
        /// <summary>
        /// The list box selection. DeleteRow removes the path equal to its ToString().
        /// </summary>
        private Object _SelectedItemLB;
        private Helper helper;

        public System.Collections.ObjectModel.ObservableCollection<string> GD_dirs {
            get { return _GD_dirs; }
            set {
                _GD_dirs = value;
                OnPropertyChanged("GD_dirs");
            }
        }
        public String UserGroupsName {
            get { return _UserGroupsName; }
            set {
                _UserGroupsName = value;
                OnPropertyChanged("UserGroupsName");
            }
        }
        public string RestartSLLButtonContent {
            get { return _RestartSLLButtonContent; }
            set {
                _RestartSLLButtonContent = value;
                OnPropertyChanged("RestartSLLButtonContent");
            }
        }
        public string newRowText {
            get { return _newRowText; }
            set {
                _newRowText = value;
                OnPropertyChanged("newRowText");
            }
        }
        public System.Windows.Visibility ShowSpiner {
            get { return _ShowSpiner; }
            set {
                _ShowSpiner = value;
                OnPropertyChanged("ShowSpiner");
            }
        }
        public string statusText {
            get { return _statusText; }
            set {
                _statusText = value;
                OnPropertyChanged("statusText");
            }
        }
        public string sslStatus {
            get { return _sslStatus; }
            set {
                _sslStatus = value;
                OnPropertyChanged("sslStatus");
            }
        }
        public object SelectedItemLB {
            get { return _SelectedItemLB; }
            set {
                _SelectedItemLB = value;
                OnPropertyChanged("SelectedItemLB");
            }
        }


        /// <summary>
        /// The command properties have private setters because ReRunConstructor builds them.
        /// </summary>
        public ICommand ChangePermisionCommand {
            get;
            private set;
        }
        public ICommand DeleteCommand {
            get;
            private set;
        }
        public ICommand AddCommand {
            get;
            private set;
        }

        public ICommand restartCommand {
            get;
            private set;
        }

        public ICommand Refresh {
            get;
            private set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check avoids an exception when nothing has subscribed yet.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Order matters: the caption and spinner start in a known state, and the timer exists
        /// before ReRunConstructor calls Start on it again.
        /// </summary>
        public ChangePermisionsClass() {
            RestartSLLButtonContent = "Restart service";

            programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            ShowSpiner = System.Windows.Visibility.Collapsed;

            dispatcherTimer = new DispatcherTimer();
            sc = new ServiceController("Galileo SSL Tunnel");

            dispatcherTimer.Tick += new EventHandler(CheckStatusSsl);

            // Arguments are days, hours, minutes, seconds and milliseconds, so the tick fires
            // every 1000 ms, i.e. once a second.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            dispatcherTimer.Start();

            ReRunConstructor();
        }



        /// <summary>
        /// Public so callers can reset the state: it makes a fresh path list, a freshly parsed
        /// helper and new command objects, then refills the list through Initialize.
        /// </summary>
        public void ReRunConstructor() {
            GD_dirs = new System.Collections.ObjectModel.ObservableCollection<string>();
            helper = new Helper();
            string iniFilePath = @"C:\Windows\win.ini";
            helper.IniParser(iniFilePath);

            // Every command always reports itself executable and ignores its parameter.
            DeleteCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => DeleteRow()//just call a function
            };

            Refresh = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => RefreshPathsList()//just call a function
            };

            restartCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => RestartSSLService()//just call a function
            };

            AddCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => AddRow()//just call a function
            };

            ChangePermisionCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => ChangePermision()//just call a function
            };

            dispatcherTimer.Start();
            Initialize();
        }

        private void RefreshPathsList() {
            Initialize();
        }

        /// <summary>
        /// Runs the text through cmd.exe /C in a hidden window and blocks until it exits. Callers
        /// are on a worker thread, so the wait does not hold the timer's thread. sslStatus shows
        /// "Stopping" before any command starts.
        /// </summary>
        void runCommand(string command) {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C " + command;
            process.StartInfo = startInfo;
            sslStatus = "Stopping";
            process.Start();
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// The spinner is shown first, then the blocking service work runs on a new thread.
        /// </summary>
        private void RestartSSLService() {
            ShowSpiner = System.Windows.Visibility.Visible;
            System.Threading.Thread newthread = new System.Threading.Thread(restartCommandThread);
            newthread.Start();
        }

        private void restartCommandThread() {
            // The client library DLL under Program Files is taken as the sign that the service is
            // installed.
            bool sslExists = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        @"Galileo\\SSL\GalileoSSLClientLibrary.dll"));

            // Paused is only a placeholder. If the DLL exists, Status overwrites it; if the read
            // throws, isSSLExists is false and the placeholder is never used for a decision.
            ServiceControllerStatus status = ServiceControllerStatus.Paused;
            try {
                if (sslExists) {
                    sc.Refresh();
                    status = sc.Status;
                    isSSLExists = true;
                }
            }
            catch (System.InvalidOperationException) {
                isSSLExists = false;
            }

            if (isSSLExists) {
                if (sslExists) {
                    // A Stopped service is only started. Any other state, including Running or
                    // Paused, is stopped with NET STOP and then started, and && runs SC START only
                    // if NET STOP succeeds.
                    if (status == ServiceControllerStatus.Stopped) {
                        // cmd /C strips the outermost pair of quotes, leaving the inner quotes
                        // around the service name, which contains spaces.
                        runCommand("\"SC START \"Galileo SSL Tunnel\"\"");
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() => { ShowSpiner = System.Windows.Visibility.Collapsed; }));
                    }
                    else {
                        runCommand("\"NET STOP \"Galileo SSL Tunnel\" && SC START \"Galileo SSL Tunnel\"\"");
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() => { ShowSpiner = System.Windows.Visibility.Collapsed; }));
                    }
                    return;
                }
            }

            // Reached when the DLL is missing or the service lookup threw.
            ShowSpiner = System.Windows.Visibility.Collapsed;
            sslStatus = "Not installed";
        }

        private void AddRow() {
            // Null and whitespace-only text is ignored, and the text is stored trimmed, so "
            // C:\Data " becomes "C:\Data".
            if (newRowText != null && !newRowText.Trim().Equals("")) {
                GD_dirs.Add(newRowText.Trim());
            }
        }
        /// <summary>
        /// Remove deletes only the first matching entry and does nothing if no entry matches.
        /// </summary>
        private void DeleteRow() {
            if (SelectedItemLB != null) {
                GD_dirs.Remove(SelectedItemLB.ToString());
            }
        }

        /// <summary>
        /// Translates the name to a SID and returns true only for an account SID. Any exception,
        /// such as a name that cannot be mapped, yields false.
        /// </summary>
        bool AccountExists(string name) {//Security.Principal.NTAccount
            bool result = false;
            try {
                NTAccount f = new NTAccount(name);
                SecurityIdentifier s = (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
                result = s.IsAccountSid();

            }
            catch (Exception) {
            }
            return result;
        }

        private void ChangePermision() {
            // Only null and empty are rejected. A whitespace name or an unknown account reaches
            // the worker thread and fails there per folder.
            if (UserGroupsName != "" && UserGroupsName != null) {
                System.Threading.Thread newthread = new System.Threading.Thread(changePermisionThread);
                newthread.Start();
                ShowSpiner = System.Windows.Visibility.Visible;
                return;
            }
            MessageBox.Show("User names or Group is empty or not exists!");
        }

        private void changePermisionThread() {
            bool result = false;
            // Success is reported only when every existing folder got the rule.
            bool failed = false;
            // A copy, so adding, deleting or refreshing rows meanwhile does not break the loop.
            foreach (var dir in GD_dirs.ToList()) {
                // Paths that do not exist are skipped silently and do not affect the outcome
                // message.
                if (helper.FileOrDirectoryExists(dir)) {
                    try {
                        // Grants Allow Modify. ContainerInherit | ObjectInherit with
                        // PropagationFlags.None applies the rule to the folder itself and is
                        // inherited by its subfolders and files.
                        FileSystemAccessRule accessRule = new FileSystemAccessRule(UserGroupsName,
                          FileSystemRights.Modify,
                          InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                          PropagationFlags.None,
                          AccessControlType.Allow);
                        DirectoryInfo dInfo = new DirectoryInfo(dir);
                        // Read-modify-write: the current ACL is loaded, the rule is merged into
                        // it, and the whole ACL is written back, so existing entries stay.
                        DirectorySecurity dSecurity = dInfo.GetAccessControl();
                        dSecurity.AddAccessRule(accessRule);
                        dInfo.SetAccessControl(dSecurity);
                        result = true;
                    }
                    catch (System.Exception ex) {
                        // A failed folder shows its exception and marks the run failed, and the
                        // loop continues with the next folder.
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() => { ShowSpiner = System.Windows.Visibility.Collapsed; }));
                        MessageBox.Show(ex.ToString());
                        failed = true;
                    }
                }
            }
            // Example: with three existing folders where one throws, result and failed are both
            // true, so the problem message is shown. With no existing folders, result stays false
            // and the problem message is shown as well.
            string msgBoxMsg = result && !failed ? "Adding \"Modify\" and \"Write\" access rules was successful" : "Problem occurred while changing security right";
            MessageBox.Show(msgBoxMsg);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() => { ShowSpiner = System.Windows.Visibility.Collapsed; }));
        }

        /// <summary>
        /// The timer tick handler runs once a second. It uses the same detection as
        /// restartCommandThread and then maps the status to a label and a caption. Stopped and
        /// Paused offer "Start service"; every other state offers "Restart service".
        /// </summary>
        private void CheckStatusSsl(object sender, EventArgs e) {
            bool sslExists = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        @"Galileo\\SSL\GalileoSSLClientLibrary.dll"));


            ServiceControllerStatus status = ServiceControllerStatus.Paused;
            try {
                if (sslExists) {
                    sc.Refresh();
                    status = sc.Status;
                    isSSLExists = true;
                }
            }
            catch (System.InvalidOperationException) {
                isSSLExists = false;
            }

            if (isSSLExists) {
                if (sslExists) {
                    switch (status) {
                        case ServiceControllerStatus.Running:
                            sslStatus = "Running";
                            RestartSLLButtonContent = "Restart service";
                            break;
                        case ServiceControllerStatus.Stopped:
                            sslStatus = "Stopped";
                            RestartSLLButtonContent = "Start service";
                            break;
                        case ServiceControllerStatus.Paused:
                            sslStatus = "Paused";
                            RestartSLLButtonContent = "Start service";
                            break;
                        case ServiceControllerStatus.StopPending:
                            sslStatus = "Stopping";
                            RestartSLLButtonContent = "Restart service";
                            break;
                        case ServiceControllerStatus.StartPending:
                            sslStatus = "Starting";
                            RestartSLLButtonContent = "Restart service";
                            break;
                        // ContinuePending and PausePending land here.
                        default:
                            sslStatus = "Status Changing";
                            RestartSLLButtonContent = "Restart service";
                            break;
                    }
                    return;
                }
            }
            // Reached when the DLL is missing or the service lookup threw.
            sslStatus = "Not installed";
        }

        public void Dispose() {
        }

        /// <summary>
        /// Builds a fixed set of candidate paths and appends those that exist. The list is not
        /// cleared, so rows the user added survive a Refresh. The local helper and
        /// programFilesFolder shadow the fields of the same names.
        /// </summary>
        private void Initialize() {
            Helper helper = new Helper();
            string iniFilePath = @"C:\Windows\win.ini";
            helper.IniParser(iniFilePath);

            string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string CommonApplicationData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Travelport");
            string GD_Dir = null;
            string GD_allDir = null;
            try {
                // DATADIR is trimmed twice at its last backslash. For example, "C:\A\B\Data" gives
                // GD_Dir "C:\A\B" and GD_allDir "C:\A". A value with too few backslashes makes
                // LastIndexOf return -1, Substring throws, and GD_allDir stays null.
                GD_Dir = helper.GetINISetting("Focalpoint", "DATADIR");
                GD_Dir = GD_Dir.Substring(0, GD_Dir.LastIndexOf("\\"));//win.ini
                GD_allDir = GD_Dir.Substring(0, GD_Dir.LastIndexOf("\\"));//win.ini
            }
            catch (Exception) {
                isGDInstalled = false;
            }

            string VPDirectory = Path.Combine(programFilesFolder, @"Viewpoint");
            string AppDataTravelport = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Travelport");
            string AppDataLocalTravelport = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Travelport");
            string AppDataTravelportInc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Travelport,_inc");
            string documentsFPMFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Focalpoint PM");
            string FocalPointJavaDPS = Path.Combine(programFilesFolder, @"Focalpoint\DPS");
            string SSLinstallationPath = Path.Combine(programFilesFolder, @"Galileo\SSL");

            string pathGPMNET = Path.Combine(programFilesFolder, "Galileo Print Manager .NET");
            string ProgramFilestravelport = Path.Combine(programFilesFolder, "Travelport");



            // Includes the INI file itself as well as folders. GD_allDir may be null here.
            List<string> helpList = new List<string>
            {
                VPDirectory,
                pathGPMNET,
                CommonApplicationData,
                iniFilePath,
                GD_allDir,
                AppDataTravelport,
                AppDataLocalTravelport,
                AppDataTravelportInc,
                documentsFPMFolder,
                FocalPointJavaDPS,
                SSLinstallationPath,
                ProgramFilestravelport
            };

            // The Contains check keeps repeated refreshes from adding the same path twice.
            foreach (var iPath in helpList) {
                if (helper.FileOrDirectoryExists(iPath) && !GD_dirs.Contains(iPath))
                    GD_dirs.Add(iPath);
            }
        }
    }
}
