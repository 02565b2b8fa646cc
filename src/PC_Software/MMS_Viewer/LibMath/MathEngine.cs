/*
 * Runs math-channel calculation alongside a measurement data provider. Setup builds a full
 * provider that holds the measurement tags followed by the math tags, plus a 20-sample in-memory
 * math provider cut from its tail. It joins the two providers with CombinedDataProviderAccess and
 * registers TLOG and alarm work for each valid math tag. Execute walks measurement samples the
 * math provider has not yet reached. For each one it computes math values into the math provider,
 * then appends measurement bytes followed by math bytes to the full provider. The math provider's
 * NextNo is the progress marker, so Setup must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Newtonsoft.Json.Linq;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Math
{
    public class MathEngine
    {
        private IDataProvider measDataProvider;
        private IDataProvider mathDataProvider;
        private IDataProvider fullDataProvider;

        protected MathConfig mathConfig;
        protected MathCalculation mathCalc;
        protected IDataAccess dataAccess;

        /// <summary>
        /// When false, measurement tags no longer feed TLOG; math tags still do, inside
        /// CalculateExpression.
        /// </summary>
        public bool TLOGCalcEnable { get; set; }

        public MathEngine()
        {
            measDataProvider = null;
            mathDataProvider = null;
            fullDataProvider = null;
            mathConfig = null;
            mathCalc = null;
            dataAccess = null;

            TLOGCalcEnable = true;
        }
            
        /// <summary>
        /// Returns the full provider, which receives every processed sample and is what callers
        /// should read results from.
        /// </summary>
        public IDataProvider Setup(IDataProvider provider, MathConfig config, MathCalculation mathCalc, int maxDataNum = 10000, DataProviderCreator resultProviderCreator = null)
        {
            this.measDataProvider = provider;
            this.fullDataProvider = CreateFullDataProvider(provider, config, maxDataNum, resultProviderCreator);
            // The math provider's tags are the full provider's tags past the measurement count, so
            // its channel count equals the number of math tags. It is created with a maxDataNum of
            // 20.
            this.mathDataProvider = CreateMathDataProvider(this.fullDataProvider, provider.TagNum, 20);
            this.mathConfig = config;
            this.mathCalc = mathCalc;
            // An expression calling resetmath() raises this event, which routes back through
            // ResetMath to clear TLOG and moving-average state.
            this.mathCalc.ResetMathEvent += new EventHandler((sender, args) => { ResetMath(); });
            this.dataAccess = new CombinedDataProviderAccess(measDataProvider, mathDataProvider);

            TLOGCalculation tlogCalc = new TLOGCalculation();
            AlarmCalculator alarmCalc = new AlarmCalculator();
            mathCalc.Setup(mathConfig.TagList, dataAccess, tlogCalc, alarmCalc, measDataProvider.TagNum);

            string outMessage = "";
            for (int i = 0; i < mathConfig.TagList.Count; i++)
            {
                TagConfig tag = mathConfig.TagList[i];
                bool hasExpInTag = false;
                object matchValue = null;

                // A tag is valid only with a non-empty expression that passes validation. When
                // validation also reports hasExpInTag with a match value, that value names the
                // TLOG source tag, either as an int index or as a string tag number.
                tag.expressionValid = tag.expression.Length > 0 && (mathCalc.ValidMathExpression(tag.expression, out outMessage, out hasExpInTag, out matchValue) == true);
                if (tag.expressionValid && hasExpInTag && matchValue != null)
                {
                    if (matchValue is String || matchValue is Int32)
                    {
                        int tagIndex = 0;
                        if (matchValue is Int32)
                        {
                            tagIndex = (int)matchValue;
                        }
                        else if (matchValue is String)
                        {
                            // A string is resolved to a combined index. An unknown tag number
                            // gives -1 and no TLOG is registered.
                            tagIndex = dataAccess.GetTagIndex((String)matchValue);
                        }

                        if (tagIndex >= 0)
                        {
                            // TLOG is registered under the math tag's list position i, which is
                            // the value currentMathTagIndex holds when the tlog* functions run.
                            tlogCalc.RegisteTLOG(i, tagIndex, tag.tlogTime);
                        }
                    }
                }

                bool hasAnyAlarm = false;
                // Any non-zero alarm type enables alarm handling for the tag.
                for (int k = 0; k < tag.alarmTypes.Length && !hasAnyAlarm; k++)
                    hasAnyAlarm = (tag.alarmTypes[k] != 0);

                if (tag.expressionValid && hasAnyAlarm)
                {
                    // Alarms use the combined index TagNum + i, matching mathTagIndex + offset in
                    // CalculateExpression.
                    alarmCalc.RegisteAlarm(measDataProvider.TagNum + i, tag.alarmTypes, tag.alarmValues, tag.alarmHysteresis, tag.alarmDelays);
                }
            }

            return fullDataProvider;
        }

        public void Execute()
        {
            // With math NextNo 100 and measurement NextNo 103, samples 100, 101 and 102 are
            // calculated. Each Calculate call appends to the math provider and advances its
            // NextNo.
            for (long i = mathDataProvider.NextNo; i < measDataProvider.NextNo; i++)
            {
                Byte[] measDataBuffer = measDataProvider.GetScanData(i);
                Byte[] mathDataBuffer = Calculate(i, measDataBuffer);

                fullDataProvider.AppendData(i, mathDataBuffer);
            }
        }

        public void Execute(Int64 startNo, Int64 endNo)
        {
            // Samples outside startNo..endNo get NaN rows from CalculateNoData, which does not
            // append to the math provider. With math NextNo 100, range 105..107 and measurement
            // NextNo 110, samples 100-104 and 108-109 are NaN and 105-107 are calculated.
            for (long i = mathDataProvider.NextNo; i < startNo; i++)
            {
                Byte[] measDataBuffer = measDataProvider.GetScanData(i);
                Byte[] mathDataBuffer = CalculateNoData(i, measDataBuffer);

                fullDataProvider.AppendData(i, mathDataBuffer);
            }

            for (long i = startNo; i <= endNo; i++)
            {
                Byte[] measDataBuffer = measDataProvider.GetScanData(i);
                Byte[] mathDataBuffer = Calculate(i, measDataBuffer);

                fullDataProvider.AppendData(i, mathDataBuffer);
            }

            for (long i = endNo + 1; i < measDataProvider.NextNo; i++)
            {
                Byte[] measDataBuffer = measDataProvider.GetScanData(i);
                Byte[] mathDataBuffer = CalculateNoData(i, measDataBuffer);

                fullDataProvider.AppendData(i, mathDataBuffer);
            }
        }

        #region public interface
        public void StartMath(bool reset = false)
        {
            mathCalc.StartMath(reset);
        }

        public void StopMath()
        {
            mathCalc.StopMath();
        }

        public void ResetMath()
        {
            mathCalc.ResetMath();
        }

        public MathStatus GetMathStatus()
        {
            return mathCalc.Status;
        }
        #endregion

        private byte[] Calculate(Int64 dataNo, byte[] measDataBuffer)
        {
            byte[] prevMathDataBuffer = null;

            // An empty math provider is seeded with a zeroed row; otherwise the last math row is
            // copied forward.
            if (mathDataProvider.DataNum <= 0)
            {
                prevMathDataBuffer = new byte[mathDataProvider.GetScanSize()];
                Array.Clear(prevMathDataBuffer, 0, prevMathDataBuffer.Length);
            }
            else
            {
                prevMathDataBuffer = mathDataProvider.GetScanData(mathDataProvider.NextNo - 1);
            }

            // Appending at dataNo makes it the current number for CombinedDataProviderAccess
            // before any expression runs. While tag i is evaluated, math tags before i already
            // hold this sample's results and later ones still hold the copied previous values.
            mathDataProvider.AppendData(dataNo, prevMathDataBuffer);

            DateTime dataTime = dataAccess.GetNewestDataTime();

            if (TLOGCalcEnable)
            {
                foreach (int tagIndex in mathCalc.GetTLOGNeedCalculateTagIndexs())
                {
                    // Only measurement tags are fed here; math tags feed TLOG themselves in
                    // CalculateExpression after their value is computed.
                    if (tagIndex < measDataProvider.TagNum)
                    {
                        double tagValue = dataAccess.GetNewestTagData(tagIndex);
                        mathCalc.CalculateTLOG(tagIndex, tagValue, dataTime);
                    }
                }
            }

            mathCalc.PrevCalculate();

            for (int i = 0; i < mathConfig.TagList.Count; i++)
            {
                var calcValue = mathCalc.CalculateExpression(i, dataTime);
                UpdateTagData(i, dataNo, calcValue.Item1, calcValue.Item2);
            }

            mathCalc.PostCalculate();

            // The row now holds every math tag's updated value and is appended after the
            // measurement bytes, in the same tag order as the full provider.
            Byte[] mathDataBuffer = mathDataProvider.GetScanData(dataNo);
            Byte[] totalBuffer = new Byte[measDataBuffer.Length + mathDataBuffer.Length];

            Array.Copy(measDataBuffer, totalBuffer, measDataBuffer.Length);
            Array.Copy(mathDataBuffer, 0, totalBuffer, measDataBuffer.Length, mathDataBuffer.Length);

            return totalBuffer;
        }

        /// <summary>
        /// Builds a row marking every math tag as NaN. Its per-tag layout matches UpdateTagData: an
        /// optional 2-byte status with the low byte first, then a 4-byte float.
        /// </summary>
        private byte[] CalculateNoData(Int64 dataNo, byte[] measDataBuffer)
        {
            Byte[] mathDataBuffer = new Byte[mathDataProvider.GetScanSize()];
            // Channel 0's status flag decides the layout for every math tag.
            bool hasStatus = mathDataProvider.GetChannel(0).DataStatusExist;
            Byte[] nanBuffer = BitConverter.GetBytes(float.NaN);
            int offset = 0;

            for (int i = 0; i < mathConfig.TagList.Count; i++)
            {
                if (hasStatus)
                {
                    mathDataBuffer[offset++] = (byte)DataStatus.NaN;
                    mathDataBuffer[offset++] = 0x00;
                }
                mathDataBuffer[offset++] = nanBuffer[0];
                mathDataBuffer[offset++] = nanBuffer[1];
                mathDataBuffer[offset++] = nanBuffer[2];
                mathDataBuffer[offset++] = nanBuffer[3];
            }

            Byte[] totalBuffer = new Byte[measDataBuffer.Length + mathDataBuffer.Length];

            Array.Copy(measDataBuffer, totalBuffer, measDataBuffer.Length);
            Array.Copy(mathDataBuffer, 0, totalBuffer, measDataBuffer.Length, mathDataBuffer.Length);

            return totalBuffer;
        }

        private static IDataProvider CreateMathDataProvider(IDataProvider dataProvider, int measTagNum, int maxDataNum)
        {
            Int64 originNo = dataProvider.OriginNo;
            DateTime originTime = dataProvider.OriginTime;
            // Math tags are cloned from the full provider's tail and renumbered from 0. With 8
            // measurement tags, full index 8 becomes math index 0.
            List<TagInfo> mathChTags = dataProvider.Tags.Skip(measTagNum).Select(t => t.Clone() as TagInfo).ToList();
            for (int i = 0; i < mathChTags.Count; i++)
            {
                mathChTags[i].index = (Int16)i;
            }

            bool statusExist = dataProvider.GetChannel(0).DataStatusExist;
            return new MemDataProvider(mathChTags, originNo, originTime, dataProvider.Interval, maxDataNum, statusExist, false);
        }

        private static IDataProvider CreateFullDataProvider(IDataProvider provider, MathConfig config, int maxDataNum, DataProviderCreator resultProviderCreator = null)
        {
            List<TagInfo> totalChannelTags = new List<TagInfo>();
            int tagIndex = 0;
            foreach (var tag in provider.Tags)
            {
                totalChannelTags.Add(tag.Clone() as TagInfo);
                tagIndex++;
            }

            int ch = 1;
            foreach (var tagConfig in config.TagList)
            {
                TagInfo tag = tagConfig.tagInfo.Clone() as TagInfo;
                tag.index = (Int16)tagIndex;
                // Math channels get 2^30 + ch with ch starting at 1, so the first math tag's
                // device channel number is 1073741825.
                tag.devChNo = (1 << 30) + ch++;
                tag.channelInfo.no = tag.devChNo;
                totalChannelTags.Add(tag);
                tagIndex++;
            }
            // The status-byte setting follows the measurement provider's channel 0 and is applied
            // to the whole result provider.
            bool statusExist = provider.GetChannel(0).DataStatusExist;

            IDataProvider ret = null;

            if (resultProviderCreator == null)
            {
                ret = new MemDataProvider(totalChannelTags, provider.OriginNo, provider.OriginTime, provider.Interval, maxDataNum, statusExist, false);
            }
            else
            {
                ret = resultProviderCreator(totalChannelTags, provider.OriginNo, provider.OriginTime, provider.Interval, maxDataNum, statusExist);
                
            }

            return ret;
        }

        private void UpdateTagData(int tagIndex, Int64 dataNo, double chValue, UInt16 chStatus)
        {
            IChannel channel = mathDataProvider.GetChannel(tagIndex);
            byte[] data = null;
            if (channel.DataStatusExist)
            {
                data = new byte[6];
                Array.Copy(BitConverter.GetBytes(chStatus), data, 2);
                // The value is narrowed to float, so double.MaxValue from POver is stored as float
                // positive infinity.
                Array.Copy(BitConverter.GetBytes((float)chValue), 0, data, 2, 4);
            }
            else
            {
                data = new byte[4];
                Array.Copy(BitConverter.GetBytes((float)chValue), data, 4);
            }

            int rawIdx = 0;
            // rawIdx starts at 0 because data holds only this channel's bytes.
            channel.UpdateData(dataNo, data, ref rawIdx);
        }
    }
}
