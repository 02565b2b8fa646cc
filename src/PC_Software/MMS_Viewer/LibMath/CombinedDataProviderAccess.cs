/*
 * Merges a measurement data provider and a math data provider into one tag index space for
 * expression evaluation. Indices below the measurement provider's TagNum address measurement tags;
 * higher indices address math tags, shifted down by that count. Tag-number lookups go through two
 * dictionaries that are filled once in the constructor. Every read uses the math provider's newest
 * sample number, so measurement values are read at the sample the math side is currently
 * computing. Per-channel reads go through the shared GetChData helper.
 */
using System;
using System.Collections.Generic;

namespace MelviRix.Math
{
    partial class CombinedDataProviderAccess : IDataAccess
    {
        private Data.Core.IDataProvider _measDataProvider;
        private Data.Core.IDataProvider _mathDataProvider;
        private readonly int _mathTagIndexOffset;
        private Dictionary<string, Data.Core.TagInfo> _measTagDict = new Dictionary<string, Data.Core.TagInfo>();
        private Dictionary<string, Data.Core.TagInfo> _mathTagDict = new Dictionary<string, Data.Core.TagInfo>();

        public CombinedDataProviderAccess(Data.Core.IDataProvider measDataProvider, Data.Core.IDataProvider mathDataProvider)
        {
            _measDataProvider = measDataProvider;
            _mathDataProvider = mathDataProvider;
            // The offset is captured once at construction. With 8 measurement tags, math tag 0
            // becomes combined index 8 and combined index 10 maps back to math tag 2.
            _mathTagIndexOffset = measDataProvider.TagNum;

            // A provider with null Tags leaves its dictionary empty, so GetTagIndex returns -1 for
            // every tag number of that provider.
            if (_measDataProvider.Tags != null)
                _measDataProvider.Tags.ForEach(t =>
                {
                    // When tag numbers repeat, the first tag in list order wins and later
                    // duplicates are dropped rather than throwing.
                    if (_measTagDict.ContainsKey(t.tagNo) == false)
                        _measTagDict.Add(t.tagNo, t);
                });

            if (_mathDataProvider.Tags != null)
                _mathDataProvider.Tags.ForEach(t =>
                {
                    if (_mathTagDict.ContainsKey(t.tagNo) == false)
                        _mathTagDict.Add(t.tagNo, t);
                });
        }

        public double GetInterval()
        {
            // The interval comes only from the measurement provider; the math provider's interval
            // is not consulted.
            return _measDataProvider.Interval;
        }

        public DateTime GetNewestDataTime()
        {
            var time = DateTime.MinValue;
            DateTime tmp;
            // The time is read from the measurement provider at the math provider's newest number.
            // If GetTime fails, DateTime.MinValue is returned.
            if (_measDataProvider.GetTime(GetCurrentDataNo(), out tmp)) time = tmp;
            return time;
        }

        public double GetNewestTagAlarm(int tagIndex = -1, int level = -1)
        {
            double value = double.NaN;
            Data.Core.DataStatus status = Data.Core.DataStatus.Good;
            byte alarm = 0;
            bool ret = false;

            // A negative level selects every alarm level bit, otherwise only one bit. With
            // AlarmLevelCount 4 the mask is (1<<4)-1 = 15; level 2 gives 4.
            int alarmMask = (level < 0) ? (1 << TagConfig.AlarmLevelCount) - 1 : 1 << level;
            long dataNo = GetCurrentDataNo();

            if (tagIndex > -1)
            {
                Data.Core.IDataProvider dataProvider = null;
                int realTagIndex = 0;
                GetDataProviderAndIndex(tagIndex, out dataProvider, out realTagIndex);
                // tagIndex is at least 0 in this branch, so realTagIndex cannot be negative and
                // only the upper bound needs checking.
                if (realTagIndex < dataProvider.TagNum)
                {
                    GetChData(dataProvider, realTagIndex, dataNo, out value, out status, out alarm);
                    ret = (alarm & alarmMask) > 0;
                }
            }
            else
            {
                // With no tag given, both providers are scanned in order. The !ret test stops the
                // inner loop at the first tag with any masked alarm bit, and it also keeps the
                // second provider's loop from running once a match is found.
                foreach (var dataProvider in new Data.Core.IDataProvider[] { _measDataProvider, _mathDataProvider })
                {
                    for (int i = 0; i < dataProvider.TagNum && !ret; i++)
                    {
                        GetChData(dataProvider, i, dataNo, out value, out status, out alarm);
                        ret = (alarm & alarmMask) > 0;
                    }
                }
            }

            // The result is numeric, 1.0 or 0.0, so expressions can use it in arithmetic or
            // comparisons.
            return ret ? 1.0 : 0.0;
        }

        public double GetNewestTagData(int tagIndex)
        {
            double value = double.NaN;
            Data.Core.IDataProvider dataProvider = null;
            int realTagIndex = 0;

            GetDataProviderAndIndex(tagIndex, out dataProvider, out realTagIndex);
            // A -1 index, which GetTagIndex returns for an unknown tag number, is routed to the
            // measurement provider as realTagIndex -1 and is rejected here, giving NaN.
            if (realTagIndex >= 0 && realTagIndex < dataProvider.TagNum)
            {
                Data.Core.DataStatus status = Data.Core.DataStatus.Good;
                byte alarm = 0;
                GetChData(dataProvider, realTagIndex, GetCurrentDataNo(), out value, out status, out alarm);
                // The raw value is passed through DataHelper.GetRealValue together with its
                // status, rather than being forced to NaN on any non-Good status as GetPreTagData
                // does.
                value = Data.Core.DataHelper.GetRealValue(value, status);
            }

            return value;
        }

        public double GetPreTagData(int tagIndex)
        {
            double value = double.NaN;
            Data.Core.IDataProvider dataProvider = null;
            int realTagIndex = 0;

            GetDataProviderAndIndex(tagIndex, out dataProvider, out realTagIndex);
            if (realTagIndex >= 0 && realTagIndex < dataProvider.TagNum)
            {
                Data.Core.DataStatus status = Data.Core.DataStatus.Good;
                byte alarm = 0;
                // This reads the sample one before the current number. Any non-Good status yields
                // NaN.
                GetChData(dataProvider, realTagIndex, GetCurrentDataNo() - 1, out value, out status, out alarm);
                if (status != Data.Core.DataStatus.Good) value = double.NaN;
            }

            return value;
        }

        public int GetTagIndex(string tagNo)
        {
            int index = -1;
            // Returns -1 unless both providers are present.
            if (_measDataProvider != null && _mathDataProvider != null)
            {
                Data.Core.TagInfo tag = null;
                // Measurement tags are searched first, so a tag number present in both providers
                // resolves to the measurement tag. A math match is shifted by the offset into the
                // combined space.
                if (_measTagDict.TryGetValue(tagNo, out tag) && tag != null)
                    index = tag.index;
                else if (_mathTagDict.TryGetValue(tagNo, out tag) && tag != null)
                    index = tag.index + _mathTagIndexOffset;
            }

            return index;
        }

        private long GetCurrentDataNo()
        {
            // MathEngine.Calculate appends a row to the math provider before evaluating
            // expressions, so NextNo-1 is the sample number being computed.
            return _mathDataProvider.NextNo - 1;
        }

        private void GetDataProviderAndIndex(int tagIndex, out Data.Core.IDataProvider dataProvider, out int realTagIndex)
        {
            // Indices below the offset, including negative ones, go to the measurement provider
            // unchanged.
            if (tagIndex < _mathTagIndexOffset)
            {
                dataProvider = _measDataProvider;
                realTagIndex = tagIndex;
            }
            else
            {
                dataProvider = _mathDataProvider;
                realTagIndex = tagIndex - _mathTagIndexOffset;
            }
        }
    }
}
