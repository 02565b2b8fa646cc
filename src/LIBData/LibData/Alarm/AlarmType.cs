/*
 * Kinds of alarm level; None matches no AlarmLevel case, never alarming.
 */
namespace MelviRix.Alarm
{
    /// <summary>
    /// アラームタイプ
    /// </summary>
    public enum AlarmType
    {
        None = 0, High, Low, TrendHigh, TrendLow, ROCHigh, ROCLow
    }
}
