/*
 * Checks the machine for an existing install and for runtime prerequisites. IsInstalled reads the
 * Path value under HKLM SOFTWARE\ScadaSystem that RegHelper writes, so an install counts as
 * present only while that value is non-empty. Because UninstallReg blanks Path, IsInstalled
 * returns false after an uninstall even though the key remains. CheckDotNet6 scans the shared
 * framework folders in the default dotnet locations for version folders beginning with 6.0.
 */
using Microsoft.Win32;
using System.IO;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 检测辅助类
    /// </summary>
    public static class DetectHelper
    {
        /// <summary>
        /// 检查是否已安装
        /// </summary>
        /// <returns></returns>
        public static bool IsInstalled()
        {
            // The key is opened read-only; a missing key means nothing was ever installed.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ScadaSystem", false);
            if (key == null)
            {
                return false;
            }
            object obj = key.GetValue("Path");
            key.Close();
            if (obj == null)
            {
                return false;
            }
            if (System.Convert.ToString(obj).Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0, 1 or 2: one point for a NETCore.App version folder beginning with 6.0 and one
        /// for an AspNetCore.App one, found under either Program Files root, so 2 means both
        /// runtimes are present.
        /// </summary>
        public static int CheckDotNet6()
        {
            string[] dotnetDirs =
            {
                @"C:\Program Files\dotnet\shared\Microsoft.NETCore.App", @"C:\Program Files (x86)\dotnet\shared\Microsoft.NETCore.App"
            };
            string[] aspDirs =
            {
                @"C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App", @"C:\Program Files (x86)\dotnet\shared\Microsoft.AspNetCore.App"
            };
            bool dotnet = false;
            // Both the 64-bit and x86 roots on C: are checked, and the search stops at the first
            // match.
            foreach (string dir in dotnetDirs)
            {
                if (Directory.Exists(dir))
                {
                    DirectoryInfo info = new DirectoryInfo(dir);
                    DirectoryInfo[] versions = info.GetDirectories();
                    foreach (DirectoryInfo version in versions)
                    {
                        if (version.Name.StartsWith("6.0"))
                        {
                            dotnet = true;
                            break;
                        }
                    }
                }
                if (dotnet)
                    break;
            }
            bool asp = false;
            foreach (string dir in aspDirs)
            {
                if (Directory.Exists(dir))
                {
                    DirectoryInfo info = new DirectoryInfo(dir);
                    DirectoryInfo[] versions = info.GetDirectories();
                    foreach (DirectoryInfo version in versions)
                    {
                        if (version.Name.StartsWith("6.0"))
                        {
                            asp = true;
                            break;
                        }
                    }
                }
                if (asp)
                    break;
            }
            int num = 0;
            if (dotnet)
                num++;
            if (asp)
                num++;
            return num;
        }
    }
}
