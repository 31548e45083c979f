/*
 * Byte-sized 104 type identifiers with explicit values; renumbering a member changes the byte that
 * is written or compared.
 */
namespace Iec104Drive.Tools
{
    /// <summary>
    /// 类型标识
    /// </summary>
    public enum TypeIdentity : byte
    {
        SinglePoint = 1,
        DoublePoint = 3,
        NormalizeValue = 9,
        IntegerValue = 11,
        ControlSinglePoint = 45,
        ControlDoublePoint = 46,
        ControlNormalizeValue = 48,
        ControlIntegerValue = 49,
        ControlFloatValue = 50,
        Summon = 100
    }
}
