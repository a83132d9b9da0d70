/*
 * Runs file downloads and uploads as tracked tasks held by a single process-wide manager. A caller
 * creates a task to get its id, then StartTask fills in paths, link and the UDT and relay clients,
 * runs DownloadFileAsync or UploadFileAsync and removes the task when it ends. CancelTask can stop
 * a task meanwhile through the task's cancellation source. Each transfer runs in a retry loop
 * where every attempt gets its own cancellation source, tripped by task cancellation, by a network
 * change or, for uploads, by repeated failures of a background size poll. Downloads go to a temp
 * file that resumes from its current length and is checked against a remote checksum before being
 * renamed, and progress goes out as whole-number percentages through the task's IProgress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static BRIVERIA.Galteno.FileManager.Utility.FileMgmtHelper;
using Ex = BRIVERIA.Galteno.FileManager.Utility.ExceptionHelper;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    partial class FileTransferManager 
        : GaltenoLog
    {
        /// <summary>
        /// Read buffer for downloads: 2 MiB (2,097,152 bytes), so one read may move up to that much
        /// before progress is recalculated.
        /// </summary>
        const int BufferSize = 2*1024*1024;

        /// <summary>
        /// Lazy in its default thread-safe mode builds the one instance on first access to
        /// Instance; the constructor is private, so no other instance can be made.
        /// </summary>
        static readonly Lazy<FileTransferManager> _lazyInstance = new Lazy<FileTransferManager>(() => new FileTransferManager());

        /// <summary>
        /// Active tasks keyed by their GUID string id. CreateTask adds entries and RemoveTask takes
        /// them out, either when StartTask finishes or when CancelTask hits a task that was never
        /// started.
        /// </summary>
        ConcurrentDictionary<string, FileTransferTask> _tasks = new ConcurrentDictionary<string, FileTransferTask>();

        /// <summary>
        /// The retry loops continue while the incremented counter is at most this value, so a
        /// transfer gets MaxRetry + 1 attempts in all: 11 with the default of 10.
        /// </summary>
        public int MaxRetry { get => _maxRetry; set => _maxRetry = value; }
        /// <summary>
        /// Pause after each failed attempt, including the last one, before the loop checks whether
        /// to try again; it is read at each pause, so a change affects transfers already running.
        /// </summary>
        public TimeSpan RetryDelaySeconds { get => _retryDelaySeconds; set => _retryDelaySeconds = value; }
        /// <summary>
        /// Upper bound on one blocking read of the download stream; when it passes, the attempt
        /// fails with a TimeoutException and is retried.
        /// </summary>
        public TimeSpan DownloadTimeoutSeconds { get => _downloadTimeoutSeconds; set => _downloadTimeoutSeconds = value; }
        public static FileTransferManager Instance => _lazyInstance.Value;
        public int TaskCount => _tasks.Count;

        // Parameters could be customized by caller.
        int _maxRetry = 10;
        TimeSpan _retryDelaySeconds = TimeSpan.FromSeconds(3);
        TimeSpan _downloadTimeoutSeconds = TimeSpan.FromSeconds(30);

        #region Constructor
        FileTransferManager()
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Registers a new task with a fresh GUID id and its own cancellation source, and returns
        /// the id. An empty string means the task could not be added, so the caller has nothing to
        /// start or cancel.
        /// </summary>
        public string CreateTask()
        {
            try
            {
                FileTransferTask task = new FileTransferTask { Id = Guid.NewGuid().ToString(), CancelSource = new CancellationTokenSource() };
                if (_tasks.TryAdd(task.Id, task))
                {
                    return task.Id;
                }
            }
            catch (Exception e)
            {
                LogCritical("CreateTask() --> Error occurs.", e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the task with the given id to its end and returns an EX_FTMGR_RESULT code or an
        /// HTTP error code from the exception helper. An unknown id, or a type that is neither
        /// Download nor Upload, yields UNKNOWN_ERROR. The finally block removes the task and
        /// disposes its cancellation source, so each id can be started only once; a second call
        /// finds no task.
        /// </summary>
        public async Task<int> StartTask(string taskId, TransferTaskType type, string filePath, string targetDirPath, Thinktecture.Relay.OnPremiseConnector.IRelayServerConnector connector, string targetLink, BRIVERIA.Galteno.Signaling.SignalingSender channel, IProgress<IProgressInfo> progress = null)
        {
            int ret = (int)EX_FTMGR_RESULT.UNKNOWN_ERROR;
            FileTransferTask task = null;
            try
            {
                if (_tasks.TryGetValue(taskId, out task))
                {
                    task.Type = type;
                    task.FilePath = filePath;
                    task.TargetDirPath = targetDirPath;
                    task.TargetLink = targetLink;
                    // CancelTask uses these transfer clients to tell a started task from one that
                    // was only created.
                    task.udtTransfer = new UdtTransferClient(channel);
                    task.relayTransfer = new RelayTransferClient(connector);
                    task.Progress = progress;

                    LogDebug($"StartTask() -> Transfer task ID [{task.Id}] Type [{task.Type}] is starting.");
                    if (type == TransferTaskType.Download)
                    {
                        ret = await DownloadFileAsync(task);
                    }
                    else if (type == TransferTaskType.Upload)
                    {
                        ret = await UploadFileAsync(task);
                    }
                    LogDebug($"StartTask() -> Transfer task ID [{task.Id}] Type [{task.Type}] is " + (ret == (int)EX_FTMGR_RESULT.SUCCESS ? "successful" : ret == (int)EX_FTMGR_RESULT.CANCELLED ? "cancelled" : "failed") + ".");
                    
                }
            }
            catch (Exception e)
            {
                LogCritical("StartTask() -> Error occurs.", e);
            }
            finally
            {
                if (task != null)
                {
                    RemoveTask(task);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the id is unknown or the cancel request was made; it returns false
        /// only if an exception was thrown. A started task is signalled to stop, and StartTask
        /// removes it when its loop exits. A task that was never started has nothing else to remove
        /// it, so it is removed here.
        /// </summary>
        public bool CancelTask(string taskId)
        {
            try
            {
                _tasks.TryGetValue(taskId, out FileTransferTask task);
                if (task == null)
                {
                    LogDebug($"CancelTask() --> Unknown task ID [{taskId}]");
                    return true;
                }

                if (task.udtTransfer != null || task.relayTransfer != null)
                {
                    LogDebug($"CancelTask() --> Cancel task [{taskId}] by token");
                    // Cancelling the task token trips each attempt's own source through its
                    // registration; the UDT client is also cancelled directly.
                    task.CancelSource?.Cancel();
                    task.udtTransfer?.Cancel();
                }
                else
                {
                    LogDebug($"CancelTask() --> Directily remove task [{taskId}] ");
                    RemoveTask(task);
                }

                return true;
            }
            catch (Exception e)
            {
                LogCritical("CancelTask() --> Error occurs.", e);
            }
            return false;
        }
        
        /// <summary>
        /// Downloads the remote file with retries and returns a result code. A remote size of zero
        /// creates an empty local file at once. Otherwise bytes go into a temp file whose length is
        /// the resume offset for the next attempt. A complete file is checksum-checked against the
        /// remote one: a match renames it and returns, a mismatch truncates it and retries. Only
        /// task cancellation, permission errors or success end the loop early.
        /// </summary>
        public async Task<int> DownloadFileAsync(FileTransferTask task)
        {
            int ret = (int)EX_FTMGR_RESULT.UNKNOWN_ERROR;
            CancellationToken cancelToken = task.CancelSource.Token;

            // Get a random file name for temp file to download
            string tempFilePath = string.Empty;
            // Picks a GUID-based name not present in the target directory; the same temp path is
            // kept for all attempts, so partial data carries over.
            do
            {
                tempFilePath = Path.Combine(task.TargetDirPath, $"{Guid.NewGuid().ToString()}.anywhere");
            }
            while (File.Exists(tempFilePath));

            int retry = 0;
            do
            {
                // Each attempt has its own source, so one attempt can be stopped by a network
                // change or by cleanup without cancelling the whole task.
                CancellationTokenSource attemptCancelSource = new CancellationTokenSource();
                CancellationTokenRegistration cancelRegistration = cancelToken.Register(() =>
                {
                    attemptCancelSource?.Cancel();
                });

                EventHandler<bool> networkChangedHandler = new EventHandler<bool>((s, e) => {
                    LogDebug($"UploadFileAsync() -> Cancel current attempt for uploading since network changed.");
                    attemptCancelSource?.Cancel();
                });
                NetworkEventManager.Instance.NetworkChangedEvent += networkChangedHandler;

                string requestId = string.Empty;

                Stream downStream = null;
                try
                {
                    LogDebug($"DownloadFileAsync() -> [{retry}] time attempt to download " +
                             $"[{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}] ...");

                    //Get the remote file size
                    bool isDLFileComplete = false;
                    long downSize = await task.relayTransfer.GetDownloadFileSizeAsync(
                        targetLink: task.TargetLink,
                        filePath: task.FilePath,
                        cancelToken: attemptCancelSource.Token);

                    // No temp file is written in this case; the empty file takes the remote name,
                    // passed through UpdatePathIfAlreadyExist in case that name is taken.
                    if (downSize == 0)
                    {
                        File.Create(UpdatePathIfAlreadyExist(Path.Combine(task.TargetDirPath, Path.GetFileName(task.FilePath)))).Close();

                        task.ProgressInfo.percentage = 100;
                        task.ProgressInfo.state = States.Completed;
                        task.Progress?.Report(task.ProgressInfo);

                        return (int)EX_FTMGR_RESULT.SUCCESS;
                    }

                    // OpenOrCreate keeps bytes from earlier attempts. For example, 4 MB already on
                    // disk makes currentSize 4 MB, and that is sent as the start offset to either
                    // transport.
                    using (FileStream fs = new FileStream(tempFilePath, FileMode.OpenOrCreate))
                    {
                        long currentSize = fs.Length;

                        // UDT is used when its channel is up, otherwise the HTTP relay. Only the
                        // relay path yields a request id, which the finally block uses to cancel
                        // the server-side request.
                        if (task.udtTransfer.IsChannelConnected) //UDT
                        {
                            downStream = await task.udtTransfer.GetDownloadFileStream(task.TargetLink, task.FilePath, currentSize, attemptCancelSource.Token);
                        }
                        else //http
                        {
                            RelayTransferClient.DownloadFileContent fileContent = await task.relayTransfer.GetDownloadFileContentAsync(task.TargetLink, task.FilePath, currentSize, downSize, attemptCancelSource.Token);
                            requestId = fileContent.RequestId;
                            downStream = fileContent.Stream;
                        }

                        LogDebug($"DownloadFileAsync() -> Start downloading [{task.FilePath}] from link [{task.TargetLink}] with request ID [{requestId}].");
                        try
                        {
                            byte[] buffer = new byte[BufferSize];

                            // Appends after the existing bytes, matching the offset asked of the
                            // server.
                            fs.Seek(0, SeekOrigin.End);
                            while (currentSize < downSize)
                            {
                                if (attemptCancelSource.IsCancellationRequested)
                                    attemptCancelSource.Token.ThrowIfCancellationRequested();

                                //Avoid long time stream.Read() or stream.ReadAsync() blocks thread
                                //Cancellation token doesn't work for unmanagement memory operation, therefore use Task.Run()+Timeout instead.
                                int readLen = 0;
                                // Example: with a 5 MB remote file and nothing on disk, reads of
                                // up to 2 MB each continue until fs.Length reaches 5 MB or the
                                // stream returns 0 bytes.
                                if (!Task.Run(() => { readLen = downStream.Read(buffer, 0, buffer.Length); }).Wait(_downloadTimeoutSeconds))
                                    throw new TimeoutException($"Timeout [{_downloadTimeoutSeconds}] reached while receiving remote file stream.");

                                // An early end of stream just leaves the loop; the checksum check
                                // below decides whether the partial file is accepted.
                                if (readLen == 0)
                                {
                                    LogDebug($"DownloadFileAsync() -> Downloading stream is closed.");
                                    break;
                                }

                                fs.Write(buffer, 0, readLen);
                                // Progress uses the file length, so it counts bytes from earlier
                                // attempts too.
                                currentSize = fs.Length;
                                ReportProgress(currentSize, downSize, task.ProgressInfo, task.Progress);
                            }
                        }
                        finally
                        {
                            downStream?.Dispose();
                        }

                        // Compares the whole local temp file with the remote file's checksum. On a
                        // mismatch nothing is returned here, so ret keeps its earlier value and
                        // the loop retries.
                        isDLFileComplete = await task.relayTransfer.CompareDownloadFileChecksumAsync(task.TargetLink, task.FilePath, fs, attemptCancelSource.Token);
                        if (!isDLFileComplete)
                            fs.SetLength(0); // the next attempt downloads the whole file again
                    }

                    if (isDLFileComplete)
                    {
                        // Add rename
                        return (int)RenameItem(tempFilePath, Path.GetFileName(task.FilePath), string.Empty);
                    }
                }
                catch (TaskCanceledException cancelException)
                {
                    // TaskCanceledException derives from OperationCanceledException, so this
                    // handler must stay first. Only cancellation of the task token ends the
                    // transfer. An attempt stopped by a network change falls through to the next
                    // attempt without changing ret.
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"DownloadFileAsync() -> Cancel downloading [{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}].", cancelException);
                    if (cancelToken.IsCancellationRequested)
                    {
                        return (int)EX_FTMGR_RESULT.CANCELLED;
                    }
                }
                catch (OperationCanceledException cancelException)
                {
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"DownloadFileAsync() -> Cancel downloading [{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}].", cancelException);
                    if (cancelToken.IsCancellationRequested)
                    {
                        return (int)EX_FTMGR_RESULT.CANCELLED;
                    }
                }
                catch (Exception vae) when (vae is AccessViolationException || vae is UnauthorizedAccessException)
                {
                    // Permission errors end the transfer without a retry.
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"DownloadFileAsync() -> Denied downloading [{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}].", vae);
                    return (int)EX_FTMGR_RESULT.PERMISSION_DENIED;
                }
                catch (HttpRequestException e)
                {
                    // HTTP failures record their own code and are retried; if the retries run out,
                    // this code is returned.
                    ret = (int)Ex.TYPE.DL_HTTP_ERROR;
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"DownloadFileAsync() -> Failed to download [{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}] since HTTP error.", e);
                }
                catch (Exception e)
                {
                    // Read timeouts from the download loop land here as well and are retried.
                    ret = (int)EX_FTMGR_RESULT.UNKNOWN_ERROR;
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogCritical($"DownloadFileAsync() -> Error occurs while downloading [{task.FilePath}] from link [{task.TargetLink}] to [{task.TargetDirPath}].", e);
                }
                finally
                {
                    try
                    {
                        // The order matters. The registration is removed first, so task
                        // cancellation no longer reaches this source. The source is then cancelled
                        // to stop anything still tied to it and disposed. Last, the network
                        // handler is detached, so later events don't reach a disposed source.
                        cancelRegistration.Dispose();
                        attemptCancelSource?.Cancel();
                        attemptCancelSource?.Dispose();
                        if (networkChangedHandler != null)
                            NetworkEventManager.Instance.NetworkChangedEvent -= networkChangedHandler;

                        // A request id means the HTTP relay was used, so that request is cancelled
                        // on the server; otherwise the UDT client is cancelled. This runs after
                        // success too, and errors here are only logged, so they never replace the
                        // attempt's result.
                        if (requestId != string.Empty)
                            await task.relayTransfer.CancelDownloadFileAsync(task.TargetLink, requestId);
                        else
                            task.udtTransfer.Cancel();
                    }
                    catch (Exception e)
                    {
                        LogFatal(e, $"DownloadFileAsync() -> Error occurs on finalizing current attempt [{retry}].");
                    }
                }
                // Reached only when the attempt did not return, including after the final allowed
                // attempt.
                await Task.Delay(_retryDelaySeconds);
                
            }
            while (++retry <= _maxRetry && !cancelToken.IsCancellationRequested);
            
            // A task cancelled between attempts reports CANCELLED rather than the last error.
            if (cancelToken.IsCancellationRequested) return (int)EX_FTMGR_RESULT.CANCELLED;
            return ret;
        }

        /// <summary>
        /// Uploads the local file with retries and returns a result code. On each attempt the
        /// checksum of the whole file is computed and sent with the data. The upload goes to a
        /// GUID-named temp path under the target directory, and that path stays the same for all
        /// attempts. Later attempts ask the server how much it holds and seek past it, while a
        /// background poll reports progress from the server-side size and can abort an attempt
        /// after too many failed polls.
        /// </summary>
        public async Task<int> UploadFileAsync(FileTransferTask task)
        {
            int ret = (int)EX_FTMGR_RESULT.UNKNOWN_ERROR;
            CancellationToken cancelToken = task.CancelSource.Token;
            // No existence check is made here; this path names the server-side file and is reused
            // by every attempt.
            string tempFilePath = Path.Combine(task.TargetDirPath, $"{Guid.NewGuid().ToString()}.anywhere");

            int retry = 0;
            do
            {
                CancellationTokenSource attemptCancelSource = new CancellationTokenSource();
                CancellationTokenRegistration cancelRegistration = cancelToken.Register(() =>
                {
                    attemptCancelSource?.Cancel();
                });

                EventHandler<bool> networkChangedHandler = new EventHandler<bool>((s, e) => {
                    LogDebug($"UploadFileAsync() -> Cancel current attempt for uploading since network changed.");
                    attemptCancelSource?.Cancel();
                });
                NetworkEventManager.Instance.NetworkChangedEvent += networkChangedHandler;
                try
                {
                    //Get the file information
                    FileInfo fileInfo = new FileInfo(task.FilePath);
                    long filesize = fileInfo.Length;
                    string fileChecksum = string.Empty;
                    using (FileStream cstream = fileInfo.OpenRead())
                    {
                        // The checksum is read from offset 0 over a separate stream, so the
                        // transfer stream below starts unconsumed.
                        fileChecksum = await task.relayTransfer.CalculateChecksum(cstream,0, attemptCancelSource.Token);
                    }

                    using (FileStream fs = new FileStream(task.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        //Get the remote file size
                        LogDebug($"UploadFileAsync() -> [{retry}] time attempt to upload [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}] ...");
                        // The first attempt always starts from byte 0 without asking the server.
                        if (retry > 0)
                        {
                            long serverFileSize = await task.relayTransfer.GetUploadFileSizeAsync(task.TargetLink, tempFilePath, true, fileInfo.Name, filesize, attemptCancelSource.Token);
                            LogDebug($"------------------------ {fileInfo.Name} / {filesize} / {serverFileSize} ---------------------------------");
                            // The server answers -1 when it already holds the finished upload, so
                            // a retry after a lost reply still counts as success.
                            if (serverFileSize == -1)
                            {
                                LogDebug($"UploadFileAsync() -> End upload [{task.FilePath}] because upload already finished.");
                                task.ProgressInfo.percentage = 100;
                                task.ProgressInfo.state = States.Completed;
                                task.Progress?.Report(task.ProgressInfo);
                                return (int)EX_FTMGR_RESULT.SUCCESS;
                            }

                            // Resumes at the server's size: 3 MB held of a 10 MB file seeks to 3
                            // MB. A size at or past the local length seeks to the end.
                            if (serverFileSize < fs.Length)
                                fs.Seek(serverFileSize, SeekOrigin.Begin);
                            else
                                fs.Seek(0, SeekOrigin.End);
                        }

                        // Started without awaiting. It runs until the server size reaches the
                        // total or this attempt's source is cancelled, which the finally block
                        // does when the attempt ends.
                        _ = Task.Run(async () => { await CheckUploadProgress(task: task, tempFilePath: tempFilePath, totalSize: filesize, progressinfo: task.ProgressInfo, cancelAttemptSource: attemptCancelSource); });

                        LogDebug($"UploadFileAsync() -> Start uploading [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}].");
                        if (task.udtTransfer.IsChannelConnected)
                        {
                            await task.udtTransfer.SendUploadFileStream(task.TargetLink, fs, Path.GetFileName(task.FilePath), tempFilePath, filesize, fileChecksum, attemptCancelSource.Token);
                        }
                        else
                        {
                            await task.relayTransfer.SendUploadFile2Async(task.TargetLink, fs, Path.GetFileName(task.FilePath), tempFilePath, filesize, fileChecksum, attemptCancelSource.Token);
                        }

                        // Completion is set here because the poll reports only the server-side
                        // size and may stop before it sees 100%.
                        task.ProgressInfo.percentage = 100;
                        task.ProgressInfo.state = States.Completed;
                        task.Progress?.Report(task.ProgressInfo);

                        return (int)EX_FTMGR_RESULT.SUCCESS;
                    }
                }
                catch (TaskCanceledException cancelException)
                {
                    // As with downloads, only task cancellation ends the loop, here through break,
                    // which also skips the retry delay. An attempt stopped by a network change or
                    // by the poll's error limit is retried.
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"UploadFileAsync() -> Cancel uploading [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}].", cancelException);
                    if (cancelToken.IsCancellationRequested)
                    {
                        ret = (int)EX_FTMGR_RESULT.CANCELLED;
                        break;
                    }
                }
                catch (OperationCanceledException cancelException)
                {
                    task.ProgressInfo.state = States.Cancel;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"UploadFileAsync() -> Cancel uploading [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}].", cancelException);
                    if (cancelToken.IsCancellationRequested)
                    {
                        ret = (int)EX_FTMGR_RESULT.CANCELLED;
                        break;
                    }
                }
                catch (Exception vae) when (vae is AccessViolationException || vae is UnauthorizedAccessException)
                {
                    // Permission errors end the transfer without a retry.
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"UploadFileAsync() -> Denied uploading [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}].", vae);
                    return (int)EX_FTMGR_RESULT.ACCESS_DENIED;
                }
                catch (HttpRequestException e)
                {
                    // HTTP failures record their own code and are retried; if the retries run out,
                    // this code is returned.
                    ret = (int)Ex.TYPE.UL_HTTP_ERROR;
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogDebug($"UploadFileAsync() -> Failed to upload [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}] since HTTP error.", e);
                }
                catch (Exception e)
                {
                    ret = (int)EX_FTMGR_RESULT.UNKNOWN_ERROR;
                    task.ProgressInfo.state = States.Error;
                    task.Progress?.Report(task.ProgressInfo);
                    LogCritical($"UploadFileAsync() -> Error occurs while uploading [{task.FilePath}] to [{task.TargetDirPath}] on link [{task.TargetLink}].", e);
                }
                finally
                {
                    try
                    {
                        // Same teardown order as in DownloadFileAsync; cancelling the attempt
                        // source here also stops the progress poll. No remote cancel is sent, and
                        // the next attempt reuses the same temp path.
                        cancelRegistration.Dispose();
                        attemptCancelSource?.Cancel();
                        attemptCancelSource?.Dispose();
                        if (networkChangedHandler != null)
                            NetworkEventManager.Instance.NetworkChangedEvent -= networkChangedHandler;
                    }
                    catch (Exception e)
                    {
                        LogCritical($"UploadFileAsync() -> Error occurs on finalizing current attempt [{retry}].", e);
                    }
                }
                // Waits synchronously for the retry delay, holding the current thread.
                Task.Delay(_retryDelaySeconds).Wait();

            }
            while (++retry <= _maxRetry && !cancelToken.IsCancellationRequested);

            if (cancelToken.IsCancellationRequested) return (int)EX_FTMGR_RESULT.CANCELLED;
            return ret;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Removes the task from the map, logs what remains, then cancels and disposes its source.
        /// Cancelling first signals any registration still attached before the source goes away.
        /// Errors are logged and swallowed.
        /// </summary>
        private void RemoveTask(FileTransferTask task)
        {
            try
            {
                _tasks.TryRemove(task.Id, out FileTransferTask _);
                LogDebug($"RemoveTask() --> Remove Task [{task.Id}]");
                DisplayCurrentTasks();

                task.CancelSource?.Cancel();
                task.CancelSource?.Dispose();
            }
            catch (Exception e)
            {
                LogCritical("RemoveTask() --> Error occurs.", e);
            }
        }

        /// <summary>
        /// Logs the id, type, state and percentage of every task still in the map.
        /// </summary>
        private void DisplayCurrentTasks()
        {
            LogDebug($"DisplayCurrentTasks() -->");
            foreach (string key in _tasks.Keys)
            {
                LogDebug($"  Task ID [{key}]  Type [{_tasks[key].Type}]  State [{_tasks[key].ProgressInfo.state}]" +
                                           $"  [{_tasks[key].ProgressInfo.percentage}%]  FilePath [{_tasks[key].FilePath}].");
            }
        }

        /// <summary>
        /// Polls the server-side temp file size every 5 seconds and reports progress from it.
        /// Failed polls are counted over the whole attempt and a later success does not reset the
        /// count. Once the count reaches the limit, the attempt's source is cancelled so the upload
        /// retries. A cancelled poll request ends the loop quietly.
        /// </summary>
        private async Task CheckUploadProgress(FileTransferTask task, string tempFilePath, long totalSize, ProgressInfo progressinfo, CancellationTokenSource cancelAttemptSource)
        {
            // The number of allowed failures scales with file size, with a minimum of 4. For
            // example, 60 MiB (62,914,560 bytes) gives 125,829,120 / 6,144,000 = 20 in integer
            // math, while 1 MB gives 0 and so 4.
            var maximumError = Math.Max(2 * totalSize / (6 * 1024 * 1000), 4);
            long retries = 0;
            
            long currentUploaded = 0;
            // For an empty file the loop never runs, so ReportProgress is not called with a zero
            // total.
            while (currentUploaded < totalSize && !cancelAttemptSource.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));

                try
                {
                    long serverFileSize = await task.relayTransfer.GetUploadFileSizeAsync(task.TargetLink, tempFilePath, false, cancelToken: cancelAttemptSource.Token);
                    currentUploaded = serverFileSize;
                    ReportProgress(currentUploaded, totalSize, progressinfo, task.Progress);
                }
                catch (TaskCanceledException e)
                {
                    LogWarning($"CheckUploadProgress() -> Current transfer attemp is cancelled.", e);
                    break;
                }
                catch (Exception e)
                {
                    LogWarning($"CheckUploadProgress() -> Error occurs while requesting size of upload file [{tempFilePath}]. Exception", e);
                    if (++retries >= maximumError)
                    {
                        cancelAttemptSource.Cancel();
                        LogError($"CheckUploadProgress() -> Cancel current transfer attempt since too many http errors occured.", e);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Computes an integer percentage and reports only when it differs from the stored value
        /// rounded to a whole number: 3 MB of 7 MB gives 300 / 7 = 42. Reaching 100 also marks the
        /// state Completed. totalSize must not be zero; the download path returns early on an empty
        /// remote file.
        /// </summary>
        private void ReportProgress(long currentSize, long totalSize, IProgressInfo progressInfo, IProgress<IProgressInfo> progress)
        {
            var percentage = currentSize * 100 / totalSize;
            if (percentage != Convert.ToInt64(progressInfo.percentage))
            {
                progressInfo.percentage = Convert.ToDouble(percentage);
                if (progressInfo.percentage == 100)
                    progressInfo.state = States.Completed;
                progress?.Report( progressInfo);
            }
        }
        #endregion
    }
}
