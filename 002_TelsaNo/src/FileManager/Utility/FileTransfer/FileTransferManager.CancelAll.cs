using System.Linq;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    partial class FileTransferManager
    {
        public bool CancelAllTasks()
        {
            return _tasks.Keys.ToList().All(CancelTask);
        }
    }
}
