/*
 * Runs a console installer: if the helper reports the software is not installed, it checks the
 * .NET 6 result, asks for a folder and a Y confirmation, then runs the install.txt steps there.
 * Otherwise it reads the stored install folder and, on confirmation, runs uninstall.txt against
 * it. Progress text and percentages come back through the print callbacks below.
 */
using ScadaInstallerHelper;
using System;
using System.Threading.Tasks;

namespace ScadaInstallerConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            if (!DetectHelper.IsInstalled())
            {
                var version = DetectHelper.CheckDotNet6();
                // Values 0 and 1 stop with a red error; any other value goes on to the prompts.
                if (version == 0) ShowException("需先安装.NET6并重启电脑");
                else if (version == 1) ShowException(".NET6安装不完全，请完整安装并重启电脑");
                else
                {
                    ShowMessage("安装路径：");
                    var installDir = Console.ReadLine();
                    ShowMessage("确定要安装软件吗？Y/N");
                    // The answer is upper-cased, so "y" also confirms; anything else ends without
                    // action.
                    if (Console.ReadLine().ToUpper() == "Y")
                    {
                        Install(installDir);
                    }
                }
            }
            else
            {
                var installDir = RegHelper.GetInstallDir();
                ShowMessage("软件已安装。确定要卸载吗？Y/N");
                if(Console.ReadLine().ToUpper()=="Y")
                {
                    Uninstall(installDir);
                }
            }
            // Install and Uninstall return at once, so this read keeps the process alive while
            // their background task prints.
            Console.ReadLine();
        }

        /// <summary>
        /// The task is not awaited; its exceptions are caught inside and printed in red instead of
        /// reaching Main.
        /// </summary>
        static void Install(string installDir) => Task.Run(async () =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(installDir);
                await CommandParser.HandleLines(
                    CommandParser.GetFileLines("install.txt"),
                    installDir,
                    ShowMessage,
                    ShowProgress);
                await Task.Delay(2000);
                ShowMessage("安装完成");
            }
            catch (Exception ex)
            {
                // When there is no inner exception, the null-conditional gives null and only the
                // outer message prints.
                ShowException(ex.Message + "\r\n" + ex.InnerException?.Message);
            }
        });

        static void Uninstall(string installDir) => Task.Run(async () =>
        {
            try
            {
                await CommandParser.HandleLines(
                    CommandParser.GetFileLines("uninstall.txt"),
                    installDir,
                    ShowMessage,
                    ShowProgress);
                await Task.Delay(2000);
                ShowMessage("卸载完成");
            }
            catch (Exception ex)
            {
                ShowException(ex.Message);
            }
        });

        static void ShowMessage(string msg)
        {
            // White is reset on every call because ShowException leaves the console red.
            Console.ForegroundColor= ConsoleColor.White;
            Console.WriteLine(msg);
        }

        static void ShowProgress(int value)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine($"{value}%");
        }

        static void ShowException(string msg)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(msg);
        }
    }
}
