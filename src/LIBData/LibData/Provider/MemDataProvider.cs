/*
 * Holds recent scans in memory, keyed by data no, and evicts the oldest once more than maxDataNum
 * are held. Each tag gets a MemChannel that knows its byte offset inside a scan. Channels read and
 * write the stored scan bytes through GetScanData, so a channel only sees scans the provider still
 * holds. The scan size is the sum of the channel sizes.
 */
using System;
using System.Collections.Generic;

using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// メモリ上にスキャンデータを保持するDataProvider
    /// </summary>
    public class MemDataProvider : IDataProvider
    {
        private readonly int maxDataNum;
        private readonly int scanSize;
        private readonly List<IChannel> channels = new List<IChannel>();
        private readonly Dictionary<long, byte[]> scans = new Dictionary<long, byte[]>();
        //保持スキャンのデータno (古い順)
        private readonly Queue<long> scanNos = new Queue<long>();

        public List<TagInfo> Tags { get; private set; }
        public int TagNum { get { return this.Tags.Count; } }
        public long OriginNo { get; private set; }
        public DateTime OriginTime { get; private set; }
        public double Interval { get; private set; }
        public long NextNo { get; private set; }
        /// <summary>
        /// This counts only the scans still held, so after evictions it stays at or below
        /// maxDataNum.
        /// </summary>
        public int DataNum { get { return this.scans.Count; } }

        public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval,
            int maxDataNum, bool dataStatusExist, bool reserved)
        {
            this.Tags = tags;
            this.OriginNo = originNo;
            this.OriginTime = originTime;
            this.Interval = interval;
            // Before any append, NextNo equals the origin no.
            this.NextNo = originNo;
            this.maxDataNum = maxDataNum;

            // Offsets are assigned in tag order. For example, three tags with status words get
            // offsets 0, 6 and 12, for a scan size of 18; without status words they get 0, 4 and
            // 8, for a size of 12.
            int offset = 0;
            foreach (TagInfo tag in tags)
            {
                MemChannel channel = new MemChannel(this, offset, dataStatusExist);
                this.channels.Add(channel);
                offset += channel.Size;
            }
            this.scanSize = offset;
        }

        public IChannel GetChannel(int index)
        {
            return this.channels[index];
        }

        public int GetScanSize()
        {
            return this.scanSize;
        }

        public byte[] GetScanData(long no)
        {
            byte[] data = null;
            this.scans.TryGetValue(no, out data);
            return data;
        }

        /// <summary>
        /// スキャンの追加 (コピーを保持し、最大数を超えた場合は古いスキャンから削除)
        /// </summary>
        /// <param name="no"></param>
        /// <param name="data"></param>
        public void AppendData(long no, byte[] data)
        {
            // Replacing a scan that is already held does not enqueue its no again, so it keeps its
            // original place in the eviction order.
            if (!this.scans.ContainsKey(no))
            {
                this.scanNos.Enqueue(no);
                // For example, with maxDataNum 3, appending nos 0, 1, 2 and 3 removes scan 0 when
                // 3 arrives.
                if (this.scanNos.Count > this.maxDataNum)
                {
                    this.scans.Remove(this.scanNos.Dequeue());
                }
            }
            // A copy is stored so the caller can reuse its buffer. The data length is not checked
            // against the scan size.
            this.scans[no] = (byte[])data.Clone();
            // NextNo follows the last appended no, even if that no is lower than an earlier one.
            this.NextNo = no + 1;
        }

        public bool GetTime(long no, out DateTime time)
        {
            // The time is computed for any no, held or not. For example, origin no 0 with a 1.0 s
            // interval puts no 5 at the origin time plus 5 s. The return value only says whether
            // the scan is held.
            time = this.OriginTime.AddSeconds((no - this.OriginNo) * this.Interval);
            return this.scans.ContainsKey(no);
        }

        /// <summary>
        /// 保持スキャン内のチャンネル
        /// </summary>
        private class MemChannel : IChannel
        {
            private readonly MemDataProvider provider;
            private readonly int offset;

            public bool DataStatusExist { get; private set; }
            /// <summary>
            /// 2 status bytes plus a 4-byte float, or just the float.
            /// </summary>
            public int Size { get { return this.DataStatusExist ? 6 : 4; } }

            public MemChannel(MemDataProvider provider, int offset, bool dataStatusExist)
            {
                this.provider = provider;
                this.offset = offset;
                this.DataStatusExist = dataStatusExist;
            }

            public void UpdateData(long no, byte[] data, ref int rawIdx)
            {
                // The bytes are written into the held scan array in place, so GetScanData returns
                // the updated data afterwards.
                byte[] scan = this.provider.GetScanData(no);
                if (scan != null)
                {
                    Array.Copy(data, rawIdx, scan, this.offset, this.Size);
                }
                // rawIdx advances even when the scan is not held, so the following channels still
                // read their own bytes from data.
                rawIdx += this.Size;
            }

            public bool GetData(long no, out double value, out UInt16 status)
            {
                // A missing scan gives NaN for the value and NaN for the status.
                value = double.NaN;
                status = (UInt16)DataStatus.NaN;
                byte[] scan = this.provider.GetScanData(no);
                if (scan == null)
                {
                    return false;
                }

                int idx = this.offset;
                // Without a status word, every held value is reported as Good.
                status = (UInt16)DataStatus.Good;
                if (this.DataStatusExist)
                {
                    status = BitConverter.ToUInt16(scan, idx);
                    idx += 2;
                }
                value = BitConverter.ToSingle(scan, idx);
                return true;
            }
        }
    }
}
