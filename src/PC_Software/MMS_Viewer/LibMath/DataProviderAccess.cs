/*
 * Exposes a single data provider to expressions as tag values, previous values, alarm flags, the
 * sample interval and the newest sample time. Tag numbers are resolved through a dictionary built
 * once in the constructor. "Newest" means the provider's NextNo-1 and "previous" means NextNo-2.
 * Channel reads go through the shared GetChData helper, which takes a channel and a sample number.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    public partial class DataProviderAccess : IDataAccess
    {
        private IDataProvider provider;
        /// <summary>
        /// Maps tag number to TagInfo. The stored TagInfo.index is returned as the tag index.
        /// </summary>
        private Dictionary<String, TagInfo> tagDic = new Dictionary<string, TagInfo>();

        public DataProviderAccess(IDataProvider provider)
        {
            this.provider = provider;

            if (this.provider.Tags != null)
                this.provider.Tags.ForEach(t => {
                    // On duplicate tag numbers the first tag wins.
                    if (tagDic.ContainsKey(t.tagNo) == false)
                        tagDic.Add(t.tagNo, t);
                });
        }

        public double GetInterval()
        {
            return provider.Interval;
        }

        public int GetTagIndex(string tagNo) {
            // -1 is returned for unknown tag numbers or a null provider.
            int index = -1;
            if (provider != null)
            {
                TagInfo tag = null;
                if (tagDic.TryGetValue(tagNo, out tag) && tag != null)
                    index = tag.index;
            }

            return index;
        }

        public DateTime GetNewestDataTime()
        {
            var time = DateTime.MinValue;
            DateTime tmp;
            // If the newest sample has no time, DateTime.MinValue is returned.
            if (provider.GetTime(provider.NextNo - 1, out tmp)) time = tmp;
            return time;
        }

        public double GetNewestTagData(int tagIndex)
        {
            double value = double.NaN;
            DataStatus status = DataStatus.Good;
            byte alarm = 0;
            // Out-of-range indices, including -1 from an unknown tag number, leave the result as
            // NaN.
            if (CheckTagIndex(provider, tagIndex))
            {
                GetChData(provider.GetChannel(tagIndex), provider.NextNo - 1, out value, out status, out alarm);
                // Status and raw value are combined by DataHelper.GetRealValue into the returned
                // value.
                value = DataHelper.GetRealValue(value, status);
            }

            return value;
        }

        public double GetPreTagData(int tagIndex)
        {
            double value = double.NaN;
            DataStatus status = DataStatus.Good;
            byte alarm = 0;
            if (provider != null)
            {
                // NextNo-2 is the sample before the newest. Any non-Good status turns the value
                // into NaN.
                GetChData(provider.GetChannel(tagIndex), provider.NextNo - 2, out value, out status, out alarm);
                if (status != DataStatus.Good) value = double.NaN;
            }

            return value;
        }

        public double GetNewestTagAlarm(int tagIndex = -1, int level = -1)
        {
            double value = double.NaN;
            DataStatus status = DataStatus.Good;
            byte alarm = 0;
            bool ret = false;

            // A negative level sets every alarm level bit in the mask, otherwise only bit 'level'
            // (level 1 gives 2).
            int alarmMask = (level < 0) ? (1 << TagConfig.AlarmLevelCount) - 1 : 1 << level;
            if (provider != null)
            {
                // Any index that fails CheckTagIndex, not just the default -1, falls through to
                // scanning every tag. The loop stops at the first tag with a masked alarm bit.
                if (CheckTagIndex(provider, tagIndex))
                {
                    GetChData(provider.GetChannel(tagIndex), provider.NextNo - 1, out value, out status, out alarm);
                    ret = (alarm & alarmMask) > 0;
                }
                else
                {
                    for (int i = 0; i < provider.TagNum && !ret; i++)
                    {
                        GetChData(provider.GetChannel(i), provider.NextNo - 1, out value, out status, out alarm);
                        ret = (alarm & alarmMask) > 0;
                    }
                }
            }

            return ret ? 1.0 : 0.0;
        }

        private static bool CheckTagIndex(IDataProvider provider, int tagIndex)
        {
            // A valid index lies in 0..TagNum-1 of a non-null provider.
            return (provider != null && tagIndex >= 0 && tagIndex < provider.TagNum);
        }
    }
}
