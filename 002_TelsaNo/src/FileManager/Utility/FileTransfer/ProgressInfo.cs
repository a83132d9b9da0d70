namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    public enum States
    {
        Waiting,
        Running,
        Completed,
        Cancel,
        Error
    }

    public enum TransferTaskType
    {
        Download,
        Upload,
        Thumbnail
    }

    public enum EX_FTMGR_RESULT
    {
        SUCCESS = 0,
        UNKNOWN_ERROR = 1,
        CANCELLED = 2,
        PERMISSION_DENIED = 3,
        ACCESS_DENIED = 4
    }

    public interface IProgressInfo
    {
        double percentage { get; set; }
        States state { get; set; }
    }

    public class ProgressInfo : IProgressInfo
    {
        public double percentage { get; set; }
        public States state { get; set; }
    }
}
