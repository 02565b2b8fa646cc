/*
 * Reads one channel's value, status byte and alarm byte by delegating to
 * DataProviderAccess.GetChData.
 */
namespace MelviRix.Math
{
    partial class CombinedDataProviderAccess
    {
        private static void GetChData(Data.Core.IDataProvider dataProvider, int tagIndex, long no, out double value, out Data.Core.DataStatus status, out byte alarm)
        {
            DataProviderAccess.GetChData(dataProvider.GetChannel(tagIndex), no, out value, out status, out alarm);
        }
    }
}
