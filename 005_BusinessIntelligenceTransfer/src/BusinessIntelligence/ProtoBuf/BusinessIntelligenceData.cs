using System;
using System.Collections.Generic;
using System.Reflection;
using ProtoBuf;

namespace BusinessIntelligence.ProtoBuf
{
    [global::ProtoBuf.ProtoContract]
    public class BITrackingEventDataSet
    {
        #region operator
        public static bool operator ==(BITrackingEventDataSet x, BITrackingEventDataSet y)
        {
            bool isEqual = false;

            if ((object)x == null || (object)y == null)
            {
                return ((object)x == (object)y);
            }

            // basic infomation comparing
            if (x.EventSubject == y.EventSubject
                && x.EventCategory == y.EventCategory
                && x.EventAppID == y.EventAppID
                && x.EventAction == y.EventAction
                && x.EventLabel == y.EventLabel
                && x.EventPage == y.EventPage)
            {
                isEqual = true;
            }

            return isEqual;
        }
        public static bool operator !=(BITrackingEventDataSet x, BITrackingEventDataSet y)
        {
            bool isNotEqual = false;

            if ((object)x == null || (object)y == null)
            {
                return ((object)x != (object)y);
            }

            // basic infomation comparing
            if (x.EventSubject != y.EventSubject
                || x.EventCategory != y.EventCategory
                || x.EventAppID != y.EventAppID
                || x.EventAction != y.EventAction
                || x.EventLabel != y.EventLabel
                || x.EventPage != y.EventPage)
            {
                isNotEqual = true;
            }

            return isNotEqual;
        }

        public override bool Equals(object obj)
        {
            bool isEqual = false;

            if (obj == null)
            { return isEqual; }

            BITrackingEventDataSet compareWith = obj as BITrackingEventDataSet;
            if ((object)compareWith == null)
            { return isEqual; }

            if (EventSubject == compareWith.EventSubject
                && EventCategory == compareWith.EventCategory
                && EventAppID == compareWith.EventAppID
                && EventAction == compareWith.EventAction
                && EventLabel == compareWith.EventLabel
                && EventPage == compareWith.EventPage)
            {
                isEqual = true;
            }

            return isEqual;
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            foreach (var field in typeof(BITrackingEventDataSet).GetFields())
            {
                hashCode ^= field.GetHashCode();
            }
            return hashCode;
        }
        #endregion

        /// <summary>
        /// [Required] Event subject ID,
        ///The subject code identify the utility/driver/tool category for data uploader.
        ///Value = 9 (Feedback)
        /// </summary>
        [ProtoMember(1)]
        public int EventSubject { get; set; }
        /// <summary>
        /// [Optional] Event category is a classification info provide by data uploader.
        /// </summary>
        [ProtoMember(2)]
        public string EventCategory { get; set; }
        /// <summary>
        /// [Required] Event App ID is the unique ID given by system.
        ///The subject code identify the utility/driver/tool category for data uploader.
        /// </summary>
        [ProtoMember(3)]
        public int EventAppID { get; set; }
        /// <summary>
        /// [Required] Event action ID identify the event action.
        ///The action code identify the internal program action/function for data uploader.
        ///Value = 1 (OnLoad)
        /// </summary>
        [ProtoMember(4)]
        public int EventAction { get; set; }
        /// <summary>
        /// [Optional] Event page ID identify the event page.
        /// </summary>
        [ProtoMember(5)]
        public int EventPage { get; set; }
        /// <summary>
        /// [Required] Counts of each BI item.
        /// </summary>
        [ProtoMember(6)]
        public int EventCount { get; set; }
        /// <summary>
        /// [OPTIONAL] Label string of event action.
        ///It is used for subject with artifical data uploader.
        /// </summary>
        [ProtoMember(7)]
        public string EventLabel { get; set; }
        /// <summary>
        /// format version,current is 3, not used for ASM 1.6/ASH 2.7 or above
        /// </summary>
        [ProtoMember(8)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// unique ID per protobuf, not used for ASM 1.6/ASH 2.7 or above
        /// </summary>
        [ProtoMember(9)]
        public string GUID { get; set; }
        /// <summary>
        /// client time for each BITrackingEventDataSet
        /// not used for ASM 1.6/ASH 2.7 or above
        /// </summary>
        [ProtoMember(10)]
        public DateTime EventClientTime { get; set; }
        /// <summary>
        /// Reserved for internal usage only.
        /// </summary>
        [ProtoMember(11)]
        public string Reserved { get; set; }
        /// <summary>
        /// BITrackingEventDataSet constructor
        /// </summary>
        public BITrackingEventDataSet()
        {
            myFormatVer = 3;
            GUID = string.Empty;
            EventClientTime = new DateTime(1900, 1, 1);
            Reserved = string.Empty;
        }
    }

    [global::ProtoBuf.ProtoContract]
    public class BITrackingEventConfigSet
    {
        #region operator
        public static bool operator ==(BITrackingEventConfigSet x, BITrackingEventConfigSet y)
        {
            bool isEqual = false;

            if ((object)x == null || (object)y == null)
            {
                return ((object)x == (object)y);
            }

            // basic infomation comparing
            if (x.UI_Language == y.UI_Language
                && x.UAP_Version == y.UAP_Version
                && x.Service_Version == y.Service_Version
                && x.CallerOSVersion == y.CallerOSVersion)
            {
                isEqual = true;
            }

            return isEqual;
        }
        public static bool operator !=(BITrackingEventConfigSet x, BITrackingEventConfigSet y)
        {
            bool isNotEqual = false;

            if ((object)x == null || (object)y == null)
            {
                return ((object)x != (object)y);
            }

            // basic infomation comparing
            if (x.UI_Language != y.UI_Language
                || x.UAP_Version != y.UAP_Version
                || x.Service_Version != y.Service_Version
                || x.CallerOSVersion != y.CallerOSVersion)
            {
                isNotEqual = true;
            }

            return isNotEqual;
        }

        public override bool Equals(object obj)
        {
            bool isEqual = false;

            if (obj == null)
            { return isEqual; }

            BITrackingEventConfigSet compareWith = obj as BITrackingEventConfigSet;
            if ((object)compareWith == null)
            { return isEqual; }

            if (UI_Language == compareWith.UI_Language
                && UAP_Version == compareWith.UAP_Version
                && Service_Version == compareWith.Service_Version
                && CallerOSVersion == compareWith.CallerOSVersion)
            {
                isEqual = true;
            }

            return isEqual;
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            foreach (var field in typeof(BITrackingEventConfigSet).GetFields())
            {
                hashCode ^= field.GetHashCode();
            }
            return hashCode;
        }
        #endregion
        /// <summary>
        /// [Optional] language in system UI.
        /// </summary>
        [ProtoMember(1)]
        public string UI_Language { get; set; }
        /// <summary>
        /// [Optional] version of caller program.
        /// </summary>
        [ProtoMember(2)]
        public string UAP_Version { get; set; }
        /// <summary>
        /// [Optional] UAP program service version.
        /// </summary>
        [ProtoMember(3)]
        public string Service_Version { get; set; }
        /// <summary>
        /// [Optional] version of caller OS version.
        /// </summary>
        [ProtoMember(4)]
        public string CallerOSVersion { get; set; }

        /// <summary>
        /// [Required] List of client BI event object.
        /// </summary>
        [ProtoMember(5)]
        public List<BITrackingEventDataSet> Client_Events { get; set; }

        /// <summary>
        /// not used for ASM 1.6/ASH 2.7 or above
        /// </summary>
        [ProtoMember(6)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// BITrackingEventConfigSet constructor
        /// </summary>
        public BITrackingEventConfigSet()
        {
            Client_Events = new List<BITrackingEventDataSet>();
            UI_Language = string.Empty;
            UAP_Version = string.Empty;
            Service_Version = string.Empty;
            CallerOSVersion = string.Empty;
            myFormatVer = 1;
        }
        /// <summary>
        /// BITrackingEventConfigSet override constructor
        /// </summary>
        /// <param name="source">Source data</param>
        /// <param name="eventDatas">List of event data</param>
        public BITrackingEventConfigSet(BITrackingEventConfigSet source, List<BITrackingEventDataSet> eventDatas)
        {
            UI_Language = source.UI_Language;
            UAP_Version = source.UAP_Version;
            Service_Version = source.Service_Version;
            CallerOSVersion = source.CallerOSVersion;
            Client_Events = eventDatas;
            myFormatVer = 1;
        }
    }

    [global::ProtoBuf.ProtoContract]
    public class BITrackingClientReportData
    {
        /// <summary>
        /// [Required]Server assigned Track ID
        /// </summary>
        [ProtoMember(1)]
        public string Track_ID { get; set; }
        /// <summary>
        /// [Required]Tracking protocol version of the request.
        /// </summary>
        [ProtoMember(2)]
        public string Track_ProtocolVer { get; set; }
        /// <summary>
        /// [Required]Track ID serial count; 
        /// the format contain 10 digits. Before the server assigned the Track ID, 
        /// the serial count will start from 1.
        /// </summary>
        [ProtoMember(3)]
        public long Track_Serial_Count { get; set; }
        /// <summary>
        /// [Optional]UAP program system time
        /// </summary>
        [ProtoMember(4)]
        public DateTime Client_utcDateTime { get; set; }
        /// <summary>
        /// [Optional]System serial number
        /// </summary>
        [ProtoMember(5)]
        public string SerialNumber { get; set; }
        /// <summary>
        /// [Optional]UAP program unique identifier number
        /// </summary>
        [ProtoMember(6)]
        public string Client_RandomUUID { get; set; }
        /// <summary>
        /// [Optional]Device Model Name
        /// </summary>
        [ProtoMember(7)]
        public string Client_DeviceModel { get; set; }
        /// <summary>
        /// [Optional]Device Product Type
        /// </summary>
        [ProtoMember(8)]
        public int Client_DeviceProductType { get; set; }
        /// <summary>
        /// [Required]Caller software name
        /// </summary>
        [ProtoMember(9)]
        public string Client_CallerAppName { get; set; }
        /// <summary>
        /// [Optional]Device Manufacturing date
        /// </summary>
        [ProtoMember(10)]
        public DateTime Client_ManufacturingDate { get; set; }
        /// <summary>
        /// [Optional]List of event data group by configuration segment
        /// </summary>
        [ProtoMember(11)]
        public List<BITrackingEventConfigSet> BITrackingEventGroups { get; set; }
        /// <summary>
        /// not used for ASM 1.6/ASH 2.7 or above
        /// </summary>
        [ProtoMember(12)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// [Required]Data verification code
        /// </summary>
        [ProtoMember(13)]
        public byte[] Code { get; set; }
        /// <summary>
        /// [Optional]Reserved for BRIVERIA internal usage
        /// </summary>
        [ProtoMember(14)]
        public string Code2 { get; set; }
        /// <summary>
        /// [Optional]Reserved for BRIVERIA internal usage
        /// </summary>
        [ProtoMember(15)]
        public string Code3 { get; set; }


        public void BITrackingClientReportData_base()
        {
            BITrackingEventGroups = new List<BITrackingEventConfigSet>();
            Client_ManufacturingDate = new DateTime(1900, 1, 1);
            Client_RandomUUID = "n/a";
            Client_DeviceModel = string.Empty;
            Client_DeviceProductType = 0;
            Code2 = string.Empty;
            Code3 = string.Empty;
        }
        /// <summary>
        /// BITrackingClientReportData default constructor
        /// </summary>
        public BITrackingClientReportData()
        {
            BITrackingClientReportData_base();
            myFormatVer = -1;
        }

        /// <summary>
        /// The constructor for ProtoBuf internal usage, frame version = 2
        /// </summary>
        /// <param name="forSerialize">If you set non-zero for this variable,
        /// this counstructor will create new instance with initialize version 2 content... etc.</param>
        public BITrackingClientReportData(int forSerialize)
        {
            BITrackingClientReportData_base();
            myFormatVer = 2;
        }
    }

    [global::ProtoBuf.ProtoContract]
    public class BITrackingClientEncryptedData
    {
        /// <summary>
        /// [Required]Server assigned Track ID
        /// </summary>
        [ProtoMember(1)]
        public string Track_ID { get; set; }
        /// <summary>
        /// [Required]Tracking protocol version of the request.
        /// </summary>
        [ProtoMember(2)]
        public string Track_ProtocolVer { get; set; }
        /// <summary>
        /// [Required]Data verification code
        /// The field is used to verify if the message is sent by a known customer and not modified during transmission. 
        /// </summary>
        [ProtoMember(3)]
        public string Code { get; set; }
        /// <summary>
        /// [Required]encrypt2 data
        /// </summary>
        [ProtoMember(4)]
        public string Package { get; set; }
        /// <summary>
        /// not user for ASM 1.6 or above
        /// </summary>
        [ProtoMember(5)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// BITrackingClientEncryptedData default constructor
        /// </summary>
        public BITrackingClientEncryptedData()
        {
            Code = string.Empty;
            myFormatVer = -1;
        }

        /// <summary>
        /// The constructor for ProtoBuf internal usage, frame version = 1
        /// </summary>
        /// <param name="forSerialize">If you set non-zero for this variable,
        /// this counstructor will create new instance with initialize version 1 content... etc.</param>
        public BITrackingClientEncryptedData(int forSerialize)
        {
            Code = string.Empty;
            myFormatVer = 1;
        }
    }
}
