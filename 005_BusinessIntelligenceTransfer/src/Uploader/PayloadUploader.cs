/*
 * Builds, signs, encrypts and posts one statistics report per call, then deletes what was sent.
 * SendBIPayLoad validates the track ID and device data, filters out malformed and blacklisted
 * events, fills the report from the shared uploader context, hashes and encrypts it into
 * _enReport, and hands off to SendSingleHttpClientPost. That method picks the China or worldwide
 * endpoint, falls back to China after an exception in some time-zone cases, and calls
 * SendBIRequest. SendBIRequest posts the report, applies any returned control config, and removes
 * the record file or SQLite rows. Endpoints, the HttpClient and the protocol version are static
 * and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Statistics;
using TellaVik.Statistics.ControlConfig;

namespace BusinessIntelligenceTransfer.Uploader
{
	internal sealed class PayloadUploader : IDisposable
    {

        //For ProtoBuf Data
        private string _trackID = "D0aE4fD9irzT5axpKKonTo2SMWiEndFhMz5/6zrD68qaQ=";

        /// <summary>
        /// Set in SendBIPayLoad and read by SendSingleHttpClientPost, so the two must run in that
        /// order on the same instance.
        /// </summary>
        private BITrackingClientEncryptedData _enReport;

        private const string _cnTimeZoneName = "China Standard Time";

        //For debug
        private const string _className = nameof(PayloadUploader);

		/// <summary>
		/// One HttpClient is shared by all uploads and configured once in the static constructor.
		/// </summary>
		private static HttpClient _singleHttpClient;

        private static string _destination;

        private static string _destinationCN;

        /// <summary>
        /// Static, so each new instance overwrites the version used by every other instance.
        /// </summary>
        private static string _trackProtocolVer = "2.0e";

        /// <summary>
        /// Holds the server type chosen by the most recent send attempt. SendSingleHttpClientPost
        /// reads it back for the fallback decision.
        /// </summary>
        private static int _biServerType;

        /// <summary>
        /// The built-in value is replaced by the "aespkey" config entry when GetBIConfigValue
        /// provides one. It is decoded through CryptoURLHelper.GetCode just before encryption.
        /// </summary>
        private string _Aespkey = "6b3RDudQMGZIsbPiKyarmzNgtaDLlmO+/4TAEyT2JPFK+wjt1YXv0+cIBGfcRCsN6xrt3m5+7WsT8riQyo9uG2u/qgxEBXX5ZLwQa7GLUwcbyoiC6t0Q2biy+7SlAsVOZ7GUoJ3x+QanJN58Jcannm10Pb9szbUs8nTFVR71WdFqVr3Hc4hf5wGpU4ONbrKZYvc27G24rDKXeb77DxVEHM/9hNH7tDCaOcbe22Z7QtGUUcOh1zgTuSyCQCFYSmg7/BrtpRKipCjVWz+FWkT/mcj4GDlXMdnCQoSY1YTom7Ac6kmZkLTuWUPC7jwuFrTMUli7n9CBa79+O+z20y7S4w==";

        /// <summary>
        /// Filled only for SQLite uploads and used by RemoveFile to delete exactly the rows that
        /// were sent.
        /// </summary>
        private List<string> _uploadGuidList = new List<string>();

        /// <summary>
        /// Starts from CommonUtils.GetLastBIServer and is updated on each send attempt, including
        /// fallback attempts.
        /// </summary>
        public static int LastBIServer { get; set; }

        /// <summary>
        /// For example, isDebug true with version 3 gives "4.0_D", and the defaults give "4.0a". A
        /// non-empty ClientTrackID from the context replaces the built-in track ID.
        /// </summary>
        internal PayloadUploader(bool isDebug = false, int version = 2)
        {
            _Aespkey = CommonUtils.GetBIConfigValue("aespkey", _Aespkey);
            if (!string.IsNullOrEmpty(BusinessIntelligenceUploader.Context.ClientTrackID))
            {
                _trackID = BusinessIntelligenceUploader.Context.ClientTrackID;
            }

            if (version == 3)
            {
                _trackProtocolVer = "4.0";
            }
            else
            {
                _trackProtocolVer = "4.0a";
            }

            if (isDebug)
            {
                _trackProtocolVer += "_D";
            }
        }

		static PayloadUploader()
		{
			//Create a default singelton Httpclient;
			_singleHttpClient = new HttpClient();

            ServicePointManager.DefaultConnectionLimit = 10;
			ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol;

			//Decode service links
			string cnLinkKey = "n3aNQh0uPbRe2GukXKF14pk9sNGsec7EwcXTy8nHWWnm1gJ+o225jywYBbYDClxF9RYler2Q5ptc/t5NeXvjw20ygJQ9Tg/JsZYBdHEjxt8=";
			// Each endpoint string can be overridden by a config entry before CryptoURLHelper
			// decodes it.
			cnLinkKey = CommonUtils.GetBIConfigValue("cnlinkkey", cnLinkKey);
			string wwLinkKey = "n3aNQh0uPbRe2GukXKF14pk9sNGsec7EwcXTy8nHWWnbTyPss4AB5Y5me4xDx9Gp+ZwQWtcnW9SVdwwNIYGlKF07qJ716KNjeUjTpndMq24=";
			wwLinkKey = CommonUtils.GetBIConfigValue("wwlinkkey", wwLinkKey);
			using (var urlConverter = new CryptoURLHelper())
			{
				_destination = urlConverter.GetCode(wwLinkKey);
				_destinationCN = urlConverter.GetCode(cnLinkKey);
			}

            LastBIServer = CommonUtils.GetLastBIServer();

            // Every post is limited to 60 seconds. A timeout surfaces as an exception in
            // SendSingleHttpClientPost.
            _singleHttpClient.Timeout = TimeSpan.FromSeconds(60);
		}

        /// <summary>
        /// Returns Fail when validation rejects the report, and in that case also removes the
        /// record file or rows. Returns SendFail on any exception, otherwise the posting result. An
        /// explicit trackid takes precedence over the instance track ID.
        /// </summary>
        internal BIUploadStatus SendBIPayLoad(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload, string recordFile, string trackid = "")
        {            
            try
            {
                string aesOutkey = string.Empty;

                BITrackingClientReportData uploadPayload = new BITrackingClientReportData(1);
                uploadPayload.Track_ID = string.IsNullOrEmpty(trackid) ? _trackID : trackid;

                if (recordFile.Contains(SqliteHelper.BIDB))
                {
                    // Must run before RemoveFile can delete SQLite rows. It also blanks each
                    // event's GUID, so GUIDs are not part of the uploaded report.
                    _uploadGuidList = Payload2GuidList(payload);
                }

                // ValidateBI strips the two-character checksum from Track_ID, so from here on the
                // report carries the bare ID.
                if (!ValidateBI(uploadPayload))
                {
                    try { RemoveFile(recordFile); }
                    catch(Exception e) { BILog.LogCritical(_className, $"[ValidateBI] Exception while remove: {e.ToString()}"); }
                    return BIUploadStatus.Fail;
                }

                FilterAbnormalBI(payload);
                ConfigUtils.FilterBlacklist(payload);

                //Generate Code;
                string hashSource = string.Empty;
                uploadPayload.Track_ProtocolVer = _trackProtocolVer;
                uploadPayload.Track_Serial_Count = BusinessIntelligenceUploader.Context.TrackSerialCount;
                uploadPayload.Client_utcDateTime = System.IO.File.GetLastWriteTimeUtc(recordFile);
                uploadPayload.SerialNumber = "n/a";// Serial number will be sent only after confirm with cloud team
                uploadPayload.Client_RandomUUID = BusinessIntelligenceUploader.Context.ClientRandomUUID;
                uploadPayload.Client_DeviceModel = BusinessIntelligenceUploader.Context.ClientDeviceModel;
                uploadPayload.Client_DeviceProductType = BusinessIntelligenceUploader.Context.ClientDeviceProductType;
                uploadPayload.Client_CallerAppName = BusinessIntelligenceUploader.Context.ClientCallerAppName;
                uploadPayload.Client_ManufacturingDate = BusinessIntelligenceUploader.Context.ClientManufacturingDate;
                // The dictionary is filtered in place above, so only events that survived
                // filtering reach the report.
                uploadPayload.BITrackingEventGroups = payload.Select(kvp => new BITrackingEventConfigSet(kvp.Key, kvp.Value.Client_Events)).ToList();
                // The hash input uses the record file's last write time, so re-sending an
                // unchanged file reproduces the same Code.
                uploadPayload.Code = GetSha256HashCode(uploadPayload.SerialNumber, uploadPayload.Client_RandomUUID, uploadPayload.Client_CallerAppName, uploadPayload.Client_utcDateTime, out hashSource);
                uploadPayload.Code2 = ConfigUtils.ControlConfig.ConfigVersion.ToString();
                uploadPayload.Code3 = BusinessIntelligenceUploader.Context.CheckCode;

                //Encrypt
                using (var urlConverter = new CryptoURLHelper())
                {
                    aesOutkey = urlConverter.GetCode(_Aespkey);
                    _enReport = new BITrackingClientEncryptedData(1);
                    _enReport.Track_ID = uploadPayload.Track_ID;
                    _enReport.Track_ProtocolVer = uploadPayload.Track_ProtocolVer;
                    // The signature hash covers the serialized report, so every report field must
                    // be set before this line. The package below is serialized from the same
                    // object.
                    _enReport.Code = urlConverter.RSAEncrypt(aesOutkey, GetSha256HashForSign(uploadPayload));
                    _enReport.Package = Convert.ToBase64String(ProtobufSerializer.PBSerialize(uploadPayload));
                }
                aesOutkey = "";

                return SendSingleHttpClientPost(recordFile);
            }
            catch (Exception ex)
            {
                BILog.LogCritical(_className, "[SendBIPayLoad] Exception2: " + ex.ToString());
            }

            return BIUploadStatus.SendFail;
        }

        /// <summary>
        /// SN : Serial Number
        /// UUID : Device UUID
        /// Client : Client Caller Name
        /// hashSource : source string of the hash
        /// return : hash data code
        /// </summary>        
        private byte[] GetSha256HashCode(string SN, string UUID, string Caller, DateTime Time, out string hashSource)
		{
            byte[] outbytes = null;
            hashSource = string.Empty;
            try
            {
                // The escaped slashes keep a literal '/' whatever the culture's date separator is,
                // and the time part uses colons throughout, including before the milliseconds.
                string tmpCode = SN + UUID + Caller + Time.ToString("MM\\/dd\\/yyyy HH:mm:ss:fff");                

                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                byte[] bytes = Encoding.UTF8.GetBytes(tmpCode);
                outbytes = sha256.ComputeHash(bytes);
                hashSource = tmpCode;
            }
            catch (Exception)
            {
            }
            return outbytes;
        }

        /// <summary>
        /// Builds a Base64 SHA-256 over the track ID, serial, model, UUID, caller and a compact
        /// yyyyMMddHHmmssfff time. Returns an empty string on any error.
        /// </summary>
        private string GetSha256HashCodeV2(string TrackID, string SN, string Model, string UUID, string Caller, DateTime Time)
        {
            string code = string.Empty;
            try
            {
                string tmpCode = TrackID + SN + Model + UUID + Caller + Time.ToString("yyyyMMddHHmmssfff");

                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                byte[] bytes = Encoding.UTF8.GetBytes(tmpCode);
                code = Convert.ToBase64String(sha256.ComputeHash(bytes));
            }
            catch (Exception)
            {
            }
            return code;
        }

		private BIUploadStatus SendSingleHttpClientPost(string recordFile)
		{
			BIUploadStatus uploadStatus = BIUploadStatus.SendFail;
            // A null buffer skips sending and returns SendFail.
            byte[] reportBuf = ProtoBuffer.ProtoSerialize(_enReport);

			if (reportBuf != null)
			{
                try
				{
                    string dbiURL = string.Empty;
                    // China is chosen only when the region is "CN" and the time zone is China
                    // Standard Time. Everything else goes to the worldwide endpoint.
                    _biServerType = GetBIServerType(CommonUtils.GetSystemRegion(), CommonUtils.GetSystemTimeZone());
                    if (_biServerType == (int)BIServerType.China)
                    {
                        dbiURL = _destinationCN;
                    }
                    else
                    {
                        dbiURL = _destination;
                    }
                    LastBIServer = _biServerType;

                    uploadStatus = SendBIRequest(dbiURL, reportBuf, recordFile);
                    // A non-success HTTP status returns here as SendFail without trying the
                    // fallback. Only an exception, such as a network failure, timeout or the
                    // AggregateException from .Result, reaches the fallback logic below.
                    return uploadStatus;
				}
				catch (Exception ex)
				{
                    BILog.LogCritical(_className, "[SendSingleHttpClientPost] Exception: " + ex.ToString());
					uploadStatus = BIUploadStatus.SendFail;
				}

                //If the WW server failed, fall back to the CN server in the following cases:
                //If autotimezone flag is on, the CN time zone is enough.
                //If autotimezone flag is off, the CN time zone is required, the WW test site must be unreachable
                //and the MS site must answer with a CN response.
                bool bNeedCNServer = false;
                if (_biServerType == (int)BIServerType.WW)
                {
                    if(CommonUtils.GetSystemAutoTimezoneFlag())
                    {
                        if(CommonUtils.GetSystemTimeZone() == _cnTimeZoneName)
                        {
                            bNeedCNServer = true;
                        }
                    }
                    else if(CommonUtils.GetSystemTimeZone()==_cnTimeZoneName  && !CommonUtils.TrySendWWSite("https://www.google.com") && CommonUtils.TrySendMSSiteWithCNResp())
                    {
                        bNeedCNServer = true;
                    }
                }                

                if (bNeedCNServer)
                {
                    try
                    {
                        LastBIServer = (int)BIServerType.China;
                        uploadStatus = SendBIRequest(_destinationCN, reportBuf, recordFile);
                        return uploadStatus;
                    }
                    catch (Exception ex)
                    {
                        BILog.LogCritical(_className, "[SendSingleHttpClientPost] Exception: " + ex.ToString());
                        uploadStatus = BIUploadStatus.SendFail;
                    }
                }
            }
			else
			{
				BILog.Log(_className, $"[SendSingleHttpClientPost] SendSingleHttpClientPost reportBuf is NULL!");
			}
			return uploadStatus;
		}

		private BIUploadStatus SendBIRequest(string dbiURL, byte[] reportBuf, string recordFile)
		{
			BIUploadStatus uploadStatus = BIUploadStatus.SendFail;

			HttpContent content = new ByteArrayContent(reportBuf);
			content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");

			// Blocks on the async call. Network errors and timeouts throw from here to the caller.
			var response = _singleHttpClient.PostAsync(dbiURL, content).Result;
			if (response.IsSuccessStatusCode)
			{				
                // A response body that cannot be parsed, or that deserializes to null, only skips
                // the config update. The upload still counts as Success and the record is removed.
                var responseString = response.Content.ReadAsStringAsync().Result; //need wait unitl response
                try
                {
                    var controlCodeDtoResult = JsonSerializer.DeserializeJSon<ControlCodeDto>(responseString);
                    if (controlCodeDtoResult != null)
                    {
                        ConfigUtils.UpdateConfig(controlCodeDtoResult);
                    }
                }
                catch (Exception ex) { BILog.Log(_className, $"[SendBI] Update Config failed:" + ex.ToString()); }

				RemoveFile(recordFile);
				BILog.Log(_className, "[SendBI] Send FileItem and deleted: " + recordFile);
				uploadStatus = BIUploadStatus.Success;
			}
			else
			{
				BILog.Log(_className, $"[SendBI] HTTP Send FileItem: {recordFile} failed");
			}
			return uploadStatus;
		}

        /// <summary>
        /// SQLite paths delete the rows whose GUIDs were collected in SendBIPayLoad; other paths
        /// delete the whole file. Errors are logged and not rethrown.
        /// </summary>
        private void RemoveFile(string fn)
        {
            try
            {
                if (fn.Contains(SqliteHelper.BIDB))
                {
                    SqliteHelper sqlite = new SqliteHelper();
                    sqlite.DeleteSQLiteRecordByGuid(_uploadGuidList, fn);
                }
                else
                {
                    System.IO.File.Delete(fn);
                }
            }
            catch (Exception ex) { BILog.LogCritical(_className, "[RemoveFile] Exception: " + ex.ToString()); }
        }

        //Upload internal guid need erase in SQLite
        public List<string> Payload2GuidList(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            // Duplicate GUIDs are kept as they appear, in dictionary value order.
            List<string> guids = new List<string>();
            foreach (var configset in payload.Values)
            {
                foreach (var eventData in configset.Client_Events)
                {
                    guids.Add(eventData.GUID);
                    eventData.GUID = string.Empty;
                }
            }
            return guids;
        }

        //Only CN user with CN zone setting can use CN server. Otherwise always use WW server.
        private static int GetBIServerType(string region, string timeZoneType)
        {
            // Both comparisons are exact and case-sensitive.
            if (region == "CN" && timeZoneType == _cnTimeZoneName)
                return (int)BIServerType.China;
            else
                return (int)BIServerType.WW;
        }

        private bool ValidateBI(BITrackingClientReportData uploadPayload)
        {
            if (!ValidateDeviceInfo())
            {
                return false;
            }

            //Parser TrackID
            SimpleCheckSum scs = new SimpleCheckSum();
            string outTrackID;
            // Track_ID must start with two hex digits equal to the byte sum of the rest. A shorter
            // or null ID throws here, and SendBIPayLoad turns that into SendFail.
            if (!scs.ValidateCheckSumString(uploadPayload.Track_ID, out outTrackID))
            {
                BILog.Log(_className, $"[ValidateBI] TrackID checksum failed");
                return false;
            }
            uploadPayload.Track_ID = outTrackID;

            //Validate TrackID
            if(!ConfigUtils.ValidateBIByConfig(outTrackID, BusinessIntelligenceUploader.Context.ClientDeviceModel))
            {
                return false;
            }
            return true;
        }

        private bool ValidateDeviceInfo()
        {
            try
            {
                // The UUID must be non-blank and at most DEVICE_UUID_LEN long. A null model throws
                // on Length below and is reported as invalid.
                if (string.IsNullOrWhiteSpace(BusinessIntelligenceUploader.Context.ClientRandomUUID) || (BusinessIntelligenceUploader.Context.ClientRandomUUID.Length > CommonUtils.DEVICE_UUID_LEN))
                {
                    BILog.Log(_className, $"[ValidateDeviceInfo] Invalid DeviceUUID: {BusinessIntelligenceUploader.Context.ClientRandomUUID}");
                    return false;
                }
                if (BusinessIntelligenceUploader.Context.ClientDeviceModel.Length > CommonUtils.MODEL_LEN)
                {
                    BILog.Log(_className, $"[ValidateDeviceInfo] Invalid Model: {BusinessIntelligenceUploader.Context.ClientDeviceModel}");
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            
            return true;
        }

        // remove all invalid statistics
        private void FilterAbnormalBI(Dictionary<BITrackingEventConfigSet, BITrackingEventConfigSet> payload)
        {
            // Keys are collected here and removed after the loop, because removing from a
            // dictionary while enumerating its keys throws. Changing the value's event list inside
            // the loop does not alter the dictionary.
            List<BITrackingEventConfigSet> invalidEventSet = new List<BITrackingEventConfigSet>();

            foreach (var key in payload.Keys)
            {
                var set = payload[key];
                // A whole set is dropped when its OS version is empty or longer than
                // OS_VERSION_LEN.
                if (string.IsNullOrEmpty(key.CallerOSVersion) || key.CallerOSVersion.Length > CommonUtils.OS_VERSION_LEN)
                {
                    invalidEventSet.Add(key);
                    continue;
                }

                var needRemoveData = new List<BITrackingEventDataSet>();
                foreach (var data in set.Client_Events)
                {
                    // An event is dropped for an empty or over-long category, or when action,
                    // subject or page is zero. A set left with no events is dropped too.
                    if (string.IsNullOrEmpty(data.EventCategory) || data.EventCategory.Length > CommonUtils.CATEGORY_LEN || data.EventAction == 0 || data.EventSubject == 0 || data.EventPage == 0)
                    {
                        needRemoveData.Add(data);
                    }
                }

                set.Client_Events.RemoveAll(e => needRemoveData.Contains(e));

                if (set.Client_Events.Count == 0)
                {
                    invalidEventSet.Add(key);
                }
            }

            foreach (var invalidKey in invalidEventSet)
            {
                payload.Remove(invalidKey);
            }
        }

        private string GetSha256HashForSign(BITrackingClientReportData report)
        {
            string base64code = string.Empty;
            try
            {
                //SHA256-hash of Serialization of BITrackingClientReportData(.proto file) in byte arrau. Then for transport in Packge (string).
                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                // Returns the Base64 SHA-256 of the serialized report, or an empty string if
                // serialization or hashing throws.
                base64code = Convert.ToBase64String(sha256.ComputeHash(ProtobufSerializer.PBSerialize(report)));
            }
            catch (Exception)
            {

            }
            return base64code;
        }
       
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
