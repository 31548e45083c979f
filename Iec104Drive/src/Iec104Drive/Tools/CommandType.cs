namespace Iec104Drive.Tools
{
    /// <summary>
    /// U帧命令类型
    /// </summary>
    public enum CommandType : byte
    {
        /// <summary>
        /// 启动数据传输（STARTDT激活）
        /// </summary>
        START = 0x07,

        /// <summary>
        /// 测试帧确认（TESTFR确认）
        /// </summary>
        TESTER_Confirm = 0x83
    }
}
