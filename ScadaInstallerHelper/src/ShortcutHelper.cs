/*
 * Creates and removes two Internet shortcut (.url) files on the current user's desktop that open
 * local web pages of the system. CreateShortcut goes through the WSH Shell COM object from
 * IWshRuntimeLibrary. RemoveShortcut deletes the same two file names with plain file calls, so the
 * names in both methods must stay the same.
 */
using IWshRuntimeLibrary;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 快捷方式辅助类
    /// </summary>
    public static class ShortcutHelper
    {
        /// <summary>
        /// 创建快捷方式
        /// </summary>
        public static void CreateShortcut()
        {
            //创建一个Wsh Shell对象
            Guid shellGuid = new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8");
            // The COM type is looked up by CLSID and created through Activator, then cast to the
            // interop interface.
            Type shellType = Marshal.GetTypeFromCLSID(shellGuid);
            WshShell MyShell = (WshShell)Activator.CreateInstance(shellType);
            //生成快捷方式的目标文件名
            string ScadaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "数据采集系统.url");
            //创建一个快捷方式对象
            IWshURLShortcut MyScadaShortcut = MyShell.CreateShortcut(ScadaPath) as IWshURLShortcut;
            //指定目标路径
            MyScadaShortcut.TargetPath = "http://localhost:16801/scada";
            //保存快捷方式
            MyScadaShortcut.Save();

            //生成快捷方式的目标文件名
            string DiagramPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "组态可视化.url");
            //创建一个快捷方式对象
            IWshURLShortcut MyDiagramShortcut = MyShell.CreateShortcut(DiagramPath) as IWshURLShortcut;
            //指定目标路径
            MyDiagramShortcut.TargetPath = "http://localhost:16801/diagram";
            //保存快捷方式
            MyDiagramShortcut.Save();
        }

        /// <summary>
        /// 删除快捷方式
        /// </summary>
        public static void RemoveShortcut()
        {
            //生成快捷方式的目标文件名
            string ScadaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "数据采集系统.url");
            // The existence checks mean removal does nothing when a shortcut is already gone.
            if (System.IO.File.Exists(ScadaPath))
            {
                System.IO.File.Delete(ScadaPath);
            }

            string DiagramPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "组态可视化.url");
            if (System.IO.File.Exists(DiagramPath))
            {
                System.IO.File.Delete(DiagramPath);
            }
        }
    }
}
