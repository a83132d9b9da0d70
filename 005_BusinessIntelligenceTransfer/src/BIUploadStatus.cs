namespace BusinessIntelligenceTransfer
{
    /// <summary>
    /// BI statistics upload status
    /// </summary>
    public enum BIUploadStatus
    {
        /// <summary>
        /// Normal upload success
        /// </summary>
        Success,
        /// <summary>
        /// Normal upload failure
        /// </summary>
        Fail,
        /// <summary>
        /// No need to upload path
        /// </summary>
        PathFail,
        /// <summary>
        /// No upload records, will not upload
        /// </summary>
        NoRecords,
        /// <summary>
        /// Abnormal network data not sent
        /// </summary>
        SendFail,
        /// <summary>
        /// No file to upload after the size and age limits
        /// </summary>
        FileNotExisted,
    }
}
