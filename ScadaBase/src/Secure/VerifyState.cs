namespace ScadaBase.Secure
{
    /// <summary>
    /// 验证状态
    /// </summary>
    public enum VerifyState
    {
        Unknown
    }
}
