// 替身：代替 Windows Script Host 对象模型的 COM 互操作程序集（IWshRuntimeLibrary）中的 URL 快捷方式，
// 只含 ShortcutHelper 调用的成员。
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// URL快捷方式
    /// </summary>
    public interface IWshURLShortcut
    {
        /// <summary>
        /// 目标路径
        /// </summary>
        string TargetPath { get; set; }

        /// <summary>
        /// 保存
        /// </summary>
        void Save();
    }
}
