namespace BRIVERIA.Galteno.Streaming
{
    public enum StreamingCommand
    {
        StartRelayStreaming,
        StartP2pStreaming,
        StartTcpStreaming,
        StopStreaming
    }

    public enum StreamingStatus
    {
        Ready = 0,
        NotAllowed,
        NotFound,
        ChannelFailed,
        ServerFailed,
        LimitReached
    }

    public enum StreamingChannelType
    {
        Relay = 1
    }

    public enum StartP2pStreamingResult
    {
        Success = 0
    }

    public enum PlayVideoSource
    {
        FromRemote = 2
    }
}
