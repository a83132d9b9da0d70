using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Linq;
using Thinktecture.Relay.OnPremiseConnector;
using BRIVERIA.Galteno.FileManager.InprocService;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    class RelayTransferClient : GaltenoLog
    {
        IRelayServerConnector _connector = null;
        readonly FileTransferHandler _fileTransferHandler;

        public RelayTransferClient(IRelayServerConnector connector)
        {
            _connector = connector ?? throw new ArgumentException("connector cannot be null.");
            _fileTransferHandler = new FileTransferHandler();
        }

        #region Upload file
        //***********************************************************
        // Upload file action
        //***********************************************************
        public async Task<long> GetUploadFileSizeAsync(
            string targetLink,
            string tempFilePath,
            bool isRetry,
            string fileName = null,
            long fileSize = 0,
            CancellationToken cancelToken = default)
        {
            var headers = new Dictionary<string, string>();

            //Client upload as temp file name for remote
            headers.Add("tempname", HttpUtility.UrlEncode(Path.GetFileName(tempFilePath)));

            //Client send the destination directory to remote for create the real file
            headers.Add("tofolder", HttpUtility.UrlEncode(Path.GetDirectoryName(tempFilePath)));

            headers.Add("isretry", isRetry ? "true" : "false");
            if (isRetry)
            {
                headers.Add("clientfilename", HttpUtility.UrlEncode(fileName));
                headers.Add("clientfilesize", HttpUtility.UrlEncode(fileSize.ToString()));
            }

            //Client send information to remote
            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));
            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));
            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/upload/size", targetLink),
                HttpReqHeadersAction(headers),
                cancelToken
                );

            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return Convert.ToInt64(await response.Content.ReadAsStringAsync());
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Denied getting size of remote file [" + tempFilePath + "] on link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Get size of remote file [{0}] on link [{1}] and get HTTP response with status code [{2}].",
                        tempFilePath,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Get size of remote file [" + tempFilePath + "] on link [" + targetLink + "] and get null response.");
            }
        }

        public async Task<string> SendUploadFile2Async(
            string targetLink,
            FileStream fStream,
            string newFileName,
            string tempFilePath,
            long totalSize,
            string checksum,
            CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();

            //Uploader send seek position to remote
            headers.Add("retry", totalSize.ToString());

            //Client send the destination directory to remote for create the real file
            headers.Add("tofolder", HttpUtility.UrlEncode(Path.GetDirectoryName(tempFilePath)));

            //Client upload as temp file name for remote
            headers.Add("tempname", HttpUtility.UrlEncode(Path.GetFileName(tempFilePath)));

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));
            headers.Add("checksum", HttpUtility.UrlEncode(checksum));
            headers.Add("filename", HttpUtility.UrlEncode(newFileName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));
            
            LogDebug("SendUploadFile2Async() -> checksum = [" + checksum + "]");

            LogDebug("SendUploadFile2Async() -> Start upload to 'relay/" + targetLink + "/upload/file_v2'");

            var response = await _connector.PostWithoutTimeout(
                "relay/" + targetLink + "/upload/file_v2",
                HttpReqHeadersAction(headers),
                new StreamContent(fStream, 81920),
                cancelToken);

            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Not allowed to upload [" + fStream.Name + "] to [" + Path.GetDirectoryName(tempFilePath) + "] on link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Upload [{0}] to link [{1}] and get HTTP response with status code [{2}].",
                        fStream.Name,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Upload [" + fStream.Name + "] to link [" + targetLink + "] and get null response.");
            }
        }

        public async Task<string> SendUploadFileAndGetChecksumAsync(string targetLink, FileStream fStream, string tempFilePath, long totalSize, CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();

            //Uploader send seek position to remote
            headers.Add("retry", totalSize.ToString());

            //Client send the destination directory to remote for create the real file
            headers.Add("tofolder", HttpUtility.UrlEncode(Path.GetDirectoryName(tempFilePath)));

            //Client upload as temp file name for remote
            headers.Add("tempname", HttpUtility.UrlEncode(Path.GetFileName(tempFilePath)));

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.PostWithoutTimeout(
                "relay/" + targetLink + "/upload/file",
                HttpReqHeadersAction(headers),
                new StreamContent(fStream, 81920),
                cancelToken);


            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Not allowed to upload [" + fStream.Name + "] to [" + Path.GetDirectoryName(tempFilePath) + "] on link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Upload [{0}] to link [{1}] and get HTTP response with status code [{2}].",
                        fStream.Name,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Upload [" + fStream.Name + "] to link [" + targetLink + "] and get null response.");
            }
        }

        public async Task RenameUploadFileAsync(string targetLink, string tempFilePath, string newFileName, CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();

            headers.Add("tofolder", HttpUtility.UrlEncode(Path.GetDirectoryName(tempFilePath)));

            headers.Add("tempname", HttpUtility.UrlEncode(Path.GetFileName(tempFilePath)));

            headers.Add("filename", HttpUtility.UrlEncode(newFileName));

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/upload/rename", targetLink),
                HttpReqHeadersAction(headers),
                cancelToken);


            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Denied renaming remote file [" + tempFilePath + "] to [" + newFileName + "] on link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Request to rename remote file [{0}] to [{1}] on link [{2}] and get HTTP response with status code [{3}].",
                        tempFilePath,
                        newFileName,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Request to rename remote file [" + tempFilePath + "] to [" + newFileName + "] on link [" + targetLink + "] and get null response.");
            }
        }
        #endregion //Upload file

        #region Download file
        //***********************************************************
        // Download file action
        //***********************************************************
        public async Task<string> GetDownloadFileChecksumAsync(string targetLink, string filePath, CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();
            headers.Add("fromfile", HttpUtility.UrlEncode(filePath, Encoding.UTF8));
            
            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/download/checksum", targetLink),
                HttpReqHeadersAction(headers),
                cancelToken);

            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Not allowed to getting checksum of remote file [" + filePath + "] from link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Get checksum of remote file [{0}] on link [{1}] and get HTTP response with status code [{2}].",
                        filePath,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Get checksum of remote file [" + filePath + "] on link [" + targetLink + "] and get null response.");
            }
        }

        public async Task<long> GetDownloadFileSizeAsync(string targetLink, string filePath, CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();
            headers.Add("fromfile", HttpUtility.UrlEncode(filePath, Encoding.UTF8));

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/download/size", targetLink),
                HttpReqHeadersAction(headers),
                cancelToken);

            //Get status from response
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    return Convert.ToInt64(await response.Content.ReadAsStringAsync());
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Not allowed to getting size of remote file [" + filePath + "] from link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Get size of remote file [{0}] from link [{1}] and get HTTP response with status code [{2}].",
                        filePath,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Get size of remote file [" + filePath + "] from link [" + targetLink + "] and get null response.");
            }
        }

        public class DownloadFileContent
        {
            public string RequestId;
            public Stream Stream;
        }

        public async Task<DownloadFileContent> GetDownloadFileContentAsync(string targetLink, string filePath, long offset, long totalsize, CancellationToken cancelToken)
        {
            var headers = new Dictionary<string, string>();
            headers.Add("retry", offset.ToString());
            headers.Add("fromfile", HttpUtility.UrlEncode(filePath, Encoding.UTF8));

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));
            
            headers.Add("totalsize", totalsize.ToString());

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/download/file", targetLink),
                HttpReqHeadersAction(headers),
                cancelToken);
            if (response != null)
            {
                if (response.IsSuccessStatusCode && response.Headers.TryGetValues("requestid", out IEnumerable<string> requestId))
                {
                    return new DownloadFileContent
                    {
                        RequestId = requestId.First(),
                        Stream = await response.Content.ReadAsStreamAsync()
                    };
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AccessViolationException("Not allowed to getting content of remote file [" + filePath + "] from link [" + targetLink + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Get content of remote file [{0}] from link [{1}] and get HTTP response with status code [{2}].",
                        filePath,
                        targetLink,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Get content of remote file [" + filePath + "] from link [" + targetLink + "] and get null response.");
            }
        }

        public async Task CancelDownloadFileAsync(string targetLink, string requestId)
        {
            var headers = new Dictionary<string, string>();
            headers.Add("requestid", requestId);

            headers.Add("selflink", HttpUtility.UrlEncode(Core.Instance.LinkName));

            headers.Add("selfcusid", HttpUtility.UrlEncode(Core.Instance.Cusid));

            headers.Add("deviceID", HttpUtility.UrlEncode(Core.Instance.DeviceID));

            var response = await _connector.Get(
                string.Format("relay/{0}/download/cancel", targetLink),
                HttpReqHeadersAction(headers),
                CancellationToken.None);

            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    LogDebug("CancelDownloadFileAsync() -> Succeesfully cancel downloading file with request ID [" + requestId + "].");
                }
                else
                {
                    throw new HttpRequestException(string.Format("Cancel downloading file with request ID [{0}] and get HTTP response with status code [{1}].",
                        requestId,
                        response.StatusCode));
                }
            }
            else
            {
                throw new HttpRequestException("Cancel downloading file with request ID  [" + requestId + "] and get null response.");
            }
        }

        public async Task<bool> CompareDownloadFileChecksumAsync(string targetLink, string filePath, FileStream fStream, CancellationToken ct)
        {
            var remoteChecksum = await GetDownloadFileChecksumAsync(targetLink, filePath, ct);
            var localChecksum = await CalculateChecksum(fStream, 0, ct);
            LogDebug("CompareDownloadFileChecksumAsync() -> Compare checksum of file - Local [" + localChecksum + "] vs. Remote [" + remoteChecksum + "].");
            if (localChecksum.Equals(remoteChecksum))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion //Download file

        async public Task<string> CalculateChecksum(FileStream stream, long offset, CancellationToken cancelToken)
        {
            try
            {
                var buffer = new byte[4194304];
                stream.Seek(offset, SeekOrigin.Begin);
                using (var md5 = MD5.Create())
                {
                    while (true)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        var byteRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (stream.Position == stream.Length)
                        {
                            md5.TransformFinalBlock(buffer, 0, byteRead);
                            break;
                        }
                        offset += md5.TransformBlock(buffer, 0, byteRead, buffer, 0);
                    }

                    return BitConverter.ToString(md5.Hash).Replace("-", "");
                }
            }
            catch(Exception e)
            {
                LogCritical("CalculateChecksum() -> Failed to calculate checksum of [" + stream.Name +"]. Exception", e);
                throw;
            }
        }

        Action<HttpRequestHeaders> HttpReqHeadersAction(Dictionary<string, string> headers)
        {
            Action<HttpRequestHeaders> reqHeadersAction = null;

            if(headers != null)
            {
                reqHeadersAction = (reqHeader) =>
                {
                    foreach(var header in headers)
                    {
                        reqHeader.Remove(header.Key);
                        reqHeader.Add(header.Key, header.Value);
                    }
                };
            }

            return reqHeadersAction;
        }
    }
}
