/*
 * Turns the low-byte status of a status word into a usable double. Over and Under become the
 * largest and most negative finite doubles, and NaN becomes double.NaN. Good, and any code outside
 * the enum, passes the raw value through.
 */
using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// データステータス (ステータスワードの下位バイト。上位バイトはアラームビット)
    /// </summary>
    public enum DataStatus
    {
        Good = 0,
        Over = 1,
        Under = 2,
        NaN = 3,
    }

    public static class DataHelper
    {
        /// <summary>
        /// データステータスに応じた実数値を返す
        /// </summary>
        /// <param name="value"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public static double GetRealValue(double value, DataStatus status)
        {
            if (status == DataStatus.Over)
            {
                return double.MaxValue;
            }
            else if (status == DataStatus.Under)
            {
                // double.MinValue is the most negative finite double, not the smallest positive
                // one.
                return double.MinValue;
            }
            else if (status == DataStatus.NaN)
            {
                return double.NaN;
            }
            return value;
        }
    }
}
