/*
 * Computes alarm bits for math channels from per-level thresholds. AlarmCalculator maps each tag
 * index to an array of AlarmLevel objects. Calculate runs every level and packs the levels that
 * are on into the high byte of the status word, keeping the low byte. Each AlarmLevel keeps
 * latched state between calls (on/off, when it first went over, the previous sample for rate of
 * change). Its results therefore depend on calls arriving in time order for each tag.
 */
using System;
using System.Collections.Generic;

using MelviRix.Alarm;

namespace MelviRix.Math
{
    /// <summary>
    /// 演算チャンネルのアラーム計算クラス
    /// </summary>
    public class AlarmCalculator
    {
        //タグインデックス毎のアラームレベル
        Dictionary<int, AlarmLevel[]> alarmDict;

        public AlarmCalculator()
        {
            this.alarmDict = new Dictionary<int, AlarmLevel[]>();
        }

        /// <summary>
        /// アラーム対象の登録
        /// </summary>
        /// <param name="tagIndex"></param>
        /// <param name="types"></param>
        /// <param name="values"></param>
        /// <param name="hysteresis"></param>
        /// <param name="delays"></param>
        public void RegisteAlarm(int tagIndex, short[] types, double[] values, double[] hysteresis, int[] delays)
        {
            // values, hysteresis and delays must each have at least types.Length elements;
            // otherwise indexing them throws.
            AlarmLevel[] levels = new AlarmLevel[types.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                levels[i] = new AlarmLevel((AlarmType)types[i], values[i], hysteresis[i], delays[i]);
            }
            // Registering the same tag again replaces its levels with fresh ones, which start off
            // and with no history.
            this.alarmDict[tagIndex] = levels;
        }

        /// <summary>
        /// アラーム演算。ステータスの上位バイトにアラームビットを設定して返す
        /// </summary>
        /// <param name="tagIndex"></param>
        /// <param name="value"></param>
        /// <param name="status"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public UInt16 Calculate(int tagIndex, double value, UInt16 status, DateTime time)
        {
            if (!this.alarmDict.ContainsKey(tagIndex))
            {
                // An unregistered tag keeps its status unchanged, including any existing high
                // byte.
                return status;
            }

            int alarm = 0;
            AlarmLevel[] levels = this.alarmDict[tagIndex];
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i].Calculate(value, time))
                {
                    // Bit i stands for level i.
                    alarm |= 1 << i;
                }
            }
            // The old high byte is replaced, not merged. For example, a Good status with levels 0
            // and 2 on gets alarm 0b101, so the high byte becomes 0x05.
            return (UInt16)((status & 0x00FF) | (alarm << 8));
        }
    }

    /// <summary>
    /// アラームレベル毎の設定と状態
    /// </summary>
    internal class AlarmLevel
    {
        private readonly AlarmType type;
        private readonly double value;
        private readonly double hysteresis;
        private readonly int delay;
        private bool isOn;
        //しきい値を超え始めた時間 (超えていない場合 DateTime.MinValue)
        private DateTime overStartTime;
        //前回の値と時間 (変化率用)
        private double preValue;
        /// <summary>
        /// preValue and preTime are used only by the rate-of-change types.
        /// </summary>
        private DateTime preTime;

        public AlarmLevel(AlarmType type, double value, double hysteresis, int delay)
        {
            this.type = type;
            this.value = value;
            this.hysteresis = hysteresis;
            this.delay = delay;
            this.isOn = false;
            this.overStartTime = DateTime.MinValue;
            this.preValue = double.NaN;
            this.preTime = DateTime.MinValue;
        }

        /// <summary>
        /// アラーム演算。NaNの場合は状態を変えない
        /// </summary>
        /// <param name="x"></param>
        /// <param name="time"></param>
        /// <returns>アラーム発生中の場合 true</returns>
        public bool Calculate(double x, DateTime time)
        {
            // NaN leaves every state untouched, including the previous sample. The next rate is
            // therefore measured across the gap.
            if (double.IsNaN(x))
            {
                return this.isOn;
            }

            switch (this.type)
            {
                case AlarmType.High:
                    // Uses a hysteresis band. With value 100 and hysteresis 5, 102 turns the alarm
                    // on, 97 keeps it on, and 94 turns it off.
                    this.Update(x >= this.value, x < this.value - this.hysteresis);
                    break;
                case AlarmType.Low:
                    // The mirror of High: on at or below value, off only once above value +
                    // hysteresis.
                    this.Update(x <= this.value, x > this.value + this.hysteresis);
                    break;
                case AlarmType.TrendHigh:
                    // Like High, but going over the threshold must last delay seconds before the
                    // alarm turns on.
                    this.UpdateTrend(x >= this.value, x < this.value - this.hysteresis, time);
                    break;
                case AlarmType.TrendLow:
                    this.UpdateTrend(x <= this.value, x > this.value + this.hysteresis, time);
                    break;
                case AlarmType.ROCHigh:
                case AlarmType.ROCLow:
                    // The first sample, or one whose time does not move forward, only records the
                    // previous sample and leaves the alarm state as it is.
                    if (!double.IsNaN(this.preValue) && time > this.preTime)
                    {
                        // The rate is per second. For example, going from 10 to 16 over 2 s gives
                        // 3.
                        double rate = (x - this.preValue) / (time - this.preTime).TotalSeconds;
                        if (this.type == AlarmType.ROCLow)
                        {
                            // Negating lets ROCLow compare a falling rate against a positive
                            // threshold. A drop of 3 per second, for example, becomes 3.
                            rate = -rate;
                        }
                        this.Update(rate >= this.value, rate < this.value - this.hysteresis);
                    }
                    this.preValue = x;
                    this.preTime = time;
                    break;
            }
            return this.isOn;
        }

        /// <summary>
        /// If both on and off are true, on wins. If neither is true, the previous state stays.
        /// </summary>
        private void Update(bool on, bool off)
        {
            if (on)
            {
                this.isOn = true;
            }
            else if (off)
            {
                this.isOn = false;
            }
        }

        //しきい値を超えた状態が遅延秒数続いた場合に発生
        private void UpdateTrend(bool over, bool off, DateTime time)
        {
            // Any sample not over the threshold restarts the delay timer. This happens even inside
            // the hysteresis band, where the alarm itself stays on.
            if (!over)
            {
                this.overStartTime = DateTime.MinValue;
            }
            else if (this.overStartTime == DateTime.MinValue)
            {
                this.overStartTime = time;
            }
            // For example, with delay 5 and going over at t = 10 s, the alarm is not on at t = 14
            // but is on at t = 15. A delay of 0 turns it on at the first sample over the
            // threshold.
            this.Update(over && (time - this.overStartTime).TotalSeconds >= this.delay, off);
        }
    }
}
