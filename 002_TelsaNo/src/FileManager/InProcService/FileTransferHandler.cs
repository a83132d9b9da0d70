/*
 * Serves file transfers through the relay's on-premise in-process handler interface. The first URL
 * segment picks Download or Upload, and the second segment picks the operation: size queries,
 * checksums, streamed file content, resumable uploads and QR-code multipart uploads. Paths,
 * identities and options arrive as HTTP headers read through GetHeader. Outside the QR branches, a
 * feature permission check and a path rights check for the caller's cusid run before the operation
 * switch. Each result is built as an HttpResponseMessage and copied onto the relay response as a
 * status, a flattened header dictionary and a stream. The one piece of state shared across
 * requests is a static MD5 cache, which download/file fills in the background and a later
 * download/checksum consumes.
 */
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.RuleManagement.Utility.DefinedData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using System.Net.Http;
using Convert = System.Convert;

namespace BRIVERIA.Galteno.FileManager.InprocService
{
    /// <summary>
    /// Has no instance fields, so every instance shares only the static checksum cache below.
    /// </summary>
    class FileTransferHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        /// <summary>
        /// Maps a decoded download path, exactly as the client sent it, to the uppercase hex MD5 of
        /// that file. The background task in download/file writes entries, and download/checksum
        /// reads and removes them. Because the key is not normalised, two spellings of the same
        /// file are kept as separate entries. A concurrent dictionary is used because the
        /// background task writes while request threads read.
        /// </summary>
        static ConcurrentDictionary<String, String> _checksumList = new ConcurrentDictionary<String, String>();
        public FileTransferHandler()
        {
        }
        
        
        /// <summary>
        /// Dispatches on the first URL segment. For example, "upload/size" goes to Upload. Any
        /// other first segment, including the empty string from an empty URL, returns without
        /// touching the response.
        /// </summary>
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            switch (request.Url.Split('/').FirstOrDefault())
            {
                case "download":
                    await Download(request, response, cancellationToken);
                    break;
                case "upload":
                    await Upload(request, response, cancellationToken);
                    break;
            }
        }

        /// <summary>
        /// Download
        /// </summary>
        public async Task Download(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
        {
            string filePath;
            // Every failure inside this block, including IndexOutOfRange from a URL such as plain
            // "download" that has no second segment, falls through to the catch below. The catch
            // answers 417 with no body.
            try
            {
                
                // Get file path from http header
                if (request.Url.Split('/')[1].Equals("qrcodefile"))
                {
                    LogDebug("Get into download/qrcodefile");
                    // The QR branch reads its path from the "downloadfile" header and uses it as
                    // sent, without the URL-decoding applied to "fromfile" further down.
                    string targetFileName = GetHeader(request, "downloadfile");
                    LogDebug(" FilePathwithName : " + targetFileName);
                    HttpResponseMessage customMsg;
                    string qrCusid;
                    // When the request has no "selfcusid" header, the rights check runs under the
                    // provider's own Cusid.
                    if (!request.HttpHeaders.TryGetValue("selfcusid", out qrCusid))
                        qrCusid = Core.Instance.Cusid;

                    // The rights lookup uses the full path, so a relative path resolves against
                    // the process's current directory. Rights are checked before existence, so a
                    // caller without rights gets 403 even when the file is missing.
                    if (!RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(targetFileName), FileManagerRights.Get, qrCusid))
                    {
                        customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                        customMsg.Content = new StringContent("Sorry, the file is not shared.");
                        // FM-Result carries the numeric FileManagerResult code so the client can
                        // tell the reason apart from the bare 403.
                        customMsg.Content.Headers.Add("FM-Result", ((int)FileManagerResult.UserRightDenied).ToString());
                    }
                    else if (!File.Exists(targetFileName))
                    {
                        LogDebug("File Not Exists");
                        customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
                        customMsg.Content = new StringContent("Sorry, the file does not exist anymore.");
                        customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        // The "QRCode: failed" content header marks the not-found case for the QR
                        // client.
                        customMsg.Content.Headers.Add("QRCode", "failed");

                    }
                    else
                    {
                        // The stream is not disposed here because the relay reads the response
                        // body from it after this method returns.
                        var fstream = File.Open(targetFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

                        customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                        // 81920 is the buffer size StreamContent uses when copying from the file.
                        customMsg.Content = new StreamContent(fstream, 81920);
                        customMsg.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                        customMsg.Content.Headers.ContentDisposition.FileName = Path.GetFileName(targetFileName);
                        customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    }


                    response.StatusCode = customMsg.StatusCode;
                    // Message headers and content headers are merged into one dictionary, and
                    // multi-valued headers are joined with a space. For example, a
                    // Content-Disposition of attachment with FileName "a.txt" ends up as a single
                    // string entry.
                    response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    return;
                }

                // From here on, the path comes from the "fromfile" header. If the header is
                // missing, GetHeader returns an empty string, which Path.GetFullPath rejects by
                // throwing, and the request ends as 417.
                filePath = GetHeader(request, "fromfile");
                // The path arrives URL-encoded. For example, "C%3A%5Cdata%5Ca.txt" decodes to
                // "C:\data\a.txt".
                filePath = HttpUtility.UrlDecode(filePath, Encoding.UTF8);


                string cusid = string.Empty;
                string deviceId = string.Empty;

                // A missing "selfcusid" header makes the checks act under the provider's Cusid,
                // and this is logged.
                if (!request.HttpHeaders.TryGetValue("selfcusid", out cusid))
                {
                    cusid = Core.Instance.Cusid;
                    LogDebug("FileTransferHandler.Download() --> selfcusid not found in headers. Apply provider's Cusid to CheckFMRightsByCusid().");
                }
                // The out assignment overwrites the initial empty string. When "deviceID" is
                // absent, deviceId holds whatever TryGetValue yields for a missing key.
                request.HttpHeaders.TryGetValue("deviceID", out deviceId);

                // The feature-level permission for the file manager is checked first. The per-path
                // Get right is checked only if this passes.
                var permission = RuleManager.Instance.VerifyPermission(FeatureType.FileManager, cusid, deviceId);
                if (permission != RuleResult.Success)
                {
                    LogCritical($"FileTransferHandler.Download() --> Access denied [{permission}].");

                    var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                    // A fresh message has no headers, so the dictionary holds only FM-Result. No
                    // response stream is set, so the 403 has no body.
                    var customHeaders = customMsg.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    customHeaders.Add("FM-Result", ((int)FileManagerResult.UserRightDenied).ToString());

                    response.StatusCode = customMsg.StatusCode;
                    response.HttpHeaders = customHeaders;

                    return;
                }

                // Check user file manager rights
                if (!RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(filePath), FileManagerRights.Get, cusid))
                {
                    // The caller lacks the Get right on this path, so it gets a 403 carrying
                    // UserRightDenied and no body.
                    var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                    var customHeaders = customMsg.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    customHeaders.Add("FM-Result", ((int)FileManagerResult.UserRightDenied).ToString());

                    response.StatusCode = customMsg.StatusCode;
                    response.HttpHeaders = customHeaders;

                    return;
                }

                // with filename
                if (request.Url.Split('/').Count() > 1)
                {
                    // The second URL segment selects the operation. An unrecognised segment
                    // reaches default, which leaves the response as the relay created it.
                    LogCritical("Get into download with filepath : " + filePath);
                    switch (request.Url.Split('/')[1])
                    {
                        // Get file checksum
                        case "checksum":
                        {
                            LogCritical("Get into download/checksum");
                            var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                            var checksumResult = String.Empty;
                            // A cached checksum is used once and then removed. A second checksum
                            // request for the same path therefore hashes the file again.
                            if (_checksumList.TryGetValue(filePath, out checksumResult))
                            {
                                LogDebug("Get checksum from list");
                                customMsg.Content = new StringContent(checksumResult);
                                _checksumList.TryRemove(filePath, out _);
                            }
                            else
                            {
                                LogDebug("Get checksum by count");
                                // With no cached value, the whole file is hashed now. The file is
                                // opened read-only with FileShare.Read, so other readers, such as
                                // a running download, are not blocked.
                                using (var dataStream =
                                    File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    customMsg.Content = new StringContent(await CheckSum(dataStream, cancellationToken));
                                }
                            }

                            // CheckSum returns an empty string when cancelled. This check turns
                            // that case into 204 with no headers or body instead of an empty 200.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                response.StatusCode = System.Net.HttpStatusCode.NoContent;
                                return;
                            }

                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            return;
                        }

                        // Get file size
                        case "size":
                        {
                            // The size is sent as plain decimal text, for example "1048576". If
                            // the file does not exist, FileInfo.Length throws and the request ends
                            // as 417.
                            LogCritical("Get into download/size");
                            // Get PC file size
                            var fileinfo = new FileInfo(filePath);
                            var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

                            customMsg.Content = new StringContent($"{fileinfo.Length}");
                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            return;
                        }
                        // Download file content
                        case "file":
                        {
                            LogCritical("Get into download/file");
                            HttpResponseMessage customMsg = null;
                            // The file stream stays open after this method returns, because the
                            // relay reads the body from it.
                            var fstream = File.Open(filePath, FileMode.Open, FileAccess.Read,
                                FileShare.Read); // must use filestream

                            // Retry filestream
                            if (request.HttpHeaders.ContainsKey("retry"))
                            {
                                // On a resume, the "retry" header holds the byte offset to restart
                                // from. For example, "1048576" makes the body start at the file's
                                // second mebibyte. A value that is not numeric makes
                                // Convert.ToInt64 throw, and the request ends as 417.
                                var retry = GetHeader(request, "retry");
                                LogDebug("Get into download/file retry with retry location : " + retry);
                                fstream.Seek(Convert.ToInt64(retry), SeekOrigin.Begin);
                            }

                            customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                            customMsg.Content = new StreamContent(fstream, 81920);
                            customMsg.Content.Headers.ContentDisposition =
                                new ContentDispositionHeaderValue("attachment");
                            customMsg.Content.Headers.ContentDisposition.FileName = Path.GetFileName(filePath);
                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);


                            // Starts an MD5 of the whole file, from offset 0 whatever the retry
                            // offset, on a separate read-only stream. The task is not awaited, so
                            // the download response is not held up, and the result waits in the
                            // cache for a later download/checksum request. If the token is
                            // cancelled, CheckSum yields an empty string and nothing is stored.
                            Task.Run(async () =>
                                {
                                    using (var checksumdataStream = File.Open(filePath, FileMode.Open,
                                        FileAccess.Read,
                                        FileShare.Read))
                                    {
                                        var checksum = await CheckSum(checksumdataStream, cancellationToken);
                                        // Any older entry for this path is dropped first. An empty
                                        // result from a cancelled hash is not cached, so a later
                                        // checksum request falls back to hashing the file.
                                        if (_checksumList.ContainsKey(filePath))
                                        {
                                            _checksumList.TryRemove(filePath, out _);
                                        }

                                        if (checksum != String.Empty)
                                        {
                                            _checksumList[filePath] = checksum;
                                        }
                                    }
                                },
                                cancellationToken);
                            break;
                        }
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the status is replaced with 417. Headers or a stream set before the
                // exception are left as they were.
                LogCritical("Error occurred in while download file", ex);
                var custommsg = new HttpResponseMessage(System.Net.HttpStatusCode.ExpectationFailed);
                response.StatusCode = custommsg.StatusCode;
            }
        }

        /// <summary>
        /// Relay upload
        /// </summary>
        public async Task Upload(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
        {
            // Exceptions from header parsing, file access or UploadFile all end in the catch at
            // the bottom, which answers 417.
            try
            {
                // If is qrcode function
                if (request.Url.Split('/')[1].Equals("qrcodefile"))
                {
                    LogDebug("Get in qrcodefile");
                    // QRcodeUploadFile reports success as a bool. It is mapped to 200 "Upload
                    // success" or 417 "Upload failed", both as text/plain.
                    bool result = await QRcodeUploadFile(request, cancellationToken);
                    LogDebug("--------Out QRcodeUpload function--------");
                    HttpResponseMessage customMsg;
                    if (result == true)
                    {
                        LogDebug("--------QRcodeUpload success--------");
                        customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                        customMsg.Content = new StringContent("Upload success");
                    }
                    else
                    {
                        LogDebug("--------QRcodeUpload failed--------");
                        customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.ExpectationFailed);
                        customMsg.Content = new StringContent("Upload failed");
                    }

                    customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                    response.StatusCode = customMsg.StatusCode;
                    response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                        kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);

                    return;
                }

                // Check command content
                if (request.Url.Split('/').Count() > 1)
                {
                    // "tofolder" is URL-encoded and is decoded next. "tempname" is used undecoded,
                    // and only its file-name part is kept.
                    var encodeTargetDirPath = GetHeader(request, "tofolder");
                    var encodeTempFileName = GetHeader(request, "tempname"); // temp file path
                    var targetDirPath = HttpUtility.UrlDecode(encodeTargetDirPath, Encoding.UTF8); // MS950 -> UTF8
                    // "userdefault" is a sentinel for the configured default transfer directory,
                    // which is created on first use. This happens before the permission checks
                    // below run.
                    if (targetDirPath == "userdefault")
                    {
                        targetDirPath = Core.Instance.DefaultTransferDirectory;
                        if (!Directory.Exists(targetDirPath))
                        {
                            Directory.CreateDirectory(targetDirPath);
                        }
                    }

                    // Path.GetFileName strips any directory part of "tempname". For example,
                    // "up/abc.tmp" becomes "abc.tmp", so the temp file always sits directly in the
                    // target directory.
                    var tempFilePath = targetDirPath + Path.DirectorySeparatorChar + Path.GetFileName(encodeTempFileName);

                    string cusid = string.Empty;
                    string deviceId = string.Empty;

                    // As in Download, a missing "selfcusid" falls back to the provider's Cusid,
                    // and a missing "deviceID" leaves deviceId as TryGetValue sets it.
                    if (!request.HttpHeaders.TryGetValue("selfcusid", out cusid))
                    {
                        cusid = Core.Instance.Cusid;
                        LogDebug("FileTransferHandler.Upload() --> selfcusid not found in headers. Apply provider's Cusid to CheckFMRightsByCusid().");
                    }
                    request.HttpHeaders.TryGetValue("deviceID", out deviceId);

                    var permission = RuleManager.Instance.VerifyPermission(FeatureType.FileManager, cusid, deviceId);
                    if (permission != RuleResult.Success)
                    {
                        LogCritical($"FileTransferHandler.Upload() --> Access denied [{permission}].");

                        var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                        var customHeaders = customMsg.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        customHeaders.Add("FM-Result", ((int)FileManagerResult.UserRightDenied).ToString());

                        response.StatusCode = customMsg.StatusCode;
                        response.HttpHeaders = customHeaders;

                        return;
                    }

                    // Check user file manager rights
                    if (!RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(targetDirPath), FileManagerRights.Add, cusid))
                    {
                        var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden);
                        var customHeaders = customMsg.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        customHeaders.Add("FM-Result", ((int)FileManagerResult.AddRightDenied).ToString());

                        response.StatusCode = customMsg.StatusCode;
                        response.HttpHeaders = customHeaders;

                        return;
                    }

                    switch (request.Url.Split('/')[1])
                    {
                        // Call to get file size to confirm file status at PC (in order to do resume)
                        case "size":
                        {
                            LogCritical("Get into upload/size");

                            // A missing "isretry" header gives an empty string, which is not
                            // "true", so the else branch reports the temp file length.
                            var retry = GetHeader(request, "isretry");

                            var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

                            // Handles a retry when no temp file exists: either the earlier upload
                            // already finished and was renamed, or it never started. If the final
                            // file exists with the client's size, "-1" tells the client nothing
                            // remains. For example, clientfilesize 5000 against a 5000-byte file
                            // gives "-1"; otherwise "0" makes the client start over.
                            if (retry.Equals("true") && File.Exists(tempFilePath) == false)
                            {
                                var clientfilename = GetHeader(request, "clientfilename");
                                var filePathwithname = targetDirPath + Path.DirectorySeparatorChar + Path.GetFileName(clientfilename);
                                if (File.Exists(filePathwithname))
                                {
                                    var fileinfo = new FileInfo(filePathwithname);
                                    var clientfilesize = GetHeader(request, "clientfilesize");
                                    // Int64.Parse throws when "clientfilesize" is missing or not
                                    // numeric, and the request then ends as 417.
                                    if (Int64.Parse(clientfilesize) == fileinfo.Length)
                                    {
                                        var custommsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                                        custommsg.Content = new StringContent("-1");
                                        custommsg.Content.Headers.ContentType =
                                            new MediaTypeHeaderValue("text/plain");

                                        response.StatusCode = custommsg.StatusCode;
                                        response.HttpHeaders = custommsg.Headers.Union(custommsg.Content.Headers)
                                            .ToDictionary(
                                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                                        response.Stream = await custommsg.Content.ReadAsStreamAsync()
                                            .ConfigureAwait(false);
                                        return;
                                    }
                                }

                                LogDebug("Return file size 0");
                                customMsg.Content = new StringContent("0");
                            }
                            else
                            {
                                // Reports the bytes already received so the client can resume from
                                // there. When the temp file does not exist, FileInfo.Length throws
                                // and the request ends as 417.
                                var fileinfo = new FileInfo(tempFilePath);
                                customMsg.Content = new StringContent($"{fileinfo.Length}");
                            }

                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            return;
                        }
                        //Call for lagacy mode upload
                        case "file":
                        {
                            // Legacy path. UploadFile's bool result is not checked here, so the
                            // checksum always covers whatever the temp file now holds. The temp
                            // file is not renamed in this branch.
                            await UploadFile(request, cancellationToken);
                            LogCritical("Get into upload/file");
                            var checksum = String.Empty;

                            using (var fstream = File.Open(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)
                            ) // must use filestream
                            {
                                checksum = await CheckSum(fstream, cancellationToken);
                            }

                            LogDebug("Checksum : " + checksum);

                            // A cancelled hash returns an empty string, so the reply becomes 204
                            // instead of sending an empty checksum.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                response.StatusCode = System.Net.HttpStatusCode.NoContent;
                                return;
                            }

                            var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

                            customMsg.Content = new StringContent(checksum);
                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);

                            return;
                        }
                        case "rename":
                            break;
                        case "file_v2":
                        {
                            LogDebug("Get into upload/file_v2");
                            // The client's expected MD5. The value "0" disables the comparison
                            // further down.
                            var checksum = GetHeader(request, "checksum");
                            var encodeFileName = GetHeader(request, "filename"); // submit file path

                            // Only the file-name part of the decoded name is kept, so the final
                            // file always lands directly in targetDirPath.
                            var filename = Path.GetFileName(HttpUtility.UrlDecode(encodeFileName, Encoding.UTF8)); // MS950 -> UTF8
                            var newFilePath = targetDirPath + Path.DirectorySeparatorChar + filename;
                            // An empty "retry" header means a first attempt, and the expected size
                            // comes from Content-Length. Otherwise the retry value is the expected
                            // size. Convert.ToUInt64 throws on an empty string, so a missing
                            // Content-Length on a first attempt ends as 417.
                            var isNotRetry = GetHeader(request, "retry").Equals(string.Empty); // string.Empty represent is not retry
                            var retrylocation = isNotRetry ? GetHeader(request, "Content-Length") : GetHeader(request, "retry");
                            var totalFileSize = Convert.ToUInt64(retrylocation);

                            // "UploadStart" is sent with the UTF-8 bytes of the final path, and
                            // only when the request carries a retry header and no temp file exists
                            // yet.
                            if (!File.Exists(tempFilePath) && !isNotRetry)
                                await Core.Instance.SendNotificationAsync("UploadStart", Encoding.UTF8.GetBytes(newFilePath));

                            LogDebug($"Relay Upload() --> Expected newFilePath(retry = {isNotRetry}): {newFilePath}");
                            LogCritical($"Relay Upload() --> Start receiving file to [{tempFilePath}] with length [{totalFileSize}].");

                            // A new token source is cancelled from the request token through
                            // Register. UploadFile therefore receives a token that follows the
                            // request's cancellation.
                            var newSource = new CancellationTokenSource();
                            var newToken = newSource.Token;
                            cancellationToken.Register(() => newSource?.Cancel());

                            // UploadFile returns true only when the bytes on disk exactly match
                            // the expected total. Otherwise the reply is 417 and the partial temp
                            // file stays for a later resume.
                            if (await UploadFile(request, newToken))
                            {
                                LogDebug("Get into upload/file_v2");
                                var providerChecksum = String.Empty;

                                using (var fstream = File.Open(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)
                                ) // must use filestream
                                {
                                    // The whole temp file is hashed from offset 0, covering bytes
                                    // written by earlier attempts as well as this one.
                                    providerChecksum = await CheckSum(fstream, cancellationToken);
                                }

                                LogDebug("Checksum : " + providerChecksum);

                                // For example, a client checksum of "0" skips the comparison. A
                                // non-empty value must equal the provider's hex string exactly,
                                // including letter case. On a mismatch the temp file is left in
                                // place and no rename happens.
                                if (checksum.Equals("0") == false && checksum.Equals(providerChecksum) == false)
                                {
                                    LogCritical("Checksum comparation failed. Client Checksum = [" + checksum + ", Provider Checksum = [" + providerChecksum + "]]");
                                    response.StatusCode = System.Net.HttpStatusCode.ExpectationFailed;
                                    return;
                                }

                                // success
                                await Rename(encodeFileName, targetDirPath, tempFilePath, response);
                            
                                // By this point Rename has already moved the file and sent
                                // "UploadCompleted". A cancellation here only changes the status
                                // to 204, and the file keeps its final name.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    response.StatusCode = System.Net.HttpStatusCode.NoContent;
                                    return;
                                }
                                // The reply body is the provider-side MD5, so the client can
                                // confirm what was stored.
                                var customMsg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                                customMsg.Content = new StringContent(providerChecksum);
                                customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                                response.StatusCode = customMsg.StatusCode;
                                response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(
                                    kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                                response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            }
                            else
                                response.StatusCode = System.Net.HttpStatusCode.ExpectationFailed;

                            break;
                        }
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical("Error occurred in while upload file", ex);
                // The reply is 417. If the exception came from Rename or a later step, any file
                // already moved keeps its place.
                response.StatusCode = System.Net.HttpStatusCode.ExpectationFailed;
            }
        }

        /// <summary>
        /// Chooses a free name by adding " (n)" before the extension, counting from 0. For example,
        /// if "a.txt" exists the name becomes "a (0).txt", then "a (1).txt". It then moves the temp
        /// file there, sets 200 and sends "UploadCompleted" with the UTF-8 path bytes. If File.Move
        /// throws, the exception reaches Upload's catch.
        /// </summary>
        private async Task Rename(string encodeFileName, string targetDirPath, string tempFilePath, IOnPremiseTargetResponse response)
        {
            var filename = Path.GetFileName(HttpUtility.UrlDecode(encodeFileName, Encoding.UTF8)); // MS950 -> UTF8
            var newFilePath = targetDirPath + Path.DirectorySeparatorChar + filename;
            var i = 0;
            while (File.Exists(newFilePath))
                newFilePath = targetDirPath + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + $" ({i++})" +
                              Path.GetExtension(filename);

            File.Move(tempFilePath, newFilePath);
            response.StatusCode = System.Net.HttpStatusCode.OK;
            await Core.Instance.SendNotificationAsync("UploadCompleted", Encoding.UTF8.GetBytes(newFilePath));
        }

        /// <summary>
        /// Count file checksum
        /// </summary>
        public Task<string> CheckSum(Stream stream, CancellationToken ct, Int64 offset = 0)
        {
            // Hashes the stream from offset to its end and returns the uppercase hex MD5 without
            // dashes, for example "AB-CD-EF" becomes "ABCDEF". Cancellation returns an empty
            // string instead of throwing, and callers treat empty as "no checksum". The outer
            // catch sees only exceptions raised while starting the task. Failures inside the task,
            // such as a read error, surface when the caller awaits it.
            try
            {
                return Task.Run(async () =>
                {
                    try
                    {
                        // Seeking needs a seekable stream. Every caller here passes a FileStream
                        // opened just for hashing.
                        stream.Seek(offset, SeekOrigin.Begin);

                        using (var md5 = MD5.Create())
                        {
                            // Each read requests 0x400000 bytes, that is 4,194,304, so large files
                            // are hashed without being loaded whole.
                            const int stepsize = 0x400000;
                            byte[] buffer = new byte[stepsize];

                            while (true)
                            {
                                // Cancellation is checked once per block, so a cancelled hash
                                // stops within one block read.
                                ct.ThrowIfCancellationRequested();
                                int readLen = await stream.ReadAsync(buffer, 0, stepsize, ct);
                                // The loop ends on the read that reaches the end of the stream,
                                // and that read's bytes go to TransformFinalBlock. For example, a
                                // 10 MiB file is read as 4, 4 and 2 MiB, and the 2 MiB block is
                                // finalised. An empty file reads 0 bytes with Position equal to
                                // Length 0, so it is finalised at once.
                                if (stream.Position == stream.Length)
                                {
                                    md5.TransformFinalBlock(buffer, 0, readLen);
                                    break;
                                }

                                // Non-final blocks go through TransformBlock. Passing the same
                                // array as output leaves its contents unchanged.
                                offset += md5.TransformBlock(buffer, 0, readLen, buffer, 0);
                            }

                            // BitConverter gives dash-separated hex pairs, and removing the dashes
                            // leaves 32 hex characters for an MD5.
                            return BitConverter.ToString(md5.Hash).Replace("-", "");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogDebug("Checksum calculate was cancelled");
                        return String.Empty;
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                LogCritical("Error occurred in while calculating checksum", ex);
                // The logged exception is rethrown as a plain Exception whose message carries the
                // time of day and the original exception text.
                throw new Exception("[" + DateTime.Now.TimeOfDay.ToString() + "Error occurred in while calculating checksum : " + ex.ToString());
            }
        }

        #region Read stream -> Write file
        /// <summary>
        /// Appends the request body to the temp file in tofolder/tempname, resuming from the file's
        /// current length. The expected total is Content-Length on a first attempt, or the "retry"
        /// header's value on a resume. For example, an existing 3,000,000-byte file with retry
        /// "10000000" reads 7,000,000 more bytes. It returns true only when the count equals the
        /// total. A final chunk that carries the count past the total is still written whole, and
        /// the result is then false.
        /// </summary>
        private async Task<bool> UploadFile(IOnPremiseTargetRequest request, CancellationToken cancellationToken)
        {
            try
            {
                var encodeTargetDirPath = GetHeader(request, "tofolder");
                var encodeFileName = GetHeader(request, "tempname"); // submit file path
                var targetDirPath = HttpUtility.UrlDecode(encodeTargetDirPath, Encoding.UTF8); // MS950 -> UTF8
                if (targetDirPath == "userdefault")
                {
                    targetDirPath = Core.Instance.DefaultTransferDirectory;
                    if (!Directory.Exists(targetDirPath))
                    {
                        Directory.CreateDirectory(targetDirPath);
                    }
                }

                // OpenOrCreate keeps existing bytes, which is what allows resuming. The path
                // repeats the directory resolution Upload uses, including the "userdefault"
                // sentinel.
                using (var fstream = new FileStream(targetDirPath + Path.DirectorySeparatorChar + Path.GetFileName(encodeFileName), FileMode.OpenOrCreate))
                {
                    var isNotRetry = GetHeader(request, "retry").Equals(string.Empty); // string.Empty represent is not retry
                    var retrylocation = isNotRetry ? GetHeader(request, "Content-Length") : GetHeader(request, "retry");
                    var totalLength = Convert.ToUInt64(retrylocation);
                    // Counting starts at the bytes already on disk, so on a resume only the
                    // remainder is read from the request.
                    var currentPosition = Convert.ToUInt64(fstream.Length);

                    // The using block disposes the request stream when copying ends, whatever the
                    // outcome.
                    using (var uStream = request.Stream)
                    {
                        // Seeking to the end makes every write an append after earlier attempts'
                        // bytes.
                        fstream.Seek(0, SeekOrigin.End);

                        // Reads use a 0x200000-byte buffer, that is 2,097,152 bytes per chunk.
                        var buffer = new byte[0x200000];
                     
                        while (currentPosition < totalLength)
                        {
                            int readLen = 0;
                            // Each read must finish within 30 seconds, or the copy is abandoned
                            // with an exception. Wait blocks this thread, and a cancelled or
                            // faulted read surfaces as an AggregateException. The outer catch
                            // wraps every such exception.
                            if (!Task.Run(async () => readLen = await uStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)).Wait(TimeSpan.FromSeconds(30)))
                            {
                                throw new Exception("Receive uploading stream timeout.");
                            }

                            // A zero-length read means the body ended. Leaving the loop early
                            // keeps currentPosition below the total, so the method returns false.
                            if (readLen == 0)
                                break;

                            fstream.Write(buffer, 0, readLen);
                            currentPosition += Convert.ToUInt64(readLen);
                        }
                    }

                    if (currentPosition != totalLength)
                    {
                        LogDebug($"OutUploadLoop-----------{currentPosition}/{totalLength}------");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown wrapped, with the original kept as the inner
                // exception. Upload's catch turns it into 417.
                throw new Exception("write stream function exception", ex);
            }
        }

        /// <summary>
        /// using to upload qrcode sended file
        /// </summary>
        private async Task<Boolean> QRcodeUploadFile(IOnPremiseTargetRequest request, CancellationToken cancellationToken)
        {
            // Receives a multipart body whose total length is the "filesize" header. It skips the
            // leading lines up to the part's blank line and writes the following bytes, up to a
            // computed limit, into a GUID-named ".anywhere" file. It then renames that file to the
            // name found in the part header. It returns false on a rights denial, a length
            // mismatch or any exception, which is logged as a warning rather than thrown.
            try
            {

                LogDebug("Start QRcodeUploadFile");

                var encodeTargetDirPath = GetHeader(request, "tofolder");
                LogDebug("Get to folder : " + encodeTargetDirPath);
                // The target folder is URL-decoded. It is accepted either when it equals the
                // configured QR save path exactly or when the caller has the Add right on it.
                var targetDirPath = HttpUtility.UrlDecode(encodeTargetDirPath, Encoding.UTF8); // MS950 -> UTF8
                string cusid;
                if (!request.HttpHeaders.TryGetValue("selfcusid", out cusid))
                    cusid = Core.Instance.Cusid;
                // the folder this device asked its QR ticket for, or one the caller may add to
                if (targetDirPath != Core.Instance.QrcodeSavedPath && !RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(targetDirPath), FileManagerRights.Add, cusid))
                    return false;
                // A new GUID for each upload keeps concurrent QR uploads into the same folder from
                // sharing a temp file.
                var filenameinfo = targetDirPath + Path.DirectorySeparatorChar + Guid.NewGuid().ToString() + ".anywhere";
                LogDebug("Save to : " + filenameinfo);

                // "filesize" is the full body length, including multipart framing. Int64.Parse
                // throws when it is missing, and the catch returns false.
                var packagesize = Int64.Parse(GetHeader(request, "filesize"));

                // countcrlf counts CR and LF bytes separately. Eight of them, with CRLF line
                // endings, means four header lines have been read, ending with the part's blank
                // line.
                var countcrlf = 0;
                var boundarySize = 0;

                // checkboundarysize becomes true once the header has been skipped. After that,
                // bytes are written instead of collected.
                var checkboundarysize = false;
                long writeFilelength = 0;
                // boundary_list collects every header byte through the eighth CR or LF, and its
                // count is later subtracted from the bytes to write.
                var boundary_list = new List<byte>();
                // Append mode on a brand-new GUID file starts it empty, so currentPosition starts
                // at 0.
                using (var fstream = new FileStream(filenameinfo, FileMode.Append))
                {
                    LogDebug("In Using fstream");
                    var currentPosition = Convert.ToUInt64(fstream.Length);      
                    LogDebug("Package size : " + packagesize.ToString());
                    var buffer = new byte[0x200000];

                    while (currentPosition < (ulong)packagesize)
                    {
                        int readLen = 0;
                        // The same 30-second limit per read applies as in UploadFile. A timeout
                        // throws, and the catch returns false.
                        if (!Task.Run(async () => readLen = await request.Stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)).Wait(TimeSpan.FromSeconds(30)))
                        {
                            throw new Exception("Receive uploading stream timeout.");
                        }

                        if (readLen == 0)
                        {
                            break;
                        }

                        for (var i = 0; i < readLen; i++)
                        {

                            if (!checkboundarysize)
                            {
                                if (buffer[i].Equals(Convert.ToByte((char)13)))
                                    countcrlf++;
                                if (buffer[i].Equals(Convert.ToByte((char)10)))
                                    countcrlf++;

                                boundary_list.Add(buffer[i]);
                                // boundarySize is reassigned on every byte while the count stays
                                // at 2. It therefore ends as the first line including its CRLF
                                // plus the text of the second line up to its CR.
                                if (countcrlf == 2)
                                {
                                    boundarySize = boundary_list.Count();
                                }
                                if (countcrlf == 8)
                                {
                                    checkboundarysize = true;
                                    // continue skips the eighth CR or LF itself, so writing starts
                                    // with the first byte after the header.
                                    continue;
                                }
                            }
                            // Writes stop once filesize minus boundarySize minus the header length
                            // has been reached. For example, filesize 10,000, boundarySize 120 and
                            // a 200-byte header give 9,680 written bytes, and the rest of the
                            // stream is read but not written.
                            if (checkboundarysize && writeFilelength < packagesize - boundarySize - boundary_list.Count())
                            {
                                fstream.WriteByte(buffer[i]);
                                writeFilelength++;
                            }
                        }

                        // The count moves by the whole chunk length, including header and trailing
                        // bytes, because it tracks the body read, not the file written.
                        currentPosition += Convert.ToUInt64(readLen);

                    }

                    LogDebug(String.Format("End While : {0} / {1}", currentPosition, (packagesize - boundarySize - boundary_list.Count())));
                }

                // The rename happens only when exactly the computed number of bytes was written.
                // Otherwise the temp file is deleted and false is returned.
                if (writeFilelength == (packagesize - boundarySize - boundary_list.Count()))
                {
                    // The header bytes are decoded with Encoding.Default, so non-ASCII file names
                    // depend on the process's default encoding.
                    string tmpfilename = Encoding.Default.GetString(boundary_list.ToArray());
                    // The name is the text between the first pair of double quotes after the first
                    // "filename". For example, `filename="photo.jpg"` yields "photo.jpg". A header
                    // without "filename" makes result[1] throw, and the catch returns false.
                    var result = tmpfilename.Split(new string[] { "filename" }, StringSplitOptions.None);
                    var tmpfil = result[1].Split('\"');
                    LogDebug("Start rename to " + tmpfil[1]);
                    var i = 0;
                    // Path.GetFileName keeps only the name part, so the file always lands directly
                    // in targetDirPath.
                    var newfilepathinfo = targetDirPath + Path.DirectorySeparatorChar + Path.GetFileName(tmpfil[1]);
                    // Name clashes get the same " (n)" suffix scheme as Rename, counting from 0.
                    while (File.Exists(newfilepathinfo))
                        newfilepathinfo = targetDirPath + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(tmpfil[1]) + $" ({i++})" +
                                      Path.GetExtension(tmpfil[1]);

                    File.Move(filenameinfo, newfilepathinfo);
                    return true;
                }

                File.Delete(filenameinfo);
                return false;
            }
            catch (Exception ex)
            {
                // The exception is only logged as a warning, so callers see just false. Upload
                // then answers 417 "Upload failed".
                LogWarning("[QRcodeUploadFile] write stream function exception", ex);
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Get a request header value, or an empty string when it is missing
        /// </summary>
        private string GetHeader(IOnPremiseTargetRequest request, string key)
        {
            // A missing header yields an empty string rather than null. Callers rely on this for
            // comparisons such as Equals(string.Empty) and Equals("true"). A header that is
            // present is returned exactly as stored.
            var header = string.Empty;
            if (request.HttpHeaders.ContainsKey(key))
                request.HttpHeaders.TryGetValue(key, out header);
            return header;
        }

    }
}
