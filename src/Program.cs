using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace G_scanPCUtilitySetup
{
    /// <summary>
    /// All state is static; mbAppRunning is the only field touched by both the main thread and the
    /// process-killing thread, which otherwise uses only locals.
    /// </summary>
    static class Program
    {
        #region 상수 변수 정의
        /// <summary>
        /// Used both as the name of the temp subfolder for backups and extracted files and as the
        /// prefix of every message box title.
        /// </summary>
        private const string APPLICATION_NAME = "G-scan PC Utility";

        /// <summary>
        /// File name under the temp path where Install writes the embedded MSI before starting
        /// msiexec on it.
        /// </summary>
        private const string MSI_INSTALL_FILE_NAME = "G-scanPCUtilityInstall.msi";
        private const string PREV_VERSION_INSTALL_FILE_NAME = "G-scanPCUtilitySetup.exe";

        private const string PREV_VERSION_PRODUCT_CODE = "{16155F18-21BF-4AFF-8AE9-B6BECCC6233A}";
        private const string PREV_VERSION_PRODUCT_CODE1 = "{FCCB1212-6421-4026-AF24-4D71AE56E26A}";

        /// <summary>
        /// Removed with msiexec /x when GetInstalledGscanPCUtilityInfo classifies the install as
        /// code 3, whatever subkey name that lookup found.
        /// </summary>
        private const string APPLICATION_PRODUCT_CODE = "{E5964543-A76C-48EA-B414-9FDFD3C380DD}";
        private const string APPLICATION_UPGRADE_CODE = "{05A8E70E-6E66-46B5-9563-CDD86FE21087}";
        #endregion

        #region MSI Registry define
        /// <summary>
        /// Returns the Windows Installer state of a product code; Install treats any result other
        /// than INSTALLSTATE_DEFAULT as "not installed".
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        static extern INSTALLSTATE MsiQueryProductState(string product);

        /// <summary>
        /// Values follow the Windows Installer INSTALLSTATE codes; INSTALLSTATE_ADVERTISED and
        /// INSTALLSTATE_REMOVED share the value 1, so a comparison cannot tell them apart.
        /// </summary>
        public enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,  // use default, local or source
        }
        #endregion
        /// <summary>
        /// HKLM/HKCU 하이브 정의 
        /// HKEY's have values that are > 32bits in width
        /// so they are declared as UIntPtr
        /// </summary> 
        static class RegHive
        {
            /// <summary>
            /// Predefined root-key handle values, passed straight as hKey to RegOpenKeyEx;
            /// 0x80000002 is HKEY_LOCAL_MACHINE and 0x80000001 is HKEY_CURRENT_USER.
            /// </summary>
            public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
            public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        }

        /// <summary>
        /// 32/64비트 레지스트리 뷰에서 값 읽기
        /// </summary>
        static class RegistryWOW6432
        {
            /// <summary>
            /// Returns 0 on success and writes the opened handle into phkResult, which is declared
            /// here as an int.
            /// </summary>
            [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
            static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

            /// <summary>
            /// Releases a handle opened by RegOpenKeyEx; called only from the finally block below.
            /// </summary>
            [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
            static extern uint RegCloseKey(int hKey);

            /// <summary>
            /// Fills lpData with the value's data; lpcbData is the buffer size in bytes on input
            /// and the data size on output.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
            public static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref uint lpType, StringBuilder lpData, ref uint lpcbData);

            /// <summary>
            /// Reads through the 64-bit registry view by passing WOW64_64Key to the four-argument
            /// overload.
            /// </summary>
            public static string GetRegKey64(UIntPtr inHive, string inKeyName, string inPropertyName)
            {
                return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_64Key, inPropertyName);
            }

            /// <summary>
            /// Despite calling GetRegKey64, this passes WOW64_32Key, so a 64-bit Windows reads the
            /// 32-bit view of the key.
            /// </summary>
            public static string GetRegKey32(UIntPtr inHive, string inKeyName, string inPropertyName)
            {
                return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_32Key, inPropertyName);
            }

            /// <summary>
            /// Returns null only when the key cannot be opened; otherwise it returns the builder's
            /// text, which stays empty if the query writes nothing into it.
            /// </summary>
            public static string GetRegKey64(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string inPropertyName)
            {
                int hKey = 0;
                try
                {
                    // The access mask joins read access with the view flag, for example QueryValue
                    // 0x0001 | WOW64_32Key 0x0200 = 0x0201 for GetRegKey32.
                    uint nResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)in32or64key, out hKey);
                    if (nResult != 0) return null;

                    uint nType = 0;
                    // 1024 is the byte count handed to RegQueryValueEx, paired with a builder
                    // sized for 1024 characters.
                    uint nDataSize = 1024;
                    StringBuilder sbValue = new StringBuilder(1024);
                    RegQueryValueEx(hKey, inPropertyName, 0, ref nType, sbValue, ref nDataSize);
                    return sbValue.ToString();
                }
                finally
                {
                    // hKey stays 0 when the open failed, so only a real handle is closed; the
                    // finally block also runs after the early return of null.
                    if (hKey != 0) RegCloseKey(hKey);
                }
            }
        }

        /// <summary>
        /// SAM Values
        /// </summary>
        enum RegSAM
        {
            /// <summary>
            /// Access rights and WOW64 view flags for RegOpenKeyEx; this class uses only
            /// QueryValue, WOW64_32Key and WOW64_64Key.
            /// </summary>
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            /// <summary>
            /// 0x0200 selects the 32-bit registry view and 0x0100 the 64-bit view; OR-ing one of
            /// them into the mask picks the view regardless of this process's bitness.
            /// </summary>
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Maps each DESC node's Index attribute to its text in the chosen language; UnInstall
        /// reads keys "583" and "585", and the indexer throws KeyNotFoundException if loading left
        /// those keys out.
        /// </summary>
        public static Dictionary<string, string> PCInstallDescTable = new Dictionary<string, string>();
        /// <summary>
        /// The worker thread keeps killing processes while this is true; Main sets it to false to
        /// end that loop.
        /// </summary>
        static bool mbAppRunning = true;

        /// <summary>
        /// Install folder prefix; paths are built by appending "pcutil\\..." with no separator, so
        /// they resolve only when this value ends with a backslash.
        /// </summary>
        public static string mstrInstallLocation = "";
        /// <summary>
        /// Name of the Uninstall subkey of the first matching entry, passed to msiexec /x as the
        /// product to remove.
        /// </summary>
        public static string mstrInstallGuid = "";

        /// <summary>
        /// Each match in GetInstalledGscanPCUtilityMsi adds one item to all four lists at once, so
        /// one index describes one registered product: its cached package, publisher, version and
        /// install folder.
        /// </summary>
        public static List<string> mstrInstalledGscanUtilityMsi = new List<string>();
        public static List<string> mstrInstalledGscanUtilityPublisher = new List<string>();
        public static List<string> mstrInstalledGscanUtilityVersion = new List<string>();
        public static List<string> mstrInstalledGscanUtilityInstallLocation = new List<string>();
        /// <summary>
        /// 작년 버전 Uninstall 실행 파일 명
        /// </summary>
        public static string strOlderVerUninstallExeFilePath = "";

        /// <summary>
        /// Writes DWORD 1 to EnableDesktopModeAutoInvoke under the current user's TabletTip key;
        /// Registry.SetValue creates the key if it does not exist.
        /// </summary>
        private static void EnableKeyboardInDesktopMode()
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\TabletTip\\1.7", "EnableDesktopModeAutoInvoke", 1, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Parses the embedded XML and adds one table entry per DESC node. A duplicate Index or a
        /// missing attribute throws, which is caught and shown; entries added before the failure
        /// stay in the table.
        /// </summary>
        public static void LoadPCInstallDescTable(string strLanguage)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(Properties.Resources.PCInstallDesc);
                // The relative XPath selects only DESC nodes that are direct children of the root
                // element.
                XmlNodeList nodelist = xdoc.DocumentElement.SelectNodes("DESC");

                foreach (XmlNode node in nodelist)
                {
                    PCInstallDescTable.Add(node.Attributes["Index"].InnerText, node.Attributes[strLanguage].InnerText);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}: {1}", "Load PC Installation Description Error", ex.Message), APPLICATION_NAME + " Setup");
            }

        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The argument is the attribute name read from each DESC node, so it selects the
            // language column of the table.
            LoadPCInstallDescTable("JPN");

            // One synchronous pass first, so none of the listed programs is running when the
            // worker thread starts.
            CloseAllPcUtilityApps();

            // Set before Start so the worker's while condition holds on its first check.
            mbAppRunning = true;
            Thread thProc = new Thread(CloseAllPcUtilityAppsThreadProc);
            thProc.Start();

            // Empty hook; the steps run in the fixed order before-uninstall, uninstall,
            // before-install, install, after-install.
            BeforeUnInstall();

            // A failed removal stops the worker loop and exits without installing anything.
            if (UnInstall() == false)
            {
                mbAppRunning = false;
                return;
            }

            BeforeInstall();
            Install();
            AfterInstall();
            // Clearing the flag lets the worker leave its loop after its current pass and sleep;
            // the thread is a foreground thread, so the process still waits for it to end.
            mbAppRunning = false;
            Thread.Sleep(500);
        }


        private static void CloseAllPcUtilityApps()
        {
            // Compared exactly, case included, against Process.ProcessName, which carries no
            // ".exe" extension.
            string[] strAppName = new string[] { "PCUTILV2", "PCUtilUpdater", "GsrFileViewer", "Gsan2PcUtility_NetworkPrinter", "GscanViewer" };
            List<string> strList = new List<string>();

            // Repeats whole passes until a pass kills nothing. For example, pass one kills two
            // processes, pass two finds none and the loop breaks. Kill does not wait for exit, so
            // a process may be seen and killed again in the next pass.
            while (true)
            {
                try
                {
                    strList.Clear();
                    foreach (Process KillProcess in Process.GetProcesses())
                    {
                        if (strAppName.Contains(KillProcess.ProcessName) == true)
                        {
                            try
                            {
                                KillProcess.Kill();
                            }
                            catch (Exception)
                            {
                                // A process that has just exited, or that this user may not end,
                                // is not counted, so it cannot keep the loop going.
                                continue;
                            }

                            // The list only serves as a count of kills in this pass; its text is
                            // never read.
                            strList.Add(KillProcess.ProcessName + "\t" + "(ProcessId = " + KillProcess.Id + ")");
                        }
                    }
                }
                catch (Exception)
                {
                    // ProcessName can throw, for example when a process exits during enumeration.
                    // The whole pass is then retried.
                    continue;
                }

                // Zero kills in a pass is the only way out of the loop; a pass that throws skips
                // this check.
                if (strList.Count <= 0) break;
            }
        }

        /// <summary>
        /// Runs on the worker thread, starting a full kill sequence every 100 ms until Main clears
        /// mbAppRunning.
        /// </summary>
        public static void CloseAllPcUtilityAppsThreadProc()
        {
            while (mbAppRunning == true)
            {
                CloseAllPcUtilityApps();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns 0 when no entry matches, 1 for the publisher string checked below with version
        /// 15.03.1901, 2 for that publisher with any other version, and 3 for any other publisher.
        /// Only the first matching subkey counts. OpenSubKey without a view reads the registry view
        /// that matches this process's bitness.
        /// </summary>
        public static int GetInstalledGscanPCUtilityInfo()
        {
            string keyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (RegistryKey regKeySubsInfo = Registry.LocalMachine.OpenSubKey(keyName))
            {
                string[] subKeyNames = regKeySubsInfo.GetSubKeyNames();

                foreach (string subKeyName in subKeyNames)
                {
                    using (RegistryKey subKey = regKeySubsInfo.OpenSubKey(subKeyName))
                    {
                        try
                        {
                            // An entry missing any of these four values throws on ToString of null
                            // and is skipped, so a match needs all four.
                            string strDisplayName = subKey.GetValue("DisplayName").ToString();
                            string strPublisher = subKey.GetValue("Publisher").ToString();
                            string strVersion = subKey.GetValue("DisplayVersion").ToString();
                            string strInstallLocation = subKey.GetValue("InstallLocation").ToString();

                            // Matching ignores case, and the subkey name and location are stored
                            // before the publisher is checked, whichever code is returned.
                            if (strDisplayName.ToUpper() == "G-SCAN PC UTILITY")
                            {
                                mstrInstallGuid = subKeyName;
                                mstrInstallLocation = strInstallLocation;

                                if (strPublisher == "Elrelia")
                                {
                                    if (strVersion == "15.03.1901") return 1;
                                    else return 2;
                                }
                                else
                                {
                                    // Only the code 3 path falls back to the SmartUpdate folder
                                    // when the Uninstall entry has an empty location.
                                    if (mstrInstallLocation == "")
                                        mstrInstallLocation = GetInstallLocation();

                                    return 3;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
            }

            // With no match, the SmartUpdate folder is tried whenever no location has been set.
            if (mstrInstallLocation == "")
                mstrInstallLocation = GetInstallLocation();

            return 0;
        }

        /// <summary>
        /// Reads MainFolder from HKLM SOFTWARE\SmartUpdate in the 32-bit view; returns null when
        /// the key cannot be opened or when an exception is caught after the message box.
        /// </summary>
        public static string GetInstallLocation()
        {
            try
            {
                return RegistryWOW6432.GetRegKey32(RegHive.HKEY_LOCAL_MACHINE, "SOFTWARE\\SmartUpdate", "MainFolder");
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}: {1}", "GetInstallLocation Error", ex.Message), APPLICATION_NAME + " Setup");
                return null;
            }
        }

        /// <summary>
        /// Walks UserData\&lt;user&gt;\Products\&lt;product&gt;\InstallProperties for every user
        /// subkey and records each product whose display name matches. LocalPackage is the path of
        /// the cached MSI used later for msiexec /x. Any exception from outside the per-product try
        /// ends the scan silently, and the lists keep what was added so far.
        /// </summary>
        public static void GetInstalledGscanPCUtilityMsi()
        {
            try
            {
                mstrInstalledGscanUtilityMsi.Clear();
                mstrInstalledGscanUtilityPublisher.Clear();
                mstrInstalledGscanUtilityVersion.Clear();

                string strKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
                RegistryKey rkResult = Registry.LocalMachine.OpenSubKey(strKeyName);
                if (rkResult != null)
                {
                    string[] strSubKeyNames = rkResult.GetSubKeyNames();
                    foreach (string strSubKeyName in strSubKeyNames)
                    {
                        // OpenSubKey takes a backslash path, so the nested Products key opens in
                        // one call.
                        string strProductSubKeyName = strSubKeyName + @"\Products";
                        RegistryKey rkProductSubKey = rkResult.OpenSubKey(strProductSubKeyName);
                        if (rkProductSubKey != null)
                        {
                            string[] strProductSubKeyNames = rkProductSubKey.GetSubKeyNames();
                            foreach (string strProductSubKeyNameProduct in strProductSubKeyNames)
                            {
                                string strInstallPropertiesSubKeyName = strProductSubKeyNameProduct + @"\InstallProperties";
                                RegistryKey rkInstallPropertiesSubKey = rkProductSubKey.OpenSubKey(strInstallPropertiesSubKeyName);
                                if (rkInstallPropertiesSubKey != null)
                                {
                                    try
                                    {
                                        // A missing value throws here. That product is skipped, as
                                        // other programs often lack some of these values.
                                        string strDisplayName = rkInstallPropertiesSubKey.GetValue("DisplayName").ToString();
                                        string strLocalPackage = rkInstallPropertiesSubKey.GetValue("LocalPackage").ToString();
                                        string strPublisher = rkInstallPropertiesSubKey.GetValue("Publisher").ToString();
                                        string strVersion = rkInstallPropertiesSubKey.GetValue("DisplayVersion").ToString();
                                        string strInstallLocation = rkInstallPropertiesSubKey.GetValue("InstallLocation").ToString();
                                        // Closed before the match test; the catch closes it on the
                                        // failure path instead.
                                        rkInstallPropertiesSubKey.Close();
                                        if (strDisplayName.ToUpper() == "G-SCAN PC UTILITY")
                                        {
                                            mstrInstalledGscanUtilityMsi.Add(strLocalPackage);
                                            mstrInstalledGscanUtilityPublisher.Add(strPublisher);
                                            mstrInstalledGscanUtilityVersion.Add(strVersion);
                                            mstrInstalledGscanUtilityInstallLocation.Add(strInstallLocation);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        rkInstallPropertiesSubKey.Close();
                                    }
                                }
                            }
                            rkProductSubKey.Close();
                        }
                    }
                    rkResult.Close();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 작년 버전 Uninstall 실행 파일을 임시 폴더에 파일로 생성하는 함수
        /// 생성된 ISSSetup.exe 실행으로 작년 버전 Uninstall 수행 가능
        /// </summary>
        public static bool CreateUninstallPackageFolder()
        {
            string strTempDir;

            try
            {
                strTempDir = Path.Combine(Path.GetTempPath(), APPLICATION_NAME);
                Directory.CreateDirectory(strTempDir);
                File.WriteAllBytes(strTempDir + "\\_Setup.dll", Properties.Resources._Setup_dll);

                File.WriteAllBytes(strTempDir + "\\data1.cab", Properties.Resources.data1_cab);
                File.WriteAllBytes(strTempDir + "\\data1.hdr", Properties.Resources.data1_hdr);

                File.WriteAllBytes(strTempDir + "\\ISSetup.dll", Properties.Resources.ISSetup_dll);

                File.WriteAllBytes(strOlderVerUninstallExeFilePath = strTempDir + "\\ISSSetup.exe", Properties.Resources.ISSSetup_exe);

                File.WriteAllBytes(strTempDir + "\\layout.bin", Properties.Resources.layout);

                // setup.ini is written from a string resource; every other file is written from a
                // byte resource.
                File.WriteAllText(strTempDir + "\\setup.ini", Properties.Resources.setup);

                File.WriteAllBytes(strTempDir + "\\setup.inx", Properties.Resources.setup1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}: {1}", "Create UninstallPakageFolder Error", ex.Message), APPLICATION_NAME + " Setup");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Empty hook called by Main just before UnInstall.
        /// </summary>
        public static void BeforeUnInstall()
        {
        }
        /// <summary>
        /// Uninstall 진행
        /// </summary>
        public static bool UnInstall()
        {
            // Runs in three phases: backup of two data files to the temp folder, a loop that
            // removes the entry found in the Uninstall key, then a pass over the MSI products in
            // UserData. A false return makes Main skip installing.
            Process pr;
            // 설치된 프로그램 정보 확인
            int nInstalledGscanPCUtilityInfo = GetInstalledGscanPCUtilityInfo();
            // The SmartUpdate folder replaces any location found by the Uninstall lookup, so every
            // path built before the loop starts from it.
            mstrInstallLocation = GetInstallLocation();
            string strInstallLocation = mstrInstallLocation;

            // 설치된 프로그램의 Configuration 파일(AMUtilConfig.ini)이 있으면 Temp에 복사
            string strConfigurationFileName = strInstallLocation + "pcutil\\CFG\\AMUtilConfig.ini";
            if (File.Exists(strConfigurationFileName) == true)
            {
                try
                {
                    string strTempDir = Path.Combine(Path.GetTempPath(), APPLICATION_NAME);
                    Directory.CreateDirectory(strTempDir);

                    string strTempConfigurationFileName = strTempDir + "\\AMUtilConfig.ini";
                    File.Copy(strConfigurationFileName, strTempConfigurationFileName, true);

                    // Template for the backup: the whole file is rewritten with these lines, with
                    // values copied from the old file. Keys and sections not listed here are
                    // dropped. Index 1 is Gscan, 4 AlarmSet, 7 UserSerial, 16 Nation, with section
                    // headers at 0, 3, 6 and 15.
                    string[] strData = new string[]
                    {
                        "[Execute Config]",
                        "Gscan=FALSE",
                        "TestPage = FALSE",
                        "[Update Alarm]",
                        "AlarmSet=FALSE",
                        "Timer=0",
                        "[USER]",
                        "UserSerial=",
                        "Password=",
                        "SelectedSerial=",
                        "NAME=",
                        "PHONE=",
                        "EMAIL=",
                        "SHOP=",
                        "ADDRESS=",
                        "[Nation]",
                        "Nation=JPN"
                    };

                    string[] strConfigLines = File.ReadAllLines(strTempConfigurationFileName);
                    foreach (string line in strConfigLines)
                    {
                        string strLine = line.Trim();
                        // All spaces are removed before matching. For example "TestPage = TRUE"
                        // becomes "TestPage=TRUE", but "ADDRESS=1 Main St" is also stored as
                        // "ADDRESS=1MainSt".
                        strLine = strLine.Replace(" ", "");

                        // Prefixes match case included; the length test guards Substring. If a key
                        // appears twice, the later line wins because it overwrites the same slot.
                        if (strLine.Length >= 6 && strLine.Substring(0, 6) == "Gscan=") strData[1] = strLine;
                        else if (strLine.Length >= 9 && strLine.Substring(0, 9) == "TestPage=") strData[2] = strLine;
                        else if (strLine.Length >= 9 && strLine.Substring(0, 9) == "AlarmSet=") strData[4] = strLine;
                        else if (strLine.Length >= 6 && strLine.Substring(0, 6) == "Timer=") strData[5] = strLine;
                        else if (strLine.Length >= 11 && strLine.Substring(0, 11) == "UserSerial=") strData[7] = strLine;
                        else if (strLine.Length >= 9 && strLine.Substring(0, 9) == "Password=") strData[8] = strLine;
                        else if (strLine.Length >= 15 && strLine.Substring(0, 15) == "SelectedSerial=") strData[9] = strLine;
                        else if (strLine.Length >= 5 && strLine.Substring(0, 5) == "NAME=") strData[10] = strLine;
                        else if (strLine.Length >= 6 && strLine.Substring(0, 6) == "PHONE=") strData[11] = strLine;
                        else if (strLine.Length >= 6 && strLine.Substring(0, 6) == "EMAIL=") strData[12] = strLine;
                        else if (strLine.Length >= 5 && strLine.Substring(0, 5) == "SHOP=") strData[13] = strLine;
                        else if (strLine.Length >= 8 && strLine.Substring(0, 8) == "ADDRESS=") strData[14] = strLine;
                        else if (strLine.Length >= 7 && strLine.Substring(0, 7) == "Nation=") strData[16] = strLine;
                    }

                    // Overwrites the temp copy made above; the file in the install folder is left
                    // as it is.
                    File.WriteAllLines(strTempConfigurationFileName, strData);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("{0}: {1}", "Backup configuration file error", ex.Message), APPLICATION_NAME + " Setup");
                }
            }

            // 설치된 프로그램의 Downloaded Version 파일(DownloadedServerVersion.dat)이 있으면 Temp에 복사
            string strDownloadedVersionFileName = strInstallLocation + "pcutil\\VER\\DownloadedServerVersion.dat";
            // The version file is copied unchanged, with no rewriting.
            if (File.Exists(strDownloadedVersionFileName) == true)
            {
                try
                {
                    string strTempDir = Path.Combine(Path.GetTempPath(), APPLICATION_NAME);
                    Directory.CreateDirectory(strTempDir);

                    string strTempDownloadedVersionFileName = strTempDir + "\\DownloadedServerVersion.dat";
                    File.Copy(strDownloadedVersionFileName, strTempDownloadedVersionFileName, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("{0}: {1}", "Backup downloaded version file error", ex.Message), APPLICATION_NAME + " Setup");
                }
            }

            int nUninstallTry = 0;
            // Each pass chooses one branch from the PCUTILV2.exe file version and the registry
            // code, and most branches end with break.
            while (true)
            {
                string strExe1 = strInstallLocation + "pcutil\\BIN\\PCUTILV2.exe";
                bool bCorrectVerPCUtilFile = false;
                if (File.Exists(strExe1) == true)
                {
                    FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(strExe1);
                    string strFileVersion = verInfo.FileVersion;

                    if (strFileVersion == "2.0.8.1") bCorrectVerPCUtilFile = true;
                }

                if (bCorrectVerPCUtilFile == true || ((nInstalledGscanPCUtilityInfo == 1 || nInstalledGscanPCUtilityInfo == 2) && File.Exists(strExe1) == true))
                {
                    // 작년, 작년 버전 설치 프로그램으로 인스톨 했다면 인스톨하고 Uninstall
                    if (!CreateUninstallPackageFolder()) return false;

                    Thread.Sleep(250);

                    // Polls every 250 ms while pumping window messages rather than blocking in
                    // WaitForExit.
                    pr = Process.Start(strOlderVerUninstallExeFilePath, "/uninstall");
                    while (pr.HasExited == false)
                    {
                        Application.DoEvents();
                        Thread.Sleep(250);
                    }

                    // Only a zero exit code from the bundled uninstaller lets setup continue.
                    if (pr.ExitCode != 0) return false;

                    // After the bundled uninstaller, the registry is read again. If the exe still
                    // exists under the same condition, removal has failed and message 583 is
                    // shown. If the entry is still code 1 or 2 and the exe is gone, msiexec
                    // removes it and the check repeats; a non-zero exit code from msiexec aborts
                    // setup. The loop ends once the entry is no longer code 1 or 2.
                    while (true)
                    {
                        //  다시 Resigtry 의 정보를 읽어 2절이 깨진 버전을 uninstall 한다.
                        nInstalledGscanPCUtilityInfo = GetInstalledGscanPCUtilityInfo();

                        string strExe = mstrInstallLocation + "pcutil\\BIN\\PCUTILV2.exe";
                        bCorrectVerPCUtilFile = false;

                        if (File.Exists(strExe) == true)
                        {
                            FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(strExe);
                            string strFileVersion = verInfo.FileVersion;

                            if (strFileVersion == "2.0.8.1") bCorrectVerPCUtilFile = true;
                        }

                        if (bCorrectVerPCUtilFile == true || ((nInstalledGscanPCUtilityInfo == 1 || nInstalledGscanPCUtilityInfo == 2) && File.Exists(strExe) == true))
                        {
                            // 파일이 존재하면 삭제 실패
                            if (File.Exists(strExe) == true)
                            {
                                MessageBox.Show(PCInstallDescTable["583"], "G-scan PC Utility Setup");
                                return false;
                            }

                            break;
                        }

                        // Codes 0 and 3 mean no entry of this kind is left, so the inner loop
                        // ends.
                        if (nInstalledGscanPCUtilityInfo != 1 && nInstalledGscanPCUtilityInfo != 2) break;

                        if (mstrInstallGuid != "" && File.Exists(strExe) == false)
                        {
                            // /qb!- runs msiexec with a basic progress UI, no cancel button and no
                            // completion dialog.
                            pr = Process.Start("msiexec", "/qb!- /x " + mstrInstallGuid);
                            pr.WaitForExit();
                            if (pr.ExitCode != 0) return false;
                        }
                        else
                        {
                            MessageBox.Show(PCInstallDescTable["583"], "G-scan PC Utility Setup");
                            return false;
                        }
                    }

                    break;
                }
                else if (nInstalledGscanPCUtilityInfo == 1 || nInstalledGscanPCUtilityInfo == 2)             // 작년
                {
                    // msiexec /qb /x 설치된 GUID
                    if (mstrInstallGuid != "" && File.Exists(strExe1) == false)
                    {
                        // This path removes the entry by its Uninstall subkey name and leaves the
                        // loop.
                        pr = Process.Start("msiexec", "/qb!- /x " + mstrInstallGuid);
                        pr.WaitForExit();

                        break;
                    }
                    else
                    {
                        // 다시 Resigtry 의 정보를 읽어 2절이 깨진 버전을 uninstall 한다.
                        nInstalledGscanPCUtilityInfo = GetInstalledGscanPCUtilityInfo();

                        nUninstallTry++;
                    }
                }
                else if (nInstalledGscanPCUtilityInfo == 3)         // 올해
                {
                    // Code 3 removes the fixed product code with msiexec.
                    pr = Process.Start("msiexec", "/qb!- /x " + APPLICATION_PRODUCT_CODE);
                    pr.WaitForExit();

                    break;
                }
                else
                {
                    break;
                }
            }

            // MSI Registry 검사 후 기존 G-scan PC Utility uninstall
            GetInstalledGscanPCUtilityMsi();

            // A product already removed by the loop above no longer appears here, since the
            // UserData scan runs afterwards.
            for (int i = 0; i < mstrInstalledGscanUtilityMsi.Count; i++)
            {
                if (mstrInstalledGscanUtilityPublisher[i] == "Elrelia")     // 작년 설치된 msi도 있음
                {
                    // The exe path comes from this product's own install location rather than from
                    // mstrInstallLocation.
                    string strExe = mstrInstalledGscanUtilityInstallLocation[i] + "pcutil\\BIN\\PCUTILV2.exe";
                    bool bCorrectVerPCUtilFile = false;
                    if (File.Exists(strExe) == true)
                    {
                        FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(strExe);
                        string strFileVersion = verInfo.FileVersion;

                        if (strFileVersion == "2.0.8.1") bCorrectVerPCUtilFile = true;

                        // 작년, 작년 버전 설치 프로그램으로 인스톨 했다면 인스톨하고 Uninstall
                        if (!CreateUninstallPackageFolder()) return false;

                        Thread.Sleep(250);

                        pr = Process.Start(strOlderVerUninstallExeFilePath, "/uninstall");
                        while (pr.HasExited == false)
                        {
                            Application.DoEvents();
                            Thread.Sleep(250);
                        }
                    }

                    // Either the exe version or the registered version selects removal by the
                    // fixed previous product code; otherwise the cached package path is used.
                    if (bCorrectVerPCUtilFile == true || mstrInstalledGscanUtilityVersion[i] == "15.03.1901")
                    {
                        pr = Process.Start("msiexec", "/qb!- /x " + PREV_VERSION_PRODUCT_CODE);
                        pr.WaitForExit();
                    }
                    else if (mstrInstalledGscanUtilityMsi[i] != null && mstrInstalledGscanUtilityMsi[i] != "")
                    {
                        // The package path is quoted because it may contain spaces.
                        pr = Process.Start("msiexec", "/qb!- /x " + "\"" + mstrInstalledGscanUtilityMsi[i] + "\"");
                        pr.WaitForExit();
                    }
                    else
                    {
                        // Shown when the product has no cached package, and setup stops.
                        MessageBox.Show(PCInstallDescTable["585"], "G-scan PC Utility Setup");
                        return false;
                    }
                }
                else
                {
                    // Products from any other publisher are removed through their cached package.
                    pr = Process.Start("msiexec", "/qb!- /x " + "\"" + mstrInstalledGscanUtilityMsi[i] + "\"");
                    pr.WaitForExit();
                }
            }
            
           
            return true;
        }

        public static void BeforeInstall()
        {
        }


        /// <summary>
        /// Set by Install; it keeps the path of the extracted MSI.
        /// </summary>
        static string msiInstallerFilePath = null;
        public static void Install()
        {
            // msi 파일 만들고, 실행
            msiInstallerFilePath = Path.Combine(Path.GetTempPath(), MSI_INSTALL_FILE_NAME);
            // Any file already at this path is overwritten.
            File.WriteAllBytes(msiInstallerFilePath, Properties.Resources.G_scanPCUtilityInstall_msi);


            // Started without /q, so the MSI shows its full interface.
            Process pr = Process.Start("msiexec", "/i " + "\"" + msiInstallerFilePath + "\"");
            while (pr.HasExited == false)
            {
                Application.DoEvents();
                Thread.Sleep(250);
            }

            // Any other exit code, including the Windows Installer code 3010 for a required
            // restart, skips the redistributable step.
            if (pr.ExitCode == 0)
            {
                // Any state other than INSTALLSTATE_DEFAULT, such as INSTALLSTATE_UNKNOWN for a
                // product that is not registered, runs both embedded installers.
                if (MsiQueryProductState("{402ED4A1-8F5B-387A-8688-997ABF58B8F2}") != INSTALLSTATE.INSTALLSTATE_DEFAULT)
                {
                    string VC_redist_x86_filename = Path.Combine(Path.GetTempPath(), "vcredist_x86.exe");

                    // Both installers use the same temp file name; the second resource is written
                    // over the first only after the first process has exited.
                    File.WriteAllBytes(VC_redist_x86_filename, Properties.Resources.vcredist_x86_exe);
                    Thread.Sleep(250);

                    pr = Process.Start(VC_redist_x86_filename);
                    while (pr.HasExited == false)
                    {
                        Application.DoEvents();
                        Thread.Sleep(250);
                    }

                    File.WriteAllBytes(VC_redist_x86_filename, Properties.Resources.VC_redist_x86);
                    Thread.Sleep(250);

                    pr = Process.Start(VC_redist_x86_filename);
                    while (pr.HasExited == false)
                    {
                        Application.DoEvents();
                        Thread.Sleep(250);
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook that Main calls after Install.
        /// </summary>
        public static void AfterInstall()
        {
            
        }
    }
}
