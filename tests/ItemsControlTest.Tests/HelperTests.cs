/*
 * Tests Helper's INI reading, its sum of HEAD sizes and its toolbar merge. They use temporary
 * files and a loopback HTTP server. Each test writes its own inputs under the temp folder.
 */
namespace ItemsControlTest.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Xunit;

    public class IniTests
    {
        [Fact]
        public void ReadsValuesRegardlessOfCaseAndGivesNullForMissingKeys()
        {
            string path = Path.GetTempFileName();
            // The spaced value is trimmed. The second DATADIR is ignored, because the first value
            // of a key wins.
            File.WriteAllLines(path, new[] { "; comment", "[Focalpoint]", "DATADIR = C:\\FP\\DATADIR\\ ", "DATADIR=second" });
            Helper helper = new Helper();
            helper.IniParser(path);

            Assert.Equal("C:\\FP\\DATADIR\\", helper.GetINISetting("focalpoint", "datadir"));
            Assert.Null(helper.GetINISetting("Focalpoint", "SWDIR"));
            Assert.Null(helper.GetINISetting("Other", "DATADIR"));
        }

        [Fact]
        public void MissingFileThrows()
        {
            // The GUID folder does not exist, so reading fails with DirectoryNotFoundException.
            // ThrowsAny accepts it because it derives from IOException.
            Assert.ThrowsAny<IOException>(() => new Helper().IniParser(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "win.ini")));
        }
    }

    public class GetSizeTests
    {
        [Fact]
        public void SumsServedSizesAndCountsEmptyAndFailingUrlsAsZero()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    // Exactly three requests arrive, because GetSize skips the empty URL before
                    // any request is made.
                    for (int i = 0; i < 3; i++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string name = context.Request.Url.AbsolutePath.Trim('/');
                        context.Response.StatusCode = name == "missing" ? 404 : 200;
                        context.Response.ContentLength64 = name == "a" ? 100 : name == "b" ? 23 : 0;
                        context.Response.Close();
                    }
                });

                // The result is 100 for "a", 0 for the empty URL, 0 for "missing" (the 404 makes
                // GetResponse throw), and 23 for "b", which totals 123.
                int size = new Helper().GetSize(new List<string> { prefix + "a", string.Empty, prefix + "missing", prefix + "b" });

                Assert.Equal(123, size);
            }
        }
    }

    /// <summary>
    /// Changes the working folder, so that the literal C:\Windows\win.ini path is a file here;
    /// these tests are kept in one class so that none runs beside another.
    /// </summary>
    public class AddButtonsTests : IDisposable
    {
        private readonly string oldDirectory = Directory.GetCurrentDirectory();

        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private readonly string toolbarPath;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh work folder,
        /// win.ini and toolbar that already holds old.bmp.
        /// </summary>
        public AddButtonsTests()
        {
            string swDir = Path.Combine(this.workDirectory, "swdir");
            Directory.CreateDirectory(swDir);
            File.WriteAllLines(Path.Combine(this.workDirectory, @"C:\Windows\win.ini"), new[] { "[Focalpoint]", "SWDIR=" + swDir });
            this.toolbarPath = Path.Combine(swDir, "VPToolbar.xml");
            new XDocument(new XElement("VPToolbar", Button("old.bmp"))).Save(this.toolbarPath);
            Directory.SetCurrentDirectory(this.workDirectory);
        }

        public void Dispose()
        {
            // The old working folder is restored before the work folder is deleted, so later tests
            // resolve relative paths as before.
            Directory.SetCurrentDirectory(this.oldDirectory);
            Directory.Delete(this.workDirectory, true);
        }

        [Fact]
        public void AddsNewEntriesOnceAndSkipsKnownPictures()
        {
            XDocument config = new XDocument(new XElement("config", new XElement("VPToolbar", Button("old.bmp"), Button("new.bmp"))));

            // The first call adds only new.bmp. The second finds both pictures present and adds
            // nothing, so the order stays old, new.
            new Helper().addButtons(config);
            new Helper().addButtons(config);

            Assert.Equal(new[] { "old.bmp", "new.bmp" }, XDocument.Load(this.toolbarPath).Descendants("Picture").Select(p => p.Value));
        }

        [Fact]
        public void DoesNothingWithoutToolbarFile()
        {
            // Loading the toolbar then throws inside addButtons and is caught, so no save
            // recreates the file.
            File.Delete(this.toolbarPath);

            new Helper().addButtons(new XDocument(new XElement("config", new XElement("VPToolbar", Button("new.bmp")))));

            Assert.False(File.Exists(this.toolbarPath));
        }

        private static XElement Button(string picture)
        {
            return new XElement("Button", new XElement("Picture", picture));
        }
    }
}
