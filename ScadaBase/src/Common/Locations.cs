/*
 * Resolves the install directory and maps keys to file and directory paths beneath it.
 * InitInstallDir finds the install directory and returns the text of its locations.json.
 * InitFileStructure then fills the key map from a DInfo tree, optionally creating directories, and
 * Get looks paths up. InitInstallDir must run first, because InitFileStructure builds every path
 * from InstallDir.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ScadaBase.Common
{
    /// <summary>
    /// 位置集
    /// </summary>
    public static class Locations
    {
        /// <summary>
        /// 安装目录
        /// </summary>
        private static string InstallDir = "";

        /// <summary>
        /// 位置字典
        /// </summary>
        private static Dictionary<string, string> LocationDict = new Dictionary<string, string>();


        /// <summary>
        /// 初始化安装目录
        /// </summary>
        public static string InitInstallDir()
        {
            // 在程序运行目录的上级目录中查找安装目录标志文件
            DirectoryInfo projectDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks upward from the application base directory to the filesystem root and stops at
            // the first directory holding a file named install_dir; that file's trimmed text
            // becomes InstallDir.
            while (true)
            {
                string fn = Path.Combine(projectDir.FullName, "install_dir");
                if (File.Exists(fn))
                {
                    using (StreamReader reader = new StreamReader(fn))
                    {
                        InstallDir = reader.ReadToEnd().Trim();
                    }
                    break;
                }

                DirectoryInfo? parent = projectDir.Parent;
                if (parent == null)
                {
                    break;
                }

                projectDir = parent;
            }

            // 检查安装目录是否设置
            if (string.IsNullOrEmpty(InstallDir))
            {
                // Reached both when no marker file is found and when the marker file is empty.
                throw new Exception("Install directory not set");
            }

            // 读取程序位置集文件
            string locationsFile = Path.Combine(InstallDir, "locations.json");
            if (!File.Exists(locationsFile))
            {
                throw new Exception("Location file not found");
            }
            string json = "";
            using (StreamReader reader = new StreamReader(locationsFile))
            {
                json = reader.ReadToEnd();
            }

            // Returns the raw JSON text and leaves parsing to the caller.
            return json;
        }

        /// <summary>
        /// 初始化文件结构
        /// </summary>
        public static void InitFileStructure(DInfo root, bool createDir)
        {
            // Dictionary.Add throws on a duplicate key, so every key in the tree, together with
            // "root", must be unique, and a second call throws at this line.
            LocationDict.Add("root", InstallDir);
            foreach (FInfo finfo in root.files)
            {
                // The root node's own key and name are not used; its files and directories sit
                // directly under InstallDir.
                LocationDict.Add(finfo.key, Path.Combine(InstallDir, finfo.name));
            }
            foreach (DInfo dinfo in root.dirs)
            {
                string dirName = Path.Combine(InstallDir, dinfo.name);
                if (createDir)
                {
                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(dirName);
                }
                LocationDict.Add(dinfo.key, dirName);
                ScanSubDir(dinfo, dirName, createDir);
            }
        }

        /// <summary>
        /// 扫描子目录
        /// </summary>
        private static void ScanSubDir(DInfo dinfo, string parentDir, bool createDir)
        {
            foreach (FInfo finfo in dinfo.files)
            {
                // Paths nest by combining with the parent path; for example, a file a.db inside a
                // directory named data maps to InstallDir/data/a.db.
                LocationDict.Add(finfo.key, Path.Combine(parentDir, finfo.name));
            }
            foreach (DInfo sub in dinfo.dirs)
            {
                string dirName = Path.Combine(parentDir, sub.name);
                if (createDir)
                {
                    Directory.CreateDirectory(dirName);
                }
                LocationDict.Add(sub.key, dirName);
                ScanSubDir(sub, dirName, createDir);
            }
        }

        /// <summary>
        /// 获取文件位置
        /// </summary>
        public static string Get(string key)
        {
            if (LocationDict.ContainsKey(key))
            {
                return LocationDict[key];
            }
            // An unknown key throws rather than returning an empty path.
            throw new Exception("Location not found");
        }
    }


    /// <summary>
    /// 文件信息
    /// </summary>
    public class FInfo
    {
        /// <summary>
        /// 关键字
        /// </summary>
        public string key { get; set; } = "";

        /// <summary>
        /// 文件名
        /// </summary>
        public string name { get; set; } = "";
    }

    /// <summary>
    /// 目录信息
    /// </summary>
    public class DInfo
    {
        /// <summary>
        /// 关键字
        /// </summary>
        public string key { get; set; } = "";

        /// <summary>
        /// 目录名
        /// </summary>
        public string name { get; set; } = "";

        /// <summary>
        /// 子目录列表
        /// </summary>
        public List<DInfo> dirs { get; set; } = new List<DInfo>();

        /// <summary>
        /// 文件列表
        /// </summary>
        public List<FInfo> files { get; set; } = new List<FInfo>();
    }
}
