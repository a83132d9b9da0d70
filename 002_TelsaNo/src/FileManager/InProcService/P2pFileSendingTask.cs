using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using System;
using System.Threading.Tasks;
using Udt;
using System.IO;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// The task to send specified file by P2P
    /// </summary>
    class P2pFileSendingTask : P2pTransferTaskBase
    {
        /// <summary>
        /// UDT socket of the blasting channel
        /// </summary>
        private Socket _worker;

        /// <summary>
        /// Sending file path
        /// </summary>
        private string _localFilePath;

        /// <summary>
        /// The file size
        /// </summary>
        private long _size;

        /// <summary>
        /// The progress callback
        /// </summary>
        public IProgress<IProgressInfo> _progress;

        /// <summary>
        /// Start offset to sending file
        /// </summary>
        private long _offset;

        /// <summary>
        /// The infomation of the progress
        /// </summary>
        public ProgressInfo ProgressInfo;

        /// <summary>
        /// The constructor of P2pFileSendingTask
        /// </summary>
        /// <param name="taskId">Task's Guid</param>
        /// <param name="channelId">Channel's Guid</param>
        /// <param name="symBlob">The encrypted key</param>
        /// <param name="localPath">Sending file path</param>
        /// <param name="offset">Start offset to sending file</param>
        /// <param name="size">File size</param>    
        /// <param name="progress">Progress callback</param>
        public P2pFileSendingTask( string taskId, string channelId, byte[] symBlob, string localPath, long offset, long size, IProgress<IProgressInfo> progress )
            : base( P2pTransTaskType.FileSending, taskId, channelId, symBlob )
        {
            _localFilePath = localPath;
            _offset = offset;
            _size = size;
            _progress = progress;
            ProgressInfo = new ProgressInfo
            {
                state = States.Waiting,
                percentage = 0
            };
        }

        /// <summary>
        /// Start to send file in blasting channel
        /// </summary>
        /// <param name="worker">UTD socket</param>
        /// <returns>The asynchronous task for sending file in blasting channel</returns>
        public override Task DoWork( Socket worker )
        {
            _worker = worker;

            return StartSendingTask();
        }

        /// <summary>
        /// Record exception message when P2P task manager processing not success
        /// </summary>
        /// <param name="exception">Exception information</param>
        public override void OnTaskManagerException( Exception exception )
        {
            LogCritical( "OnTaskManagerException() -> Error occurs while task manager processing.", exception );
        }

        /// <summary>
        /// When task is stop, we need to relese UDT worker resource.
        /// </summary>
        protected override void OnStopped()
        {
            _worker.Close();
        }

        /// <summary>
        /// Asynchronous method to start send file to blasting channel
        /// </summary>
        /// <returns></returns>
        private async Task StartSendingTask()
        {
            try
            {
                _worker.SendTimeout = 40 * 1000;

                ProgressInfo.state = States.Running;

                var path = _localFilePath;

                LogCritical( $"StartSendingTask() --> Start sending file from [{path}] with length [{_size}]." );

                using( var fStream = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read ) )
                {
                    var sendingBufCount = 32 * 1024;
                    var buffer = new byte[sendingBufCount];

                    var totalSend = fStream.Seek( _offset, SeekOrigin.Begin );

                    while( totalSend < _size )
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        var bytesRead = await fStream.ReadAsync( buffer, 0, buffer.Length, CancellationToken );

                        var wrappedData = WrapData( buffer, bytesRead );

                        _worker.Send( wrappedData, 0, wrappedData.Length );

                        totalSend += bytesRead;

                        ReportProgress( totalSend, _size, ProgressInfo, _progress );
                    }

                    if( _size == 0 )
                    {
                        ProgressInfo.percentage = 100;
                        ProgressInfo.state = States.Completed;

                        _progress?.Report( ProgressInfo );
                    }

                    LogDebug( $"StartSendingTask() --> Send file with length [{totalSend}]." );
                }

                
            }
            catch( OperationCanceledException ex )
            {
                LogCritical( "StartSendingTask() --> Task is cancelled.", ex );

                ProgressInfo.state = States.Cancel;
                _progress?.Report( ProgressInfo );
            }
            catch( Exception ex )
            {
                LogCritical( "StartSendingTask() --> Error occurs.", ex );

                ProgressInfo.state = States.Error;
                _progress?.Report( ProgressInfo );
            }
        }

        /// <summary>
        /// Report sending file transferring progress
        /// </summary>
        /// <param name="currentSize">Current sending data size</param>
        /// <param name="totalSize">Total size to be sent</param> 
        /// <param name="progressInfo">File transferring progress</param>
        /// <param name="progress">Progress corresponding to the task</param> 
        private void ReportProgress( long currentSize, long totalSize, IProgressInfo progressInfo, IProgress<IProgressInfo> progress )
        {
            var percent = (currentSize * 100) / totalSize;

            if( percent != Convert.ToInt64( progressInfo.percentage ) )
            {
                progressInfo.percentage = Convert.ToDouble( percent );

                if( progressInfo.percentage == 100 )
                {
                    progressInfo.state = States.Completed;
                }

                if( progress != null )
                {
                    progress.Report( progressInfo );
                }
            }
        }

        /// <summary>
        /// Encrypt and wrap data as format that remoteFm receiver needed
        /// </summary>
        /// <param name="data">Encrypted data</param>
        /// <param name="count">The size of data</param>
        /// <returns>Byte array of data</returns>
        private byte[] WrapData( byte[] data, int count )
        {
            var encryptedData = P2pTransSecurityHelper.Encrypt( Blob, data, count );

            var wrappedData = new byte[4 + encryptedData.Length];

            BitConverter.GetBytes( encryptedData.Length ).CopyTo( wrappedData, 0 );
            encryptedData.CopyTo( wrappedData, 4 );

            return wrappedData;
        }
    }
}
