using System;
using System.Threading;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    class FileTransferTask
    {
        public string Id;

        public TransferTaskType Type;

        public string TargetLink;

        public string FilePath;

        public string TargetDirPath;

        public RelayTransferClient relayTransfer;

        public UdtTransferClient udtTransfer;

        public CancellationTokenSource CancelSource;

        public IProgress<IProgressInfo> Progress;

        public ProgressInfo ProgressInfo = new ProgressInfo() { percentage = 0, state = States.Waiting };
    }
}
