using System;

using MelviRix.Data.Core;

namespace MelviRix.Math
{
    public partial class DataProviderAccess
    {
        /// <summary>
        /// チャンネルデータの取得。保持していないスキャンは NaN、ステータス NaN
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="no"></param>
        /// <param name="value"></param>
        /// <param name="status">ステータスワードの下位バイト</param>
        /// <param name="alarm">ステータスワードの上位バイト</param>
        internal static void GetChData(IChannel channel, long no, out double value, out DataStatus status, out byte alarm)
        {
            UInt16 statusWord = 0;
            channel.GetData(no, out value, out statusWord);
            status = (DataStatus)(statusWord & 0xFF);
            alarm = (byte)(statusWord >> 8);
        }
    }
}
