/*
 * Descriptor records for a tag and its channel. Cloning a TagInfo also clones its ChannelInfo, so
 * the copy can change channel settings without touching the original.
 */
using System;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// タグ情報
    /// </summary>
    public class TagInfo : ICloneable
    {
        public short index;
        public int devIndex;
        public int devChNo;
        public int dataType;
        public short decimalPoint;
        public string tagNo;
        public string tagComment;
        public ChannelInfo channelInfo;

        public object Clone()
        {
            // MemberwiseClone copies every field; only channelInfo is then replaced with its own
            // copy.
            TagInfo tag = (TagInfo)this.MemberwiseClone();
            if (this.channelInfo != null)
            {
                tag.channelInfo = (ChannelInfo)this.channelInfo.Clone();
            }
            return tag;
        }
    }

    /// <summary>
    /// チャンネル情報
    /// </summary>
    public class ChannelInfo : ICloneable
    {
        public int no;
        public int type;
        public int decimalPoint;
        public double min;
        public double max;
        public double origMin;
        public double origMax;
        public double rangeMin;
        public double rangeMax;
        public string tagNo;
        public string tagComment;
        public string unit;
        public short[] alarmTypes;
        public double[] alarmValues;

        public object Clone()
        {
            // This is a shallow copy, so alarmTypes and alarmValues stay shared with the original.
            // Changing an element of either array shows in both objects.
            return this.MemberwiseClone();
        }
    }
}
