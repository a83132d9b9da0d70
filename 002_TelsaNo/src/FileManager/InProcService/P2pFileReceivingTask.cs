using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Udt;
using BRIVERIA.Galteno.P2pTransfer;
using System.Text;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// The task to received file info from peer by P2P
    /// </summary>
    internal class P2pFileReceivingTask : P2pTransferTaskBase
    {
        /// <summary>
        /// UDT socket of the blasting channel
        /// </summary>
        private Socket _worker;

        /// <summary>
        /// Local file path
        /// </summary>
        private string _localFilePath;

        /// <summary>
        /// The file size
        /// </summary>
        private long _size;

        /// <summary>
        /// The progress callback
        /// </summary>
        private IProgress<IProgressInfo> _progress;

        /// <summary>
        /// Version of P2P receiving file
        /// </summary>
        private int _version;

        /// <summary>
        /// Temp file path
        /// </summary>
        private string _tempFilePath;

        /// <summary>
        /// hash result of file
        /// </summary>
        private string _checksum;

        /// <summary>
        /// The infomation of the progress
        /// </summary>
        public ProgressInfo ProgressInfo;

        /// <summary>
        /// The data size which the data receiving loop will be wait for the data unwrapping
        /// </summary>
        private int _nextRequiredSize = 4;

        /// <summary>
        /// State of the data unwrapping
        /// </summary>
        private int _unwrappingState = 0;
        private bool isProcessed = false;

        /// <summary>
        /// The constructor of P2pFileReceivingTask for version 1
        /// </summary>
        /// <param name="taskId">Task's Guid</param>
        /// <param name="channelId">Channel's Guid</param>
        /// <param name="symBlob">The encrypted key</param>
        /// <param name="localPath">Local file path</param>
        /// <param name="progress">Progress callback</param>   
        /// <param name="size">File size</param>
        public P2pFileReceivingTask( string taskId, string channelId, byte[] symBlob, string localPath, long size, IProgress<IProgressInfo> progress )
            : base( P2pTransTaskType.FileReceiving, taskId, channelId, symBlob )
        {
            _version = 1;
            _localFilePath = localPath;
            _size = size;
            _progress = progress;
            ProgressInfo = new ProgressInfo
            {
                state = States.Waiting,
                percentage = 0
            };
        }

        /// <summary>
        /// The constructor of P2pFileReceivingTask for version 2
        /// </summary>
        /// <param name="taskId">Task's Guid</param>
        /// <param name="channelId">Channel's Guid</param>
        /// <param name="symBlob">The encrypted key</param>
        /// <param name="localPath">Local file path</param>
        /// <param name="size">File size</param>
        /// <param name="tempPath">Temp file path</param>
        /// <param name="checksum">Hash result of file</param>
        /// <param name="progress">Progress callback</param>
        public P2pFileReceivingTask( string taskId, string channelId, byte[] symBlob, string localPath, long size, string tempPath, string checksum, IProgress<IProgressInfo> progress )
            : base( P2pTransTaskType.FileReceiving, taskId, channelId, symBlob )
        {
            _version = 2;
            _localFilePath = localPath;
            _size = size;
            _tempFilePath = tempPath;
            _checksum = checksum;
            _progress = progress;
            ProgressInfo = new ProgressInfo
            {
                state = States.Waiting,
                percentage = 0
            };
        }

        /// <summary>
        /// Start to receive file in blasting channel
        /// </summary>
        /// <param name="worker">UTD socket</param>
        /// <returns>The asynchronous task for receiving file in blasting channel</returns>
        public override Task DoWork( Socket worker )
        {
            _worker = worker;

            if( _version == 2 )
            {
                return StartReceivingTaskV2();
            }
            else
            {
                return StartReceivingTaskV1();
            }
        }

        /// <summary>
        /// Record exception message when P2P task manager processing not success
        /// </summary>
        /// <param name="exception">Exception information</param>
        public override void OnTaskManagerException( Exception exception )
        {
            LogCritical( $"OnTaskManagerException() -> Error occurs while task manager processing. {exception}" );
        }

        /// <summary>
        /// When task is stop, we need to relese UDT worker resource.
        /// </summary>
        protected override void OnStopped()
        {
            _worker.Close();
        }

        /// <summary>
        /// Asynchronous method to start receive file from blasting channel for version 1
        /// </summary>
        /// <returns></returns>
        private async Task StartReceivingTaskV1()
        {
            _worker.ReceiveTimeout = 40 * 1000;

            ProgressInfo.state = States.Running;

            try
            {
                var path = _localFilePath;

                LogCritical( $"StartReceivingTaskV1() --> Start receiving file to [{path}] with length [{_size}]." );

                using( var fStream = new FileStream( path, FileMode.Append, FileAccess.Write ) )
                {
                    using( var mStream = new MemoryStream() )
                    {
                        var receivingBufCount = 10 * 1024;
                        var buffer = new byte[receivingBufCount];

                        var totalRcv = fStream.Length;

                        while( totalRcv < _size )
                        {
                            CancellationToken.ThrowIfCancellationRequested();

                            var receivedLength = _worker.Receive( buffer, 0, buffer.Length );

                            mStream.Write( buffer, 0, receivedLength );

                            var unwrappedData = UnwrapDataFromStream( mStream );

                            if( unwrappedData != null )
                            {
                                await fStream.WriteAsync( unwrappedData, 0, unwrappedData.Length, CancellationToken );

                                totalRcv += unwrappedData.Length;

                                ReportProgress( totalRcv, _size, ProgressInfo, _progress );
                            }
                        }

                        if( _size == 0 )
                        {
                            ProgressInfo.percentage = 100;
                            ProgressInfo.state = States.Completed;

                            _progress?.Report( ProgressInfo );
                        }

                        LogDebug( $"StartReceivingTaskV1() --> Received file with length [{totalRcv}]." );
                    }
                }
            }
            catch( OperationCanceledException ex )
            {
                LogCritical( "StartReceivingTaskV1() --> Task is cancelled.", ex );

                ProgressInfo.state = States.Cancel;
                _progress?.Report( ProgressInfo );
            }
            catch( Exception ex )
            {
                LogCritical( "StartReceivingTaskV1() --> Error occurs.", ex );

                ProgressInfo.state = States.Error;
                _progress?.Report( ProgressInfo );
            }
        }

        /// <summary>
        /// Asynchronous method to start receive file from blasting channel for version 2
        /// </summary>
        /// <returns></returns>
        private async Task StartReceivingTaskV2()
        {
            try
            {
                _worker.ReceiveTimeout = 40 * 1000;

                ProgressInfo.state = States.Running;

                if( !File.Exists( _tempFilePath ) )
                {
                    await Core.Instance.SendNotificationAsync( "UploadStart", Encoding.UTF8.GetBytes( _localFilePath ) );
                }

                LogCritical( $"StartReceivingTaskV2() --> Start receiving file to [{_tempFilePath}] with length [{_size}]." );

                using( var fStream = new FileStream( _tempFilePath, FileMode.Append, FileAccess.Write ) )
                {
                    using( var mStream = new MemoryStream() )
                    {
                        var receivingBufCount = 32 * 1024;
                        var buffer = new byte[receivingBufCount];

                        var totalRcv = fStream.Length;
                        while( totalRcv < _size )
                        {
                            CancellationToken.ThrowIfCancellationRequested();

                            var receivedLength = _worker.Receive( buffer, 0, buffer.Length );

                            mStream.Write( buffer, 0, receivedLength );

                            var unwrappedData = UnwrapDataFromStream( mStream );

                            if( unwrappedData != null )
                            {
                                await fStream.WriteAsync( unwrappedData, 0, unwrappedData.Length, CancellationToken );

                                totalRcv += unwrappedData.Length;

                                ReportProgress( totalRcv, _size, ProgressInfo, _progress );
                            }
                        }

                        if( _size == 0 )
                        {
                            ProgressInfo.percentage = 100;
                            ProgressInfo.state = States.Completed;

                            _progress?.Report( ProgressInfo );
                        }

                        LogDebug( $"StartReceivingTaskV2() --> Received file with length [{totalRcv}]." );
                    }
                }

                //Check the checksum of file after receiving
                var tempStream = File.Open( _tempFilePath, FileMode.Open, FileAccess.Read );
                var checksum = await FileMgmtHelper.CalculateChecksum( tempStream, 0, CancellationToken );
                tempStream.Close();

                if( checksum.Equals( _checksum ) )
                {
                    FileMgmtHelper.RenameItem( _tempFilePath, Path.GetFileName( _localFilePath ), string.Empty );

                    await Core.Instance.SendNotificationAsync( "UploadCompleted", Encoding.UTF8.GetBytes( _localFilePath ) );

                    SendResultToClient( true );
                }
                else
                {
                    File.Delete( _tempFilePath );
                    throw new InvalidDataException( $"Checksum [{checksum}] of [{_tempFilePath}] does not match [{_checksum}]." );
                }

            }
            catch( OperationCanceledException ex )
            {
                LogCritical( "StartReceivingTaskV2() --> Task is cancelled.", ex );

                ProgressInfo.state = States.Cancel;
                _progress?.Report( ProgressInfo );

                SendResultToClient( false );
            }
            catch( Exception ex )
            {
                LogCritical( "StartReceivingTaskV2() --> Error occurs.", ex );

                ProgressInfo.state = States.Error;
                _progress?.Report( ProgressInfo );

                SendResultToClient( false );
            }
        }

        private void SendResultToClient( bool isSuccess )
        {
            //Tell the client end the result
            var result = Encoding.UTF8.GetBytes( isSuccess == true ? "Success" : "Failed" );
            _worker.Send( WrapData( result, result.Length ) );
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

        /// <summary>
        /// Unwrap and decrypt data from received memory stream
        /// </summary>
        /// <param name="mStream">The received memory stream</param>
        /// <returns>Byte array of data</returns>
        private byte[] UnwrapDataFromStream( MemoryStream mStream )
        {
            byte[] data = null;

            var lastPosition = mStream.Position;
            mStream.Position = 0;

            while( mStream.Length - mStream.Position >= _nextRequiredSize )
            {
                isProcessed = true;

                if( _unwrappingState == 0 )
                {
                    var sizeBlock = new byte[4];
                    mStream.Read( sizeBlock, 0, sizeBlock.Length );

                    _unwrappingState = 1;
                    _nextRequiredSize = BitConverter.ToInt32( sizeBlock, 0 );
                }
                else
                {
                    var encryptedData = new byte[_nextRequiredSize];
                    mStream.Read( encryptedData, 0, encryptedData.Length );

                    var decryptedData = P2pTransSecurityHelper.Decrypt( Blob, encryptedData, encryptedData.Length );

                    if( data == null )
                    {
                        data = decryptedData;
                    }
                    else
                    {
                        data = data.Concat( decryptedData ).ToArray();
                    }

                    _unwrappingState = 0;
                    _nextRequiredSize = 4;
                }
            }

            if( isProcessed == true )
            {
                var cache = mStream.ToArray().Skip( (int)mStream.Position ).ToArray();

                mStream.Flush();
                mStream.SetLength( 0 );

                mStream.Write( cache, 0, cache.Length );

                isProcessed = false;
            }
            else
            {
                mStream.Position = lastPosition;
            }
            return data;
        }
    }
}
