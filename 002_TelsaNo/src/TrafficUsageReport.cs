using System;
using System.Threading;
using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno
{
    class TrafficUsageReport
    {
        private readonly string _linkName;
        private readonly DateTime _startTime;
        private long _totalByteIn;
        private long _totalByteOut;

        public TrafficUsageReport(string linkName, DateTime startTime)
        {
            _linkName = linkName;
            _startTime = startTime;
        }

        public void IncreaseTotalByteIn(long count)
        {
            Interlocked.Add(ref _totalByteIn, count);
        }

        public void IncreaseTotalByteOut(long count)
        {
            Interlocked.Add(ref _totalByteOut, count);
        }

        public void Report(P2pApplicationInfo.AppType type = P2pApplicationInfo.AppType.RemoteDesktop)
        {
            var info = new P2pApplicationInfo
            {
                LinkName = _linkName,
                Type = type,
                StartTime = _startTime,
                EndTime = DateTime.UtcNow,
                TotalByteIn = Interlocked.Read(ref _totalByteIn),
                TotalByteOut = Interlocked.Read(ref _totalByteOut)
            };
            _ = Core.Instance.RecordP2pApplicationInfo(ZAJsonSerializer.ToJSONbin(info));
        }
    }
}
