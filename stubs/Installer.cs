// Stand-in for the installers that the setup bundles and starts: last year's uninstaller
// (ISSSetup.exe /uninstall) and the two Visual C++ runtime installers. The real ones are Windows
// programs; stubs/build compiles this file into src/Resources/ in their place.
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

static class Installer
{
    static int Main(string[] args)
    {
        string strLog = Environment.GetEnvironmentVariable("STUBS_LOG");
        if (string.IsNullOrEmpty(strLog) == false)
        {
            string strName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            File.AppendAllText(strLog, (strName + " " + string.Join(" ", args)).TrimEnd() + Environment.NewLine);
        }

        if (args.Length > 0 && args[0] == "/uninstall")
        {
            string strMainFolder = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SmartUpdate", "MainFolder", null) as string;
            if (string.IsNullOrEmpty(strMainFolder) == true) return 1;

            string strProgramFolder = Path.Combine(strMainFolder, "pcutil");
            if (Directory.Exists(strProgramFolder) == true) Directory.Delete(strProgramFolder, true);
        }

        return 0;
    }
}
