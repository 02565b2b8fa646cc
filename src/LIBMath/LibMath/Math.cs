/*
 * Defines the settings model for computed channels and the contracts the calculators use.
 * TagConfig starts with defaults in its constructor, and ParseSetting then overwrites them from
 * one JSON channel object. ParseSetting builds a TagInfo through MakeTagInfo and copies the alarm
 * types and thresholds into its channel info. MathStatus names the run states, and
 * DataProviderCreator is the signature of a factory that builds an IDataProvider over a tag list.
 * IDataAccess is the read interface for the interval, tag lookup, newest and previous values, and
 * the newest alarms.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MelviRix.Data;
using MelviRix.Data.Core;
using MelviRix.Alarm;

namespace MelviRix.Math
{
    /// <summary>
    /// 演算状態
    /// </summary>
    public enum MathStatus
    {
        None, Stop, Running
    }

    /// <summary>
    /// 演算設定接続用インターフェースクラス
    /// </summary>
    public class TagConfig
    {
        /// <summary>
        /// Number of alarm levels per tag; it sizes every alarm array below and in MakeTagInfo, and
        /// it is read each time an instance or TagInfo is created, so arrays already built keep
        /// their length if it changes later.
        /// </summary>
        public static int AlarmLevelCount = 4;

        public MelviRix.Data.Core.TagInfo tagInfo;
        public string expression;
        public bool expressionValid;
        public short[] alarmTypes = new short[AlarmLevelCount];
        public double[] alarmValues = new double[AlarmLevelCount];
        public double[] alarmHysteresis = new double[AlarmLevelCount];
        public int[] alarmDelays = new int[AlarmLevelCount];
        public int tlogTime = 3600;

        /// <summary>
        /// Builds a TagInfo whose index and channel number both equal tagIndex, on device 0. The
        /// decimal position, range and text are copied into both the tag and its channel info, the
        /// original and range limits are zeroed, and the alarm slots start empty.
        /// </summary>
        static MelviRix.Data.Core.TagInfo MakeTagInfo(
            int tagIndex, string tagNo, string tagComment, string unit = "",
            int deciPos = 3, double min = -30000, double max = 30000)
        {
            MelviRix.Data.Core.TagInfo ti = new TagInfo
            {
                index = (short)tagIndex,
                devIndex = 0,
                devChNo = tagIndex,
                dataType = 0x0404,
                decimalPoint = (short)deciPos,
                tagNo = tagNo,
                tagComment = tagComment,
                channelInfo = new ChannelInfo
                {
                    no = tagIndex,
                    type = 0x0104,
                    decimalPoint = deciPos,
                    min = min,
                    max = max,
                    origMin = 0,
                    origMax = 0,
                    rangeMin = 0,
                    rangeMax = 0,
                    tagNo = tagNo,
                    tagComment = tagComment,
                    unit = unit,
                    alarmTypes = new short[TagConfig.AlarmLevelCount],
                    alarmValues = new double[TagConfig.AlarmLevelCount],
                }
            };

            // The arrays are freshly allocated and so already hold zeros; this loop only makes the
            // empty starting state explicit.
            for (int i = 0; i < TagConfig.AlarmLevelCount; i++)
            {
                ti.channelInfo.alarmTypes[i] = 0;
                ti.channelInfo.alarmValues[i] = 0;
            }

            return ti;
        }

        /// <summary>
        /// Defaults are no expression, not valid, and every level AlarmType.None with value and
        /// hysteresis 0 and a delay of 10, so a config that is never parsed has every alarm level
        /// unset.
        /// </summary>
        public TagConfig()
        {
            this.tagInfo = new TagInfo();
            this.expression = "";
            this.expressionValid = false;
            for (int i = 0; i < TagConfig.AlarmLevelCount; i++)
            {
                this.alarmTypes[i] = (short)AlarmType.None;
                this.alarmValues[i] = 0;
                this.alarmHysteresis[i] = 0;
                this.alarmDelays[i] = 10;
            }
            this.tlogTime = 3600;
        }

        /// <summary>
        /// Reads one channel object and returns true only if every step succeeds. A missing
        /// required key makes ToObject run on null and throw, and any exception is swallowed so the
        /// result is false. Fields assigned before the failure keep their new values, so on false
        /// the object may be partly updated. AlarmSetting is the only optional key, and
        /// expressionValid is not touched here.
        /// </summary>
        public bool ParseSetting(JToken jsonChannel)
        {
            bool ret = false;

            try
            {
                // The tag index is always 0 here, so the built TagInfo has index and channel
                // number 0.
                int tagIndex = 0;

                string tagNo = jsonChannel["TagNo"].ToObject<string>();
                string tagComment = jsonChannel["TagComment"].ToObject<string>();
                int deciPos = jsonChannel["DeciPos"].ToObject<int>();
                double min = jsonChannel["Min"].ToObject<double>();
                double max = jsonChannel["Max"].ToObject<double>();
                string unit = jsonChannel["Unit"].ToObject<string>();

                this.tagInfo = MakeTagInfo(tagIndex, tagNo, tagComment, unit, deciPos, min, max);

                this.expression = jsonChannel["Expression"].ToObject<string>();
                // Expressions longer than 127 characters are cut to their first 127; for example,
                // a 200-character string keeps characters 0 to 126.
                if (this.expression.Length > 127)
                {
                    this.expression = this.expression.Substring(0, 127);
                }

                this.tlogTime = jsonChannel["TLOGTime"].ToObject<int>();

                if (jsonChannel["AlarmSetting"] != null)
                {
                    // Entries fill levels in order from 0, and any type letter outside the six
                    // listed stores AlarmType.None. TagConfig levels with no entry keep their
                    // previous values, while the freshly built channel info keeps zeros there.
                    // Letters are case-sensitive: T and R map to the High variants, t and r to the
                    // Low ones.
                    JArray alarmSettings = jsonChannel["AlarmSetting"].ToObject<JArray>();
                    int alarmLevel = 0;
                    foreach (JToken alarmSetting in alarmSettings)
                    {
                        // アラームタイプ
                        string type = alarmSetting["Type"].ToObject<string>();
                        if (type == "H")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.High;
                        }
                        else if (type == "L")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.Low;
                        }
                        else if (type == "T")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.TrendHigh;
                        }
                        else if (type == "t")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.TrendLow;
                        }
                        else if (type == "R")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.ROCHigh;
                        }
                        else if (type == "r")
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.ROCLow;
                        }
                        else
                        {
                            this.alarmTypes[alarmLevel] = (short)AlarmType.None;
                        }

                        // アラームしきい値
                        this.alarmValues[alarmLevel] = alarmSetting["Value"].ToObject<double>();

                        // アラームしきい値ヒステリシス
                        this.alarmHysteresis[alarmLevel] = alarmSetting["Hysteresis"].ToObject<double>();

                        // アラーム遅延
                        this.alarmDelays[alarmLevel] = alarmSetting["AlarmDelay"].ToObject<int>();

                        // Only type and value are mirrored into the channel info; hysteresis and
                        // delay live only on TagConfig.
                        if (alarmLevel < this.alarmTypes.Length)
                        {
                            this.tagInfo.channelInfo.alarmTypes[alarmLevel] = this.alarmTypes[alarmLevel];
                            this.tagInfo.channelInfo.alarmValues[alarmLevel] = this.alarmValues[alarmLevel];
                        }
                        alarmLevel++;
                    }
                }

                ret = true;

            }
            catch (Exception)
            {
            }
            return ret;
        }
    }

    /// <summary>
    /// DataProviderクラスの生成メソッド型
    /// </summary>
    /// <param name="tags"></param>
    /// <param name="originNo"></param>
    /// <param name="originTime"></param>
    /// <param name="interval"></param>
    /// <param name="maxDataNum"></param>
    /// <param name="dataStatusExist"></param>
    /// <returns></returns>
    public delegate IDataProvider DataProviderCreator(
        List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum = 10000, bool dataStatusExist = true);

    /// <summary>
    /// 演算設定用インタフェースクラス
    /// </summary>
    public interface IDataAccess
    {
        double GetInterval();
        int GetTagIndex(string tagNo);
        DateTime GetNewestDataTime();
        double GetNewestTagData(int tagIndex);
        double GetPreTagData(int tagIndex);
        double GetNewestTagAlarm(int tagIndex = -1, int level = -1);
    }
}
