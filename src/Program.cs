using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace Civil_Profiler
{
    /// <summary>
    /// Registers the plug-in loaders for AutoCAD and BricsCAD; shows no window, and a CAD product
    /// with no registry key or folder is skipped silently.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string path = Application.ExecutablePath;
            SaveToAC(path);
            SaveToBC(path);
        }

        private static void SaveToAC(string exePath)
        {
            string dllPathAC = Path.GetDirectoryName(exePath) + @"\Civil Profiler AC.dll";
            string lspPathAC = Path.GetDirectoryName(exePath) + @"\civil_profiler_ac.lsp";

            // The leading underscore uses the English command name. For an exe in C:\Tools this
            // builds (command "_netload" "C:\Tools\Civil Profiler AC.dll") before the slash swap.
            string loadStringAC = @"(command ""_netload"" """ + dllPathAC + @""")";
            // AutoLISP reads a backslash as an escape, so paths must use forward slashes, giving
            // "C:/Tools/Civil Profiler AC.dll".
            loadStringAC = loadStringAC.Replace("\\", "/");

            SaveTextOnFile(lspPathAC, loadStringAC);

            AutoCADAddStartupApplication(lspPathAC);
        }

        private static void SaveToBC(string exePath)
        {
            string dllPathBC = Path.GetDirectoryName(exePath) + @"\Civil Profiler BC.dll";
            string lspPathBC = Path.GetDirectoryName(exePath) + @"\civil_profiler_bc.lsp";

            string loadStringBC = @"(command ""_netload"" """ + dllPathBC + @""")";
            loadStringBC = loadStringBC.Replace("\\", "/");

            SaveTextOnFile(lspPathBC, loadStringBC);

            // BricsCAD is registered two ways: through the appload.dfs files and through the
            // profile Startup keys.
            BricsCADLoadToFile(lspPathBC);

            BricsCADAddStartupApplication(lspPathBC);
        }

        private static void BricsCADAddStartupApplication(string filename)
        {
            RegistryKey keyApplication = Registry.CurrentUser.OpenSubKey(@"Software\Bricsys\BricsCAD\");
            if (keyApplication == null)
            {
                return;
            }

            foreach (string versionName in keyApplication.GetSubKeyNames())
            {
                RegistryKey keyAppVersion = keyApplication.OpenSubKey(versionName);

                foreach (string rootName in keyAppVersion.GetSubKeyNames())
                {
                    RegistryKey applicationProfiles = keyAppVersion.OpenSubKey(rootName).OpenSubKey("Profiles");
                    if (applicationProfiles == null)
                    {
                        continue;
                    }

                    foreach (string profileName in applicationProfiles.GetSubKeyNames())
                    {
                        RegistryKey startupKey = applicationProfiles.OpenSubKey(profileName).OpenSubKey(@"Dialogs\Appload\Startup", true);
                        if (startupKey != null)
                        {
                            AddStartupEntry(startupKey, filename, true);
                        }
                    }
                }
            }
        }

        private static void BricsCADLoadToFile(string lspPath)
        {
            // The parent of LocalApplicationData is the user's AppData folder, and Roaming sits
            // beneath it.
            string userPath = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).ToString();
            if (!Directory.Exists(userPath + "\\Roaming\\Bricsys\\BricsCAD"))
            {
                return;
            }

            foreach (string cadVersion in Directory.GetDirectories(userPath + "\\Roaming\\Bricsys\\BricsCAD"))
            {
                DirectoryInfo cadVersionInfo = new DirectoryInfo(cadVersion);
                foreach (DirectoryInfo supportDir in cadVersionInfo.GetDirectories())
                {
                    if (File.Exists(supportDir.FullName + "\\appload.dfs"))
                    {
                        bool isPathListed = false;

                        using (StreamReader stream = File.OpenText(supportDir.FullName + "\\appload.dfs"))
                        {
                            string readLine;
                            while ((readLine = stream.ReadLine()) != null)
                            {
                                // This is an exact, case-sensitive whole-line match; a path that
                                // differs only in case or spacing counts as absent.
                                if (readLine == lspPath)
                                {
                                    isPathListed = true;
                                }
                            }
                        }
                        if (!isPathListed)
                        {
                            using (StreamWriter sw = File.AppendText(supportDir.FullName + "\\appload.dfs"))
                            {
                                sw.WriteLine(lspPath);
                            }
                        }
                    }
                }
            }
        }

        private static void AutoCADAddStartupApplication(string filename)
        {
            RegistryKey keyApplication = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD\");
            if (keyApplication == null)
            {
                return;
            }

            foreach (string versionName in keyApplication.GetSubKeyNames())
            {
                RegistryKey keyAppVersion = keyApplication.OpenSubKey(versionName);

                foreach (string rootName in keyAppVersion.GetSubKeyNames())
                {
                    // Only these four profile key names are processed; other AutoCAD profile roots
                    // are left untouched.
                    if (rootName.ToUpperInvariant() == "ACAD-4101:409" || rootName.ToUpperInvariant() == "ACAD-5101:409" || rootName.ToUpperInvariant() == "ACAD-6101:409" || rootName.ToUpperInvariant() == "ACAD-7101:409")
                    {
                        RegistryKey applicationProfiles = keyAppVersion.OpenSubKey(rootName, true).OpenSubKey("Profiles");

                        foreach (string profileName in applicationProfiles.GetSubKeyNames())
                        {
                            RegistryKey profileKey = applicationProfiles.OpenSubKey(profileName, true);
                            RegistryKey startupKey = profileKey.OpenSubKey(@"Dialogs\Appload\Startup", true);

                            // AutoCAD creates a missing Startup key, while BricsCAD skips profiles
                            // that have none.
                            if (startupKey == null)
                            {
                                try
                                {
                                    startupKey = profileKey.CreateSubKey(@"Dialogs\Appload\Startup", true);
                                }
                                catch
                                {
                                    MessageBox.Show("Greska prilikom kreiranja ključa u AutoCAD-u!", filename, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }

                            if (startupKey != null)
                            {
                                AddStartupEntry(startupKey, filename);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without writing when the path is already a value of the key, so running
        /// the program again adds no duplicate entry.
        /// </summary>
        private static bool AddStartupEntry(RegistryKey key, string path, bool isBricsCAD = false)
        {
            string[] valueNames = key.GetValueNames();

            foreach (string valueName in valueNames)
            {
                if (key.GetValue(valueName).ToString() == path)
                {
                    return false;
                }
            }

            // The new entry is numbered by the count of existing values, NumStartup counted as if
            // present. With NumStartup, 1Startup and 2Startup present, it writes "3Startup" and sets
            // NumStartup to 3; a key with no values gets "1Startup" and NumStartup 1.
            int num = valueNames.Length + (key.GetValue("NumStartup") == null ? 1 : 0);

            key.SetValue(num.ToString() + "Startup", path);

            // AutoCAD gets NumStartup as a string, while BricsCAD gets it as a DWORD.
            if (!isBricsCAD)
            {
                key.SetValue("NumStartup", num.ToString());
            }
            else
            {
                key.SetValue("NumStartup", num);
            }

            return true;
        }

        private static void SaveTextOnFile(string fileName, string fileText)
        {
            try
            {
                // The file is recreated so it always holds exactly one load line; any failure is
                // reported in a message box and not rethrown.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                using (StreamWriter sw = File.CreateText(fileName))
                {
                    sw.WriteLine(fileText);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }
    }
}
