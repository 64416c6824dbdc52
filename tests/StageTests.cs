/*
 * Starts the built SMInstallerHelper.exe under mono once per case, as the installer does, in a
 * scratch environment (HOME, TMPDIR and MONO_REGISTRY_PATH in a temp folder, stubs/ first on
 * PATH), then checks the files, the registry files and what the stand-ins did.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace SMInstallerHelper.Tests
{
    /// <summary>
    /// Each test runs the helper as a separate mono process and then inspects the files it left.
    /// xUnit makes a fresh instance for every test, so each test gets its own fRoot, and Dispose
    /// cleans up after it.
    /// </summary>
    public class StageTests : IDisposable
    {
        private const string ProdId = "{11111111-2222-3333-4444-555555555555}";
        /// <summary>
        /// Ends in a backslash so that a record's braced id can be appended directly to form a
        /// subkey path.
        /// </summary>
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string ProductsKey = @"Software\Classes\Installer\Products\";
        private const string TrayKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify";

        /// <summary>
        /// The helper under test is expected to be copied next to the test assembly.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SMInstallerHelper.exe");
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// This folder is the test process's real common data folder and is not inside fRoot. That
        /// is why the constructor and Dispose both clear the folders the stages write there.
        /// </summary>
        private static readonly string Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs from sharing a scratch root.
        /// </summary>
        private readonly string fRoot = Path.Combine(Path.GetTempPath(), "smih-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly, because FolderGuard_RefusesProfileFolderButAllowsProductFolder points it
        /// at a different folder before calling Run or Hkcu, which both read it.
        /// </summary>
        private string fHome;

        public StageTests()
        {
            fHome = Path.Combine(fRoot, "home");
            Directory.CreateDirectory(fHome);
            Directory.CreateDirectory(Path.Combine(fRoot, "tmp"));
            // Clears leftovers from earlier runs, so a file a stage should have deleted cannot
            // pass only because it was never there.
            RemoveSharedFolders();
        }

        public void Dispose()
        {
            RemoveSharedFolders();
            // The recursive delete also removes the file registry under reg and any home folder a
            // test chose inside fRoot.
            Directory.Delete(fRoot, true);
        }

        [Fact]
        public void PreInstall_RemovesEngineRecordsAndEarlierProductsRecordsOnly()
        {
            string db = Touch(Path.Combine(Shared, "Phoenix360", "TalneniaDB.idb"));
            SetValues(Hklm(Uninstall + "{D4A6E342-907C-4CEF-96CC-FC2F4990DC9C}"), "DisplayName", "engine");
            SetValues(Hklm(Uninstall + "{1E5E7177-5156-4541-B8D5-B0C7E9064329}"), "DisplayName", "SafePC");
            SetValues(Hklm(ProductsKey + "BC5BCD94B53241A4DBE8E1F91C0B13C1"), "ProductName", "earlier");
            // The current id still has an uninstall record, so WinZap must leave its records.
            SetValues(Hklm(Uninstall + ProdId), "DisplayName", "current");
            SetValues(Hklm(ProductsKey + "11111111222233334444555555555555"), "ProductName", "current");
            SetValues(Hklm(ProductsKey + "A4DABD13D6ABD9F4A80BF2C6B760214A"), "ProductName", "engine");
            // The engine's service tool, named by its Windows path and found on PATH through CMD.EXE.
            string tool = Touch(Path.Combine(fRoot, "bin", @"C:\Program Files\Common Files\Commtouch\AntiVirus5\vseqrts.exe"));
            File.WriteAllText(tool, "#!/bin/sh\nprintf '%s' \"$*\" > \"" + Path.Combine(fRoot, "tool.txt") + "\"\n");
            // Waits for chmod to finish so the script is executable before the helper looks for
            // it.
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();

            Run("-preinstall", "-prodid", ProdId);

            Assert.False(File.Exists(db));
            Assert.False(Directory.Exists(Hklm(Uninstall + "{D4A6E342-907C-4CEF-96CC-FC2F4990DC9C}")));
            Assert.False(Directory.Exists(Hklm(Uninstall + "{1E5E7177-5156-4541-B8D5-B0C7E9064329}")));
            // The helper's log in its temp folder must name the removed engine record's id.
            Assert.Contains("D4A6E342", File.ReadAllText(TempFile("AVEngineUnisntLog.txt")));
            Assert.False(Directory.Exists(Hklm(ProductsKey + "BC5BCD94B53241A4DBE8E1F91C0B13C1")));
            Assert.True(Directory.Exists(Hklm(ProductsKey + "11111111222233334444555555555555")));
            Assert.False(Directory.Exists(Hklm(ProductsKey + "A4DABD13D6ABD9F4A80BF2C6B760214A")));
            Assert.Equal("/remove", File.ReadAllText(Path.Combine(fRoot, "tool.txt")));
        }

        [Fact]
        public void PostInstall_RecordsTheInstallWithTheEntitlementValues()
        {
            SetValues(Hklm(@"Software\Phoenix360\entinf\SystemMechanic\PrivacyGuardian"), "epi", "SM-EPI", "eeci", "EC-7");
            // Read from the built assembly, so the expected record follows whatever version the
            // helper carries.
            string version = FileVersionInfo.GetVersionInfo(Exe).ProductVersion;

            // The epi value becomes p and eeci becomes b. Single also asserts that exactly one
            // line was recorded.
            Assert.Equal("p=SM-EPI v=" + version + " b=EC-7 t=1", RunWithRecords().Single());
        }

        [Fact]
        public void PostInstall_FallsBackWithoutKeyAndEndsWithoutService()
        {
            // With no entitlement key, p falls back to a fixed name and b is empty.
            string record = RunWithRecords().Single();
            Assert.StartsWith("p=PrivacyGuardian v=", record);
            Assert.EndsWith(" b= t=1", record);

            // A port that was just released, with no service on it, so the helper's request fails.
            // Run still requires the stage to exit within its timeout.
            int port = FreePort();
            Run(new[] { "-postinstall" }, "http://127.0.0.1:" + port);
            Assert.Contains("Web Exception", File.ReadAllText(TempFile("InstallLog_SMInstallerHelper.txt")));
        }

        [Fact]
        public void PostUninstall_RemovesGovernorDataAndClearsTrayCacheWithMarker()
        {
            Touch(Path.Combine(fHome, "talneniaGovernor", "x.txt"));
            Touch(Path.Combine(Shared, "talneniaGovernor", "x.txt"));
            SetValues(Hklm(@"Software\talnenia\Governor"), "a", "1");
            // Two stream values that the stage may clear, plus one unrelated value that must
            // always remain.
            SetValues(Hkcu(TrayKey), "IconStreams", "AQID", "PastIconsStream", "AQID", "Other", "keep");
            Touch(TempFile(Path.Combine("install", "canclearcache.txt")));

            Run("-postuninstall", "-prodid", ProdId);

            Assert.False(Directory.Exists(Path.Combine(fHome, "talneniaGovernor")));
            Assert.False(Directory.Exists(Path.Combine(Shared, "talneniaGovernor")));
            Assert.False(Directory.Exists(Hklm(@"Software\talnenia\Governor")));
            // Only the unrelated value is left, so the stage removed named values and did not
            // delete the whole key.
            Assert.Equal(new[] { "Other" }, ValueNames(Hkcu(TrayKey)));
        }

        [Fact]
        public void PostUninstall_LeavesTrayCacheWithoutMarker()
        {
            // Same tray value but no marker file, so the stage must leave it untouched.
            SetValues(Hkcu(TrayKey), "IconStreams", "AQID");

            Run("-postuninstall", "-prodid", ProdId);

            Assert.Equal(new[] { "IconStreams" }, ValueNames(Hkcu(TrayKey)));
        }

        [Fact]
        public void PreUpdate_EndsProductProcessesAndDeletesDatabase()
        {
            // The fake processes carry the product process names that the stage ends by name.
            Process app = StartNamed("SystemMechanic.exe");
            Process agent = StartNamed("talneniaAgent.exe");
            string db = Touch(Path.Combine(Shared, "Phoenix360", "TalneniaDB.idb"));

            Run("-preupdate");

            // Five seconds for each process to be ended before the test fails.
            Assert.True(app.WaitForExit(5000));
            Assert.True(agent.WaitForExit(5000));
            Assert.False(File.Exists(db));
        }

        [Fact]
        public void ACPreInstall_OnlyLogs()
        {
            Run("-acpreinstall");

            Assert.Contains("ACPreInstall has nothing to do", File.ReadAllText(TempFile("InstallLog_SMInstallerHelper.txt")));
        }

        [Fact]
        public void ACPostUninstall_RemovesProductFoldersAndKeys()
        {
            string target = Path.Combine(fRoot, "app");
            Touch(Path.Combine(target, "System Mechanic", "a.txt"));
            Touch(Path.Combine(Shared, "Phoenix360", "b.txt"));
            Touch(Path.Combine(fHome, "Phoenix360", "c.txt"));
            SetValues(Hklm(@"Software\" + ProdId + @"\install"), "SMX_TARGETDIR", target);
            SetValues(Hklm(@"Software\talnenia\entinf"), "eak", "K");

            Run("-acpostuninstall", "-prodid", ProdId);

            Assert.False(Directory.Exists(Path.Combine(target, "System Mechanic")));
            Assert.False(Directory.Exists(Path.Combine(Shared, "Phoenix360")));
            Assert.False(Directory.Exists(Path.Combine(fHome, "Phoenix360")));
            Assert.False(Directory.Exists(Hklm(@"Software\" + ProdId + @"\install")));
            Assert.False(Directory.Exists(Hklm(@"Software\talnenia")));
        }

        [Fact]
        public void Backup_CopiesUserDatabaseAndEntitlementToProductKey()
        {
            // Touch creates the folders and returns the path, which is then given content so the
            // copy can be compared.
            File.WriteAllText(Touch(Path.Combine(Shared, "talnenia", "TalneniaUserDB.idb")), "user data");
            SetValues(Hklm(@"Software\talnenia\entinf"), "epi", "SM", "eak", "K1", "eeci", "E1");

            Run("-backup");

            Assert.Equal("user data", File.ReadAllText(Path.Combine(Shared, "Phoenix360", "SystemMechanic", "TalneniaUserDB.idb")));
            // With epi "SM", eak and eeci are written to the product subkey.
            Assert.Equal("K1", GetValue(Hklm(@"Software\Phoenix360\entinf\SystemMechanic"), "eak"));
            Assert.Equal("E1", GetValue(Hklm(@"Software\Phoenix360\entinf\SystemMechanic"), "eeci"));
        }

        [Fact]
        public void Backup_PicksTargetByEpiAndFallsBackToPhoenixKey()
        {
            SetValues(Hklm(@"Software\talnenia\entinf"), "epi", "A50DE83F-EFEC-48D0-B4DC-3E98620FC509", "eak", "K1");
            Run("-backup");
            Assert.Equal("K1", GetValue(Hklm(@"Software\Phoenix360\entinf"), "eak"));
            Assert.Null(GetValue(Hklm(@"Software\Phoenix360\entinf\SystemMechanic"), "eak"));

            // No eak in the old key: the values come from Software\Phoenix360\entinf and, for
            // another epi, eak moves into the product subkey.
            SetValues(Hklm(@"Software\talnenia\entinf"), "epi", "OLD");
            SetValues(Hklm(@"Software\Phoenix360\entinf"), "epi", "SM", "eak", "K2", "eaeml", "m@x");
            Run("-backup");
            Assert.Equal("K2", GetValue(Hklm(@"Software\Phoenix360\entinf\SystemMechanic"), "eak"));
            Assert.Null(GetValue(Hklm(@"Software\Phoenix360\entinf"), "eak"));
        }

        [Fact]
        public void OnlyFirstArgumentPicksStageAndLastProdIdIsEmpty()
        {
            string db = Touch(Path.Combine(Shared, "Phoenix360", "TalneniaDB.idb"));
            // -prodid comes first, so no stage runs and the database file survives.
            Run("-prodid", ProdId, "-preinstall");
            Assert.True(File.Exists(db));

            SetValues(Hklm(@"Software\" + ProdId + @"\install"), "SMX_TARGETDIR", fRoot);
            Run("-acpostuninstall", ProdId, "-prodid");
            Assert.True(Directory.Exists(Hklm(@"Software\" + ProdId + @"\install")));
        }

        [Fact]
        public void FolderGuard_RefusesProfileFolderButAllowsProductFolder()
        {
            // The install folder is the profile folder itself, which the guard must refuse.
            fHome = Path.Combine(fRoot, "System Mechanic");
            Touch(Path.Combine(fHome, "keep.txt"));
            Touch(Path.Combine(fHome, "Phoenix360", "c.txt"));
            SetValues(Hklm(@"Software\" + ProdId + @"\install"), "SMX_TARGETDIR", fHome);

            Run("-acpostuninstall", "-prodid", ProdId);

            Assert.True(File.Exists(Path.Combine(fHome, "keep.txt")));
            Assert.False(Directory.Exists(Path.Combine(fHome, "Phoenix360")));
        }

        private void Run(params string[] args)
        {
            Run(args, null);
        }

        private void Run(string[] args, string proxy)
        {
            // Each argument is wrapped in double quotes, so values with spaces or braces reach the
            // helper as single arguments.
            var startInfo = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            startInfo.UseShellExecute = false;
            // Redirects the helper's profile, temp folder and Mono file registry into fRoot. Hkcu,
            // Hklm and TempFile read back from these same locations.
            startInfo.EnvironmentVariables["HOME"] = fHome;
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(fRoot, "tmp");
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(fRoot, "reg");
            // The stubs folder comes first so its commands are found before system ones. fRoot/bin
            // follows so the service tool from the pre-install test can be found.
            startInfo.EnvironmentVariables["PATH"] = Stubs + ":" + Path.Combine(fRoot, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Drops any inherited proxy, so only the proxy given by the caller reaches the helper.
            startInfo.EnvironmentVariables.Remove("http_proxy");
            if (proxy != null)
            {
                startInfo.EnvironmentVariables["http_proxy"] = proxy;
            }
            using (Process process = Process.Start(startInfo))
            {
                // The test fails if a stage runs for more than two minutes.
                Assert.True(process.WaitForExit(120000), "the stage did not end");
            }
        }

        /// <summary>
        /// Runs -postinstall through the records stand-in and returns the lines it recorded.
        /// </summary>
        private string[] RunWithRecords()
        {
            int port = FreePort();
            string records = Path.Combine(fRoot, "records.txt");
            // The script is given the port to listen on and the file to write the recorded lines
            // to.
            using (Process service = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Stubs, "records.py"), port, records)) { UseShellExecute = false }))
            {
                try
                {
                    // The helper must not start before the service accepts connections, or its
                    // request would fail like the one in
                    // PostInstall_FallsBackWithoutKeyAndEndsWithoutService.
                    WaitForPort(port);
                    // The proxy URL points at the service, so the helper's HTTP request reaches
                    // it.
                    Run(new[] { "-postinstall" }, "http://127.0.0.1:" + port);
                }
                finally
                {
                    // In finally so the service is stopped even when Run's assertion fails. The
                    // records file is read only after that.
                    service.Kill();
                }
            }
            return File.ReadAllLines(records);
        }

        private static Process StartNamed(string image)
        {
            // exec -a replaces bash with sleep and sets its argv[0] to the image name, so a search
            // by process name sees the product name.
            Process process = Process.Start(new ProcessStartInfo("bash", "-c \"exec -a " + image + " sleep 300\"") { UseShellExecute = false });
            string cmdline = "/proc/" + process.Id + "/cmdline";
            // Until bash execs, /proc/<pid>/cmdline still shows bash. This polls up to 50 times at
            // 100 ms and returns the process after about 5 seconds even if the name never appears.
            for (int i = 0; i < 50 && !(File.Exists(cmdline) && File.ReadAllText(cmdline).StartsWith(image)); i++)
            {
                Thread.Sleep(100);
            }
            return process;
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port. Stopping the listener releases it for the
            // caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Tries to connect every 100 ms. The filter stops catching once i reaches 100, so
            // after about 10 seconds the SocketException escapes and fails the test.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private string Hklm(string keyPath)
        {
            // Maps a key path to its folder by lowercasing it and turning backslashes into
            // slashes. For example, Software\talnenia\Governor becomes
            // <fRoot>/reg/LocalMachine/software/talnenia/governor.
            return Path.Combine(fRoot, "reg", "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'));
        }

        private string Hkcu(string keyPath)
        {
            // Current-user keys live under the profile, which is fHome because Run sets HOME to
            // it.
            return Path.Combine(fHome, ".mono", "registry", "CurrentUser", keyPath.ToLowerInvariant().Replace('\\', '/'));
        }

        private string TempFile(string name)
        {
            // The helper's temp folder, where its logs and the install marker are kept.
            return Path.Combine(fRoot, "tmp", "Phoenix360", name);
        }

        /// <summary>
        /// Writes string values into a key of Mono's file registry, replacing the key's values.
        /// </summary>
        private static void SetValues(string keyFolder, params string[] namesAndValues)
        {
            // namesAndValues alternates name and value; an odd count throws
            // IndexOutOfRangeException on the last name. Values are XML-escaped, names are not.
            // For example, ("a", "1") gives <value name="a" type="string">1</value>.
            Directory.CreateDirectory(keyFolder);
            string values = "";
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                values += string.Format("<value name=\"{0}\"\ntype=\"string\">{1}</value>\n", namesAndValues[i], SecurityElement.Escape(namesAndValues[i + 1]));
            }
            File.WriteAllText(Path.Combine(keyFolder, "values.xml"), "<values>\n" + values + "</values>\n");
        }

        private static XElement[] Values(string keyFolder)
        {
            string file = Path.Combine(keyFolder, "values.xml");
            // A key with no values.xml yields an empty array. That makes GetValue return null and
            // ValueNames return nothing, which is what the null asserts rely on.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").ToArray() : new XElement[0];
        }

        private static string GetValue(string keyFolder, string name)
        {
            // If a name appears more than once, the first match wins.
            return Values(keyFolder).Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private static string[] ValueNames(string keyFolder)
        {
            return Values(keyFolder).Select(v => (string)v.Attribute("name")).ToArray();
        }

        private static string Touch(string file)
        {
            // Creates any missing parent folders first, so tests can place a file at any depth in
            // one call.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
            return file;
        }

        private static void RemoveSharedFolders()
        {
            // The three folders under the common data folder that the stages or tests write to.
            foreach (string folder in new[] { "Phoenix360", "talnenia", "talneniaGovernor" })
            {
                if (Directory.Exists(Path.Combine(Shared, folder)))
                {
                    Directory.Delete(Path.Combine(Shared, folder), true);
                }
            }
        }

        private static string FindStubs()
        {
            // Starts from the test binaries' folder and walks up to the first ancestor that
            // contains a stubs folder.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
