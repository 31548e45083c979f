// 替身：代替 Windows Script Host 对象模型的 COM 互操作程序集（IWshRuntimeLibrary），
// 只含 ShortcutHelper 调用的成员。Mono 下没有 COM，Marshal.GetTypeFromCLSID 先于这些成员抛出异常。
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Wsh Shell对象
    /// </summary>
    public interface WshShell
    {
        /// <summary>
        /// 创建快捷方式对象
        /// </summary>
        object CreateShortcut(string PathLink);
    }
}
