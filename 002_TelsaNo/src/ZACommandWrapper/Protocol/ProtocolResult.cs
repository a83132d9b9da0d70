namespace ZACommandWrapper
{
    public enum ProtocolErrorCode
    {
        NoError = 0,
        NO_ERROR = NoError,
        Success = NoError,
        ERR_SUCCESS = NoError,
    }

    public class ProtocolResult
    {
        public ProtocolErrorCode ReturnCode { get; set; }
        public string ResponseString { get; set; }
        public byte[] DataContent { get; set; }
    }
}

namespace ZACommandWrapper.Connectivity
{
    public enum ReqCommand
    {
        Binding,
        QueryBindInfo,
        Mapping,
        QRCodeGetTicket,
        SetCapability,
        Logout,
        CheckConnectionAlive,
        WOWConfig,
        WOWWake,
        WOWVerify,
        SendNotification,
        CreateWebSocket,
        DownloadCertificate,
        SignalingInfo,
        P2pApplicationInfo,
        ZAC_REQ_SIGNATURE,
        AgentRequest,
        Streaming,
        StopStreaming = Streaming,
        ZAC_REQ_START_P2P_STREAMING = Streaming,
    }
}
