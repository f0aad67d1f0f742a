/*
 * Holds the bindable state of the install window and the two commands that start installs. Each
 * command disables installGDEnabled and starts a worker thread. That thread reads each app's link
 * from ViewModel.xdoc, downloads the files into ViewModel.INSTALLER_PATH while updating
 * ProgressPercentage and appending to Text, then runs the installers one after another.
 * installGDEnabled is set back in a finally block. UpdateSSLCommand reads it, so an SSL update
 * cannot start while an install runs. The constructor also reads the auto-run flag from the
 * settings config, when that file exists.
 */
namespace ItemsControlTest
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml.Linq;

    /// <summary>
    /// View model for the desktop client (appGD) and SSL tunnel (appSSL) installs, the SSL update
    /// and the Smartpoint auto-run setting. One instance serves the whole window.
    /// </summary>
    public class ViewModelG : INotifyPropertyChanged
    {
        /// <summary>
        /// Cleared when an SSL update starts and set only after all its installers have run without
        /// an exception, so a failed download leaves it false.
        /// </summary>
        public static bool UpdateSSLDone;

        /// <summary>
        /// Set when an SSL update starts and never cleared here.
        /// </summary>
        public static bool backToToolsTab;

        /// <summary>
        /// Filled only when the config file exists at construction; otherwise it keeps its earlier
        /// value.
        /// </summary>
        public static XDocument smartpointSettingsDoc;

        public int progressPercentage;

        /// <summary>
        /// The whole log; it starts null and only grows through the Text setter.
        /// </summary>
        public string text;

        public bool _installGDEnabled;

        public bool _isSelectetFirstTab;

        public bool _sslChecked;

        public bool _autoRunSmartChecked;

        public ICommand InstallCommand { get; private set; }

        public ICommand UpdateSSLCommand { get; private set; }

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

        public string Text
        {
            get
            {
                return this.text;
            }

            // Assigning appends instead of replacing: setting "a" and then "b" makes the getter
            // return "ab". The first append to the null field gives just the new value.
            set
            {
                this.text += value;
                this.OnPropertyChanged("Text");
            }
        }

        /// <summary>
        /// False from the moment a command runs until the worker thread ends.
        /// </summary>
        public bool installGDEnabled
        {
            get
            {
                return this._installGDEnabled;
            }

            set
            {
                this._installGDEnabled = value;
                this.OnPropertyChanged("installGDEnabled");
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

        public bool sslChecked
        {
            get
            {
                return this._sslChecked;
            }

            set
            {
                this._sslChecked = value;
                this.OnPropertyChanged("sslChecked");
            }
        }

        public bool autoRunSmartChecked
        {
            get
            {
                return this._autoRunSmartChecked;
            }

            set
            {
                this._autoRunSmartChecked = value;
                this.OnPropertyChanged("autoRunSmartChecked");
            }
        }

        public ViewModelG()
        {
            this.installGDEnabled = true;
            this.isSelectetFirstTab = true;

            // The same folder as ViewModel.programFilesPath, which the auto-run handlers save to;
            // it is read here because this view model may be created before the ViewModel.
            string smartpointConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Travelport\\Smartpoint\\Travelport.Smartpoint.exe.config");
            if (File.Exists(smartpointConfigPath))
            {
                smartpointSettingsDoc = XDocument.Load(smartpointConfigPath);
                // True only when a setting element with the matching name attribute has the exact
                // value "True". A missing element gives null from FirstOrDefault, and so false.
                this.autoRunSmartChecked = smartpointSettingsDoc.Descendants("Travelport.Smartpoint.Properties.Settings")
                                                  .Elements("setting").Where(a => a.Attribute("name").Value == "LaunchWithGalileoDesktop")
                                                  .Select(a => (string)a.Element("value")).FirstOrDefault() == "True";
            }

            // Always enabled. sslChecked is read when the command runs, not when it is created, so
            // the app list follows the checkbox at click time.
            this.InstallCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => this.ProcessInstall(this.sslChecked ? new[] { "appGD", "appSSL" } : new[] { "appGD" }, false)
            };

            // UpdateSSLButton's IsEnabled is set by MainWindow.checkClientID, so the command itself
            // keeps it off while an install runs.
            this.UpdateSSLCommand = new DownloadCommand
            {
                CanExecuteDelegate = x => this.installGDEnabled,
                ExecuteDelegate = x => this.ProcessInstall(new[] { "appSSL" }, true)
            };
        }

        /// <summary>
        /// installGDEnabled is cleared on the calling thread before the worker starts, so
        /// UpdateSSLCommand reports disabled at once.
        /// </summary>
        private void ProcessInstall(string[] apps, bool isSSLUpdate)
        {
            this.installGDEnabled = false;
            if (isSSLUpdate)
            {
                UpdateSSLDone = false;
                backToToolsTab = true;
                this.isSelectetFirstTab = true;
            }

            // A plain Thread is a foreground thread, so the process stays alive until the install
            // ends.
            new Thread(() => this.DownloadAndInstall(apps, isSSLUpdate)).Start();
        }

        /// <summary>
        /// Downloads the GalileoInst links of the apps into the installer folder, then runs each
        /// installer in turn and waits for it to exit.
        /// </summary>
        private void DownloadAndInstall(string[] apps, bool isSSLUpdate)
        {
            try
            {
                // Each app maps to the link under GalileoInst/<app>/link. A missing element
                // throws, which is handled by the catch below.
                List<string> urls = apps.Select(app => ViewModel.xdoc.Root.Element("GalileoInst").Element(app).Element("link").Value).ToList();
                Directory.CreateDirectory(ViewModel.INSTALLER_PATH);

                // If no file can be sized, this is 0, and the progress handler then leaves
                // ProgressPercentage at 0.
                long sizeAllFiles = new Helper().GetSize(urls);
                long bytesDone = 0;
                this.ProgressPercentage = 0;
                foreach (string url in urls)
                {
                    string fileName = Path.GetFileName(url);
                    string localPath = Path.Combine(ViewModel.INSTALLER_PATH, fileName);
                    this.Text = "Begin downloading file: " + fileName + ".\n";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadProgressChanged += (sender, e) =>
                        {
                            if (sizeAllFiles > 0)
                            {
                                // Progress runs across all files. For stated sizes 100 and 23
                                // (total 123), with bytesDone = 100 and 12 bytes received, the
                                // value is 11200 / 123 = 91.
                                this.ProgressPercentage = (int)((bytesDone + e.BytesReceived) * 100 / sizeAllFiles);
                            }
                        };
                        // Wait blocks the worker until this file is on disk, so files download one
                        // at a time. A failure arrives as an AggregateException.
                        client.DownloadFileTaskAsync(new Uri(url), localPath).Wait();
                    }

                    // Adds the size on disk, not the size the server stated.
                    bytesDone += new FileInfo(localPath).Length;
                    this.Text = "Downloading the file \"" + fileName + "\" was completed\n";
                }

                // Installers start only after every download has finished. A non-zero exit code is
                // logged but does not stop the loop.
                foreach (string url in urls)
                {
                    Process processInstaller = Process.Start(new ProcessStartInfo { FileName = Path.Combine(ViewModel.INSTALLER_PATH, Path.GetFileName(url)) });
                    processInstaller.WaitForExit();
                    this.Text = "\"" + Path.GetFileNameWithoutExtension(url) + (processInstaller.ExitCode == 0 ? "\" has been successfully installed.\n" : "\" could not be installed.\n");
                }

                if (isSSLUpdate)
                {
                    UpdateSSLDone = true;
                }
            }
            catch (Exception ex)
            {
                // The message box is shown from the worker thread.
                MessageBox.Show("Cannot download or install.\n" + ex.ToString());
            }
            finally
            {
                // Runs after success or failure, which re-enables the controls and
                // UpdateSSLCommand.
                this.installGDEnabled = true;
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
    }
}
