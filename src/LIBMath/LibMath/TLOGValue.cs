/*
 * Accumulates the max, min, sum and count of one source tag's samples over a window that restarts
 * when the timeout elapses. Reset returns everything to NaN and zero, with a start time of
 * DateTime.MinValue. The next Calculate treats that start time as expired and opens a new window
 * at that sample's time.
 */
using System;
namespace MelviRix.Math
{
    public class TLOGValue
    {
        //計測開始時間
        private DateTime startCalcTime;

        /// <summary>
        /// 入力チャンネル番号
        /// </summary>
        public int TagIndex { get; private set; }

        /// <summary>
        /// 演算出力演算チャンネル番号
        /// </summary>
        public int MathTagIndex { get; private set; }

        /// <summary>
        /// タイムアウト秒数
        /// </summary>
        public int Timeout { get; private set; }

        /// <summary>
        /// データ数
        /// </summary>
        public int DataNum { get; private set; }

        /// <summary>
        /// データ最大値
        /// </summary>
        public double Max { get; private set; }

        /// <summary>
        /// データ最小値
        /// </summary>
        public double Min { get; private set; }

        /// <summary>
        /// データ合計値
        /// </summary>
        public double Sum { get; private set; }

        public TLOGValue(int tagIndex, int mathTagIndex, int timeout)
        {
            this.TagIndex = tagIndex;
            this.MathTagIndex = mathTagIndex;
            this.Timeout = timeout;
            this.Reset();
        }

        /// <summary>
        /// TLOG演算
        /// </summary>
        /// <param name="value"></param>
        /// <param name="time"></param>
        public void Calculate(double value, DateTime time)
        {
            //タイムアウト処理
            if (this.IsTimeout(time))
            {
                // With a positive timeout, the first sample after a reset always lands here,
                // because its distance from DateTime.MinValue is huge. With timeout 3600 and a
                // start of 10:00:00, a sample at 11:00:00 resets the window and becomes its first
                // sample.
                this.Reset();
                // The window is timed from this sample. The NaN check below only skips
                // accumulation, so a NaN sample can still open a window but never changes the
                // results.
                this.startCalcTime = time;
            }

            //データ演算
            if (!double.IsNaN(value))
            {
                //Max、Min
                if (double.IsNaN(this.Max) || (this.Max < value))
                {
                    this.Max = value;
                }
                if (double.IsNaN(this.Min) || (this.Min > value))
                {
                    this.Min = value;
                }

                //Ave
                if (this.DataNum > 0)
                {
                    this.DataNum++;
                    this.Sum += value;
                }
                else
                {
                    // Sum is NaN after Reset, so the first value replaces it instead of being
                    // added to it.
                    this.DataNum = 1;
                    this.Sum = value;
                }
            }
        }

        /// <summary>
        /// TLOG演算結果リセット
        /// </summary>
        public void Reset()
        {
            this.DataNum = 0;
            this.Max = double.NaN;
            this.Min = double.NaN;
            this.Sum = double.NaN;
            this.startCalcTime = DateTime.MinValue;
        }

        /// <summary>
        /// タイムアウトチェック
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private bool IsTimeout(DateTime time)
        {
            //演算開始から指定のタイムアウト時間が過ぎた場合
            if (this.Timeout > 0)
            {
                // A timeout of 0 or less disables the window, so results keep accumulating until
                // Reset is called.
                return (time - this.startCalcTime).TotalSeconds >= this.Timeout;
            }
            return false;
        }
    }
}
