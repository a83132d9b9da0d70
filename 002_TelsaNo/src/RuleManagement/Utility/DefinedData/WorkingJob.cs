using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.Streaming.RPC.Message;
using System.IO;
using System.Threading;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.RemoteDesktop.Utility;

namespace BRIVERIA.Galteno.RuleManagement.Utility.DefinedData
{
    internal class WorkingStreamingJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public string FilePath { get; set; }
        public StopStreamingRequest StopRequest { get; set; }
    }

    internal class WorkingP2PJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public string FilePath { get; set; }
        public P2pTransferTaskBase Task { get; set; }
    }

    internal class WorkingFileRelayUploadJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public string FilePath { get; set; }
        public CancellationTokenSource cancellationTokenSource{get;set;}
    }

    internal class CancelRequest
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
    }

    internal class WorkingRdpRelayJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public RdpProxyHost Host { get; set; }
    }

    internal class WorkingRdpTcpJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public RdpTcpProxyServer tcpProxyServer { get; set; }
    }

    internal class WorkingFileRelayDownloadJob
    {
        public string Cusid { get; set; }
        public string DeviceID { get; set; }
        public string FilePath { get; set; }
        public Stream Stream { get; set; }
    }
}
