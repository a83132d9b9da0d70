using System;
using System.Net.NetworkInformation;

namespace ZACommandWrapper.Connectivity
{
    public class LinkRequest
    {
        public LinkRequest(string linkName)
        {
            LinkName = linkName;
        }

        public string LinkName { get; set; }
    }

    public class ZaResponse
    {
        public ZaResult result { get; set; }
    }

    public class DeviceRequest
    {
        public string Cus_id { get; set; }
        public string Device_id { get; set; }
        public int appType { get; set; }
    }

    public class BindingRequest : DeviceRequest
    {
        public BindingCommandType BindingReqType { get; set; }
        public Guid Uuid { get; set; }
    }

    public class BindingResponse
    {
        public BindingResponseType Result { get; set; }
        public Guid Uuid { get; set; }
        public string VerificationCode { get; set; }
    }

    public class QueryBindingInfoRequest : DeviceRequest
    {
        public string VerificationCode { get; set; }
    }

    public class QueryBindingInfoResponse
    {
        public BindingResponseType Result { get; set; }
    }

    public class MapingRequest : DeviceRequest
    {
        public string Uuid { get; set; }
        public MappingCommandType MappingReqType { get; set; }
    }

    public class MapingResponse
    {
        public int Result { get; set; }
    }

    public class QRCodeRequest
    {
        public string LinkName { get; set; }
        public string SavedPath { get; set; }
        public string FileName { get; set; }
        public QRAction Type { get; set; }
    }

    public class QRCodeResponse
    {
    }

    public class SetCapabilityRequest : LinkRequest
    {
        public SetCapabilityRequest(string linkName, ClientCapability capability) : base(linkName)
        {
            Capability = capability;
        }

        public ClientCapability Capability { get; set; }
    }

    public class SetCapabilityResponse : ZaResponse
    {
    }

    public class LogoutRequest : LinkRequest
    {
        public LogoutRequest(string linkName) : base(linkName)
        {
        }
    }

    public class LogoutResponse : ZaResponse
    {
    }

    public class CheckConnectionAliveRequest : LinkRequest
    {
        public CheckConnectionAliveRequest(string linkName) : base(linkName)
        {
        }
    }

    public class CheckConnectionAliveResponse
    {
        public bool IsAlive { get; set; }
    }

    public class WOWConfigRequest : LinkRequest
    {
        public WOWConfigRequest(string linkName, string wpk, string timestamp, string cardList, string uri, SleepMode mode) : base(linkName)
        {
            Wpk = wpk;
            Timestamp = timestamp;
            CardList = cardList;
            Uri = uri;
            Mode = mode;
        }

        public string Wpk { get; set; }
        public string Timestamp { get; set; }
        public string CardList { get; set; }
        public string Uri { get; set; }
        public SleepMode Mode { get; set; }
    }

    public class WOWConfigResponse : ZaResponse
    {
        public uint WOWCapability { get; set; }
    }

    public class WOWWakeRequest : LinkRequest
    {
        public WOWWakeRequest(string linkName, string uniqueId) : base(linkName)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; set; }
    }

    public class WOWWakeResponse : ZaResponse
    {
    }

    public class WOWVerifyRequest : LinkRequest
    {
        public WOWVerifyRequest(string linkName, string record) : base(linkName)
        {
            Record = record;
        }

        public string Record { get; set; }
    }

    public class WOWVerifyResponse : ZaResponse
    {
    }

    public class NotificationRequest : LinkRequest
    {
        public NotificationRequest(string linkName, string title, string content, NotificationType type) : base(linkName)
        {
            Title = title;
            Content = content;
            Type = type;
        }

        public string Title { get; set; }
        public string Content { get; set; }
        public NotificationType Type { get; set; }
    }

    public class NotificationResponse
    {
        public NotificationResult Result { get; set; }
    }

    public class WebSocketRequest : LinkRequest
    {
        public WebSocketRequest(string linkName) : base(linkName)
        {
        }
    }

    public class WebSocketResponse : ZaResponse
    {
        public string Ticket { get; set; }
        public string ExtensionData { get; set; }
    }

    public class SignalingAddress
    {
        public string PublicIP { get; set; }
        public string PublicPort { get; set; }
        public string LocalIP { get; set; }
        public string LocalPort { get; set; }
    }

    public class SignalingRequest : SignalingAddress
    {
        public SignalingReqCmd RequestCmd { get; set; }
        public string RequestID { get; set; }
        public string RecordID { get; set; }
    }

    public class SignalingResponse : SignalingAddress
    {
        public bool Result { get; set; }
        public string LinkName { get; set; }
        public string Token { get; set; }
        public string SecretKey { get; set; }
        public STUN_NatType NatType { get; set; }
        public byte NICount { get; set; }
        public NetworkInterfaceType NIType { get; set; }
        public byte FailReason { get; set; }
        public string ExceptionReason { get; set; }
    }

    public class SignalingInfo
    {
        public string RecordID { get; set; }
        public Recorder Recorder { get; set; }
    }

    public class DeviceIdentity
    {
        public string UserId { get; set; }
        public string DeviceId { get; set; }
    }

    public class DeviceInfo
    {
        public string LinkName { get; set; }
        public DeviceIdentity DeviceIdentity { get; set; }
    }

    public class P2pApplicationInfo
    {
        public enum AppType
        {
            RemoteDesktop,
            RemoteManager,
        }

        public string LinkName { get; set; }
        public AppType Type { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public long TotalByteIn { get; set; }
        public long TotalByteOut { get; set; }
    }
}
