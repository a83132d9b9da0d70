/*
 * Holds one process-wide set of client identity values and a running serial counter for BI
 * reports, built lazily on first use of Context. Init fills the identity fields and derives the
 * check code from the serial number and UUID. It has to run before CreateBIUploadManager or any
 * reader of those values, because until then the serial number and track ID are null.
 */
using BusinessIntelligence.ProtoBuf;
using BusinessIntelligenceTransfer.Statistics;
using TellaVik.Statistics.ControlConfig;
using BusinessIntelligenceTransfer.Uploader;
using System;
using Dapper;

namespace BusinessIntelligenceTransfer
{
    public sealed class BusinessIntelligenceUploader
    {
        private object _serialCountLock = new object();
        private string _clientRandomUUID;
        private string _clientDeviceModel;
        private int _clientDeviceProductType;
        private DateTime _clientManufacturingDate;
        private string _clientCallerAppName;
        private string _clientSerialNumber;
        private string _checkCode;
        private string _TrackID;
        private long _trackSerialCount;

        public static BusinessIntelligenceUploader Context
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        private BusinessIntelligenceUploader()
        {
            _clientRandomUUID = string.Empty;
            _clientDeviceModel = string.Empty;
            _clientDeviceProductType = 0;
            _clientManufacturingDate = new DateTime(1900, 01, 01);
            _clientCallerAppName = "BriveriaSoftwareManager";
            _trackSerialCount = 1;
            _checkCode = string.Empty;
        }

        public void Init(string TrackID, string UUID, string SerialNumber, string DeviceModel, int ProductType, DateTime ManufacturingDate)
        {
            _TrackID = TrackID;
            _clientRandomUUID = UUID;
            _clientDeviceModel = DeviceModel;
            _clientDeviceProductType = ProductType;
            _clientManufacturingDate = ManufacturingDate;
            _clientSerialNumber = SerialNumber;
            // The check code is computed only here, from the values at this moment. Setting
            // ClientSerialNumber later does not recompute it.
            _checkCode = CommonUtils.BuildCheckCode(_clientSerialNumber, _clientRandomUUID);
        }

        public BIUploadManager CreateBIUploadManager(bool isDebugBI = false)
        {
            // Passes the serial number stored by Init, or null if Init has not run.
            return new BIUploadManager(_clientSerialNumber, isDebugBI);
        }

        public string ClientRandomUUID { get { return _clientRandomUUID; } }
        public string ClientDeviceModel { get { return _clientDeviceModel; } }
        public int ClientDeviceProductType { get { return _clientDeviceProductType; } }
        public DateTime ClientManufacturingDate { get { return _clientManufacturingDate; } }
        public string ClientCallerAppName { set { _clientCallerAppName = value; } get { return _clientCallerAppName; } }
        public string ClientSerialNumber { set { _clientSerialNumber = value; } get { return _clientSerialNumber; } }
        public string CheckCode { set { _checkCode = value; } get { return _checkCode; } }

        public long TrackSerialCount
        {
            get
            {
                lock (_serialCountLock)
                {
                    // Post-increment: the first read returns 1, the next 2, and so on. Every read
                    // uses up a number, so read it once per report.
                    return _trackSerialCount++;
                }
            }
        }

        public string ClientTrackID { get { return _TrackID; } set { _TrackID = value; } }

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls to Context still build
        /// only one instance.
        /// </summary>
        static Lazy<BusinessIntelligenceUploader> LazyInstance = new Lazy<BusinessIntelligenceUploader>(() => new BusinessIntelligenceUploader());


    }


}
