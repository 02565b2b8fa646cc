/*
 * Builds the same chain as the viewer: a measured MemDataProvider, a MathConfig loaded from JSON,
 * a MathCalculation, and MathEngine.Setup, which returns the result provider. Helpers write raw
 * measured scans and read result values and status words by tag number through a
 * DataProviderAccess on that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;

namespace LibMath.Tests
{
    /// <summary>
    /// ビューアと同じ組み立て: 計測 MemDataProvider、MathConfig、MathCalculation、MathEngine.Setup
    /// </summary>
    internal class Rig
    {
        public static readonly DateTime Origin = new DateTime(2026, 1, 1);

        public readonly MemDataProvider Meas;
        public readonly MathConfig Config = new MathConfig();
        public readonly MathCalculation Calc;
        public readonly MathEngine Engine = new MathEngine();
        public readonly IDataProvider Result;
        public readonly DataProviderAccess Access;

        public Rig(string[] measTagNos, string[] channels, bool nanPickOut = false, double interval = 1)
        {
            List<TagInfo> tags = measTagNos.Select((tagNo, i) => new TagInfo
            {
                index = (short)i, tagNo = tagNo, channelInfo = new ChannelInfo { no = i, tagNo = tagNo }
            }).ToList();
            // Scans are numbered from 0 at Origin, one every interval seconds.
            this.Meas = new MemDataProvider(tags, 0, Origin, interval, 100, true, false);
            this.Config.LoadMathSetting(Setting(channels));
            this.Calc = new MathCalculation(nanPickOut);
            this.Result = this.Engine.Setup(this.Meas, this.Config, this.Calc);
            this.Access = new DataProviderAccess(this.Result);
        }

        /// <summary>
        /// Serializes one math channel in the setting JSON shape, with fixed comment, decimals,
        /// range and unit.
        /// </summary>
        public static string Channel(string tagNo, string expression, int tlogTime = 3600, params object[] alarms)
        {
            return JsonConvert.SerializeObject(new
            {
                TagNo = tagNo, TagComment = "c", DeciPos = 2, Min = -100, Max = 100, Unit = "V",
                Expression = expression, TLOGTime = tlogTime, AlarmSetting = alarms
            });
        }

        public static object Alarm(string type, double value, double hysteresis = 0, int delay = 0)
        {
            return new { Type = type, Value = value, Hysteresis = hysteresis, AlarmDelay = delay };
        }

        /// <summary>
        /// Wraps the channel objects under MathSetting.MathChannel, which is the shape
        /// LoadMathSetting reads.
        /// </summary>
        public static string Setting(params string[] channels)
        {
            return "{\"MathSetting\":{\"MathChannel\":[" + string.Join(",", channels) + "]}}";
        }

        /// <summary>
        /// 計測スキャンの追加 (NaN はステータス NaN)
        /// </summary>
        public void Append(UInt16[] alarmWords, params double[] values)
        {
            // Each channel takes 6 bytes, a 2-byte status word followed by a 4-byte float, in tag
            // order.
            byte[] scan = new byte[values.Length * 6];
            for (int i = 0; i < values.Length; i++)
            {
                // A NaN value gets status 3 in the low byte, and the alarm word supplies the high
                // byte. For example, 0x0200 with value 1 gives 0x0200.
                UInt16 word = (UInt16)((double.IsNaN(values[i]) ? 3 : 0) | (alarmWords == null ? 0 : alarmWords[i]));
                Array.Copy(BitConverter.GetBytes(word), 0, scan, i * 6, 2);
                Array.Copy(BitConverter.GetBytes((float)values[i]), 0, scan, i * 6 + 2, 4);
            }
            // Appending at NextNo keeps the scans consecutive.
            this.Meas.AppendData(this.Meas.NextNo, scan);
        }

        public void Scan(params double[] values)
        {
            this.Append(null, values);
            this.Engine.Execute();
        }

        public double Value(string tagNo)
        {
            return this.Access.GetNewestTagData(this.Access.GetTagIndex(tagNo));
        }

        /// <summary>
        /// 結果スキャンのステータスワード
        /// </summary>
        public UInt16 Word(string tagNo, long no = -1)
        {
            double value;
            UInt16 word;
            // A negative no means the newest result scan, NextNo - 1.
            this.Result.GetChannel(this.Access.GetTagIndex(tagNo)).GetData(no < 0 ? this.Result.NextNo - 1 : no, out value, out word);
            return word;
        }
    }
}
