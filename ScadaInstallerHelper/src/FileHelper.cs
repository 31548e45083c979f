/*
 * Filesystem steps for the install script. CheckCopyDir copies a folder from the ScadaSystem
 * payload under the current working directory into the same relative path under the install
 * directory, recursing through CheckCopySubDir. The check flag decides whether files already at
 * the target are kept or overwritten. WriteInstallDir records the install path in a file inside
 * that directory.
 */
using System.IO;
using System.Text;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 文件辅助类
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 安全删除目录
        /// </summary>
        /// <param name="dir"></param>
        public static void SafeDeleteDir(string dir)
        {
            if (Directory.Exists(dir))
            {
                // The delete is recursive, so every file and subfolder inside is removed.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// 写入安装目录
        /// </summary>
        /// <param name="installDir"></param>
        public static void WriteInstallDir(string installDir)
        {
            // Creates or replaces a file named install_dir at the install root that holds the path
            // as one UTF-8 line.
            StreamWriter sw = new StreamWriter(Path.Combine(installDir, "install_dir"), false, Encoding.UTF8);
            sw.WriteLine(installDir);
            sw.Close();
        }

        /// <summary>
        /// 拷贝目录
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="check"></param>
        /// <param name="installDir"></param>
        public static void CheckCopyDir(string dir, bool check, string installDir)
        {
            string source = Path.Combine(Directory.GetCurrentDirectory(), "ScadaSystem", dir);
            string target = Path.Combine(installDir, dir);
            // The whole target chain, including parent folders, is created here, because the
            // recursion only creates the subfolders below it.
            Directory.CreateDirectory(target);
            CheckCopySubDir(new DirectoryInfo(source), target, check);
        }

        public static void CheckCopySubDir(DirectoryInfo source, string target, bool check)
        {
            FileInfo[] files = source.GetFiles();
            foreach (FileInfo file in files)
            {
                string fileTarget = Path.Combine(target, file.Name);
                // With check set, files already at the target are left untouched so they survive a
                // reinstall; without it every file is overwritten.
                if (check)
                {
                    if (!File.Exists(fileTarget))
                    {
                        File.Copy(file.FullName, fileTarget);
                    }
                }
                else
                {
                    File.Copy(file.FullName, fileTarget, true);
                }
            }

            DirectoryInfo[] subs = source.GetDirectories();
            foreach (DirectoryInfo sub in subs)
            {
                string subTarget = Path.Combine(target, sub.Name);
                if (!Directory.Exists(subTarget))
                {
                    Directory.CreateDirectory(subTarget);
                }
                // Depth-first recursion passes the same check flag to every level.
                CheckCopySubDir(sub, subTarget, check);
            }
        }
    }
}
