/*
 * Checks rules the jobs depend on: the TLOG window restarting, loading failures, expressions that
 * fail at run time giving NaN, and MemDataProvider's holding limit and numbering.
 */
using System;
using System.Collections.Generic;

using Xunit;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Math;

namespace LibMath.Tests
{
    /// <summary>
    /// ジョブが依存する規則とエラー時の動作
    /// </summary>
    public class RuleTests
    {
        static readonly string[] T1 = { "T1" };

        [Fact]
        public void TLOG_StartsOverAfterTLOGTimeAndStopsForMeasuredWhenDisabled()
        {
            // M2 and M3 use a TLOG time of 2, which at the 1-second interval covers two scans.
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tag(0)"), Rig.Channel("M2", "tlogmax(0)", 2), Rig.Channel("M3", "tlogmax('M1')", 2) });
            rig.Engine.StartMath();
            List<double> m2 = new List<double>();
            foreach (double v in new double[] { 5, 1, 3, 2 })
            {
                rig.Scan(v);
                m2.Add(rig.Value("M2"));
            }
            // The max covers 5 and 1, then restarts with 3 and 2.
            Assert.Equal(new double[] { 5, 5, 3, 3 }, m2);

            rig.Engine.TLOGCalcEnable = false;
            // With TLOG calculation disabled, TLOG over the measured T1 gives NaN, while TLOG over
            // the math channel M1 still yields 7.
            rig.Engine.ResetMath();
            rig.Scan(7);
            Assert.True(double.IsNaN(rig.Value("M2")));
            Assert.Equal(7, rig.Value("M3"));
        }

        [Fact]
        public void MathSetting_EmptyTextMissingFileOrMissingKey()
        {
            MathConfig config = new MathConfig();
            Assert.False(config.LoadMathSetting(""));
            Assert.False(config.LoadMathFile("no-such-math.json"));

            // Removing Unit makes that channel fail to load. M2 is kept alone and takes index 0.
            string noUnit = Rig.Channel("M1", "1").Replace("\"Unit\":\"V\",", "");
            Assert.True(config.LoadMathSetting(Rig.Setting(noUnit, Rig.Channel("M2", "2"))));
            Assert.Single(config.TagList);
            Assert.Equal("M2", config.TagList[0].tagInfo.tagNo);
            Assert.Equal(0, config.TagList[0].tagInfo.index);
        }

        [Fact]
        public void Expression_FailingAtRunTimeGivesNaN()
        {
            // An unknown tag, a missing argument and a division by zero each fail at run time.
            Rig rig = new Rig(T1, new[] { Rig.Channel("M1", "tag('X')"), Rig.Channel("M2", "tag()"), Rig.Channel("M3", "1 / 0") });
            rig.Engine.StartMath();
            rig.Scan(1);
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M1"));
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M2"));
            Assert.Equal((UInt16)DataStatus.NaN, rig.Word("M3"));
        }

        [Fact]
        public void MemDataProvider_HoldsMaxDataNumCopiesAndReadsOthersAsNoData()
        {
            List<TagInfo> tags = new List<TagInfo> { new TagInfo { tagNo = "T1" } };
            // Numbering starts at 10 with a 0.5-second interval. Each scan here is only the 4-byte
            // float, with no status word.
            MemDataProvider provider = new MemDataProvider(tags, 10, Rig.Origin, 0.5, 2, false, false);
            byte[] scan = BitConverter.GetBytes(1f);
            provider.AppendData(10, scan);
            scan[3] = 0x7F;
            provider.AppendData(11, scan);
            double value;
            UInt16 word;
            Assert.True(provider.GetChannel(0).GetData(10, out value, out word));
            Assert.Equal(1, value);
            // Scans 12 and 13 are skipped. With 2 held, scan 10 drops out, leaving 11 and 14.
            provider.AppendData(14, scan);

            Assert.Equal(15, provider.NextNo);
            Assert.Equal(2, provider.DataNum);
            DateTime time;
            Assert.Null(provider.GetScanData(10));
            Assert.False(provider.GetTime(10, out time));
            Assert.False(provider.GetTime(12, out time));
            Assert.True(provider.GetTime(14, out time));
            // The time is (14 - 10) * 0.5 = 2 seconds after Origin.
            Assert.Equal(Rig.Origin.AddSeconds(2), time);

            Assert.False(provider.GetChannel(0).GetData(12, out value, out word));
        }
    }
}
