namespace ScadaBase.AcquireDev
{
    /// <summary>
    /// 报警
    /// </summary>
    public class Alarm
    {
    }
}
