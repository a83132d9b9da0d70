/*
 * Carries one record file's path, serial key, debug flag and optional track ID through the
 * handlers.
 */
namespace BusinessIntelligenceTransfer.Statistics
{
    public class BIFileInfo
    {
        public string FilePath { get; set; }
        public string ClientSerialNumber { get; set; }
        public bool IsDebugBI { get; set; }
        /// <summary>
        /// An empty value makes SendBIPayLoad fall back to the uploader's own track ID.
        /// </summary>
        public string TrackID { get; set; } = string.Empty;
    }
}
