namespace ItemsControlTest
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;

    public class Helper
    {
        private const string WinIniPath = @"C:\Windows\win.ini";

        private readonly Dictionary<string, Dictionary<string, string>> iniSections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads an INI file; throws when it cannot be read. Section and key names are matched
        /// regardless of case and the first value of a key wins, as Windows does.
        /// </summary>
        public void IniParser(string path)
        {
            string[] lines = File.ReadAllLines(path);
            this.iniSections.Clear();
            Dictionary<string, string> section = this.GetSection(string.Empty);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = this.GetSection(line.Substring(1, line.Length - 2).Trim());
                }
                else if (line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    string key = line.Substring(0, equals).Trim();
                    if (!section.ContainsKey(key))
                    {
                        section.Add(key, line.Substring(equals + 1).Trim());
                    }
                }
            }
        }

        public string GetINISetting(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            return this.iniSections.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : null;
        }

        public bool FileOrDirectoryExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Sums the sizes that the server states for the files, without downloading them. A file
        /// that cannot be sized counts 0.
        /// </summary>
        public int GetSize(List<string> urls)
        {
            long size = 0;
            foreach (string url in urls.Where(url => !string.IsNullOrEmpty(url)))
            {
                try
                {
                    WebRequest request = WebRequest.Create(url);
                    request.Method = "HEAD";
                    using (WebResponse response = request.GetResponse())
                    {
                        size += Math.Max(response.ContentLength, 0);
                    }
                }
                catch (Exception)
                {
                }
            }

            return (int)size;
        }

        /// <summary>
        /// Merges the config's VPToolbar entries into SWDIR\VPToolbar.xml. An entry whose Picture
        /// is already in the toolbar is skipped. Without win.ini, SWDIR, the toolbar file or the
        /// config's VPToolbar element nothing is changed.
        /// </summary>
        public void addButtons(XDocument config)
        {
            try
            {
                this.IniParser(WinIniPath);
                string swDirPath = this.GetINISetting("Focalpoint", "SWDIR");
                XElement buttons = config.Root.Element("VPToolbar");
                if (swDirPath == null || buttons == null)
                {
                    return;
                }

                // A missing toolbar file throws here and is passed over below.
                string toolbarPath = Path.Combine(swDirPath, "VPToolbar.xml");
                XDocument toolbar = XDocument.Load(toolbarPath);
                bool added = false;
                foreach (XElement button in buttons.Elements())
                {
                    string picture = button.Element("Picture").Value;
                    if (!toolbar.Descendants("Picture").Any(x => x.Value.Contains(picture)))
                    {
                        toolbar.Root.Add(new XElement(button));
                        added = true;
                    }
                }

                if (added)
                {
                    toolbar.Save(toolbarPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private Dictionary<string, string> GetSection(string name)
        {
            if (!this.iniSections.ContainsKey(name))
            {
                this.iniSections.Add(name, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }

            return this.iniSections[name];
        }
    }
}
