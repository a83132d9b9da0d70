namespace BRIVERIA.Galteno.FileManager.Utility.DefinedData
{
    public enum FileManagerResult
    {
        Success = 0,
        SystemError = 1,
        SystemDenied = 2,
        InvalidPath = 3,
        TargetItemNotFound = 4,
        NotAllowFromPath = 5,
        NotAllowToPath = 6,
        DestPathNotFound = 7,
        UserRightDenied = 8,
        AddRightDenied = 9,

        NO_ERR = Success,
        UNKNOWN_ERR = 100,
        PATH_NOT_EXIST_ERR = 101,
        REMOTE_HOST_UNREACHABLE = 102,
        UDT_CONNECT_ERR = 103,
        TRANSFER_CANCELLED = 104
    }

    public enum ErrorCode
    {
        ALL_OK = 0,
        WRONG_PARAMETERS = 1,
        DIMENSION_OUT_OF_SIZE = 2,
        NO_REQUEST_DATA = 3,
        ALL_REQUEST_THREAD_IS_USING = 4,
        TARGET_NO_RESULT_SET = 5,
        NO_PERMISSION_TO_PATH = 6
    }

    public enum TaskCancelState
    {
        Success = ErrorCode.ALL_OK,
        UnspecifiedError = 10,
        InvalidArgument = 11,
        PathNotDefined = 12
    }

    public enum ThumbnailImgType
    {
        ORG_SIZE_IMG = 0
    }

    public enum ThumbnailType
    {
        Thumbnail = ThumbnailImgType.ORG_SIZE_IMG,
        Icon = 1
    }

    public enum FeatureType
    {
        FileManager,
        Streaming,
        RemoteDesktop
    }

    public enum RuleResult
    {
        Success = 0,
        Pass = Success
    }

    public static class Result
    {
        public const int Success = 0;
        public const int Error = 1;
        public const int PathNotExist = 2;
        public const int OperationNotAllowed = 3;
        public const int CusidIsNullOrEmpty = 4;
    }
}
