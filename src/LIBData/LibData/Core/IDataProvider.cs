using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// スキャンデータ提供インタフェース
    /// スキャンは Tags 順のチャンネル毎に [UInt16 ステータスワード] + float32 値
    /// </summary>
    public interface IDataProvider
    {
        List<TagInfo> Tags { get; }
        int TagNum { get; }
        long OriginNo { get; }
        DateTime OriginTime { get; }

        /// <summary>
        /// スキャン間隔(秒)
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// 最新スキャンの次のデータno
        /// </summary>
        long NextNo { get; }

        /// <summary>
        /// 保持スキャン数
        /// </summary>
        int DataNum { get; }

        IChannel GetChannel(int index);
        int GetScanSize();
        byte[] GetScanData(long no);
        void AppendData(long no, byte[] data);
        bool GetTime(long no, out DateTime time);
    }

    /// <summary>
    /// チャンネルインタフェース
    /// </summary>
    public interface IChannel
    {
        bool DataStatusExist { get; }

        /// <summary>
        /// data[rawIdx] からこのチャンネル分をスキャン no に書き込み、rawIdx を進める
        /// </summary>
        void UpdateData(long no, byte[] data, ref int rawIdx);

        /// <summary>
        /// スキャン no の値とステータスワードの取得。保持していない場合 false
        /// </summary>
        bool GetData(long no, out double value, out UInt16 status);
    }
}
