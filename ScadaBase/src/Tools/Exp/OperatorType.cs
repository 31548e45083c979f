namespace ScadaBase.Tools.Exp
{
    /// <summary>
    /// 运算符类型，值除以100为优先级，越大越先计算
    /// </summary>
    public enum OperatorType
    {
        // 函数
        SQRT = 1500, LG, LN, SIN, ASIN, COS, ACOS, TAN, ATAN, MIN, MAX, AVG, SUM, ABS, BIT,
        // 正负号、非、按位取反
        PS = 1400, NS, NOT, INV,
        // 幂、科学计数法
        POW = 1300, SCI,
        // 乘除取余
        MUL = 1200, DIV, MOD,
        // 加减
        ADD = 1100, SUB,
        // 移位
        SL = 1000, SR,
        // 比较
        LT = 900, GT, LE, GE,
        // 等于、不等于
        ET = 800, UT,
        // 按位与
        BAND = 700,
        // 按位异或
        XOR = 600,
        // 按位或
        BOR = 500,
        // 逻辑与
        AND = 400,
        // 逻辑或
        OR = 300,
        // 保留小数位
        FIX = 200,
        // 逗号
        COM = 100,
        // 结束符、左右括号、错误
        END = 0, LB, RB, ERR
    }
}
