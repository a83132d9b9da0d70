/*
 * Base of the handler chain. Each handler holds the next handler to defer to, plus a status that
 * starts at NoRecords until a Handle call sets it.
 */
using System.Threading.Tasks;

namespace BusinessIntelligenceTransfer.Statistics
{
    public abstract class BaseDataHandler : IDataHandler
    {
        protected IDataHandler _nextHandler;

        protected BIUploadStatus _result = BIUploadStatus.NoRecords;

        public BaseDataHandler(IDataHandler next)
        {
            SetNext(next);
        }
        public void SetNext(IDataHandler next)
        {
            _nextHandler = next;
        }
        public abstract Task<BIUploadStatus> Handle(BIFileInfo fileInfo);
    }
}
