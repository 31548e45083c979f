/*
 * xUnit tests that drive install scripts through CommandParser and check the results with
 * DetectHelper and RegHelper. Each test gets a fresh temporary work folder that holds
 * ScadaSystem/bin and becomes the current directory, with the install target "inst" inside it. The
 * HKLM SOFTWARE\ScadaSystem key is removed before each test, and Dispose restores the previous
 * directory and the saved registry values. Run writes the script to script.txt in that directory
 * and feeds its lines to HandleLines, collecting every progress report.
 */
using Microsoft.Win32;
using ScadaInstallerHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// 测试改变工作目录和 Mono 的注册表，逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScadaInstaller.Tests
{
    public class InstallerTests : IDisposable
    {
        private const string KeyName = @"SOFTWARE\ScadaSystem";
        /// <summary>
        /// Captured during field initialization, before the constructor changes the current
        /// directory.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string installDir;
        private readonly bool keyExisted;
        /// <summary>
        /// Saved so that Dispose can write these two values back if the key existed before the
        /// test.
        /// </summary>
        private readonly object oldPath, oldFirstUse;
        private readonly List<int> progress = new List<int>();

        public InstallerTests()
        {
            installDir = Path.Combine(work, "inst");
            Directory.CreateDirectory(Path.Combine(work, "ScadaSystem", "bin"));
            Directory.SetCurrentDirectory(work);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                keyExisted = key != null;
                oldPath = key?.GetValue("Path");
                oldFirstUse = key?.GetValue("FirstUse");
            }
            // Passing false means no exception is thrown when the key is absent, so every test
            // starts with nothing installed.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }

        public void Dispose()
        {
            // The work folder is still the current directory until this line, so restoring the old
            // directory first lets it be deleted.
            Directory.SetCurrentDirectory(oldDir);
            Directory.Delete(work, true);
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
            if (keyExisted)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
                {
                    if (oldPath != null) key.SetValue("Path", oldPath);
                    if (oldFirstUse != null) key.SetValue("FirstUse", oldFirstUse);
                }
            }
        }

        private Task Run(string script)
        {
            File.WriteAllText("script.txt", script);
            // The message callback discards text; only progress values are recorded, in the order
            // they are reported.
            return CommandParser.HandleLines(CommandParser.GetFileLines("script.txt"), installDir, msg => { }, progress.Add);
        }

        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        [Fact]
        public async Task InstallCopiesThePayloadAndWritesInstallDirAndRegistry()
        {
            foreach (string name in new[] { "c.txt", "f.txt", "d.txt", @"bin/a.txt" })
            {
                Write(Path.Combine(work, "ScadaSystem", name), "new");
            }
            foreach (string name in new[] { "c.txt", "f.txt", @"bin/a.txt" })
            {
                Write(Path.Combine(installDir, name), "old");
            }

            // The script mixes full-line comments, an inline comment and a blank line with
            // commands, so the parser has to skip them. Only the bin copy has overwrite, which is
            // why c.txt keeps "old" while f.txt is replaced through CopyFile.
            await Run("// 安装\nCopyDir\nProgress 20 // 复制完成\n\nCopyDir bin,overwrite\nCopyFile f.txt\nInstallDir\nInstallReg\nDelay 100,30\n");

            Assert.Equal("old", File.ReadAllText(Path.Combine(installDir, "c.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "d.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "bin", "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "f.txt")));
            Assert.Equal(installDir, File.ReadAllText(Path.Combine(installDir, "install_dir")).Trim());
            // Exactly two reports are expected, 40 and then 100.
            Assert.Equal(new[] { 40, 100 }, progress);
            Assert.True(DetectHelper.IsInstalled());
            Assert.Equal(installDir, RegHelper.GetInstallDir());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                Assert.NotNull(key.GetValue("FirstUse"));
            }
        }

        [Fact]
        public async Task UninstallRemovesShortcutsRegistryPathAndFolderButKeepsFirstUse()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Remembered so that the test removes the desktop folder only if it created it.
            bool desktopExisted = Directory.Exists(desktop);
            string[] shortcuts = { Path.Combine(desktop, "数据采集系统.url"), Path.Combine(desktop, "组态可视化.url") };
            foreach (string shortcut in shortcuts)
            {
                Write(shortcut, "[InternetShortcut]");
            }
            Write(Path.Combine(installDir, "bin", "a.txt"), "a");
            RegHelper.InstallReg(installDir);
            object firstUse;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                firstUse = key.GetValue("FirstUse");
            }

            try
            {
                await Run("RemoveShortcut\nUninstallReg\nDeleteDir\n");
            }
            finally
            {
                if (!desktopExisted) Directory.Delete(desktop, true);
            }

            Assert.All(shortcuts, p => Assert.False(File.Exists(p)));
            Assert.False(Directory.Exists(installDir));
            Assert.False(DetectHelper.IsInstalled());
            // Installing again after UninstallReg shows that FirstUse survived the uninstall with
            // its original value.
            RegHelper.InstallReg(installDir);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
            {
                Assert.Equal(firstUse, key.GetValue("FirstUse"));
            }
        }

        [Fact]
        public async Task AnUnknownCommandStopsTheScriptAfterTheCommandsBeforeIt()
        {
            Directory.CreateDirectory(installDir);

            // The unknown command throws. The InstallDir before it has already run, and the
            // InstallReg after it never runs.
            Exception ex = await Assert.ThrowsAsync<Exception>(() => Run("InstallDir\nUnknown x\nInstallReg\n"));

            Assert.Equal("错误命令 : Unknown", ex.Message);
            Assert.True(File.Exists(Path.Combine(installDir, "install_dir")));
            Assert.False(DetectHelper.IsInstalled());
            // With no key present, GetInstallDir is expected to return an empty string rather than
            // null.
            Assert.Equal("", RegHelper.GetInstallDir());
        }

        [Fact]
        public void CheckDotNet6CountsTheRuntimeAndAspNetCoreFolders()
        {
            // This assumes the machine has no .NET 6 folders under the shared dotnet path when the
            // test starts.
            Assert.Equal(0, DetectHelper.CheckDotNet6());

            Directory.CreateDirectory(Path.Combine(@"C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App", "5.0.17"));
            Directory.CreateDirectory(Path.Combine(@"C:\Program Files\dotnet\shared\Microsoft.NETCore.App", "6.0.36"));
            // The 5.0.17 ASP.NET Core folder adds nothing to the count, so only the 6.0.36 runtime
            // folder counts here.
            Assert.Equal(1, DetectHelper.CheckDotNet6());

            Directory.CreateDirectory(Path.Combine(@"C:\Program Files\dotnet\shared\Microsoft.AspNetCore.App", "6.0.36"));
            Assert.Equal(2, DetectHelper.CheckDotNet6());
        }
    }
}
