/*
 * Uploads records held in the SQLite file in batches. A path containing the SQLite database name
 * is parsed into statistics, which are then sent 30 records per request until the statistics
 * report nothing left to upload. Every other path is passed to the next handler. The batch loop
 * depends on RefreshReadyFlag being called after each extraction to end.
 */
using BusinessIntelligenceTransfer.Uploader;
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer.Statistics
{
    public class SqliteDataHandler : BaseDataHandler
    {
        const int _uploadBatchSize = 30;
        const string _className = "SqliteDataHandler";

        public SqliteDataHandler(IDataHandler next) : base(next) { }

        public override async Task<BIUploadStatus> Handle(BIFileInfo fileInfo)
        {
            // Unmatched paths with no next handler return the _result already held by this
            // instance.
            if (fileInfo.FilePath.Contains(SqliteHelper.BIDB))
            {
                using (SemanticsStatistics statistics = new SemanticsStatistics(fileInfo.FilePath, fileInfo.ClientSerialNumber))
                {
                    _result = await statistics.ParseSqliteData();

                    if (_result == BIUploadStatus.Success)
                    {
                        // Version 3 selects protocol "4.0" in PayloadUploader, unlike the
                        // file-based handler, which uses the default "4.0a".
                        using (PayloadUploader uploader = new PayloadUploader(fileInfo.IsDebugBI, 3))
                        {
                            while (statistics.ReadyToUpload)
                            {
                                BIUploadStatus batchResult = uploader.SendBIPayLoad(statistics.ExtractBatchSizeData(_uploadBatchSize), fileInfo.FilePath, fileInfo.TrackID);
                                // After the first failed batch, _result keeps that failure while
                                // the remaining batches are still sent. For example, statuses
                                // Success, SendFail, Success end as SendFail.
                                if (_result == BIUploadStatus.Success)
                                {
                                    _result = batchResult;
                                }
                                // Without this refresh, ReadyToUpload would not change and the
                                // loop would not end.
                                statistics.RefreshReadyFlag();
                            }
                        }
                    }
                }
            }
            else
            {
                if (_nextHandler != null)
                {
                    return await _nextHandler.Handle(fileInfo);
                }
            }
            return _result;
        }
    }
}
