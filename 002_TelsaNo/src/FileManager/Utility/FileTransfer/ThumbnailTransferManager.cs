/*
 * Downloads thumbnails for a set of remote file paths as one checksummed, protobuf-encoded payload
 * and tracks each download as a task. A caller first obtains an ID from CreateTask, then passes it
 * to StartTask, which fills in the task and runs DownloadFileAsync; CancelTask may be called from
 * elsewhere with the same ID. Tasks live in a shared concurrent dictionary and are removed when
 * StartTask finishes, or directly by CancelTask if the task was never started. Each download
 * attempt reads the whole stream into memory, compares its MD5 hex digest with the sender's
 * checksum, and retries on mismatch, timeout or most errors.
 */
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    internal class ThumbnailTransferManager : GaltenoLog
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the single instance once, even under
        /// concurrent first access; the private constructor leaves Instance as the only way to
        /// obtain it.
        /// </summary>
        private static readonly Lazy<ThumbnailTransferManager> _lazyInstance = new Lazy<ThumbnailTransferManager>(() => new ThumbnailTransferManager());

        /// <summary>
        /// Keyed by the GUID string from CreateTask; StartTask's finally block or CancelTask
        /// removes each entry through RemoveTask.
        /// </summary>
        private ConcurrentDictionary<string, ThumbnailTransferTask> _tasks
            = new ConcurrentDictionary<string, ThumbnailTransferTask>();

        /// <summary>
        /// Counts retries after the first attempt, so the default of 10 allows up to 11 attempts in
        /// DownloadFileAsync.
        /// </summary>
        private int _maxRetry = 10;
        public int MaxRetry { get { return _maxRetry; } set { _maxRetry = value; } }

        /// <summary>
        /// Waited after every attempt that neither returns nor breaks out of the loop, including
        /// the last failed one before DownloadFileAsync gives up.
        /// </summary>
        private TimeSpan _retryDelaySeconds = TimeSpan.FromSeconds(3);
        public TimeSpan RetryDelaySeconds { get { return _retryDelaySeconds; } set { _retryDelaySeconds = value; } }

        /// <summary>
        /// Bounds each single read from the remote stream, not the whole download.
        /// </summary>
        private TimeSpan _downloadTimeoutSeconds = TimeSpan.FromSeconds(30);
        public TimeSpan DownloadTimeoutSeconds { get { return _downloadTimeoutSeconds; } set { _downloadTimeoutSeconds = value; } }

        public static ThumbnailTransferManager Instance { get { return _lazyInstance.Value; } }

        public int TaskCount { get { return _tasks.Count; } }

        private ThumbnailTransferManager() { }

        /// <summary>
        /// Registers an empty task that owns a fresh cancellation source, so it can be cancelled
        /// even before StartTask supplies its parameters.
        /// </summary>
        public string CreateTask()
        {
            try
            {
                var task = new ThumbnailTransferTask()
                {
                    Id = Guid.NewGuid().ToString(),
                    CancelSource = new CancellationTokenSource(),
                };

                if (_tasks.TryAdd(task.Id, task))
                {
                    return task.Id;
                }
            }
            catch (Exception e)
            {
                LogCritical($"CreateTask() --> Error occurs.", e);
            }

            // An empty string means no task was registered, either because TryAdd failed or
            // because an exception was logged.
            return string.Empty;
        }

        /// <summary>
        /// Fills the registered task with the request and transfer clients, awaits
        /// DownloadFileAsync, and returns its result; on an unknown ID or an exception it returns
        /// UNKNOWN_ERR with an empty info array.
        /// </summary>
        public async Task<ThumbnailReturnAllInfo> StartTask(
            string taskId,
            TransferTaskType type,
            string[] filePaths,
            int dimension,
            IRelayServerConnector connector,
            string targetLink,
            BRIVERIA.Galteno.Signaling.SignalingSender channel,
            IProgress<IProgressInfo> progress = null)
        {
            ThumbnailTransferTask task = null;
            ThumbnailReturnAllInfo ret = new ThumbnailReturnAllInfo();
            ret.FileManagerResult = (int)FileManagerResult.UNKNOWN_ERR;
            ret.ThumbnailReturnInfos = new ThumbnailReturnInfo[0];

            try
            {
                // Fails when the ID was never created or was already removed by CancelTask before
                // the start; the task then stays null and nothing is removed.
                if (_tasks.TryGetValue(taskId, out task))
                {
                    task.Type = type;
                    task.FilePaths = filePaths;
                    task.Dimension = dimension;
                    task.TargetLink = targetLink;
                    // Once these clients are assigned, CancelTask treats the task as running and
                    // cancels it rather than removing it.
                    task.udtTransfer = new UdtTransferClient(channel);
                    task.relayTransfer = new RelayTransferClient(connector);

                    task.Progress = progress;

                    LogDebug($"StartTask() -> Transfer task ID [{task.Id}] Type [{task.Type}] is starting.");

                    ret = await DownloadFileAsync(task);

                    LogDebug($"StartTask() -> Transfer task ID [{task.Id}] Type [{task.Type}] is "
                        + ((ret.FileManagerResult == (int)FileManagerResult.NO_ERR ?
                            "successful" :
                            ret.FileManagerResult == (int)FileManagerResult.TRANSFER_CANCELLED ?
                                "cancelled" :
                                ((FileManagerResult)ret.FileManagerResult).ToString()) + "."));
                }
                else
                {
                    LogDebug($"StartTask() -> TryGetValue failed");
                }
            }
            catch (Exception e)
            {
                LogCritical($"StartTask() -> Error occurs.", e);
            }
            finally
            {
                // Removal also cancels and disposes the task's cancellation source, so the ID
                // cannot be reused after StartTask returns.
                if (task != null)
                    RemoveTask(task);
            }
            
            return ret;
        }

        /// <summary>
        /// Returns true whenever no exception occurs, including for an unknown ID; false only when
        /// an exception was logged.
        /// </summary>
        public bool CancelTask(string taskId)
        {
            try
            {
                ThumbnailTransferTask task;
                _tasks.TryGetValue(taskId, out task);

                if (task == null)
                {
                    LogDebug("CancelTask() --> Unknown task ID [" + taskId + "]");
                }
                else if (task.udtTransfer != null || task.relayTransfer != null)
                {
                    LogDebug("CancelTask() --> Cancel task [" + taskId + "] by token");
                    task.CancelSource?.Cancel();
                    task.udtTransfer?.Cancel();

                    // RemoveTask(task) will be executed after task was cancelled.
                }
                else
                {
                    LogDebug("CancelTask() --> Directily remove task [" + taskId + "] ");
                    RemoveTask(task);
                }
                return true;
            }
            catch (Exception e)
            {
                LogCritical($"CancelTask() --> Error occurs.", e);
            }

            return false;
        }

        /// <summary>
        /// Runs a retry loop in which each attempt has its own cancellation source, tripped by the
        /// task token or a network change. An attempt succeeds only when the MD5 of the received
        /// bytes equals the sender's checksum. Cancelling only the attempt leads to a retry;
        /// cancelling the task token ends the loop with TRANSFER_CANCELLED.
        /// </summary>
        public async Task<ThumbnailReturnAllInfo> DownloadFileAsync(ThumbnailTransferTask task)
        {
            ThumbnailReturnAllInfo ret = new ThumbnailReturnAllInfo();
            ret.FileManagerResult = (int)FileManagerResult.UNKNOWN_ERR;
            ret.ThumbnailReturnInfos = new ThumbnailReturnInfo[0];

            // This task-level token is the only signal that stops the whole download; per-attempt
            // cancellations merely restart it.
            CancellationToken cancelToken = task.CancelSource.Token;

            int retrycount = 0;
            do
            {
                // Created fresh for each attempt because a cancelled source cannot be reset.
                CancellationTokenSource attemptCancelSource = new CancellationTokenSource();
                CancellationTokenRegistration cancelRegistration = cancelToken.Register(() =>
                {
                    attemptCancelSource?.Cancel();
                });

                // A network change aborts only the current attempt, so the loop reconnects and
                // starts over.
                EventHandler<bool> networkChangedHandler = (s, e) =>
                {
                    LogDebug("DownloadFileAsync() -> Cancel current attempt for downloading since network changed.");

                    attemptCancelSource?.Cancel();
                };

                NetworkEventManager.Instance.NetworkChangedEvent += networkChangedHandler;

                ThumbnailStreamInfo downStream = null;

                long fileSize = -1;
                try
                {
                    LogDebug($"DownloadFileAsync() -> [{retrycount}] time attempt to download from link [{task.TargetLink}] ...");
                    bool checksumVerified = false;
                    using (var memoryStream = new MemoryStream())
                    {
                        // The memory stream is new for every attempt, so this is always 0 and each
                        // attempt requests the payload from its beginning.
                        long currentPosition = memoryStream.Length;

                        // Without a connected channel the method returns UDT_CONNECT_ERR
                        // immediately, without retrying; the finally block still runs first.
                        if (task.udtTransfer.IsChannelConnected)
                        {
                            downStream = await task.udtTransfer.GetThumbnailStream(task.TargetLink, task.FilePaths, currentPosition, task.Dimension, attemptCancelSource.Token);
                        }
                        else
                        {
                            ret.FileManagerResult = (int)FileManagerResult.UDT_CONNECT_ERR;
                            return ret;
                        }

                        // When the reported size is 0 or negative, the read loop is skipped and
                        // the checksum covers an empty buffer.
                        fileSize = downStream.Size;

                        using (Stream stream = downStream.Stream)
                        {
                            byte[] buffer = new byte[2 * 1024 * 1024];
                            memoryStream.Seek(0, SeekOrigin.End);

                            while (currentPosition < fileSize)
                            {
                                if (attemptCancelSource.IsCancellationRequested)
                                {
                                    attemptCancelSource.Token.ThrowIfCancellationRequested();
                                }

                                int readLen = 0;
                                // The blocking Read runs on a worker thread so it can be bounded;
                                // if it is not done within _downloadTimeoutSeconds, a
                                // TimeoutException is thrown, caught by the general handler and
                                // retried.
                                if (!Task.Run(() => readLen = downStream.Stream.Read(buffer, 0, buffer.Length)).Wait(_downloadTimeoutSeconds))
                                {
                                    throw new TimeoutException(
                                    $"Timeout [{_downloadTimeoutSeconds}] reached while receiving remote file stream.");
                                }

                                // The sender closed the stream early; the partial data still goes
                                // to the checksum, where a mismatch normally triggers a retry.
                                if (readLen == 0)
                                {
                                    LogDebug($"DownloadFileAsync() -> Downloading stream is closed.");
                                    break;
                                }

                                memoryStream.Write(buffer, 0, readLen);

                                currentPosition = memoryStream.Length;

                                LogDebug($"Download status : [{currentPosition}/{fileSize}]");

                                // Called after every chunk; ReportProgress forwards only
                                // whole-percent changes.
                                ReportProgress(currentPosition, fileSize, task.ProgressInfo, task.Progress);
                            }
                        }

                        LogDebug($"memoryStream.ToArray().Length after stream close: {memoryStream.ToArray().Length}");

                        // Uses the task token, not the attempt token. If the task is cancelled,
                        // CheckSum returns an empty string, which then normally fails the
                        // comparison below.
                        string hash = await CheckSum(memoryStream, cancelToken, 0);

                        // An ordinal, case-sensitive comparison, so the remote checksum must be
                        // uppercase hex without separators to match.
                        if (hash.Equals(downStream.Checksum))
                        {
                            checksumVerified = true;

                            memoryStream.Seek(0, SeekOrigin.Begin);
                            using (Stream memStream = new MemoryStream(memoryStream.ToArray()))
                            {
                                // The verified bytes are decoded as a protobuf ThumbsResponse,
                                // whose entries become the result list.
                                ThumbsResponse msg = Serializer.Deserialize<ThumbsResponse>(memStream);
                                ret.ThumbnailReturnInfos = msg.ThumbnailReturnInfos;
                            }

                            ret.FileManagerResult = (int)FileManagerResult.NO_ERR;
                            // Leaves the retry loop without the delay; the cancellation check
                            // after the loop can still replace NO_ERR with TRANSFER_CANCELLED.
                            break;
                        }
                        LogDebug($"Checksum NOT match [Local:{hash}]/[Remote{downStream.Checksum}], retry downloading...");

                    }

                    if (checksumVerified)
                    {
                        ret.FileManagerResult = (int)FileManagerResult.NO_ERR;
                        return ret;
                    }
                }
                catch (TaskCanceledException e)
                {
                    // The state becomes Cancel even when only the attempt was cancelled and the
                    // loop is about to retry.
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);

                    LogDebug($"DownloadFileAsync() -> Cancel downloading from link [{task.TargetLink}].", e);
                    // Only a cancelled task token ends the download; a cancellation caused by a
                    // network change falls through to the delay and the next attempt.
                    if (cancelToken.IsCancellationRequested)
                    {
                        ret.FileManagerResult = (int)FileManagerResult.TRANSFER_CANCELLED;
                        return ret;
                    }
                }
                catch (OperationCanceledException e)
                {
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);

                    LogDebug($"DownloadFileAsync() -> Cancel downloading from link [{task.TargetLink}].", e);
                    if (cancelToken.IsCancellationRequested)
                    {
                        ret.FileManagerResult = (int)FileManagerResult.TRANSFER_CANCELLED;
                        return ret;
                    }
                }
                catch (AccessViolationException e)
                {
                    // Treated as a final failure: PATH_NOT_EXIST_ERR is returned without retrying.
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);

                    LogDebug($"DownloadFileAsync() -> Denied downloading from link [{task.TargetLink}].", e);
                    ret.FileManagerResult = (int)FileManagerResult.PATH_NOT_EXIST_ERR;
                    return ret;
                }
                catch (HttpRequestException e)
                {
                    // Set before retrying, so if every later attempt also fails this way, the
                    // method returns REMOTE_HOST_UNREACHABLE.
                    ret.FileManagerResult = (int)FileManagerResult.REMOTE_HOST_UNREACHABLE;

                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);

                    LogDebug($"DownloadFileAsync() -> Failed to download from link [{task.TargetLink}] since HTTP error.", e);
                }
                catch (ArgumentException e)
                {
                    // Returns at once with whatever ret holds: UNKNOWN_ERR, or a code set by an
                    // earlier failed attempt such as REMOTE_HOST_UNREACHABLE.
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);

                    LogDebug($"DownloadFileAsync() -> Failed to download from link [{task.TargetLink}] since invalid parameter.", e);
                    return ret;
                }
                catch (Exception e)
                {
                    // Covers the read timeout and any other error; the result is reset to
                    // UNKNOWN_ERR and the loop retries.
                    ret.FileManagerResult = (int)FileManagerResult.UNKNOWN_ERR;

                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);

                    LogCritical($"DownloadFileAsync() -> Error occurs while downloading from link [{task.TargetLink}].", e);
                }
                finally
                {
                    try
                    {
                        // The registration is disposed before the attempt source, so cancelling
                        // the task token later no longer reaches a disposed source.
                        cancelRegistration.Dispose();
                        attemptCancelSource?.Cancel();
                        attemptCancelSource?.Dispose();

                        if (networkChangedHandler != null)
                            NetworkEventManager.Instance.NetworkChangedEvent -= networkChangedHandler;

                        // Ends the channel transfer after every attempt, including a successful
                        // one, so the next attempt starts a new stream.
                        task.udtTransfer.Cancel();

                    }
                    catch (Exception e)
                    {
                        LogFatal(e, $"DownloadFileAsync() -> Error occurs on finalizing current attempt [{retrycount}].");
                    }
                }

                // The loop then runs again only while retries remain (retrycount is incremented
                // before the comparison) and the task token is not cancelled.
                await Task.Delay(_retryDelaySeconds);

            } while (++retrycount <= _maxRetry && !cancelToken.IsCancellationRequested);

            // Takes precedence over any other result, including NO_ERR, when the task was
            // cancelled at any point before this check.
            if (cancelToken.IsCancellationRequested)
            {
                ret.FileManagerResult = (int)FileManagerResult.TRANSFER_CANCELLED;
            }

            return ret;
        }

        /// <summary>
        /// Removes the entry and then cancels and disposes its source; any DownloadFileAsync still
        /// holding the token sees the cancellation.
        /// </summary>
        private void RemoveTask(ThumbnailTransferTask task)
        {
            try
            {
                ThumbnailTransferTask cur;
                _tasks.TryRemove(task.Id, out cur);
                LogDebug("RemoveTask() --> Remove Task [" + task.Id + "]");
                task.CancelSource?.Cancel();
                task.CancelSource?.Dispose();
            }
            catch (Exception e)
            {
                LogCritical($"RemoveTask() --> Error occurs.", e);
            }
        }

        /// <summary>
        /// Logs each registered task's type, state and percentage for diagnostics.
        /// </summary>
        private void DisplayCurrentTasks()
        {
            LogDebug($"DisplayCurrentTasks() -->");

            foreach (string id in _tasks.Keys)
            {
                LogDebug($"  Task ID [{id}]  Type [{_tasks[id].Type}]" +
                    $"  State [{_tasks[id].ProgressInfo.state}]" +
                    $"  [{_tasks[id].ProgressInfo.percentage}%].");
            }

            LogDebug($"DisplayCurrentTasks() <--");
        }

        private void ReportProgress(long currentSize, long totalSize, IProgressInfo progressInfo, IProgress<IProgressInfo> progress)
        {
            // Integer arithmetic truncates: for example, 3,000,000 of 4,000,000 bytes gives 75,
            // and 999 of 1,000 gives 99. The caller only reaches this with a positive total.
            long curPercentage = currentSize * 100 / totalSize;

            // Progress is reported only when the whole percentage changes, which limits reports to
            // at most about 100 per attempt.
            if (curPercentage != Convert.ToInt64(progressInfo.percentage))
            {
                progressInfo.percentage = Convert.ToDouble(curPercentage);

                // Only reading all reported bytes reaches 100 and marks the progress Completed,
                // before the checksum has been checked.
                if (progressInfo.percentage == 100)
                {
                    progressInfo.state = States.Completed;
                }

                if (progress != null)
                {
                    progress.Report(progressInfo);
                }
            }
        }

        /// <summary>
        /// Computes the MD5 of the stream from the given offset on a worker thread and returns it
        /// as uppercase hex without separators; cancellation inside the worker yields an empty
        /// string rather than an exception.
        /// </summary>
        private Task<string> CheckSum(Stream stream, CancellationToken ct, long offset = 0)
        {
            try
            {
                return Task.Run(async () =>
                {
                    try
                    {
                        // Rewinds first because the caller has just written to the stream and left
                        // its position at the end.
                        stream.Seek(offset, SeekOrigin.Begin);
                        using (var md5 = MD5.Create())
                        {
                            var buffer = new byte[4 * 1024 * 1024];
                            while (true)
                            {
                                ct.ThrowIfCancellationRequested();
                                int bytesRead = await stream.ReadAsync(buffer, 0, 4 * 1024 * 1024, ct);
                                // The final block is hashed once the stream position reaches its
                                // length; all earlier chunks go through TransformBlock. An empty
                                // stream hashes as a single empty final block.
                                if (stream.Position == stream.Length)
                                {
                                    md5.TransformFinalBlock(buffer, 0, bytesRead);
                                    break;
                                }
                                offset += md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                            }
                            // BitConverter produces uppercase pairs joined by dashes; removing the
                            // dashes gives the form compared with the sender's checksum.
                            return BitConverter.ToString(md5.Hash).Replace("-", "");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Returning empty instead of rethrowing makes a cancelled hash look like a
                        // checksum mismatch to the caller.
                        LogDebug($"Checksum calculate was cancelled");
                        return string.Empty;
                    }

                }, ct);
            }
            catch (Exception e)
            {
                // Only synchronous failures while starting the worker reach this block; errors
                // inside the worker surface when the returned task is awaited.
                LogCritical($"Error occurred in while calculating checksum", e);
                throw new Exception($"[{DateTime.Now.TimeOfDay.ToString()}" +
                    $"Error occurred in while calculating checksum : {e.ToString()}");
            }
        }

    }

    /// <summary>
    /// Holds a thumbnail request: the task ID, the file paths and the requested dimension.
    /// </summary>
    public class ThumbnailRequestInfo
    {
        public Guid TaskId { get; set; }

        public string[] Filepaths { get; set; }

        public int Dimension { get; set; }

        public ThumbnailRequestInfo()
        {

        }
    }

    /// <summary>
    /// Protobuf contract for a single thumbnail in a ThumbsResponse. The member numbers are the
    /// wire tags, so they must stay the same as the sender's for decoding to work.
    /// </summary>
    [ProtoContract]
    public class ThumbnailReturnInfo
    {
        [ProtoMember(1)]
        public byte[] Img { get; set; }

        [ProtoMember(2)]
        public int Result { get; set; }

        [ProtoMember(3)]
        public int Type { get; set; }

        [ProtoMember(4)]
        public int FinalHeight { get; set; }

        [ProtoMember(5)]
        public int FinalWidth { get; set; }

        [ProtoMember(6)]
        public string Path { get; set; }

        /// <summary>
        /// The public parameterless constructor lets the serializer create instances while
        /// decoding.
        /// </summary>
        public ThumbnailReturnInfo()
        {

        }
    }
}
