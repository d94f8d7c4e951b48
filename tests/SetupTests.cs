/*
 * Tests the setup program against a private registry store that MONO_REGISTRY_PATH points to, with
 * stub installers that append their command lines to the STUBS_LOG file. The constructor runs
 * before each test and wipes the registry, the log, the backup folder and Program's static tables,
 * so no test sees another's state. Helpers build fake program folders, uninstall and installer
 * registry entries, sleeping processes named like the utility, and capture the text of message
 * boxes. Most checks compare the logged command lines, the backup folder's files or the registry
 * after Program's methods return.
 */
using G_scanPCUtilitySetup;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // One class, so that the tests, which share the registry store, the temp folder and Program's
    // static fields, never run side by side. Run under stubs/run, which gives the stand-ins.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// The constructor recreates this key after wiping SOFTWARE, so it exists even in tests
        /// that add no uninstall entry.
        /// </summary>
        private const string UNINSTALL_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// The trailing backslash lets a product name be appended directly, as in USERDATA_KEY +
        /// "1".
        /// </summary>
        private const string USERDATA_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\";
        /// <summary>
        /// Used as the uninstall key's name; the full run expects msiexec /x to receive it in this
        /// lower-case form.
        /// </summary>
        private const string ENTRY_GUID = "{16155f18-21bf-4aff-8ae9-b6beccc6233a}";

        /// <summary>
        /// Static and set once, because child processes pick up STUBS_LOG from the environment they
        /// inherit.
        /// </summary>
        private static readonly string mstrLogFile;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string mstrTestDir = Path.Combine(Path.GetTempPath(), "SetupTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fixed path outside mstrTestDir, so the constructor deletes it to keep one test's
        /// backup from passing another test's asserts.
        /// </summary>
        private readonly string mstrBackupDir = Path.Combine(Path.GetTempPath(), "G-scan PC Utility");
        private readonly List<Process> mProcesses = new List<Process>();

        /// <summary>
        /// Runs before the first instance constructor, so the variables are set before any registry
        /// call or child process.
        /// </summary>
        static SetupTests()
        {
            // Mono reads the store's folder once, at the first registry call, so every test shares
            // this store and empties it first.
            string strDir = Path.Combine(Path.GetTempPath(), "SetupTests-" + Guid.NewGuid().ToString("N"));
            // Child processes inherit this variable, so the stubs and the separately started setup
            // read and write the same store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(strDir, "registry"));
            mstrLogFile = Path.Combine(strDir, "stubs.log");
            Environment.SetEnvironmentVariable("STUBS_LOG", mstrLogFile);
        }

        public SetupTests()
        {
            // Passing false means a missing SOFTWARE key raises no error, as on the first test.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY).Close();
            // Clears earlier runs' lines, so Log() returns only what this test started.
            File.Delete(mstrLogFile);
            if (Directory.Exists(mstrBackupDir) == true) Directory.Delete(mstrBackupDir, true);
            Directory.CreateDirectory(mstrTestDir);

            // Cleared before loading, so the table holds exactly the JPN messages even after a
            // test has cleared or filled it.
            Program.PCInstallDescTable.Clear();
            Program.LoadPCInstallDescTable("JPN");
            Program.mstrInstallLocation = "";
            Program.mstrInstallGuid = "";
            Program.mstrInstalledGscanUtilityInstallLocation.Clear();
        }

        public void Dispose()
        {
            // The sleepers run for 60 seconds; any still alive are killed so they don't outlast
            // the test.
            foreach (Process pr in mProcesses)
            {
                if (pr.HasExited == false) pr.Kill();
            }
            Directory.Delete(mstrTestDir, true);
        }

        [Fact]
        public void MessageTableHoldsTheMessagesThatTheRemovalShows()
        {
            Assert.Contains("583", Program.PCInstallDescTable.Keys);
            Assert.Contains("585", Program.PCInstallDescTable.Keys);
            Assert.NotEqual(Program.PCInstallDescTable["583"], Program.PCInstallDescTable["585"]);
        }

        [Fact]
        public void StartRemovesLastYearsVersionAndInstalls()
        {
            string strFolder = MakeProgramFolder("app");
            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1901", strFolder);
            SetMainFolder(strFolder);
            Process prUtility = StartProcessNamed("PCUTILV2");

            // The quotes keep an assembly path that contains spaces as one argument to mono.
            Process pr = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false });
            Assert.True(pr.WaitForExit(60000));

            Assert.Equal(0, pr.ExitCode);
            Assert.True(prUtility.HasExited);
            // Index 6 is the seventh line; in the template the merge test expects, "[USER]"
            // follows six lines of [Execute Config] and [Update Alarm].
            Assert.Equal("[USER]", File.ReadAllLines(Path.Combine(mstrBackupDir, "AMUtilConfig.ini"))[6]);
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(mstrBackupDir, "DownloadedServerVersion.dat")));
            // Expected order: last year's uninstaller, the msiexec removal, the new install, then
            // two runtime installers.
            Assert.Equal(new[]
            {
                "ISSSetup.exe /uninstall",
                "msiexec /qb!- /x " + ENTRY_GUID,
                "msiexec /i " + Path.Combine(Path.GetTempPath(), "G-scanPCUtilityInstall.msi"),
                "vcredist_x86.exe",
                "vcredist_x86.exe"
            }, Log());
        }

        [Fact]
        public void CloseAllPcUtilityAppsEndsOnlyTheListedPrograms()
        {
            Process prUtility = StartProcessNamed("PCUTILV2");
            Process prOther = StartProcessNamed("PCUTILV3");

            // The method is private and static, so it is called through reflection with no target
            // and no arguments.
            typeof(Program).GetMethod("CloseAllPcUtilityApps", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.True(prUtility.WaitForExit(5000));
            // PCUTILV3 is not a listed name, so it must still be sleeping.
            Assert.False(prOther.HasExited);
        }

        [Fact]
        public void InstalledVersionIsFoundByNamePublisherAndVersion()
        {
            string strFolder = MakeProgramFolder("app");
            SetMainFolder(strFolder);
            Assert.Equal(strFolder, Program.GetInstallLocation());

            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1901", "/elsewhere/");
            // Each AddUninstallEntry rewrites the same key, so the returns 1, 2 and 3 come from
            // one entry whose version, then publisher and location, change.
            Assert.Equal(1, Program.GetInstalledGscanPCUtilityInfo());
            Assert.Equal(ENTRY_GUID, Program.mstrInstallGuid);

            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1902", "/elsewhere/");
            Assert.Equal(2, Program.GetInstalledGscanPCUtilityInfo());

            // Another publisher's entry with no location takes SmartUpdate's MainFolder.
            AddUninstallEntry(ENTRY_GUID, "Other", "15.03.1901", "");
            Assert.Equal(3, Program.GetInstalledGscanPCUtilityInfo());
            Assert.Equal(strFolder, Program.mstrInstallLocation);

            SetValue(UNINSTALL_KEY + "\\" + ENTRY_GUID, "DisplayName", "G-scan Viewer");
            // Renaming the entry to another product makes the scan find nothing and return 0.
            Assert.Equal(0, Program.GetInstalledGscanPCUtilityInfo());
        }

        [Fact]
        public void SettingsBackupMergesKnownKeysIntoTheTemplate()
        {
            string strFolder = MakeProgramFolder("app", false);
            // Worked case: "NAME = A B" comes back as "NAME=AB", "Unknown=1" is dropped,
            // "Timer=30" replaces the template's value, and other template keys stay empty.
            File.WriteAllLines(strFolder + "pcutil/CFG/AMUtilConfig.ini", new[] { "[USER]", "NAME = A B", "Unknown=1", "[Update Alarm]", "Timer=30" });
            SetMainFolder(strFolder);

            // No uninstall entry is added here, and the folder holds no program file.
            Assert.True(Program.UnInstall());

            Assert.Equal(new[]
            {
                "[Execute Config]", "Gscan=FALSE", "TestPage = FALSE", "[Update Alarm]", "AlarmSet=FALSE", "Timer=30",
                "[USER]", "UserSerial=", "Password=", "SelectedSerial=", "NAME=AB", "PHONE=", "EMAIL=", "SHOP=", "ADDRESS=",
                "[Nation]", "Nation=JPN"
            }, File.ReadAllLines(Path.Combine(mstrBackupDir, "AMUtilConfig.ini")));
        }

        [Fact]
        public void LastYearsVersionIsRemoved()
        {
            string strFolder = MakeProgramFolder("app");
            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1901", strFolder);
            SetMainFolder(strFolder);

            Assert.True(Program.UnInstall());

            // The uninstaller is copied into the backup folder, and its run under /uninstall
            // deletes pcutil below MainFolder.
            Assert.True(File.Exists(Path.Combine(mstrBackupDir, "ISSSetup.exe")));
            Assert.False(Directory.Exists(strFolder + "pcutil"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY + "\\" + ENTRY_GUID));
        }

        [Fact]
        public void ProgramFileThatStaysShowsMessage583()
        {
            string strFolder = MakeProgramFolder("app");
            // The entry's location is another folder, so PCUTILV2.exe under MainFolder stays and
            // message 583 is shown.
            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1901", MakeProgramFolder("other"));
            SetMainFolder(strFolder);

            // Starting at true makes Assert.False prove that UnInstall returned false rather than
            // left the value unset.
            bool bResult = true;
            Assert.Equal(Program.PCInstallDescTable["583"], MessageShownDuring(() => bResult = Program.UnInstall()));
            Assert.False(bResult);
        }

        [Fact]
        public void FailedMsiexecRemovalEndsTheRemoval()
        {
            // msiexec cannot remove an entry whose key is not a product code, so the entry stays.
            string strFolder = MakeProgramFolder("app");
            AddUninstallEntry("InstallShield_" + ENTRY_GUID, "Elrelia", "15.03.1901", strFolder);
            SetMainFolder(strFolder);

            bool bResult = true;
            // A background thread with a 20 second join turns a hang into a failed assert, and
            // won't keep the test run alive.
            Thread th = new Thread(() => bResult = Program.UnInstall()) { IsBackground = true };
            th.Start();

            Assert.True(th.Join(20000));
            Assert.False(bResult);
        }

        [Fact]
        public void FailedRemovalEndsTheWatcher()
        {
            AddUninstallEntry(ENTRY_GUID, "Elrelia", "15.03.1901", MakeProgramFolder("other"));
            SetMainFolder(MakeProgramFolder("app"));
            Program.PCInstallDescTable.Clear();

            // Main takes no parameters, so Invoke gets null; the helper closes its message box so
            // the call returns.
            MessageShownDuring(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            Process prUtility = StartProcessNamed("PCUTILV2");
            // A sleeper started after Main returns must still be running a second later.
            Thread.Sleep(1000);

            Assert.False(prUtility.HasExited);
        }

        [Fact]
        public void InstallerDatabaseCopiesAreRemoved()
        {
            // The scan takes the products in the store's order; the first one it meets is another
            // program's, with no Publisher or InstallLocation.
            foreach (string strProduct in new[] { "1", "2", "3" }) Registry.LocalMachine.CreateSubKey(USERDATA_KEY + strProduct).Close();
            // The names are read back in the store's own order, so the test doesn't assume "1",
            // "2", "3".
            string[] strProducts = Registry.LocalMachine.OpenSubKey(USERDATA_KEY).GetSubKeyNames();
            SetValue(USERDATA_KEY + strProducts[0] + "\\InstallProperties", "DisplayName", "Runtime");

            string strPackage = Path.Combine(mstrTestDir, "other.msi");
            AddInstallerEntry(strProducts[1], "Other", "1.0.0", strPackage, "");
            AddInstallerEntry(strProducts[2], "Elrelia", "15.03.1901", "", mstrTestDir + "/");

            Assert.True(Program.UnInstall());

            // Sorted because the two runs' order isn't asserted; ordinally '/' sorts before '{',
            // so the package path comes first.
            Assert.Equal(new[] { "msiexec /qb!- /x " + strPackage, "msiexec /qb!- /x {16155F18-21BF-4AFF-8AE9-B6BECCC6233A}" }, Log().OrderBy(s => s, StringComparer.Ordinal));
            Assert.Null(Registry.LocalMachine.OpenSubKey(USERDATA_KEY + strProducts[1]));
        }

        [Fact]
        public void InstallerDatabaseCopyWhoseProgramTheUninstallerDeletesIsRemoved()
        {
            string strFolder = MakeProgramFolder("app");
            string strPackage = Path.Combine(mstrTestDir, "old.msi");
            // The entry has a package and points at MainFolder, so the uninstaller deletes pcutil
            // and msiexec then removes the package.
            AddInstallerEntry("1", "Elrelia", "15.03.1902", strPackage, strFolder);
            SetMainFolder(strFolder);

            Assert.True(Program.UnInstall());

            Assert.False(Directory.Exists(strFolder + "pcutil"));
            Assert.Equal(new[] { "ISSSetup.exe /uninstall", "msiexec /qb!- /x " + strPackage }, Log());
            Assert.Null(Registry.LocalMachine.OpenSubKey(USERDATA_KEY + "1"));
        }

        [Fact]
        public void InstallerDatabaseCopyWithNoPackageShowsMessage585()
        {
            // An Elrelia entry with an empty LocalPackage, which makes UnInstall show message 585
            // and return false.
            AddInstallerEntry("1", "Elrelia", "15.03.1902", "", mstrTestDir + "/");

            bool bResult = true;
            Assert.Equal(Program.PCInstallDescTable["585"], MessageShownDuring(() => bResult = Program.UnInstall()));
            Assert.False(bResult);
        }

        [Fact]
        public void InstallRunsTheRuntimesUnlessTheyAreInstalled()
        {
            string strInstall = "msiexec /i " + Path.Combine(Path.GetTempPath(), "G-scanPCUtilityInstall.msi");

            Program.Install();
            Assert.Equal(new[] { strInstall, "vcredist_x86.exe", "vcredist_x86.exe" }, Log());

            File.Delete(mstrLogFile);
            // Adding this one key is enough to skip both runtime installer runs, as the second log
            // shows.
            Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY + "\\{402ED4A1-8F5B-387A-8688-997ABF58B8F2}").Close();
            Program.Install();
            Assert.Equal(new[] { strInstall }, Log());
        }

        private string MakeProgramFolder(string strName, bool bWithProgram = true)
        {
            // The trailing "/" lets callers append "pcutil" directly.
            string strFolder = Path.Combine(mstrTestDir, strName) + "/";
            Directory.CreateDirectory(strFolder + "pcutil/BIN");
            Directory.CreateDirectory(strFolder + "pcutil/CFG");
            Directory.CreateDirectory(strFolder + "pcutil/VER");
            // With bWithProgram false, PCUTILV2.exe is left out and only the settings and version
            // files are written.
            if (bWithProgram == true) File.WriteAllText(strFolder + "pcutil/BIN/PCUTILV2.exe", "");
            File.WriteAllText(strFolder + "pcutil/CFG/AMUtilConfig.ini", "[USER]\nNAME=A\n");
            File.WriteAllText(strFolder + "pcutil/VER/DownloadedServerVersion.dat", "1.0");
            return strFolder;
        }

        // Closing the key writes it to disk, where the stand-ins read it.
        private static void SetValue(string strKey, string strName, string strValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
            {
                key.SetValue(strName, strValue);
            }
        }

        private static void SetMainFolder(string strFolder)
        {
            SetValue("SOFTWARE\\SmartUpdate", "MainFolder", strFolder);
        }

        private static void AddUninstallEntry(string strGuid, string strPublisher, string strVersion, string strLocation)
        {
            AddEntry(UNINSTALL_KEY + "\\" + strGuid, strPublisher, strVersion, strLocation, null);
        }

        private static void AddInstallerEntry(string strProduct, string strPublisher, string strVersion, string strPackage, string strLocation)
        {
            // An empty package writes no file, but LocalPackage is still set, to "".
            if (strPackage != "") File.WriteAllText(strPackage, "");
            AddEntry(USERDATA_KEY + strProduct + "\\InstallProperties", strPublisher, strVersion, strLocation, strPackage);
        }

        private static void AddEntry(string strKey, string strPublisher, string strVersion, string strLocation, string strPackage)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
            {
                key.SetValue("DisplayName", "G-scan PC Utility");
                key.SetValue("Publisher", strPublisher);
                key.SetValue("DisplayVersion", strVersion);
                key.SetValue("InstallLocation", strLocation);
                // Only AddUninstallEntry passes null, which leaves LocalPackage out of the key.
                if (strPackage != null) key.SetValue("LocalPackage", strPackage);
            }
        }

        private Process StartProcessNamed(string strName)
        {
            string strFile = Path.Combine(mstrTestDir, strName);
            // A copy of sleep under the wanted file name gives a process with that name; "60"
            // keeps it alive for a minute.
            File.Copy("/bin/sleep", strFile);
            Process pr = Process.Start(new ProcessStartInfo(strFile, "60") { UseShellExecute = false });
            mProcesses.Add(pr);
            return pr;
        }

        private static string[] Log()
        {
            // An empty array when no stub ran lets Assert.Equal compare against an empty
            // expectation.
            return File.Exists(mstrLogFile) == true ? File.ReadAllLines(mstrLogFile) : new string[0];
        }

        // Closes the first message box that the action shows, from a timer that the box's own
        // message loop runs, and returns its text (Mono's MessageBox form keeps it in msgbox_text).
        private static string MessageShownDuring(Action action)
        {
            string strMessage = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // With no form open yet, the tick returns and the timer tries again 200 ms
                    // later; if the action shows no box, the method returns null.
                    if (Application.OpenForms.Count == 0) return;
                    Form form = Application.OpenForms[0];
                    strMessage = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    form.Close();
                };
                timer.Start();
                action();
            }
            return strMessage;
        }
    }
}
