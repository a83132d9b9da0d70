/*
 * Routes .abi and .rcd record files through age-based deletion or parse-and-upload, and passes
 * every other path to the next handler. Parsing runs first, and the upload step only runs when
 * parsing returns Success. The status lives in the inherited _result field, so it carries over
 * between calls on the same instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BusinessIntelligenceTransfer.Uploader;

namespace BusinessIntelligenceTransfer.Statistics
{
    public class AbiHandler : BaseDataHandler
    {
        public AbiHandler(IDataHandler next) : base(next) { }

        public override async Task<BIUploadStatus> Handle(BIFileInfo fileInfo)
        {
            // This is a substring test on the whole path, not an extension check, so a matching
            // folder name also counts.
            if (fileInfo.FilePath.Contains(".abi") || (fileInfo.FilePath.Contains(".rcd")))
            {
                try
                {
                    DateTime lastModifiedTime = File.GetLastWriteTimeUtc(fileInfo.FilePath);
                    // If the last write is more than 90 days old, the file is deleted and Success
                    // is returned without parsing. If reading the time or deleting throws, the
                    // exception is logged and the file goes on to be parsed and uploaded.
                    if (DateTime.UtcNow > lastModifiedTime + TimeSpan.FromDays(90))
                    {
                        File.Delete(fileInfo.FilePath);
                        BILog.Log("AbiHandler", $"[Handle] Delete too old BI file without upload: {fileInfo.FilePath}");
                        return BIUploadStatus.Success;
                    }
                }
                catch (Exception ex) { BILog.LogCritical("AbiHandler", "[Handle] Exception while delete BI file: " + ex.ToString()); }

                using (SemanticsStatistics statistics = new SemanticsStatistics(fileInfo.FilePath, fileInfo.ClientSerialNumber))
                {
                    _result = await statistics.ParserAndStatistics();

                    if (_result == BIUploadStatus.Success)
                    {
                        using (PayloadUploader uploader = new PayloadUploader(fileInfo.IsDebugBI))
                        {
                            _result = uploader.SendBIPayLoad(statistics.UploadPayload, fileInfo.FilePath, fileInfo.TrackID);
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
            // For an unmatched path with no next handler, this returns whatever _result already
            // holds: NoRecords on a fresh instance, otherwise the status left by an earlier call.
            return _result;
        }
    }
}
