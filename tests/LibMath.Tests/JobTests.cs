/*
 * Builds a measured provider, math configuration, calculator and engine the way the viewer does,
 * through Rig, then feeds scans and checks each math feature. Most tests append measured scans and
 * call Execute through Rig.Scan, then read the newest result scan by tag number. The result
 * provider lists measured tags first and math channels after them, so a numeric index past the
 * measured tags refers to a math channel. StartMath must come before the scans that a test expects
 * to be computed.
 */
using System;
using System.Collections.Generic;

using Xunit;

using MelviRix.Alarm;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;

namespace LibMath.Tests
{
    /// <summary>
    /// JOBS の各ジョブを、ビューアと同じ組み立てで確認する
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Measured tag numbers shared by the tests. Index 0 is T1, and with T1T2 index 1 is T2.
        /// </summary>
        static readonly string[] T1 = { "T1" };
        static readonly string[] T1T2 = { "T1", "T2" };

        [Fact]
        public void LoadMathSetting_ReadsTagInfoAlarmLettersAndCutsExpression()
        {
            MathConfig config = new MathConfig();
            // The string is 6 + 200 + 2 = 208 characters, and the loader is expected to cut it to
            // 127.
            string longExpression = "tag(0)" + new string(' ', 200) + "+1";
            bool ok = config.LoadMathSetting(Rig.Setting(
                Rig.Channel("M1", longExpression, 60, Rig.Alarm("H", 10, 1, 5), Rig.Alarm("L", -10), Rig.Alarm("T", 3), Rig.Alarm("t", 4)),
                Rig.Channel("M2", "1", 3600, Rig.Alarm("R", 2), Rig.Alarm("r", 2), Rig.Alarm("?", 2))));

            Assert.True(ok);
            Assert.Equal(2, config.TagList.Count);
            TagConfig m1 = config.TagList[0];
            Assert.Equal("M1", m1.tagInfo.tagNo);
            Assert.Equal(2, m1.tagInfo.decimalPoint);
            Assert.Equal(100, m1.tagInfo.channelInfo.max);
            Assert.Equal("V", m1.tagInfo.channelInfo.unit);
            Assert.Equal(127, m1.expression.Length);
            Assert.Equal(60, m1.tlogTime);
            // Alarm letters are case sensitive: H is High, L is Low, T is TrendHigh and t is
            // TrendLow. Values, hysteresis and delay are kept per slot in the same order.
            Assert.Equal(new short[] { (short)AlarmType.High, (short)AlarmType.Low, (short)AlarmType.TrendHigh, (short)AlarmType.TrendLow }, m1.alarmTypes);
            Assert.Equal(new double[] { 10, -10, 3, 4 }, m1.tagInfo.channelInfo.alarmValues);
            Assert.Equal(1, m1.alarmHysteresis[0]);
            Assert.Equal(5, m1.alarmDelays[0]);
            // R maps to ROCHigh and r to ROCLow, an unknown letter maps to None, and the unused
            // fourth slot stays 0.
            Assert.Equal(new short[] { (short)AlarmType.ROCHigh, (short)AlarmType.ROCLow, (short)AlarmType.None, 0 }, config.TagList[1].alarmTypes);
            Assert.Equal(1, config.TagList[1].tagInfo.index);
        }

        [Fact]
        public void SetupAndExecute_ComputesMathChannelsAfterMeasuredOnes()
        {
            Rig rig = new Rig(T1T2, new[]
            {
                Rig.Channel("M1", "tag(0) + tag('T2') * 2"),
                Rig.Channel("M2", "tag('M1') + 1"),
                Rig.Channel("M3", "pretag(0) + pretag('T2') * 10"),
                Rig.Channel("M4", "POver"),
                Rig.Channel("M5", "MOver"),
                Rig.Channel("M6", "NaN"),
                Rig.Channel("M7", "interval"),
                Rig.Channel("M8", "IF(TAG(0) > 4, 1, 0)"),
            }, false, 0.5);
            rig.Engine.StartMath();
            rig.Scan(3, 4);
            rig.Scan(5, 6);

            // There are 2 measured tags plus 8 math channels, so the result holds 10 tags.
            Assert.Equal(10, rig.Result.TagNum);
            Assert.Equal(new[] { "T1", "T2", "M1" }, new[] { rig.Result.Tags[0].tagNo, rig.Result.Tags[1].tagNo, rig.Result.Tags[2].tagNo });
            // The result's first math tag carries channel number 2^30 + 1, while the
            // configuration's own entry keeps 0.
            Assert.Equal((1 << 30) + 1, rig.Result.Tags[2].channelInfo.no);
            Assert.Equal(0, rig.Config.TagList[0].tagInfo.channelInfo.no);
            Assert.Equal(5, rig.Value("T1"));
            // Traced for the second scan: 5 + 6 * 2 = 17. M2 then gives 17 + 1 = 18, so a later
            // math channel reads an earlier one's value from the same scan.
            Assert.Equal(17, rig.Value("M1"));
            Assert.Equal(18, rig.Value("M2"));
            // pretag reads the previous scan, (3, 4), so the result is 3 + 4 * 10 = 43.
            Assert.Equal(43, rig.Value("M3"));
            Assert.Equal(double.MaxValue, rig.Value("M4"));
            Assert.Equal(double.MinValue, rig.Value("M5"));
            Assert.True(double.IsNaN(rig.Value("M6")));
            Assert.Equal(0.5, rig.Value("M7"));
            // TAG(0) is 5, which is greater than 4, so IF yields 1. Upper-case function names are
            // accepted.
            Assert.Equal(1, rig.Value("M8"));
            Assert.Equal((UInt16)DataStatus.Good, rig.Word("M1"));
            Assert.Equal((UInt16)DataStatus.Over, rig.Word("M4"));
            Assert.Equal((UInt16)DataStatus.Under, rig.Word("M5"));
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M6"));
        }

        [Fact]
        public void ExecuteRange_GivesNaNOutsideTheRange()
        {
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tag(0) * 10") });
            rig.Engine.StartMath();
            for (int i = 0; i < 4; i++)
            {
                // These scans are only appended. Nothing is computed until the Execute call that
                // follows.
                rig.Append(null, i);
            }
            // Only scans 1 and 2 are computed, so the M1 status words of scans 0 to 3 are expected
            // to be 3, 0, 0, 3, with 3 being the NaN status.
            rig.Engine.Execute(1, 2);

            Assert.Equal(4, rig.Result.NextNo);
            Assert.Equal(new UInt16[] { 3, 0, 0, 3 }, new[] { rig.Word("M1", 0), rig.Word("M1", 1), rig.Word("M1", 2), rig.Word("M1", 3) });
            double value;
            UInt16 word;
            rig.Result.GetChannel(1).GetData(2, out value, out word);
            Assert.Equal(20, value);
            rig.Result.GetChannel(1).GetData(3, out value, out word);
            Assert.True(double.IsNaN(value));
            // The measured T1 still reads 3 at scan 3 through the result provider, even though
            // that scan lay outside the computed range.
            rig.Result.GetChannel(0).GetData(3, out value, out word);
            Assert.Equal(3, value);
        }

        [Fact]
        public void StartStopReset_ControlStatusAndTLOG()
        {
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tlogsum(0)") });
            Assert.Equal(MathStatus.Stop, rig.Engine.GetMathStatus());
            // Math is stopped here, so M1 of this scan is NaN.
            rig.Scan(1);
            Assert.True(double.IsNaN(rig.Value("M1")));

            rig.Engine.StartMath();
            Assert.Equal(MathStatus.Running, rig.Engine.GetMathStatus());
            rig.Scan(2);
            // The expected 3 equals 1 + 2, so the sum also takes in the value appended while math
            // was stopped.
            Assert.Equal(3, rig.Value("M1"));

            rig.Engine.StopMath();
            Assert.Equal(MathStatus.Stop, rig.Engine.GetMathStatus());
            rig.Scan(4);
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M1"));

            // With the true argument, the next sum is expected to be 5 alone, not a total that
            // includes earlier values, so the accumulation starts again.
            rig.Engine.StartMath(true);
            rig.Scan(5);
            Assert.Equal(5, rig.Value("M1"));

            rig.Engine.ResetMath();
            // ResetMath also restarts the sum while running, giving 6 rather than 5 + 6.
            rig.Scan(6);
            Assert.Equal(6, rig.Value("M1"));
        }

        [Fact]
        public void TLOG_OfMeasuredAndMathChannelsByIndexAndTagNo()
        {
            Rig rig = new Rig(T1, new[]
            {
                Rig.Channel("M1", "tag(0) * 2"),
                Rig.Channel("M2", "tlogmax(0)"),
                Rig.Channel("M3", "tlogmin('T1')"),
                Rig.Channel("M4", "tlogpp(0)"),
                Rig.Channel("M5", "tlogsum('T1')"),
                Rig.Channel("M6", "tlogave(0)"),
                Rig.Channel("M7", "tlogmax('M1')"),
                Rig.Channel("M8", "tlogmin(1)"),
            });
            rig.Engine.StartMath();
            // T1 runs 3, 1, 2, so M1 runs 6, 2, 4. The expected values are max 3, min 1, peak to
            // peak 3 - 1 = 2, sum 6, average 2, and the max of M1, 6.
            rig.Scan(3);
            rig.Scan(1);
            rig.Scan(2);

            // tlogmin(1) is expected to be 2, the minimum of M1, because index 1 is the first math
            // channel when there is one measured tag.
            Assert.Equal(new double[] { 3, 1, 2, 6, 2, 6, 2 },
                new[] { rig.Value("M2"), rig.Value("M3"), rig.Value("M4"), rig.Value("M5"), rig.Value("M6"), rig.Value("M7"), rig.Value("M8") });
        }

        [Fact]
        public void MovingAverage_ByIndexAndTagNo()
        {
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "movave(0, 3)"), Rig.Channel("M2", "movave('T1', 2)") });
            rig.Engine.StartMath();
            List<double> m1 = new List<double>();
            List<double> m2 = new List<double>();
            foreach (double v in new double[] { 1, 2, 3, 4 })
            {
                rig.Scan(v);
                m1.Add(rig.Value("M1"));
                m2.Add(rig.Value("M2"));
            }

            // With window 3 the averages are 1, (1+2)/2, (1+2+3)/3 and (2+3+4)/3. A window shorter
            // than its size averages what is available.
            Assert.Equal(new double[] { 1, 1.5, 2, 3 }, m1);
            Assert.Equal(new double[] { 1, 1.5, 2.5, 3.5 }, m2);
        }

        [Fact]
        public void Slope_PerSecondByLeastSquaresAtItsCalcInterval()
        {
            // The scan interval is 2 seconds, so the inputs 0, 2, 4, 10 sit at t = 0, 2, 4 and 6.
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "slope(0, 3, 1)"), Rig.Channel("M2", "slope('T1', 3, 2)") }, false, 2);
            rig.Engine.StartMath();
            List<double> m1 = new List<double>();
            List<double> m2 = new List<double>();
            foreach (double v in new double[] { 0, 2, 4, 10 })
            {
                rig.Scan(v);
                m1.Add(rig.Value("M1"));
                m2.Add(rig.Value("M2"));
            }

            // A single point gives NaN. Then (0,0),(2,2) and (0,0),(2,2),(4,4) give 1 per second.
            // The last three points have mean x 4 and mean y 16/3, so Sxy = 16 and Sxx = 8, giving
            // a slope of 2.
            Assert.Equal(new double[] { double.NaN, 1, 1, 2 }, m1);
            Assert.Equal(new double[] { double.NaN, 1, 1, 2 }, m2);
            Assert.Equal(2, m1[3], 6);
        }

        [Fact]
        public void AlarmReaders_OnMeasuredAndMathChannels()
        {
            Rig rig = new Rig(T1T2, new[]
            {
                Rig.Channel("M1", "tag(0)", 3600, Rig.Alarm("H", 10)),
                Rig.Channel("M2", "alarm()"),
                Rig.Channel("M3", "alarm1('T2')"),
                Rig.Channel("M4", "alarm2(0, 1)"),
                Rig.Channel("M5", "alarm2('M1', 0)"),
                Rig.Channel("M6", "alarm1(2)"),
                Rig.Channel("M7", "alarm2('T2', 1)"),
            });
            rig.Engine.StartMath();
            // T2's high byte is 0x02, so only its alarm bit 1 is set. M1 is 5, which is below its
            // High setpoint of 10.
            rig.Append(new UInt16[] { 0, 0x0200 }, 5, 1);
            rig.Engine.Execute();
            // alarm() is 1 when any tag alarms. alarm2(tag, n) tests bit n of the tag's alarm
            // byte, so alarm2('T2', 1) is 1 and alarm2(0, 1) is 0. alarm1(2) reads M1, which has
            // no alarm yet.
            Assert.Equal(new double[] { 1, 1, 0, 0, 0, 1 },
                new[] { rig.Value("M2"), rig.Value("M3"), rig.Value("M4"), rig.Value("M5"), rig.Value("M6"), rig.Value("M7") });

            // M1 becomes 12, which raises its High alarm in bit 0. M5 and M6 read that alarm in
            // the same scan, while T2 now has no alarm bits.
            rig.Scan(12, 1);
            Assert.Equal(new double[] { 1, 0, 0, 1, 1, 0 },
                new[] { rig.Value("M2"), rig.Value("M3"), rig.Value("M4"), rig.Value("M5"), rig.Value("M6"), rig.Value("M7") });
        }

        [Fact]
        public void MathChannelAlarms_FollowTypesHysteresisDelayAndRate()
        {
            Rig rig = new Rig(T1, new[]
            {
                Rig.Channel("M1", "tag(0)", 3600, Rig.Alarm("H", 10, 2), Rig.Alarm("L", 0, 1), Rig.Alarm("T", 10, 0, 2), Rig.Alarm("t", 0, 0, 2)),
                Rig.Channel("M2", "tag(0)", 3600, Rig.Alarm("R", 5), Rig.Alarm("r", 5)),
                Rig.Channel("M3", "tag(0)"),
            });
            rig.Engine.StartMath();
            List<int> m1 = new List<int>();
            List<int> m2 = new List<int>();
            // Alarm bits follow slot order: H is 1, L is 2, T is 4 and t is 8. For M2, R is 1 and
            // r is 2.
            foreach (double v in new double[] { 10, 9, 7, 12, 12, 12, double.NaN, 0, 0, 0, 0.5, 2 })
            {
                rig.Scan(v);
                m1.Add(rig.Word("M1") >> 8);
                m2.Add(rig.Word("M2") >> 8);
                // M3 has no alarm settings, so its alarm byte stays 0.
                Assert.Equal(0, rig.Word("M3") >> 8);
            }

            // High stays on at 9 because of hysteresis 2, and clears at 7. TrendHigh adds 4 on the
            // third straight scan at 12. The NaN scan keeps 5. At 0, Low (2) comes on, and
            // TrendLow adds 8 on the third 0. Hysteresis 1 keeps Low on at 0.5, and it clears at
            // 2.
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 5, 5, 2, 2, 10, 2, 0 }, m1);
            // ROCHigh fires on the jump from 7 to 12, a rise of 5. ROCLow fires on the first 0
            // after the NaN scan, where the last number seen was 12.
            Assert.Equal(new[] { 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 0 }, m2);
            // Scan 6 has alarm byte 0x05 held over the NaN status 3 in the low byte.
            Assert.Equal(0x0503, rig.Word("M1", 6));
        }

        [Fact]
        public void ControlFunctionsAndMethods_RaiseTheirEvents()
        {
            Rig rig = new Rig(T1, new[]
            {
                Rig.Channel("M1", "tlogsum(0)"),
                Rig.Channel("M2", "movave(0, 10)"),
                Rig.Channel("M3", "if(tag(0) > 100, resetmath(), 0)"),
                Rig.Channel("M4", "startrecord() + stoprecord() + startrecordraw(3, 10) + stoprecordraw() + startintegrate() + stopintegrate()"),
            });
            List<string> events = new List<string>();
            rig.Calc.StartRecordEvent += (s, e) => events.Add("startrecord");
            rig.Calc.StopRecordEvent += (s, e) => events.Add("stoprecord");
            rig.Calc.StartRecordRawEvent += (s, e) => events.Add("startrecordraw " + e.Start + " " + e.Length);
            rig.Calc.StopRecordRawEvent += (s, e) => events.Add("stoprecordraw");
            rig.Calc.StartIntegrateEvent += (s, e) => events.Add("startintegrate");
            rig.Calc.StopIntegrateEvent += (s, e) => events.Add("stopintegrate");
            string[] all = { "startrecord", "stoprecord", "startrecordraw 3 10", "stoprecordraw", "startintegrate", "stopintegrate" };
            rig.Engine.StartMath();

            rig.Scan(1);
            Assert.Equal(all, events);
            // Each control function returns 1, so the six calls add up to 6.
            Assert.Equal(6, rig.Value("M4"));

            rig.Scan(200);
            // The resetmath triggered by 200 comes after M1 in the same scan, so M1 still shows 1
            // + 200 = 201.
            Assert.Equal(201, rig.Value("M1"));
            rig.Scan(4);
            Assert.Equal(4, rig.Value("M1"));
            // Both the sum and the moving average restarted after the reset, so the next scan
            // gives 4 for each.
            Assert.Equal(4, rig.Value("M2"));

            events.Clear();
            rig.Calc.StartRecord();
            rig.Calc.StopRecord();
            rig.Calc.StartRecordRaw(3, 10);
            rig.Calc.StopRecordRaw();
            rig.Calc.StartIntegrate();
            rig.Calc.StopIntegrate();
            // Calling the methods directly raises the same events in the same order as the
            // expression functions did.
            Assert.Equal(all, events);
        }

        [Fact]
        public void ValidMathExpression_TellsValidityAndTLOGArgument()
        {
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tag(0) +"), Rig.Channel("M2", "foo(1)"), Rig.Channel("M3", "tag(0)") });
            string message;
            bool hasTLOG;
            object matchValue;

            // matchValue returns the TLOG function's tag argument: the string T1 here, and the
            // number 0 for TLOGMAX(0).
            Assert.True(rig.Calc.ValidMathExpression("tlogave('T1') + 1", out message, out hasTLOG, out matchValue));
            Assert.True(hasTLOG);
            Assert.Equal("T1", matchValue);
            Assert.True(rig.Calc.ValidMathExpression("TLOGMAX(0)", out message, out hasTLOG, out matchValue));
            Assert.Equal(0, matchValue);
            Assert.True(rig.Calc.ValidMathExpression("tag(0)", out message, out hasTLOG, out matchValue));
            Assert.False(hasTLOG);
            Assert.Null(matchValue);
            Assert.False(rig.Calc.ValidMathExpression("tag(0) +", out message, out hasTLOG, out matchValue));
            Assert.NotEmpty(message);
            Assert.False(rig.Calc.ValidMathExpression("foo(1)", out message, out hasTLOG, out matchValue));
            Assert.Contains("foo", message);

            // Setup marks each configured expression valid or not, and the invalid ones give NaN
            // once math runs.
            Assert.Equal(new[] { false, false, true }, new[] { rig.Config.TagList[0].expressionValid, rig.Config.TagList[1].expressionValid, rig.Config.TagList[2].expressionValid });
            rig.Engine.StartMath();
            rig.Scan(1);
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M1"));
            Assert.True(double.IsNaN(rig.Value("M2")));
            Assert.Equal(1, rig.Value("M3"));
        }

        [Fact]
        public void UpdateMathExpression_ChangesAChannelWhileRunning()
        {
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tag(0)") });
            rig.Engine.StartMath();
            rig.Scan(2);
            // The third argument set to true computes the new expression, giving 2 * 3 = 6. With
            // false, the channel gives NaN afterwards.
            rig.Calc.UpdateMathExpression(0, "tag(0) * 3", true);
            rig.Scan(2);
            Assert.Equal(6, rig.Value("M1"));
            rig.Calc.UpdateMathExpression(0, "tag(0) * 3", false);
            rig.Scan(2);
            Assert.True(double.IsNaN(rig.Value("M1")));
        }

        [Fact]
        public void DataProviderAccess_ReadsOneProvider()
        {
            Rig rig = new Rig(T1T2, new[] { Rig.Channel("M1", "1") }, false, 2);
            rig.Append(null, 1, 2);
            rig.Append(new UInt16[] { 0, 0x0400 }, 3, 4);
            // This reads the measured provider directly rather than the result.
            DataProviderAccess access = new DataProviderAccess(rig.Meas);

            Assert.Equal(2, access.GetInterval());
            Assert.Equal(1, access.GetTagIndex("T2"));
            Assert.Equal(-1, access.GetTagIndex("X"));
            // The newest scan is number 1, at 1 * 2 seconds after Origin.
            Assert.Equal(Rig.Origin.AddSeconds(2), access.GetNewestDataTime());
            Assert.Equal(4, access.GetNewestTagData(1));
            Assert.Equal(1, access.GetPreTagData(0));
            // T2's alarm byte is 0x04, so bit 2 is set and bit 1 is not. With no arguments the
            // reader reports an alarm on any tag.
            Assert.Equal(1, access.GetNewestTagAlarm(1, 2));
            Assert.Equal(0, access.GetNewestTagAlarm(1, 1));
            Assert.Equal(0, access.GetNewestTagAlarm(0));
            Assert.Equal(1, access.GetNewestTagAlarm());

            rig.Append(new UInt16[] { 1, 0 }, 5, double.NaN);
            // Status word 1 is Over, so T1 reads double.MaxValue. T2's NaN carries NaN status.
            Assert.Equal(double.MaxValue, access.GetNewestTagData(0));
            Assert.True(double.IsNaN(access.GetNewestTagData(1)));
            Assert.Equal(4, access.GetPreTagData(1));
            rig.Append(null, 6, 7);
            Assert.True(double.IsNaN(access.GetPreTagData(0)));
        }

        [Fact]
        public void NaNPickOut_LeavesTheNaNOperandOut()
        {
            string[] channels = { Rig.Channel("M1", "tag(0) + NaN"), Rig.Channel("M2", "NaN * tag(0)"), Rig.Channel("M3", "tag(0) / tag(1)") };
            // pickOut leaves NaN operands out of arithmetic, so tag(0) + NaN, NaN * tag(0) and 4 /
            // NaN each yield 4. The plain calculator yields NaN.
            Rig pickOut = new Rig(T1T2, channels, true);
            Rig plain = new Rig(T1T2, channels);
            foreach (Rig rig in new[] { pickOut, plain })
            {
                rig.Engine.StartMath();
                rig.Scan(4, double.NaN);
            }

            Assert.Equal(new double[] { 4, 4, 4 }, new[] { pickOut.Value("M1"), pickOut.Value("M2"), pickOut.Value("M3") });
            Assert.True(double.IsNaN(plain.Value("M1")));
            Assert.True(double.IsNaN(plain.Value("M3")));
        }
    }
}
