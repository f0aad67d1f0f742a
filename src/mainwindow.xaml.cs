/*
 * Backs a borderless WPF window that binds to itself and also updates its controls directly. The
 * constructor reads a client ID from INI files or the registry and fills a page list from
 * ViewModel.xdoc, which the Loaded handler turns into browser tabs. It also reads two directories
 * from win.ini and draws one row of paired radio buttons per settings file found, and the save
 * button writes the choices back into those XML files. A background thread polls every 600 ms,
 * refreshing the client ID and comparing an installed DLL's version with ViewModel.SSLVersion to
 * enable or disable the update button. Other handlers restart or open an external program through
 * cmd.exe and toggle a launch flag in a config document held by ViewModelG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using System.Xml;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ItemsControlTest
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region Properties
        /// <summary>
        /// Raised by OnPropertyChanged; because DataContext is this window, XAML bindings subscribe
        /// here.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Filled by getWebPages in the constructor and read once by w_Loaded to build tabs; stays
        /// empty if the config could not be read.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<WebPagesTabClass> allWebPages;
        /// <summary>
        /// Settings file paths; index k is row k in the grid and in the three control arrays.
        /// </summary>
        private List<string> allPaths;
        /// <summary>
        /// Runs checkClientID; started in the constructor and aborted in Close_Click.
        /// </summary>
        Thread checkClientIDThread;



        #region binding properties

        // properties for binding variables
        private string _StatusLabel;
        /// <summary>
        /// Holds the latest failure message from any method; the string passed to OnPropertyChanged
        /// must match the property name exactly, or bindings will not refresh.
        /// </summary>
        public string StatusLabel
        {
            get
            {
                return _StatusLabel;
            }
            set
            {
                _StatusLabel = value;
                OnPropertyChanged("StatusLabel");
            }
        }


        private double _MaxWidthTab;
        /// <summary>
        /// Set to the selected tab's MaxWidth by TabControl_SelectionChanged; the constructor
        /// starts it at 900.
        /// </summary>
        public double MaxWidthTab
        {
            get
            {
                return _MaxWidthTab;
            }
            set
            {
                _MaxWidthTab = value;
                OnPropertyChanged("MaxWidthTab");
            }
        }

        private double _MaxHeightTab;
        public double MaxHeightTab
        {
            get
            {
                return _MaxHeightTab;
            }
            set
            {
                _MaxHeightTab = value;
                OnPropertyChanged("MaxHeightTab");
            }
        }

        private string _ClientID;
        /// <summary>
        /// Written both by the constructor and, every 600 ms, by the polling thread.
        /// </summary>
        public string ClientID
        {
            get
            {
                return _ClientID;
            }
            set
            {
                _ClientID = value;
                OnPropertyChanged("ClientID");
            }
        }
        private string _ChangePerDataContext;
        public string ChangePerDataContext
        {
            get
            {
                return _ClientID;
            }
            set
            {
                _ClientID = value;
                OnPropertyChanged("ChangePerDataContext");
            }
        }
        private string _CurrentVerSSL;
        /// <summary>
        /// Holds the installed DLL's version text, or one of two fixed messages when the DLL is not
        /// installed or cannot be read.
        /// </summary>
        public string CurrentVerSSL
        {
            get
            {
                return _CurrentVerSSL;
            }
            set
            {
                _CurrentVerSSL = value;
                OnPropertyChanged("CurrentVerSSL");
            }
        }

        private string _LatestVersion;
        /// <summary>
        /// Copied once from ViewModel.SSLVersion in the constructor; the polling thread reads
        /// ViewModel.SSLVersion directly instead.
        /// </summary>
        public string LatestVersion
        {
            get
            {
                return _LatestVersion;
            }
            set
            {
                _LatestVersion = value;
                OnPropertyChanged("LatestVersion");
            }
        }

        private Visibility _actionsVisible;

        public Visibility ActionsVisible
        {
            get { return _actionsVisible; }
            set
            {
                _actionsVisible = value;
                OnPropertyChanged("ActionsVisible");
            }
        }
        /// <summary>
        /// Raises the event only when a handler is attached, so nothing throws before any binding
        /// exists.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

            }
        }
        #endregion

        /// <summary>
        /// Turns the string "Auto" into a GridLength for the rows and columns built in
        /// DrawControls.
        /// </summary>
        private GridLengthConverter converter = new GridLengthConverter();

        // Imports that are required for function GetProfileString      
        [DllImport("kernel32.dll")]
        static extern uint GetProfileString(string lpAppName, string lpKeyName, string lpDefault, [Out] System.Text.StringBuilder lpBuffer, uint nSize);
        // Imports that are required for function GetPrivateProfileString
        [DllImport("kernel32.dll")]
        static extern uint GetPrivateProfileString(string lpAppName,string lpKeyName, string lpDefault, [Out] System.Text.StringBuilder lpBuffer, uint nSize, string lpFile);

        /// <summary>
        /// Directories read from win.ini and files built from them; they stay null if win.ini
        /// cannot be read on the first run, and Initialize_GD_Switcher then draws nothing.
        /// </summary>
        string pathToGDSettings, VPToolbarPath, swDirPath, picPath;
        /// <summary>
        /// Loaded from VPToolbarPath; a failed load keeps the previous value, which is null on the
        /// first run.
        /// </summary>
        XDocument VPTdoc;
        /// <summary>
        /// Parallel arrays rebuilt by each DrawControls call; element k is the label for the file
        /// allPaths[k].
        /// </summary>
        Label[] userNameLabel;
        RadioButton[] userRadioBTrue;
        RadioButton[] userRadioBFalse;
        int count;
        /// <summary>
        /// Serves as the DataContext of the tools tab; refresh_Click re-initializes it through
        /// ReRunConstructor.
        /// </summary>
        ChangePermisionsClass permisionClassObject;
        #endregion
        #region Constructor
        /// <summary>
        /// Default constructor
        /// Function gets all links for tabs, and initialize path which are needed for GD settings
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the named controls used below (toolsTab, content) are
            // created here.
            InitializeComponent();
            // The ViewModel, created by InitializeComponent, has closed the window when the config
            // could not be read; nothing more is started then.
            if (ViewModel.SSLVersion == null)
                return;
            // Lets XAML bindings resolve against the notifying properties of this window.
            DataContext = this;
            allWebPages = new System.Collections.ObjectModel.ObservableCollection<WebPagesTabClass>();
            ClientID = FindDesktopClientID();
            permisionClassObject = new ChangePermisionsClass();
            toolsTab.DataContext = permisionClassObject;
            // Needs the content grid from InitializeComponent, because DrawControls adds the user
            // rows to it.
            Initialize_GD_Switcher();
            checkClientIDThread = new Thread(checkClientID);
            // A background thread, so it does not keep the process alive once the window is closed.
            checkClientIDThread.IsBackground = true;
            // From here on, checkClientID writes ClientID and CurrentVerSSL at the same time as
            // the UI thread runs.
            checkClientIDThread.Start();
            MaxHeightTab = 400;
            MaxWidthTab = 900;
            LatestVersion = ViewModel.SSLVersion;
            // Runs in the constructor so that allWebPages is already filled when the Loaded event
            // builds the tabs.
            getWebPages();
            
        }

       
        #endregion
        #region Functions (methods)

        #region Function - get Web pages from XML config file
        /// <summary>
        /// Reads every page element under WebPagesTab in ViewModel.xdoc and adds them to
        /// allWebPages. A missing attribute makes .Value throw on null, and a bad showOrNot text
        /// throws in Convert.ToBoolean; because ToList finishes before any Add, one bad page means
        /// no page is added at all.
        /// </summary>
        public void getWebPages()
        {
            try
            {
                // Example: name="A", maxHight="500", maxWidth="800", showOrNot="false" gives a
                // hidden tab A limited to 500 by 800. The attribute name maxHight is read exactly
                // as written.
                List<WebPagesTabClass> listWebPages = ViewModel.xdoc.Descendants("WebPagesTab").Elements("page") 
                                                   .Select(page => new WebPagesTabClass
                                                   {
                                                       webPageLink = page.Value,
                                                       tabName = page.Attribute("name").Value,
                                                       maxHeight = page.Attribute("maxHight").Value,
                                                       maxWidth = page.Attribute("maxWidth").Value,
                                                       showOrNot = Convert.ToBoolean(page.Attribute("showOrNot").Value)
                                                   }).ToList();
                // Adds the pages one at a time, so the observable collection raises one change per
                // page.
                listWebPages.ForEach(page => { allWebPages.Add(page); });
            }
            catch (Exception)
            {
                StatusLabel = "Can not read config file...";
            }
        }
        #endregion

        #region Function - get Client ID
        /// <summary>
        /// Runs on its own background thread started by the constructor and polls every 600 ms
        /// until the thread is aborted or the process ends. Controls are only touched through
        /// Dispatcher.Invoke because this code is off the UI thread.
        /// </summary>
        public void checkClientID()
        {
            while (true)
            {
                // Both ViewModelG flags must be true. The tools tab is selected on the UI thread,
                // and backToToolsTab is cleared so that each request switches tabs only once.
                // UpdateSSLDone is left as it is.
                if(ViewModelG.UpdateSSLDone && ViewModelG.backToToolsTab)
                {
                    Dispatcher.Invoke(new Action(()=>{
                        toolsTab.IsSelected = true;
                        ViewModelG.backToToolsTab = false; 
                    }));
                }
                

                // Re-reads the ID on every pass, so a changed INI file or registry value shows up
                // within about 600 ms.
                ClientID = FindDesktopClientID();
                // For a 32-bit process on 64-bit Windows, ProgramFiles resolves to the x86 Program
                // Files folder.
                string programFile_x86_Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                Version latestVerCheck = new Version(ViewModel.SSLVersion);
                
                // A static flag of ChangePermisionsClass decides whether the installed DLL is
                // inspected at all.
                if (ChangePermisionsClass.isSSLExists)
                {
                    try
                    {
                        // GetAssemblyName reads the version from the file's metadata. A missing
                        // file, or one that is not a managed assembly, throws and is handled by
                        // the catch below.
                        CurrentVerSSL = string.Format("{0}", AssemblyName.GetAssemblyName(Path.Combine(programFile_x86_Path, "Galileo\\SSL\\GalileoSSLClientLibrary.dll")).Version);
                        if(latestVerCheck > new Version(CurrentVerSSL))
                        {
                            Dispatcher.Invoke(new Action(() => { UpdateSSLButton.IsEnabled = true; }));
                        }
                        else
                        {
                            Dispatcher.Invoke(new Action(() => { UpdateSSLButton.IsEnabled = false; }));
                        }
                    }
                    catch (Exception)
                    {
                        // An unreadable version is handled like an outdated one, so updating stays
                        // possible.
                        CurrentVerSSL = "Version can not be read";
                        Dispatcher.Invoke(new Action(() => { UpdateSSLButton.IsEnabled = true; }));
                    }
                }
                else
                {
                    // Without the DLL, the button is enabled so that an install can be started.
                    CurrentVerSSL = "Not installed";
                    Dispatcher.Invoke(new Action(() => { UpdateSSLButton.IsEnabled = true; }));
                }
                // Sets the poll interval. The Dispatcher.Invoke calls above block, so each pass
                // also waits for the UI thread.
                Thread.Sleep(600);
            }
        }
        #endregion

        #region For open links, post and some others things
        /// <param name="sender">Object which is sending a message</param>
        /// <param name="e">Arguments of message send</param>
        private void w_Loaded(object sender, RoutedEventArgs e)
        {
            // Creates one TabItem per configured page. Each WebBrowser starts navigating at once,
            // including on collapsed tabs.
            if (allWebPages.Count != 0)
            {
                foreach (var item in allWebPages)
                {
                    TabItem tabItem = new TabItem();
                    tabItem.MaxHeight = Convert.ToDouble(item.maxHeight);
                    tabItem.MaxWidth = Convert.ToDouble(item.maxWidth);
                    tabItem.Header = item.tabName;
                    // A hidden page still gets a tab and a loaded browser; only its header is
                    // collapsed.
                    if (item.showOrNot == false)
                        tabItem.Visibility = Visibility.Collapsed;
                    WebBrowser webPage = new WebBrowser();
                    // new Uri throws on a relative or malformed link, which stops the loop for the
                    // remaining pages.
                    webPage.Navigate(new Uri(item.webPageLink));

                    tabItem.Content = webPage;
                    // The "tab" style must exist in the resources, because FindResource throws
                    // when a key is not found.
                    tabItem.Style = (Style)FindResource("tab");

                    // The handler is attached once per page, so with three pages it runs three
                    // times per selection, and each run writes the same two values.
                    tabControl.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(TabControl_SelectionChanged);
                    tabControl.Items.Add(tabItem);
                }
            }
        }

        /// <summary>
        /// Mode scale, dynamics size for tabs
        /// </summary>
        /// <param name="sender">Object which is sending a message</param>
        /// <param name="e">Arguments of message send</param>
        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Expects the selected item to be a TabItem; the bound size properties then follow the
            // selected tab's own limits.
            MaxHeightTab = (tabControl.SelectedItem as TabItem).MaxHeight;
            MaxWidthTab = (tabControl.SelectedItem as TabItem).MaxWidth;
        }


        #endregion

        #region General settings methods

        //funkcja sprawdzająca czy ścieżka VPToolbaru istnieje w pliku.
        private bool CheckIsAppExists()
        {            
            // Needs VPTdoc to be loaded, otherwise Descendants is called on null.
            XDocument xdoc = VPTdoc;
            List<string> picturePath = new List<string>();
            xdoc.Descendants("Picture").ToList().ForEach(x => { picturePath.Add(x.Value); });
            // Returns true when the text of any Picture element contains picPath as a substring.
            return picturePath.Any(x => x.Contains(picPath));
        }

        //funkcja pobierająca ścieżki użytkowników
        private void GetAllUsersPaths()
        {
            // Searches every subfolder of the data directory; each match is one user's settings
            // file and becomes one row. Without the data directory there are no rows.
            if (!Directory.Exists(pathToGDSettings))
                return;
            // Searches recursively, so a file at any depth under the data directory becomes a row.
            String[] focalPointConfigFind = Directory.GetFiles(pathToGDSettings, "focalpoint.config.xml", SearchOption.AllDirectories);
            foreach (string s in focalPointConfigFind)
            {
                // Drops any path that contains this marker anywhere, including in a folder name.
                if (!s.Contains("FPVP320SAVE"))
                {
                    // Appends to the list; Initialize_GD_Switcher creates a new list first, so a
                    // refresh does not duplicate rows.
                    allPaths.Add(s);
                }
            }
            // DrawControls reverses the list again, so the rows end up in the order that GetFiles
            // returned.
            allPaths.Reverse();
        }

        private void Initialize_GD_Switcher()
        {
            // A fresh list on every call, including calls from refresh_Click.
            allPaths = new List<string>();
            // Helper parses the INI file; GetINISetting then returns the values by section and
            // key.
            Helper h = new Helper();
            try
            {
                h.IniParser(@"C:\Windows\win.ini");
                pathToGDSettings = h.GetINISetting("Focalpoint", "DATADIR");
                swDirPath = h.GetINISetting("Focalpoint", "SWDIR");
            }
            catch (Exception ex)
            {
                // After a failure, swDirPath and pathToGDSettings keep their earlier values, which
                // are null on the first run.
                StatusLabel ="Unable to read the win.ini file...";
                System.Windows.MessageBox.Show("Unable to read the win.ini file...\r\n" + ex.ToString());
            }
            // When swDirPath is null, nothing is gathered or drawn and the row arrays stay unset,
            // which saveButton_Click then meets as an exception.
            if (swDirPath != null)
            {
                // picPath is the image path that CheckIsAppExists looks for among the Picture
                // entries.
                picPath = Path.Combine(swDirPath, "Content\\Toolbar Artwork\\viewSwitcher.bmp");
                VPToolbarPath = Path.Combine(swDirPath, "VPToolbar.xml");
                //sprawdzenie czy plik istnieje
                try
                {
                    // A failed load only sets the status; the user rows are still gathered and
                    // drawn.
                    VPTdoc = XDocument.Load(VPToolbarPath);
                }
                catch (Exception)
                {
                    StatusLabel = "It's problem with read VPToolbar.xml";
                }
                // Paths must be gathered before DrawControls, which sizes everything from
                // allPaths.Count.
                GetAllUsersPaths();
                DrawControls();
            }
        }

        private void DrawControls()
        {
            try
            {
                // Removes the previous controls before new ones are added.
                content.Children.Clear();

                // With no settings files, count is 0 and only the three columns are added.
                count = allPaths.Count;
                // Undoes the Reverse done in GetAllUsersPaths.
                allPaths.Reverse();
                // One Auto row per file, and three Auto columns: the name label, the first radio
                // and the second radio.
                RowDefinition[] gridRow = new RowDefinition[count];
                ColumnDefinition[] gridCol = new ColumnDefinition[3];

                for (int i = 0; i < count; i++)
                {
                    gridRow[i] = new RowDefinition();

                    content.RowDefinitions.Add(gridRow[i]);
                    gridRow[i].Height = (GridLength)converter.ConvertFromString("Auto");
                }
                for (int i = 0; i < 3; i++)
                {
                    gridCol[i] = new ColumnDefinition();
                    content.ColumnDefinitions.Add(gridCol[i]);
                }
                gridCol[0].Width = (GridLength)converter.ConvertFromString("Auto");
                gridCol[1].Width = (GridLength)converter.ConvertFromString("Auto");
                gridCol[2].Width = (GridLength)converter.ConvertFromString("Auto");


                userNameLabel = new Label[count];
                userRadioBFalse = new RadioButton[count];
                userRadioBTrue = new RadioButton[count];

                int k = 0;
                while (k < count)
                {
                    userRadioBTrue[k] = new RadioButton();
                    userRadioBTrue[k].FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    // The Tag carries the file path; saveButton_Click reads it from this first
                    // radio of each row.
                    userRadioBTrue[k].Tag = allPaths[k];
                    // GroupName "grupa" plus the index, for example "grupa2", makes the two radios
                    // of one row exclusive without linking them to other rows.
                    userRadioBTrue[k].GroupName = "grupa" + k;
                    userRadioBTrue[k].Content = "Focalpoint   ";
                    userRadioBTrue[k].VerticalAlignment = VerticalAlignment.Center;
                    // ReadXmlConfig is called once here and once for the second radio; for an
                    // unchanged file the results complement each other, so exactly one radio is
                    // checked. An unreadable file checks the second one.
                    if (ReadXmlConfig(allPaths[k]))
                    { userRadioBTrue[k].IsChecked = true; }

                    userRadioBFalse[k] = new RadioButton();
                    userRadioBFalse[k].FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    userRadioBFalse[k].GroupName = "grupa" + k;
                    userRadioBFalse[k].Content = "Viewpoint   ";
                    userRadioBFalse[k].VerticalAlignment = VerticalAlignment.Center;
                    if (!ReadXmlConfig(allPaths[k]))
                    { userRadioBFalse[k].IsChecked = true; }
                    userRadioBFalse[k].Tag = allPaths[k];

                    Grid.SetRow(userRadioBTrue[k], k);
                    Grid.SetRow(userRadioBFalse[k], k);
                    Grid.SetColumn(userRadioBFalse[k], 2);
                    Grid.SetColumn(userRadioBTrue[k], 1);
                    content.Children.Add(userRadioBTrue[k]);
                    content.Children.Add(userRadioBFalse[k]);


                    userNameLabel[k] = new Label();
                    userNameLabel[k].HorizontalAlignment = HorizontalAlignment.Right;
                    userNameLabel[k].VerticalContentAlignment = VerticalAlignment.Top;
                    // A settings file directly under a folder named WSTN gets a fixed label;
                    // otherwise the label shows its folder name.
                    if (GetFileFolder(allPaths[k]) == "WSTN")
                    {
                        userNameLabel[k].Content = "General settings*: ";
                    }
                    else
                    {
                        userNameLabel[k].Content = GetFileFolder(allPaths[k]) + ": ";
                    }
                    userNameLabel[k].FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    Grid.SetRow(userNameLabel[k], k);
                    Grid.SetColumn(userNameLabel[k], 0);
                    content.Children.Add(userNameLabel[k]);
                    k++;
                }
            }
            catch (Exception)
            {
                // Any exception stops the loop; rows that were already added stay on screen.
                StatusLabel = "Problem with printing layout...";
            }
        }

        /// <summary>
        /// Returns the name of the file's parent folder: C:\data\USER1\a.xml gives C:\data\USER1
        /// and then USER1. With no backslash, LastIndexOf returns -1, so the whole string is
        /// returned.
        /// </summary>
        private string GetFileFolder(string path)
        {
            string dirPath = Path.GetDirectoryName(path);
            return dirPath.Substring(dirPath.LastIndexOf("\\") + 1);
        }
        private void saveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool ok = false;
            // &= does not short-circuit, so every file is still written after a failure, but the
            // result stays false once any file fails.
            bool allSaved = true;
            try
            {
                // Only the first radio of each row is read; an unchecked one means its partner is
                // checked, so it maps to "false". A file that cannot be read is passed over.
                foreach (RadioButton rb in userRadioBTrue)
                {
                    // IsChecked is a nullable bool; a null value makes the cast throw, and the
                    // catch below handles it.
                    if ((bool)rb.IsChecked)
                    {
                        allSaved &= ChangeSettings(rb.Tag.ToString(), "focalpoint");
                    }
                    else
                    {
                        allSaved &= ChangeSettings(rb.Tag.ToString(), "viewpoint");
                    }
                }
                ok = allSaved;
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so later files keep their old setting and ok stays
                // false.
                System.Windows.MessageBox.Show(ex.ToString());
                StatusLabel = "There is a problem with config file :-/";
            }
            notUI.Text = "";
            notUI.Text = ok ? "Changes have been saved" : "Some problems occured while saving changes";
        }


        private bool ReadXmlConfig(string path)
        {
            XDocument xdoc = null;
            try
            {
                xdoc = System.Xml.Linq.XDocument.Load(path);
            }
            catch (Exception)
            {
                // Only the load is guarded. A file without a partitions element or visible
                // attribute throws to the caller, and a value other than true or false (case is
                // ignored) makes Convert.ToBoolean throw.
                StatusLabel = "There is a problem with read config file :-P";
            }
            // The partitions element's visible attribute decides the mode: true selects the first
            // radio, false (or an unreadable file) the second.
            return xdoc != null && Convert.ToBoolean(xdoc.Root.Element("partitions").Attribute("visible").Value);
        }
        /// <summary>
        /// Loads the file and sets the partitions element's visible attribute to "true" or "false",
        /// depending on which of the two mode strings was passed. It returns whether the file could
        /// be loaded, while save errors propagate to saveButton_Click.
        /// </summary>
        private bool ChangeSettings(string path, string mode)
        {
            XDocument xdoc = null;
            try
            {
                xdoc = System.Xml.Linq.XDocument.Load(path);
            }
            catch (Exception)
            {
                StatusLabel = "There is a problem with modify config file :-P";
            }
            string modVar = null;
            if (mode.Equals("focalpoint"))
            {
                modVar = "true";
            }
            // Any other mode string leaves modVar null, and SetAttributeValue with null removes
            // the attribute instead of setting it.
            if (mode.Equals("viewpoint"))
            {
                modVar = "false";
            }
            if (xdoc != null)
            {
                xdoc.Root.Element("partitions").SetAttributeValue("visible", modVar);
                xdoc.Save(path);
            }
            return xdoc != null;
        }

        /// <summary>
        /// Force-kills three processes by image name, then starts the program from swDirPath. The
        /// cmd &amp; operator runs each step even when an earlier taskkill fails because that
        /// process is not running.
        /// </summary>
        private void restart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            runCommand("taskkill /f /im \"hcmmux.exe\" & taskkill /f /im \"viewpointlistener.exe\" & taskkill /f /im \"viewpoint.exe\" & start \"\" \"" + Path.Combine(swDirPath, "viewpoint.exe") + "\"");
        }

        /// <summary>
        /// Runs the command through cmd /C in a hidden window and returns without waiting. Dispose
        /// only releases this object's handle and leaves the started process running.
        /// </summary>
        private void runCommand(string command)
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C " + command;
            process.StartInfo = startInfo;
            process.Start();
            process.Dispose();
        }

        private void open_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // In cmd's start, the empty quoted string is the window title; without it, the quoted
            // program path would be taken as the title.
            runCommand("start \"\" \"" + Path.Combine(swDirPath, "viewpoint.exe") + "\"");
        }

        private void AddDir(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }
        }
        #endregion
        #region Top menu buttons events funcion 

        private void MouseDown_Press(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is down and throws otherwise.
            DragMove();
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The polling thread never leaves its loop, so it is stopped here before Shutdown.
            checkClientIDThread.Abort();
            // Shutdown ends the application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }

        private void Min_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Re-initializes the tools tab's object and then rebuilds the user rows from a fresh scan
        /// of the settings files.
        /// </summary>
        private void refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            permisionClassObject.ReRunConstructor();
            Initialize_GD_Switcher();
        }
        #endregion

        #region FindDesktopClientID methos
        /// <summary>
        /// Funkcja pobiera ClienID na 3 sposoby (3 miejsca na dysku).
        /// </summary>
        public static string FindDesktopClientID()
        {
            // Static and touches no controls, so the polling thread calls it directly. The loop
            // body runs exactly once because it ends in break.
            string clientID = null;
            try
            {
                while (true)
                {

                    StringBuilder lpBuffer = new StringBuilder(256);
                    // Reads the machine directory from win.ini; when the key is missing, the given
                    // default is copied into the 256-character buffer.
                    GetProfileString("Focalpoint", "MACHINEDIR", @"C:\FP\MACHINE", lpBuffer, 256);

                    StringBuilder result1 = new StringBuilder(64);
                    // The StringBuilder is concatenated through its ToString. A missing key yields
                    // "", and a result holds at most 63 characters.
                    GetPrivateProfileString("General Info", "Client Identifier", "", result1, 64, lpBuffer + @"\fptcd.ini");
                    clientID = result1.ToString();

                    if (clientID == null || clientID.Length == 0)
                    {

                        StringBuilder result2 = new StringBuilder(64);
                        // Second source, used only when the first file produced an empty ID.
                        GetPrivateProfileString("DefaultConnection", "Client Identifier", "", result2, 64, lpBuffer + @"\dat32com.ini");
                        clientID = result2.ToString();

                    }

                    if (clientID == null || clientID.Length == 0)
                    {
                        Microsoft.Win32.RegistryKey LM = Microsoft.Win32.Registry.LocalMachine;
                        // OpenSubKey returns null for a missing key; the following GetValue then
                        // throws, and the empty catch takes over.
                        Microsoft.Win32.RegistryKey fpServerKey = LM.OpenSubKey("SOFTWARE\\Galileo International\\Focalpoint Document Production Server\\CurrentVersion");
                        // A value that is not a string becomes null through the as cast.
                        clientID = fpServerKey.GetValue("ClientID", "") as string;
                        fpServerKey.Close();
                    }

                    break;

                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even after an exception, so callers always receive a non-empty string.
                if (clientID == null || clientID.Length == 0)
                {

                    clientID = "CID_Not_Found";
                }
            }
            return clientID;
        }
        #endregion

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the text box hides the permission tag.
            permisionTag.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sets the value child of the first setting with the given name to "True", then saves the
        /// document to a config file under ViewModel.programFilesPath. The named setting must
        /// exist, because FirstOrDefault returns null when nothing matches.
        /// </summary>
        private void autoRunSmart_Checked(object sender, RoutedEventArgs e)
        {
            if(ViewModelG.smartpointSettingsDoc != null)
            {
                ViewModelG.smartpointSettingsDoc.Descendants("Travelport.Smartpoint.Properties.Settings")
                                                  .Elements("setting").Where(a => a.Attribute("name").Value == "LaunchWithGalileoDesktop").FirstOrDefault()
                                                  .SetElementValue("value", "True");
                ViewModelG.smartpointSettingsDoc.Save(Path.Combine(ViewModel.programFilesPath, "Travelport\\Smartpoint\\Travelport.Smartpoint.exe.config"));
            }
        }

        /// <summary>
        /// The same change as autoRunSmart_Checked, writing "False" instead.
        /// </summary>
        private void autoRunSmart_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ViewModelG.smartpointSettingsDoc != null)
            {
                ViewModelG.smartpointSettingsDoc.Descendants("Travelport.Smartpoint.Properties.Settings")
                                                  .Elements("setting").Where(a => a.Attribute("name").Value == "LaunchWithGalileoDesktop").FirstOrDefault()
                                                  .SetElementValue("value", "False");
                ViewModelG.smartpointSettingsDoc.Save(Path.Combine(ViewModel.programFilesPath, "Travelport\\Smartpoint\\Travelport.Smartpoint.exe.config"));
            }
        }

        private void instStatusInfoTB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Scrolls to the newest text each time the status text changes; UpdateLayout applies
            // the new scroll position at once.
            sb1.ScrollToEnd();
            sb1.UpdateLayout();
        }

        private void GDstatusInfoTBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The same scrolling for the second status box.
            sb_GD.ScrollToEnd();
            sb_GD.UpdateLayout();
        }

       
        #endregion
    }
}
