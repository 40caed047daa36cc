// A plain stand-in for AutoCAD and BricsCAD as installed for the current user; the two hosts are
// not rebuilt. "install" lays out the registry keys and appload.dfs that the program looks for;
// with no argument it reads back, from the registry and the files, what each would load at start.
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace CadStandIn
{
    static class CadStandIn
    {
        const string AutoCAD = @"Software\Autodesk\AutoCAD", BricsCAD = @"Software\Bricsys\BricsCAD";
        const string Startup = @"Dialogs\Appload\Startup";

        static readonly string DfsFolder = Path.Combine(Directory.GetParent(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData)).ToString(), "Roaming", "Bricsys", "BricsCAD");

        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "install")
            {
                Install();
                return;
            }
            PrintLoads(AutoCAD);
            PrintLoads(BricsCAD);
            if (Directory.Exists(DfsFolder))
            {
                foreach (string dfs in Directory.GetFiles(DfsFolder, "appload.dfs", SearchOption.AllDirectories))
                {
                    Console.WriteLine(dfs);
                    foreach (string line in File.ReadAllLines(dfs))
                    {
                        PrintFile("", line);
                    }
                }
            }
        }

        static void Install()
        {
            string acad = AutoCAD + @"\R24.3\ACAD-7101:409\Profiles\";
            Registry.CurrentUser.CreateSubKey(acad + "Fresh");
            RegistryKey listed = Registry.CurrentUser.CreateSubKey(acad + @"Listed\" + Startup);
            listed.SetValue("1Startup", @"C:\Plugins\other_ac.lsp");
            listed.SetValue("NumStartup", "1");
            Registry.CurrentUser.CreateSubKey(AutoCAD + @"\R24.3\ACAD-7102:409\Profiles\Untouched");

            string bcad = BricsCAD + @"\V24x64\en_US\Profiles\";
            Registry.CurrentUser.CreateSubKey(bcad + @"Default\" + Startup).SetValue("NumStartup", 0);
            Registry.CurrentUser.CreateSubKey(bcad + "NoStartup");
            Registry.CurrentUser.CreateSubKey(BricsCAD + @"\V24x64\NoProfiles");

            string dfsFolder = Path.Combine(DfsFolder, "V24x64", "en_US");
            Directory.CreateDirectory(dfsFolder);
            File.WriteAllLines(Path.Combine(dfsFolder, "appload.dfs"), new[] { @"C:\Plugins\other_bc.lsp" });
        }

        /// <summary>
        /// Prints each profile of each version and root of the product, and the files that its
        /// Startup key lists, 1Startup to NumStartup.
        /// </summary>
        static void PrintLoads(string product)
        {
            RegistryKey keyProduct = Registry.CurrentUser.OpenSubKey(product);
            if (keyProduct == null)
            {
                return;
            }
            foreach (string version in keyProduct.GetSubKeyNames())
            {
                RegistryKey keyVersion = keyProduct.OpenSubKey(version);
                foreach (string root in keyVersion.GetSubKeyNames())
                {
                    RegistryKey profiles = keyVersion.OpenSubKey(root + @"\Profiles");
                    if (profiles == null)
                    {
                        Console.WriteLine(keyVersion.Name + @"\" + root + " has no Profiles key");
                        continue;
                    }
                    foreach (string profile in profiles.GetSubKeyNames())
                    {
                        RegistryKey startup = profiles.OpenSubKey(profile + @"\" + Startup);
                        if (startup == null)
                        {
                            Console.WriteLine(profiles.Name + @"\" + profile + " has no Startup key");
                            continue;
                        }
                        Console.WriteLine(startup.Name);
                        int count = Convert.ToInt32(startup.GetValue("NumStartup", 0));
                        for (int i = 1; i <= count; i++)
                        {
                            PrintFile(i + "Startup ", startup.GetValue(i + "Startup").ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints a loaded entry, then the first line of its file when the file exists.
        /// </summary>
        static void PrintFile(string entry, string file)
        {
            Console.WriteLine("  " + entry + file);
            if (File.Exists(file))
            {
                Console.WriteLine("    " + File.ReadLines(file).FirstOrDefault());
            }
        }
    }
}
