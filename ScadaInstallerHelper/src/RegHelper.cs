/*
 * Keeps the install record under HKLM SOFTWARE\ScadaSystem, which DetectHelper.IsInstalled and
 * GetInstallDir read back. InstallReg writes the Path value and stamps FirstUse only once.
 * UninstallReg blanks Path instead of deleting the key, so FirstUse survives an uninstall and a
 * later install keeps the first stamp.
 */
using Microsoft.Win32;

using System;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 注册辅助类
    /// </summary>
    public static class RegHelper
    {
        /// <summary>
        /// 安装注册表
        /// </summary>
        /// <param name="installDir"></param>
        public static void InstallReg(string installDir)
        {
            RegistryKey hklm = Registry.LocalMachine;
            // The key is opened writable, which needs permission to write to HKLM.
            RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\ScadaSystem", true);
            if (key == null)
            {
                key = hklm.CreateSubKey(@"SOFTWARE\ScadaSystem");
            }
            key.SetValue("Path", installDir);
            // FirstUse is written only when it is absent, as DateTime ticks in 100 ns units, so a
            // reinstall does not reset it.
            if (key.GetValue("FirstUse") == null)
            {
                key.SetValue("FirstUse", DateTime.Now.Ticks);
            }
            key.Close();
        }

        /// <summary>
        /// 卸载注册表
        /// </summary>
        public static void UninstallReg()
        {
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\ScadaSystem", true);
            if (key != null)
            {
                // An empty Path is what IsInstalled treats as not installed.
                key.SetValue("Path", "");
                key.Close();
            }
        }

        /// <summary>
        /// 获取安装路径
        /// </summary>
        /// <returns></returns>
        public static string GetInstallDir()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ScadaSystem", false);
            // Convert.ToString turns a missing key or Path value into an empty string.
            string path = System.Convert.ToString(key?.GetValue("Path"));
            key?.Close();
            return path;
        }
    }
}
