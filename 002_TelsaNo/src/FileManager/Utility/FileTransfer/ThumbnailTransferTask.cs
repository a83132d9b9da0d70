/*
 * Holds the mutable state of a single thumbnail transfer job: identity and type, target link,
 * source paths, requested dimension, progress, transfer clients and cancellation.
 */
using System;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    class ThumbnailTransferTask
    {
        public string Id;
        public TransferTaskType Type;
        public string TargetLink;
        public string[] FilePaths;
        public int Dimension;
        /// <summary>
        /// Every new task starts at 0 percent in the Waiting state until progress is reported.
        /// </summary>
        public ProgressInfo ProgressInfo = new ProgressInfo() { percentage = 0, state = States.Waiting };

        public RelayTransferClient relayTransfer;
        public UdtTransferClient udtTransfer;
        public System.Threading.CancellationTokenSource CancelSource;
        public System.IProgress<IProgressInfo> Progress;
    }
}
