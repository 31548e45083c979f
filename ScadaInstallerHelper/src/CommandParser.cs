/*
 * Reads a plain-text install script and runs it line by line. GetFileLines drops blank lines and
 * // comments and returns the command list that HandleLines consumes. HandleLines first sums every
 * Delay and Progress weight into a total. It then runs each command in script order, hands the
 * work to FileHelper, ServiceHelper, RegHelper and ShortcutHelper, and reports percentages through
 * its two callbacks. Each line is a command word, optionally followed by one space and a parameter
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 命令解析器
    /// </summary>
    public static class CommandParser
    {
        /// <summary>
        /// 读取命令列表
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static List<string> GetFileLines(string file)
        {
            List<string> lines = new List<string>();
            StreamReader sr = new StreamReader(file, System.Text.Encoding.UTF8);
            while (!sr.EndOfStream)
            {
                // The line is trimmed before the checks, so an indented comment line is skipped
                // just like one starting at column zero.
                string line = sr.ReadLine().Trim();
                if (line.Length == 0)
                    continue;
                // A // anywhere ends the command, so a parameter can never contain //; for example
                // "CopyFile a.txt // note" becomes "CopyFile a.txt".
                int idx = line.IndexOf("//");
                if (idx == 0)
                    continue;
                if (idx != -1)
                {
                    line = line.Substring(0, idx).Trim();
                }
                lines.Add(line);
            }
            sr.Close();
            return lines;
        }

        /// <summary>
        /// 逐行解析命令
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="installDir"></param>
        /// <param name="ShowMessage"></param>
        /// <param name="ShowProgress"></param>
        /// <returns></returns>
        public static async Task HandleLines(List<string> lines, string installDir, Action<string> ShowMessage, Action<int> 
            ShowProgress)
        {
            // The first pass builds the total weight from the number after the comma in Delay
            // lines and the number after the first space in Progress lines; "Delay 2000,10" plus
            // "Progress 30" gives 40, so later progress is a share of 40.
            int totalProgress = 0;
            foreach (string line in lines)
            {
                if (line.StartsWith("Delay"))
                {
                    int i = line.IndexOf(',');
                    totalProgress += int.Parse(line.Substring(i + 1));
                }
                else if (line.StartsWith("Progress"))
                {
                    int i = line.IndexOf(' ');
                    totalProgress += int.Parse(line.Substring(i + 1));
                }
            }
            // The second pass adds the same weights in script order, so the reported percentage
            // reaches 100 when the last weighted line has run.
            int currentProgress = 0;
            foreach (string line in lines)
            {
                string cmd, param;
                // The line is split only at the first space, so the parameter keeps any later
                // spaces, such as spaces inside file names.
                int i = line.IndexOf(' ');
                if (i == -1)
                {
                    cmd = line;
                    param = "";
                }
                else
                {
                    cmd = line.Substring(0, i);
                    param = line.Substring(i + 1);
                }

                if (cmd == "ShowMessage")
                {
                    ShowMessage(param);
                }
                else if (cmd == "StopService")
                {
                    ServiceHelper.StopService(param);
                }
                else if (cmd == "Delay")
                {
                    int k = param.IndexOf(',');
                    int delay = int.Parse(param.Substring(0, k));
                    int progress = int.Parse(param.Substring(k + 1));
                    // Start and end percentages use integer division; with a total of 40, current
                    // 10 and weight 10 this asks for 25 to 50.
                    await DelayProgress(delay, currentProgress * 100 / totalProgress, 
                        (currentProgress + progress) * 100 / totalProgress, ShowProgress);
                    currentProgress += progress;
                }
                else if (cmd == "DeleteDir")
                {
                    // The directory name is resolved under the install directory, and a directory
                    // that does not exist is skipped.
                    FileHelper.SafeDeleteDir(Path.Combine(installDir, param));
                }
                else if (cmd == "CopyDir")
                {
                    // The parameter is "dir" or "dir,flag"; with no flag, check defaults to true,
                    // only the exact text check keeps it true, and any other flag makes the copy
                    // overwrite.
                    int k = param.IndexOf(",");
                    string dir; bool check;
                    if (k == -1)
                    {
                        dir = param;
                        check = true;
                    }
                    else
                    {
                        dir = param.Substring(0, k);
                        check = param.Substring(k + 1) == "check";
                    }
                    FileHelper.CheckCopyDir(dir, check, installDir);
                }
                else if (cmd == "CopyFile")
                {
                    // The source is the ScadaSystem folder under the current working directory,
                    // and an existing target file is overwritten.
                    File.Copy(Path.Combine(Directory.GetCurrentDirectory(), "ScadaSystem", param),
                        Path.Combine(installDir, param), true);
                }
                else if (cmd == "Progress")
                {
                    currentProgress += int.Parse(param);
                    ShowProgress(currentProgress * 100 / totalProgress);
                }
                else if (cmd == "InstallService")
                {
                    ServiceHelper.InstallService(param, installDir);
                }
                else if (cmd == "StartService")
                {
                    ServiceHelper.StartService(param);
                }
                else if (cmd == "InstallReg")
                {
                    RegHelper.InstallReg(installDir);
                }
                else if (cmd == "DeleteServices")
                {
                    // The parameter is a comma-separated list of service names.
                    ServiceHelper.DeleteServices(param.Split(','));
                }
                else if (cmd == "UninstallReg")
                {
                    RegHelper.UninstallReg();
                }
                else if (cmd == "InstallDir")
                {
                    FileHelper.WriteInstallDir(installDir);
                }
                else if (cmd == "CreateShortcut")
                {
                    ShortcutHelper.CreateShortcut();
                }
                else if (cmd == "RemoveShortcut")
                {
                    ShortcutHelper.RemoveShortcut();
                }
                else
                {
                    // An unknown command stops the rest of the script, but earlier commands have
                    // already taken effect.
                    throw new Exception("错误命令 : " + cmd);
                }
            }
        }

        /// <summary>
        /// 延迟并刷新进度
        /// </summary>
        /// <param name="delay"></param>
        /// <param name="beginProgress"></param>
        /// <param name="endProgress"></param>
        /// <param name="ShowProgress"></param>
        /// <returns></returns>
        static async Task DelayProgress(int delay, int beginProgress, int endProgress, Action<int> ShowProgress)
        {
            // The wait is split into 500 ms ticks; a delay of 2000 from 25 to 50 gives 4 ticks of
            // 6 points each, reporting 31, 37, 43 and 49.
            int times = delay / 500;
            // Under 500 ms there is one wait for the whole delay, with a negative delay treated as
            // zero, then a single jump to endProgress.
            if (times <= 0)
            {
                await Task.Delay(Math.Max(delay, 0));
                ShowProgress(endProgress);
                return;
            }
            int progressPerTime = (endProgress - beginProgress) / times;
            for (int i = 0; i < times; i++)
            {
                await Task.Delay(500);
                ShowProgress(beginProgress + progressPerTime * (i + 1));
            }
        }
    }
}
