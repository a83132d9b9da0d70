/*
 * Result container for a batch thumbnail request: an overall integer result code plus one
 * ThumbnailReturnInfo per item.
 */
namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    public class ThumbnailReturnAllInfo
    {
        public int FileManagerResult { get; set; }
        public ThumbnailReturnInfo[] ThumbnailReturnInfos
        {
            get;
            set;
        }
    }
}
