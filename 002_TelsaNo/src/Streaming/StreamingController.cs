/*
 * Web API controller that serves media files registered by id in Core.Instance.StreamingList. A
 * request without a usable Range header gets the whole file as a pushed 200 response. A byte Range
 * request gets a 206 response through ByteRangeStreamContent. A non-byte unit, or a range outside
 * the file, gets a 416 response that states the file size. The Content-Type comes from the file
 * extension via MimeNames, with a generic fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.IO;
using System.Security.Authentication.ExtendedProtection;

namespace BRIVERIA.Galteno.Streaming
{
    public class StreamingController : ApiController
    {
        /// <summary>
        /// Keys are lowercase and include the leading dot, matching FileInfo.Extension after
        /// GetMimeNameFromExt lowercases it.
        /// </summary>
        private Dictionary<string, string> MimeNames = new Dictionary<string, string>
        {
            { ".mp3", "audio/mpeg" },
            { ".mp4", "video/mp4" },
            { ".flv", "video/x-flv" },
            { ".m3u8", "application/x-mpegURL" },
            { ".ts", "video/mp2t"},
            { ".avi" , "video/x-msvideo"},
            { ".wmv" , "video/x-ms-wmv"},
            { ".mkv" , "video/webm"},
            { ".3gp" , "video/3gpp"},
            { ".webm" , "video/webm"},
        };

        [HttpGet]
        public HttpResponseMessage Play(string fileNameId)
        {
            GaltenoLog.LogDebugStatic(null, nameof(StreamingController), "[Play] fileNameId: " + fileNameId);

            string fileName = string.Empty;
            
            // Only ids already present in StreamingList are served. An unknown id returns 404
            // before the disk is touched.
            if (!Core.Instance.StreamingList.TryGetValue(fileNameId, out fileName))
            {
                GaltenoLog.LogCriticalStatic(null, nameof(StreamingController), "[Play] fileNameId does not exist");
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            FileInfo fileInfo = new FileInfo(fileName);
            GaltenoLog.LogCriticalStatic(null, nameof(StreamingController), "[Play] FileName: " + fileName);

            if (!fileInfo.Exists)
            {
                GaltenoLog.LogCriticalStatic(null, nameof(StreamingController), "[Play] " + fileName + " does not exist");
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            long fileSize = fileInfo.Length;
            RangeHeaderValue rangeHeader = Request.Headers.Range;
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
            // Telling clients that byte ranges are accepted lets media players seek with later
            // Range requests.
            httpResponseMessage.Headers.AcceptRanges.Add("bytes");
            // 80 * 1024 = 81920 bytes, used both for the full-file copy and for range reads.
            int readStreamBufferSize = (1024 * 80);

            try
            {
                if (rangeHeader == null || !rangeHeader.Ranges.Any())
                {
                    httpResponseMessage.StatusCode = HttpStatusCode.OK;
                    // The callback runs when the body is written, so the file is opened only then.
                    // Disposing outputStream ends the body.
                    httpResponseMessage.Content = new PushStreamContent((outputStream, httpContent, transpContext) =>
                    {
                        using (outputStream) // Copy the file to output stream straightaway. 
                        using (Stream inputStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            try
                            {

                                inputStream.CopyTo(outputStream, readStreamBufferSize);
                            }
                            catch (System.Exception error)
                            {
                                // An exception during the copy is logged and the callback returns,
                                // so the body ends short of Content-Length.
                                GaltenoLog.LogCriticalStatic(error, nameof(StreamingController), "[Play] 200 Exception: " + error.ToString());
                                return;
                            }
                        }
                    }, GetMimeNameFromExt(fileInfo.Extension));

                    // The length is set explicitly because pushed content has no length of its
                    // own.
                    httpResponseMessage.Content.Headers.ContentLength = fileSize;
                    return httpResponseMessage;
                }
                else
                {
                    if (rangeHeader.Unit.ToLower().Equals("bytes") == false)
                    {
                        httpResponseMessage.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                        httpResponseMessage.Content = new StreamContent(Stream.Null);
                        httpResponseMessage.Content.Headers.ContentRange = new ContentRangeHeaderValue(fileSize);
                        httpResponseMessage.Content.Headers.ContentType = GetMimeNameFromExt(fileInfo.Extension);
                        return httpResponseMessage;
                    }

                    httpResponseMessage.StatusCode = HttpStatusCode.PartialContent;
                    // This is not in a using block because ByteRangeStreamContent takes over the
                    // stream and disposes it with the response. If construction fails, the catch
                    // below disposes it.
                    FileStream inputStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);

                    try
                    {
                        // For a 1000-byte file, "bytes=0-499" sends 500 bytes with Content-Range
                        // "bytes 0-499/1000". Several ranges produce a multipart/byteranges body.
                        httpResponseMessage.Content = new ByteRangeStreamContent(inputStream, rangeHeader, GetMimeNameFromExt(fileInfo.Extension), readStreamBufferSize);
                    }
                    catch (InvalidByteRangeException)
                    {
                        inputStream.Dispose();
                        httpResponseMessage.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                        httpResponseMessage.Content = new StreamContent(Stream.Null);
                        httpResponseMessage.Content.Headers.ContentRange = new ContentRangeHeaderValue(fileSize);
                        httpResponseMessage.Content.Headers.ContentType = GetMimeNameFromExt(fileInfo.Extension);
                    }

                    return httpResponseMessage;
                }
            }
            catch (Exception e)
            {
                GaltenoLog.LogCriticalStatic(e, nameof(StreamingController), "[Play] Exception: " + e.ToString());
                // Any other failure while building the response becomes a 500, after the full
                // exception has been logged.
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// For example, ".MP4" is lowered to ".mp4" and maps to video/mp4. An unknown or empty
        /// extension falls back to application/octet-stream.
        /// </summary>
        private MediaTypeHeaderValue GetMimeNameFromExt(string ext)
        {
            string mime = string.Empty;
            if(MimeNames.TryGetValue(ext.ToLowerInvariant(), out mime))
            {
                return new MediaTypeHeaderValue(mime);
            }
            return new MediaTypeHeaderValue("application/octet-stream");
        }
    }
}
