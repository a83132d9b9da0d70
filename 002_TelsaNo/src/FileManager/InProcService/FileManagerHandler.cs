/*
 * Serves file-manager requests that arrive through a relay on-premise connector as in-process
 * calls. ProcessRequest buffers the request body and hands the bytes to DoActionForResult. That
 * method unpacks an RpcRequest, falls back to a default customer id, and switches on the request
 * type: move, copy, rename, new folder, navigate, upload, download, peer-to-peer transfers, and
 * thumbnails. Each branch checks rights through RuleManager on paths first made absolute by
 * GetNormalizedPath. It then calls a helper or registers a P2P task, and packs the result into an
 * RpcResponse. A static counter under a lock caps how many thumbnail paths all concurrent
 * Thumbnail requests may process at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.FileManager.Utility.Imaging;
using BRIVERIA.Galteno.RuleManagement.Utility;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// Logging comes from the GaltenoLog base class. The relay connector calls ProcessRequest once
    /// per request; every other member is private support for that call.
    /// </summary>
    class FileManagerHandler : GaltenoLog, Thinktecture.Relay.OnPremiseConnector.IOnPremiseInProcHandler
    {

        /// <summary>
        /// Static, so one lock guards the thumbnail counter for every handler instance and every
        /// concurrent request.
        /// </summary>
        private static object thumbnailTaskCountLockObj = new object();
        /// <summary>
        /// Number of thumbnail paths being processed right now across all Thumbnail requests. A
        /// request adds its path count under the lock before it starts and subtracts the same
        /// amount in its finally block.
        /// </summary>
        private static int thumbnailTaskCount = 0;
        /// <summary>
        /// Limit on the counter. Example: with 1500 paths in flight, a request for 600 paths gives
        /// 2100 &gt; 2000, so it is rejected whole with ALL_REQUEST_THREAD_IS_USING; a request for
        /// 500 gives exactly 2000 and is accepted.
        /// </summary>
        private static int thumbnailTaskUpperBound = 2000;

        /// <summary>
        /// Returns to the connector either a fixed probe reply or the packed RPC result. The status
        /// is 200 when the result has bytes and 500 when DoActionForResult produced nothing.
        /// </summary>
        public async Task ProcessRequest(Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget.IOnPremiseTargetRequest request, Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget.IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {

            LogDebug("FileManagerHandler.ProcessRequest() -->");
            HttpResponseMessage resp = new HttpResponseMessage();
            MemoryStream resStream;
            using (MemoryStream reqStream = new MemoryStream())
            {
                // The whole body is copied into memory because DoActionForResult works on a
                // complete byte array, not a stream.
                await request.Stream.CopyToAsync(reqStream);

                // An empty body gets a fixed 200 text reply with the handler header, and no RPC
                // handling runs. This lets the relay path be checked without building a real
                // request.
                if (reqStream.Length == 0) // for test
                {
                    response.StatusCode = HttpStatusCode.OK;
                    response.HttpHeaders = new Dictionary<string, string> { { "X-TTRELAY-FILEMANAGER", "On-Premise Target" } };
                    response.Stream = new MemoryStream(Encoding.UTF8.GetBytes("Test InProcHandler [FileManagerHandler]"));
                    return;
                }


                // DoActionForResult returns null on unpack failure, on an unknown type, or on any
                // caught exception. The null becomes an empty array so the length test below can
                // turn it into a 500.
                resStream = new MemoryStream(await DoActionForResult(reqStream.ToArray(), cancellationToken) ?? new byte[0]);
            }

            // Only an empty payload maps to 500. A packed denial such as NotAllowToPath still goes
            // out as 200, and the client has to read the result code inside the RPC response.
            response.StatusCode = resStream.Length == 0 ? HttpStatusCode.InternalServerError : HttpStatusCode.OK;
            response.HttpHeaders = new Dictionary<string, string> { { "X-TTRELAY-FILEMANAGER", "On-Premise Target" } };
            response.Stream = resStream;
            LogDebug("FileManagerHandler.ProcessRequest() <--");
        }

        /// <summary>
        /// Runs the request on the thread pool and returns the packed RpcResponse bytes, or null
        /// when nothing could be produced. Each case sets ret once near its end, so an exception
        /// before that point leaves ret null.
        /// </summary>
        private async Task<byte[]> DoActionForResult(byte[] reqData, CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
            {
                // Any exception that escapes a case ends up here and yields null, which
                // ProcessRequest reports as 500.
                try
                {
                    byte[] ret = null;

                    // Unpack yields null for data it cannot read; that path logs and returns null
                    // without touching the file system.
                    RpcRequest req = RpcRequest.Unpack(reqData);
                    if (req == null)
                    {
                        LogCritical("RpcRequest.Unpack failed. Return null.");
                        return null;
                    }

                    LogCritical($"DoActionForResult() --> RpcType [{req.Type}] is matched.");

                    // Every rights check below is made for this customer id. A request with a null
                    // or empty id is evaluated under the service's own Core.Instance.Cusid.
                    string cusid = req.ClientCusid;
                    if (cusid == null || cusid.Length == 0)
                    {
                        cusid = Core.Instance.Cusid;
                        LogDebug($"DoActionForResult() --> [{req.Type}] Cusid not found in request content.");
                    }

                    switch (req.Type)
                    {
                        // Move needs Add on the destination directory and Modify on every source
                        // item. The result is an integer FileManagerResult.
                        case RpcType.Move:
                            {
                                MoveRequest mrqst = req.Content as MoveRequest;
                                // The destination is normalized like the sources, so an existing
                                // directory gets a trailing separator before the rights lookup.
                                string normalizedDirPath = GetNormalizedPath(mrqst.DirectoryPath);
                                LogDebug($"Normalize target path [{mrqst.DirectoryPath}] into [{normalizedDirPath}]");

                                List<string> normalizedItemPaths = new List<string>();
                                foreach (string path in mrqst.ItemPaths)
                                {
                                    normalizedItemPaths.Add(GetNormalizedPath(path));
                                }

                                LogDebug($"Move ");
                                foreach (string item in normalizedItemPaths)
                                {
                                    LogDebug($"[{item}] ");
                                }
                                LogDebug($"To [{normalizedDirPath}].");
                                FileManagerResult res = FileManagerResult.Success;
                                // The destination is checked first. If it is refused, the answer
                                // is NotAllowToPath and no source is checked.
                                if (RuleManager.Instance.CheckFMRightsByCusid(normalizedDirPath, FileManagerRights.Add, cusid))
                                {
                                    bool bAllow = true;
                                    // The loop does not stop at the first refusal. Every item is
                                    // checked, and a single refused item blocks the whole batch
                                    // with NotAllowFromPath, so nothing is moved.
                                    foreach (string item in normalizedItemPaths)
                                    {
                                        if (!RuleManager.Instance.CheckFMRightsByCusid(item, FileManagerRights.Modify, cusid))
                                        {
                                            bAllow = false;
                                        }
                                    }
                                    if (bAllow)
                                    {
                                        // Move passes the customer id on to the helper, while Copy
                                        // below does not.
                                        res = FileMgmtHelper.MoveItemsToDirectory(normalizedItemPaths.ToArray(), normalizedDirPath, cusid);
                                    }
                                    else
                                    {
                                        res = FileManagerResult.NotAllowFromPath;
                                       
                                    }
                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                  
                                }
                                // The enum is sent as its int value, so the client must share the
                                // FileManagerResult numbering.
                                ret = RpcResponse.Pack<int>(RpcType.Move, (int)res);
                                LogCritical($"[RpcType.Move] response result = {res}");
                            }
                            break;
                        // Copy mirrors Move, but the sources need only Get (read) rights instead
                        // of Modify, because they stay where they are.
                        case RpcType.Copy:
                            {
                                CopyRequest mrqst = req.Content as CopyRequest;
                                string normalizedDirPath = GetNormalizedPath(mrqst.DirectoryPath);
                                LogDebug($"Normalize target path [{mrqst.DirectoryPath}] into [{normalizedDirPath}]");

                                List<string> normalizedItemPaths = new List<string>();
                                foreach (string path in mrqst.ItemPaths)
                                {
                                    normalizedItemPaths.Add(GetNormalizedPath(path));
                                }

                                LogDebug($"Copy ");
                                foreach (string item in normalizedItemPaths)
                                {
                                    LogDebug($"[{item}] ");
                                }
                                LogDebug($"To [{normalizedDirPath}].");
                                FileManagerResult res = FileManagerResult.Success;
                                if (RuleManager.Instance.CheckFMRightsByCusid(normalizedDirPath, FileManagerRights.Add, cusid))
                                {
                                    bool bAllow = true;
                                    // As with Move, one refused source denies the whole batch
                                    // before any copying starts.
                                    foreach (string item in normalizedItemPaths)
                                    {
                                        if (!RuleManager.Instance.CheckFMRightsByCusid(item, FileManagerRights.Get, cusid))
                                        {
                                            bAllow = false;
                                        }
                                    }
                                    if (bAllow)
                                    {
                                        res = FileMgmtHelper.CopyItemsToDirectory(normalizedItemPaths.ToArray(), normalizedDirPath);
                                    }
                                    else
                                    {
                                        res = FileManagerResult.NotAllowFromPath;
                                       
                                    }
                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                }

                                ret = RpcResponse.Pack<int>(RpcType.Copy, (int)res);
                                LogCritical($"[RpcType.Copy] response result = {res}");
                            }
                            break;
                        // Rename checks Modify on the item itself only; the new name is passed to
                        // the helper as given, without normalization.
                        case RpcType.Rename:
                            {
                                RenameRequest mrqst = req.Content as RenameRequest;
                                string normalizedItemPath = GetNormalizedPath(mrqst.ItemPath);
                                // Directory.GetParent returns null for a root path, and reading
                                // FullName then throws into the outer catch, so renaming a drive
                                // root yields a 500 response.
                                string normalizedDirPath = GetNormalizedPath(Directory.GetParent(normalizedItemPath).FullName);

                                LogDebug($"Normalize item path [{mrqst.ItemPath}] into [{normalizedItemPath}]");
                                LogCritical($"Rename [{normalizedItemPath}] with [{mrqst.NewName}].");
                                FileManagerResult res = FileManagerResult.Success;
                                if (!RuleManager.Instance.CheckFMRightsByCusid(normalizedItemPath, FileManagerRights.Modify, cusid))
                                {
                                    res = FileManagerResult.NotAllowFromPath;
                                }
                                else
                                {
                                    res = FileMgmtHelper.RenameItem(normalizedItemPath, mrqst.NewName, cusid);
                                }
                                ret = RpcResponse.Pack<int>(RpcType.Rename, (int)res);
                                LogCritical($"[RpcType.Rename] response result = {res}");
                            }
                            break;
                        // NewFolder needs Add on the parent directory. The folder name goes to the
                        // helper unchanged, and the helper builds the new path from it.
                        case RpcType.NewFolder:
                            {
                                CreateFolderRequest mrqst = req.Content as CreateFolderRequest;
                                string normalizedDirPath = GetNormalizedPath(mrqst.DirectoryPath);

                                LogDebug($"Normalize directory path [{mrqst.DirectoryPath}] into [{normalizedDirPath}]");
                                LogCritical($"Create folder [{mrqst.FolderName}] to [{normalizedDirPath}].");
                                FileManagerResult res = FileManagerResult.Success;
                                if (!RuleManager.Instance.CheckFMRightsByCusid(normalizedDirPath, FileManagerRights.Add, cusid))
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                }
                                else
                                {
                                    res = FileMgmtHelper.CreateFolderToDirectory(mrqst.FolderName, normalizedDirPath);
                                }

                                ret = RpcResponse.Pack<int>(RpcType.NewFolder, (int)res);
                                LogCritical($"[RpcType.NewFolder] response result = {res}");
                            }
                            break;
                        // Navigate returns a page of directory entries (Limit and Offset) wrapped
                        // in a NavigateResult. It then starts thumbnail caching for the returned
                        // entries in the background.
                        case RpcType.Navigate:
                            {

                                NavigateResult navResult = null;
                                PathItemsContainer container = null;
                                NavigateRequest mrqst = req.Content as NavigateRequest;

                                // A missing path is turned into an empty string so the Trim and
                                // the comparisons below cannot fail on null.
                                if (mrqst.DirectoryPath == null)
                                    mrqst.DirectoryPath = "";

                                LogCritical("Get requested path [" + mrqst.DirectoryPath + "]");

                                // Only spaces are trimmed; tabs or other whitespace stay part of
                                // the path.
                                string normalizedDirPath = mrqst.DirectoryPath.Trim(' ');
                                // The keyword "usershared" lists the items shared with this
                                // customer. It skips normalization and the Navigate rights check,
                                // and always reports Result 0.
                                if (normalizedDirPath == "usershared")
                                {
                                    container = RuleManager.Instance.GetShareItemsByCusid(mrqst.Limit, mrqst.Offset, cusid);
                                    navResult = new NavigateResult { Result = 0, PathItemsContainer = container };
                                }
                                else
                                {
                                    // An empty path is kept empty because Path.GetFullPath throws
                                    // on an empty string. The empty value then goes straight to
                                    // the rights check and the directory helper.
                                    if (normalizedDirPath != "")
                                        normalizedDirPath = GetNormalizedPath(normalizedDirPath);
                                    LogDebug($"Normalize requested path [{mrqst.DirectoryPath}] into [{normalizedDirPath}]");

                                    LogDebug($"Get information of directory [{normalizedDirPath}].");
                                    // Without Navigate rights the answer is NotAllowFromPath with
                                    // a null container, so the thumbnail caching below is skipped.
                                    if (RuleManager.Instance.CheckFMRightsByCusid(normalizedDirPath, FileManagerRights.Navigate, cusid))
                                    {
                                        FileManagerResult res = FileMgmtHelper.GetItemsInDirectory(normalizedDirPath, mrqst.Order, mrqst.Limit, mrqst.Offset, out container, cusid);

                                        navResult = new NavigateResult { Result = (int)res, PathItemsContainer = container };
                                    }
                                    else
                                    {
                                        navResult = new NavigateResult { Result = (int)FileManagerResult.NotAllowFromPath, PathItemsContainer = null };
                                    }
                                }

                                // Thumbnails are cached only when there are entries to show.
                                if (navResult != null && navResult.PathItemsContainer != null && navResult.PathItemsContainer.PathItems != null)
                                {
                                    int targetDimension = mrqst.Dimension;
                                    // An out-of-range size is replaced, not rejected. Example: 0
                                    // or 300 becomes 96, while 128 is kept as is.
                                    if (targetDimension > 256 || targetDimension <= 0)
                                        targetDimension = 96;

                                    LogDebug($"CacheThumbnail Dimension [{targetDimension}].");
                                    // Fire and forget: the response is packed without waiting for
                                    // this task. Exceptions inside it never reach this method's
                                    // catch.
                                    Task.Run(() => {
                                        foreach (PathItem pi in navResult.PathItemsContainer.PathItems)
                                        {
                                            ImageHelper.Instance.CacheThumbnail(pi, targetDimension);
                                        }
                                    });
                                }

                                // Both branches above assign navResult, so a NavigateResult is
                                // always packed here.
                                ret = RpcResponse.Pack<NavigateResult>(RpcType.Navigate, navResult);
                                LogCritical($"[RpcType.Navigate] response result = {navResult?.Result}");
                            }
                            break;
                        // Upload carries the complete file content inside the request message, so
                        // the file is held in memory twice: in the request buffer and in
                        // NewFileData.
                        case RpcType.Upload:
                            {
                                UploadRequest mrqst = req.Content as UploadRequest;
                                LogCritical($"Receive uploaded file [{mrqst.FileName}] to [{mrqst.DirectoryPath}] with length [{mrqst.NewFileData.Length}].");

                                string normalizedDirPath = "";
                                // Only an exact "userdefault" maps to the configured transfer
                                // directory, which is created on demand. That path is used as
                                // configured, without GetNormalizedPath and its trailing
                                // separator.
                                if (mrqst.DirectoryPath == "userdefault")
                                {
                                    string defaultTransferDir = Core.Instance.DefaultTransferDirectory;
                                    if (!Directory.Exists(defaultTransferDir))
                                    {
                                        Directory.CreateDirectory(defaultTransferDir);
                                    }
                                    normalizedDirPath = defaultTransferDir;
                                    LogDebug($"Target path is changed to [{normalizedDirPath}].");
                                }
                                else
                                {
                                    normalizedDirPath = GetNormalizedPath(mrqst.DirectoryPath);
                                    LogDebug($"Normalize directory path [{mrqst.DirectoryPath}] into [{normalizedDirPath}]");
                                }

                                FileManagerResult res = FileManagerResult.Success;
                                // Add rights are needed on the target directory, whether it was
                                // resolved from "userdefault" or given explicitly.
                                if (RuleManager.Instance.CheckFMRightsByCusid(normalizedDirPath, FileManagerRights.Add, cusid))
                                {
                                    // The upload bytes are wrapped in a stream for the helper. The
                                    // await finishes the write before the stream is disposed.
                                    using (MemoryStream srcStream = new MemoryStream(mrqst.NewFileData))
                                    {
                                        res = await FileMgmtHelper.AddFileToDirectory(mrqst.FileName, normalizedDirPath, srcStream);
                                    }
                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                }
                                ret = RpcResponse.Pack<int>(RpcType.Upload, (int)res);
                                LogCritical($"[RpcType.Upload] response result = {res}");
                            }
                            break;
                        // Download needs Get on every item. All items are then packed into one
                        // binary blob and returned inside the response itself.
                        case RpcType.Download:
                            {
                                DownloadRequest mrqst = req.Content as DownloadRequest;
                                List<string> normalizedItemPaths = new List<string>();
                                foreach (string path in mrqst.ItemPaths)
                                {
                                    normalizedItemPaths.Add(GetNormalizedPath(path));
                                }

                                LogCritical($"Send downloaded file(s)");
                                foreach (string item in normalizedItemPaths)
                                {
                                    LogDebug($" [{item}]");
                                }
                                LogDebug($".");

                                bool bAllow = true;
                                foreach (string item in normalizedItemPaths)
                                {
                                    if (!RuleManager.Instance.CheckFMRightsByCusid(item, FileManagerRights.Get, cusid))
                                    {
                                        bAllow = false;
                                    }
                                }
                                // dstBlob stays null when any item is refused or packing fails.
                                // The client then receives a packed null blob and no result code,
                                // so it cannot tell the two cases apart.
                                byte[] dstBlob = null;
                                if (bAllow)
                                {
                                    using (MemoryStream dstStream = new MemoryStream())
                                    {
                                        long ttlLen = 0;
                                        // Only a Success result publishes the stream contents; a
                                        // partly written stream from a failed pack is thrown away.
                                        if (FileMgmtHelper.PackItemsIntoFileBinary(normalizedItemPaths.ToArray(), dstStream, out ttlLen) == FileManagerResult.Success)
                                            dstBlob = dstStream.ToArray();
                                    }
                                }

                                ret = RpcResponse.Pack<byte[]>(RpcType.Download, dstBlob);
                                LogCritical($"[RpcType.Download] response");
                            }
                            break;
                        // P2pUpload does not move data itself. It registers a receiving task that
                        // takes the file over the given P2P channel later, and the reply only says
                        // whether registration and the rights check succeeded.
                        case RpcType.P2pUpload:
                            {
                                P2pUploadRequest mrqst = req.Content as P2pUploadRequest;
                                LogCritical($"Requested to receive file to [{mrqst.TargetPath}] with length [{mrqst.Size}] ");
                                LogDebug($" by P2P(channel,task) [{mrqst.ChannelId},{mrqst.TaskId}].");

                                string normalizedDestPath = "";
                                // A target such as "userdefault" + separator + "a.txt" is
                                // rewritten to the configured transfer directory + separator +
                                // "a.txt". The directory is created first if needed.
                                if (mrqst.TargetPath.StartsWith("userdefault" + Path.DirectorySeparatorChar))
                                {
                                    string defaultTransferDir = Core.Instance.DefaultTransferDirectory + Path.DirectorySeparatorChar;
                                    if (!Directory.Exists(defaultTransferDir))
                                    {
                                        Directory.CreateDirectory(defaultTransferDir);
                                    }
                                    normalizedDestPath = mrqst.TargetPath.Replace("userdefault" + Path.DirectorySeparatorChar, defaultTransferDir);
                                    LogDebug($"Target path is changed to [{normalizedDestPath}].");
                                }
                                else
                                {
                                    // Any other target is rebuilt from its parent's full path and
                                    // its file name, which makes a relative target absolute
                                    // against the process's current directory.
                                    string parentDirPath = Directory.GetParent(mrqst.TargetPath).FullName;
                                    string fileName = Path.GetFileName(mrqst.TargetPath);
                                    normalizedDestPath = Path.Combine(parentDirPath, fileName);

                                    LogDebug($"Normalize target path [{mrqst.TargetPath}] into [{normalizedDestPath}]");
                                }

                                // Rights are checked on the parent directory of the destination
                                // file, normalized so that an existing directory carries a
                                // trailing separator.
                                string parentNormalizedDestPath = GetNormalizedPath(Directory.GetParent(normalizedDestPath).FullName);

                                FileManagerResult res = FileManagerResult.Success;
                                if (RuleManager.Instance.CheckFMRightsByCusid(parentNormalizedDestPath, FileManagerRights.Add, cusid))
                                {
                                    // Progress reports are logged only when they reach 100
                                    // percent; earlier reports are dropped.
                                    var progress = new Progress<IProgressInfo>(
                                        p =>
                                        {
                                            if (p.percentage == 100)
                                                LogDebug($"File [{normalizedDestPath}] receiving progress [{p.percentage} %]");
                                        });

                                    // A false return from Register is reported as SystemError; the
                                    // receiving task is not kept in that case.
                                    if (!new P2pFileReceivingTask(mrqst.TaskId, mrqst.ChannelId, mrqst.Blob, normalizedDestPath, mrqst.Size, progress).Register())
                                    {
                                        res = FileManagerResult.SystemError;
                                    }

                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                }
                                ret = RpcResponse.Pack<int>(RpcType.P2pUpload, (int)res);
                                LogCritical($"[RpcType.P2pUpload] response result = {res}");
                            }
                            break;
                        // P2pDownload registers a sending task that streams the file from the
                        // requested offset. The reply carries the result and the full file size.
                        case RpcType.P2pDownload:
                            {
                                P2pDownloadRequest mrqst = req.Content as P2pDownloadRequest;
                                string normalizedItemPath = GetNormalizedPath(mrqst.ItemPath);
                                string normalizedDirPath = GetNormalizedPath(Directory.GetParent(normalizedItemPath).FullName);

                                LogDebug($"Normalize item path [{mrqst.ItemPath}] into [{normalizedItemPath}]");
                                // The file length is read before the rights check. A missing file
                                // makes FileInfo.Length throw into the outer catch, giving a 500
                                // response instead of a result code.
                                long blobLen = new FileInfo(normalizedItemPath).Length;
                                LogCritical($"Requested to send file from [{normalizedItemPath}] with offset [{mrqst.Offset}] in length [{blobLen}] ");

                                FileManagerResult res = FileManagerResult.Success;
                                // Only Get rights on the file itself are needed; the parent
                                // directory is not checked.
                                if (RuleManager.Instance.CheckFMRightsByCusid(normalizedItemPath, FileManagerRights.Get, cusid))
                                {
                                    var progress = new Progress<IProgressInfo>(
                                        p =>
                                        {
                                            if (p.percentage == 100)
                                                LogCritical($"File [{normalizedItemPath}] sending progress [{p.percentage} %]");
                                        });

                                    // The full file length is passed together with the requested
                                    // offset, and the sending task decides how much remains to
                                    // send.
                                    if (!new P2pFileSendingTask(
                                        mrqst.TaskId,
                                        mrqst.ChannelId,
                                        mrqst.Blob,
                                        normalizedItemPath,
                                        mrqst.Offset,
                                        blobLen,
                                        progress).Register())
                                    {
                                        res = FileManagerResult.SystemError;
                                    }
                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowFromPath;
                                }
                                // Size is reported only on success, so the client reads 0 for a
                                // refusal or a failed registration.
                                P2pDownloadResponse rp = new P2pDownloadResponse
                                {
                                    Result = (int)res,
                                    Size = (res == FileManagerResult.Success) ? blobLen : 0
                                };

                                ret = RpcResponse.Pack<P2pDownloadResponse>(RpcType.P2pDownload, rp);
                                LogCritical($"[RpcType.P2pDownload] response result = {rp.Result}");
                            }
                            break;
                        // P2pUploadV2 receives into a temporary file and passes a checksum to the
                        // task. The final path is the temporary file's directory combined with the
                        // requested FileName.
                        case RpcType.P2pUploadV2:
                            {
                                P2pUploadV2Request mrqst = req.Content as P2pUploadV2Request;
                                LogCritical($"Requested to receive file to [{mrqst.TempFilePath}] with length [{mrqst.Size}] ");

                                string normalizedTempPath = "";
                                // The "userdefault" prefix is handled the same way as in
                                // P2pUpload, but here it applies to the temporary file path.
                                if (mrqst.TempFilePath.StartsWith("userdefault" + Path.DirectorySeparatorChar))
                                {
                                    string defaultTransferDir = Core.Instance.DefaultTransferDirectory + Path.DirectorySeparatorChar;
                                    if (!Directory.Exists(defaultTransferDir))
                                    {
                                        Directory.CreateDirectory(defaultTransferDir);
                                    }
                                    normalizedTempPath = mrqst.TempFilePath.Replace("userdefault" + Path.DirectorySeparatorChar, defaultTransferDir);
                                    LogDebug($"Target path is changed to [{normalizedTempPath}].");
                                }
                                else
                                {
                                    string parentDirPath = Directory.GetParent(mrqst.TempFilePath).FullName;
                                    string fileName = Path.GetFileName(mrqst.TempFilePath);
                                    normalizedTempPath = Path.Combine(parentDirPath, fileName);

                                    LogDebug($"Normalize target path [{mrqst.TempFilePath}] into [{normalizedTempPath}]");
                                }

                                // Example: a temporary path "in" + separator + "x.tmp" with
                                // FileName "a.jpg" gives a final path of the same directory +
                                // "a.jpg". The final file is therefore always placed next to the
                                // temporary one.
                                string finalDestPath = Path.Combine(Path.GetDirectoryName(normalizedTempPath), mrqst.FileName);

                                // This case starts from SystemError rather than Success, so only a
                                // successful Register changes it to Success.
                                FileManagerResult res = FileManagerResult.SystemError;
                                // Rights are checked on the raw parent of the temporary path, not
                                // on a GetNormalizedPath result, so no trailing separator is added
                                // before the lookup.
                                if (RuleManager.Instance.CheckFMRightsByCusid(Directory.GetParent(normalizedTempPath).FullName, FileManagerRights.Add, cusid))
                                {
                                    var progress = new Progress<IProgressInfo>(
                                        p =>
                                        {
                                            if (p.percentage == 100)
                                                LogDebug($"File [{normalizedTempPath}] receiving progress [{p.percentage} %]");
                                        });

                                    if (new P2pFileReceivingTask(mrqst.TaskId, mrqst.ChannelId, mrqst.Blob, finalDestPath, mrqst.Size, normalizedTempPath, mrqst.Checksum, progress).Register())
                                        res = FileManagerResult.Success;
                                }
                                else
                                {
                                    res = FileManagerResult.NotAllowToPath;
                                }
                                ret = RpcResponse.Pack<int>(RpcType.P2pUploadV2, (int)res);
                                LogCritical($"[RpcType.P2pUploadV2] response result = {res}");
                            }
                            break;
                        // Thumbnail returns the images inline, one ThumbnailReturnInfo per
                        // requested path, in request order. Two limits apply: a process-wide cap
                        // on concurrent paths, and a byte budget for this response.
                        case RpcType.Thumbnail:
                            int maxThumbnailsSizeInBytes = 512 * 1024; // 512KB
                            // These variables sit outside the try so the finally block can see
                            // whether a reservation was made and how large it was.
                            bool isThumbnailTaskLimitReached = false;
                            // Stays 0 until the reservation succeeds, so an early validation
                            // failure releases nothing in the finally block.
                            int currentRequestThumbnailTaskCount = 0;
                            try
                            {
                                #region Begin
                                int totalRspThumbsize = 0;
                                int respThumbsNum = 0;

                                ThumbsRequest mrqst = req.Content as ThumbsRequest;

                                List<ThumbnailReturnInfo> thbInfos = new List<ThumbnailReturnInfo>();

                                ThumbsResponse mrsp = new ThumbsResponse();
                                // The overall result starts as WRONG_PARAMETERS and changes only
                                // on a validation error, on a refused reservation, or when at
                                // least one thumbnail succeeds.
                                mrsp.Result = (int)ErrorCode.WRONG_PARAMETERS;
                                mrsp.ThumbnailReturnInfos = new ThumbnailReturnInfo[0];
                                mrsp.ThumbnailReturnInfosCount = 0;
                                #endregion
                                // Unlike Navigate, an out-of-range size is rejected here instead
                                // of being replaced with 96; the valid range is 1 to 256.
                                if (mrqst.Dimension > 256 || mrqst.Dimension <= 0)
                                {
                                    mrsp.Result = (int)ErrorCode.DIMENSION_OUT_OF_SIZE;
                                    LogDebug($"Dimension[{mrqst.Dimension}] Out Of Range");
                                }
                                else if (mrqst.Paths == null || mrqst.Paths.Length == 0)
                                {
                                    mrsp.Result = (int)ErrorCode.NO_REQUEST_DATA;
                                    LogDebug($"Paths null or empty");
                                }
                                else
                                {
                                    #region Check Request Thread CNT Upper Bound
                                    // The check and the increment happen under one lock, so two
                                    // requests cannot both pass the limit with room left for only
                                    // one of them.
                                    lock (thumbnailTaskCountLockObj)
                                    {
                                        if (thumbnailTaskCount + mrqst.Paths.Length > thumbnailTaskUpperBound)
                                        {
                                            isThumbnailTaskLimitReached = true;
                                        }
                                        else
                                        {
                                            currentRequestThumbnailTaskCount = mrqst.Paths.Length;
                                            thumbnailTaskCount += currentRequestThumbnailTaskCount;
                                        }
                                    }

                                    // A refused request returns no per-path entries at all, just
                                    // the overall result.
                                    if (isThumbnailTaskLimitReached)
                                    {
                                        mrsp.Result = (int)ErrorCode.ALL_REQUEST_THREAD_IS_USING;
                                    }
                                    else
                                    #endregion
                                    {
                                        bool bNoSizeAnyMore = false;
                                        // The count equals the number of requested paths,
                                        // including those cut off by the byte budget, and matches
                                        // the number of entries added below.
                                        mrsp.ThumbnailReturnInfosCount = mrqst.Paths.Length;
                                        foreach (string p in mrqst.Paths)
                                        {
                                            #region Task
                                            // Once the budget is used up, each remaining path gets
                                            // TARGET_NO_RESULT_SET straight away, with no rights
                                            // check and no image loading.
                                            if (bNoSizeAnyMore)
                                            {
                                                thbInfos.Add(new ThumbnailReturnInfo { Img = new byte[0], Result = (int)ErrorCode.TARGET_NO_RESULT_SET, Type = (int)ThumbnailImgType.ORG_SIZE_IMG, FinalHeight = 0, FinalWidth = 0, Path = p });
                                            }
                                            else
                                            {
                                                #region No Size Any More
                                                string normalizedPath = GetNormalizedPath(p);
                                                string normalizedDirPath = GetNormalizedPath(Directory.GetParent(normalizedPath).FullName);

                                                // Default entry for a path that is refused; only its
                                                // Result is changed below.
                                                ThumbnailReturnInfo thbInfo = new ThumbnailReturnInfo()
                                                {
                                                    Img = new byte[0],
                                                    Result = (int)ErrorCode.WRONG_PARAMETERS,
                                                    Type = (int)ThumbnailImgType.ORG_SIZE_IMG,
                                                    FinalHeight = 0,
                                                    FinalWidth = 0,
                                                    Path = p
                                                };

                                                if (RuleManager.Instance.CheckFMRightsByCusid(normalizedPath, FileManagerRights.Get, cusid))
                                                {
                                                    thbInfo = ImageHelper.Instance.GetThumbnail(normalizedPath, mrqst.Dimension);
                                                    // The overall result becomes ALL_OK as soon as any
                                                    // single path succeeds. Failures for other paths are
                                                    // reported only in their own entries.
                                                    if (thbInfo.Result == (int)ErrorCode.ALL_OK)
                                                    {
                                                        mrsp.Result = (int)ErrorCode.ALL_OK;
                                                    }
                                                }
                                                else
                                                {
                                                    thbInfo.Result = (int)ErrorCode.NO_PERMISSION_TO_PATH;
                                                }

                                                // Example: with 500,000 bytes already added and a
                                                // 30,000-byte image, 530,000 > 524,288. That path
                                                // gets an empty TARGET_NO_RESULT_SET entry and every
                                                // later path is skipped, even though this thumbnail
                                                // was already built. Empty images never trip the
                                                // budget.
                                                if (thbInfo.Img != null && thbInfo.Img.Length != 0 && (thbInfo.Img.Length + totalRspThumbsize) > maxThumbnailsSizeInBytes) //512 * 1024 = 512KB
                                                {
                                                    thbInfos.Add(new ThumbnailReturnInfo { Img = new byte[0], Result = (int)ErrorCode.TARGET_NO_RESULT_SET, Type = (int)ThumbnailImgType.ORG_SIZE_IMG, FinalHeight = 0, FinalWidth = 0, Path = p });
                                                    bNoSizeAnyMore = true;
                                                }
                                                else
                                                {
                                                    // The entry keeps the path string as the client sent
                                                    // it, not the normalized one passed to GetThumbnail,
                                                    // so the client can match entries to its request.
                                                    thbInfo.Path = p;

                                                    totalRspThumbsize += thbInfo.Img.Length;
                                                    respThumbsNum++;
                                                    thbInfos.Add(thbInfo);

                                                }

                                                #endregion
                                            }
                                            #endregion
                                        }
                                    }
                                }

                                // The list is copied into the response even when validation
                                // failed, in which case it is empty.
                                mrsp.ThumbnailReturnInfos = thbInfos.ToArray();
                                ret = RpcResponse.Pack<ThumbsResponse>(RpcType.Thumbnail, mrsp);


                                // Paths is read with ?. because this line is also reached after
                                // the null-or-empty check above.
                                LogDebug($"RpcResponse size [{ret.Length}], Request Count [{mrqst.Paths?.Length}], Response Count [{respThumbsNum}]");
                                LogCritical($"[RpcType.Thumbnail] response result = {mrsp?.Result}");

                            }
                            catch (Exception e)
                            {
                                // Exceptions in this case are logged and swallowed; ret is then
                                // still null, and ProcessRequest answers 500.
                                LogCritical("RpcType.Thumbnail Exception", e);
                            }
                            finally
                            {
                                // The reservation is returned only when one was attempted and not
                                // refused. Because currentRequestThumbnailTaskCount is 0 after an
                                // early validation failure, the subtraction is harmless in that
                                // case too.
                                if (!isThumbnailTaskLimitReached)
                                {
                                    lock (thumbnailTaskCountLockObj)
                                    {
                                        thumbnailTaskCount -= currentRequestThumbnailTaskCount;
                                    }
                                }
                            }
                            break;
                        // ThumbnailP2P builds the same ThumbsResponse as Thumbnail but does not
                        // return it inline. It serializes the response, computes its MD5, and
                        // registers a P2P sending task; the reply carries only the result, size
                        // and checksum. It has no byte budget and does not use the shared counter.
                        case RpcType.ThumbnailP2P:
                            try
                            {
                                ThumbsP2PRequest mrqst = req.Content as ThumbsP2PRequest;
                                List<ThumbnailReturnInfo> thbInfos = new List<ThumbnailReturnInfo>();
                                ThumbsP2PResponse mrsp = new ThumbsP2PResponse();
                                mrsp.Result = (int)ErrorCode.WRONG_PARAMETERS;
                                mrsp.Size = 0;
                                mrsp.Checksum = string.Empty;

                                byte[] srcBlob = new byte[0];
                                int srcBlobLen = 0;

                                ThumbsResponse srcRsp = new ThumbsResponse();
                                srcRsp.Result = (int)ErrorCode.WRONG_PARAMETERS;
                                srcRsp.ThumbnailReturnInfos = new ThumbnailReturnInfo[0];
                                srcRsp.ThumbnailReturnInfosCount = 0;
                                if (mrqst.Dimension > 256 || mrqst.Dimension <= 0)
                                {
                                    mrsp.Result = (int)ErrorCode.DIMENSION_OUT_OF_SIZE;
                                    LogDebug($"Dimension[{mrqst.Dimension}] Out Of Range");
                                    // The goto skips all image work and packs mrsp with its
                                    // default Size 0 and empty checksum.
                                    goto packThumbP2pResponse;
                                }

                                if (mrqst.Paths == null || mrqst.Paths.Length == 0)
                                {
                                    mrsp.Result = (int)ErrorCode.NO_REQUEST_DATA;
                                    LogDebug($"Paths null or empty");
                                    goto packThumbP2pResponse;
                                }

                                // The count is set before the loop, but it matters only if
                                // serialization is reached.
                                srcRsp.ThumbnailReturnInfosCount = mrqst.Paths.Length;
                                foreach (string p in mrqst.Paths)
                                {
                                    string normalizedPath = GetNormalizedPath(p);
                                    string normalizedDirPath = GetNormalizedPath(Directory.GetParent(normalizedPath).FullName);

                                    ThumbnailReturnInfo thbInfo = new ThumbnailReturnInfo()
                                    {
                                        Img = new byte[0],
                                        Result = (int)ErrorCode.WRONG_PARAMETERS,
                                        Type = (int)ThumbnailImgType.ORG_SIZE_IMG,
                                        FinalHeight = 0,
                                        FinalWidth = 0,
                                        Path = p
                                    };

                                    // Refused paths keep their default entry with
                                    // NO_PERMISSION_TO_PATH, as in Thumbnail.
                                    if (RuleManager.Instance.CheckFMRightsByCusid(normalizedPath, FileManagerRights.Get, cusid))
                                    {
                                        thbInfo = ImageHelper.Instance.GetThumbnail(normalizedPath, mrqst.Dimension);
                                        if (thbInfo.Result == (int)ErrorCode.ALL_OK)
                                        {
                                            mrsp.Result = (int)ErrorCode.ALL_OK;
                                        }
                                    }
                                    else
                                    {
                                        thbInfo.Result = (int)ErrorCode.NO_PERMISSION_TO_PATH;
                                    }
                                    thbInfo.Path = p;
                                    thbInfos.Add(thbInfo);
                                }

                                // If no path succeeded, nothing is serialized or sent, and the
                                // client receives the last failure code with Size 0.
                                if (mrsp.Result != (int)ErrorCode.ALL_OK)
                                    goto packThumbP2pResponse;

                                srcRsp.ThumbnailReturnInfos = thbInfos.ToArray();
                                srcRsp.Result = (int)ErrorCode.ALL_OK;

                                using (MemoryStream msResponse = new MemoryStream())
                                {
                                    // ProtoBuf serializes the same ThumbsResponse contract used by
                                    // the Thumbnail case, so the peer can decode the transferred
                                    // blob with that type.
                                    ProtoBuf.Serializer.Serialize<ThumbsResponse>(msResponse, srcRsp);
                                    srcBlob = msResponse.ToArray();
                                    // Size and the length passed to the sending task both come
                                    // from this one serialized blob, so they always agree.
                                    mrsp.Size = srcBlobLen = srcBlob.Length;
                                }

                                using (Stream srcStream = new MemoryStream(srcBlob))
                                {
                                    // The MD5 is taken over exactly the bytes that will be sent.
                                    // If the operation is cancelled, CheckSum returns an empty
                                    // string instead of throwing.
                                    mrsp.Checksum = await CheckSum(srcStream, cancellationToken);
                                }

                                LogDebug($"Requested to send thumbnail in size [{srcBlobLen}] with checksum [{mrsp.Checksum}] ");

                                var progress = new Progress<IProgressInfo>(
                                        p =>
                                        {
                                            if (p.percentage == 100)
                                            LogCritical($"File sending progress [{p.percentage} %]");
                                        });

                                // The sending task gets the in-memory blob itself plus the offset
                                // the client asked for, so a transfer can resume partway through.
                                if (!new P2pThumbnailSendingTask(
                                    mrqst.TaskId,
                                    mrqst.ChannelId,
                                    mrqst.Blob,
                                    srcBlob,
                                    mrqst.Offset,
                                    srcBlobLen,
                                    progress).Register())
                                {
                                    // A failed registration is reported as WRONG_PARAMETERS, not
                                    // SystemError as in the file P2P cases.
                                    mrsp.Result = (int)ErrorCode.WRONG_PARAMETERS;
                                }

                            // Shared exit for the early gotos and for the normal path: every path
                            // through this case packs mrsp here.
                            packThumbP2pResponse:
                                ret = RpcResponse.Pack<ThumbsP2PResponse>(RpcType.ThumbnailP2P, mrsp);
                                LogDebug($"RpcResponse size [{ret.Length}], Request Count [{mrqst.Paths?.Length}]");
                                LogCritical($"[RpcType.ThumbnailP2P] response result = {mrsp?.Result}");

                                // The request, the blob and the response are set to null once the
                                // bytes are packed; only ret is still needed.
                                mrqst = null;
                                srcBlob = null;
                                mrsp = null;
                            }
                            catch (Exception e)
                            {
                                // As with Thumbnail, an exception leaves ret null, which becomes a
                                // 500 response.
                                LogCritical("RpcType.ThumbnailP2P Exception", e);
                            }
                            break;
                        default:
                            // An unknown type leaves ret null, so the caller sends an empty 500
                            // response.
                            LogCritical("Unknown request, do nothing.");
                            break;
                    }

                    return ret;
                }
                catch (Exception e)
                {
                    LogCritical("DoActionForResult() -> Error occurs.", e);
                    return null;
                }
            });
        }

        /// <summary>
        /// Turns a client path into the absolute form used for rights checks. An existing file
        /// gives its full path, and an existing directory gives its full path ending in exactly one
        /// separator. Anything else goes through Path.GetFullPath, so a directory that does not
        /// exist yet gets no trailing separator. Relative paths resolve against the process's
        /// current directory.
        /// </summary>
        private string GetNormalizedPath(string path)
        {
            if (File.Exists(path))
            {
                path = new FileInfo(path).FullName;
            }
            else if (Directory.Exists(path))
            {
                path = new DirectoryInfo(path).FullName;
                // TrimEnd removes every trailing separator before one is added back. For example,
                // "data" and "data" plus two separators both end up as the full path of data
                // followed by a single separator.
                path = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            else
            {
                // Path.GetFullPath throws on an empty string or invalid characters. Callers avoid
                // the empty case for Navigate only; elsewhere the exception reaches
                // DoActionForResult's catch.
                path = Path.GetFullPath(path);
            }
            return path;
        }

        /// <summary>
        /// Computes an MD5 of the stream from the given offset to its end on a thread-pool task.
        /// The result is uppercase hex without dashes. The stream must be seekable and have a known
        /// Length.
        /// </summary>
        private Task<string> CheckSum(Stream stream, CancellationToken ct, long offset = 0)
        {
            try
            {
                return Task.Run(async () =>
                {
                    try
                    {
                        // The stream is positioned first, so a stream that was just written, with
                        // its position at the end, is still hashed from the offset.
                        stream.Seek(offset, SeekOrigin.Begin);
                        using (MD5 md5 = MD5.Create())
                        {
                            // The 4,194,304-byte buffer is reused for every read, so memory use
                            // does not grow with the stream length.
                            byte[] buffer = new byte[4194304];
                            int count;
                            while (true)
                            {
                                // Cancellation is checked before each read, so a cancelled token
                                // stops the hash between blocks.
                                ct.ThrowIfCancellationRequested();
                                count = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                                // The end of the data is detected by position, not by a zero read.
                                // Example for a 5 MiB stream: the first read of 4 MiB leaves
                                // position < length and goes to TransformBlock; the second read of
                                // 1 MiB reaches the end and goes to TransformFinalBlock. An empty
                                // stream reaches the end at once and hashes zero bytes.
                                if (stream.Position == stream.Length)
                                {
                                    md5.TransformFinalBlock(buffer, 0, count);
                                    break;
                                }
                                // TransformBlock returns the number of bytes it processed, and
                                // that number is added to offset.
                                offset += md5.TransformBlock(buffer, 0, count, buffer, 0);
                            }
                            // BitConverter writes uppercase hex pairs joined by dashes; removing
                            // the dashes gives 32 hex characters.
                            return BitConverter.ToString(md5.Hash).Replace("-", string.Empty);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogDebug("Checksum calculate was cancelled");
                        return string.Empty;
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                LogCritical("Error occurred in while calculating checksum", ex);
                throw new Exception(string.Format($"[{DateTime.Now.TimeOfDay.ToString() + "Error occurred in while calculating checksum : " + ex.ToString()}"));
            }
        }
    }
}
