namespace BRIVERIA.Galteno.P2pTransfer
{
    public enum P2pTransTaskType
    {
        Relay = 1,
        Streaming = 2,
        Socket = 3,
        FileSending = 4,
        FileReceiving = 5,
        RDP = 6,

        FileDownloading = FileSending,
        FileUploading = FileReceiving
    }
}
