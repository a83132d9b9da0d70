/*
 * Declares a linkable handler that asynchronously processes one file's info into an upload status.
 */
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer.Statistics
{
    public interface IDataHandler
    {
        void SetNext(IDataHandler next);

        Task<BIUploadStatus> Handle(BIFileInfo fileInfo);
    }
}
