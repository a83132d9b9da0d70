using System;

namespace ZACommandWrapper.Connectivity
{
    public enum ZaResult
    {
        kOK = 0,
        OK = kOK,
    }

    [Flags]
    public enum ClientCapability
    {
        Support = 0x01,
        WakeOnLan = 0x02,
        WakeOnLanWNS = 0x04,
        RemoteDesktop = 0x08,
        RemoteLoginAllowed = 0x10,
        AllowNoPasswordRDP = 0x20,
        RDP_SUPPORT_LOGIN_ALLOWED = RemoteLoginAllowed,
        RDP_SUPPORT_NO_PASSWORD_ALLOWED = AllowNoPasswordRDP,
    }

    public enum WakeOnLinkSetting : uint
    {
        kWakeOnLanS3 = (uint)ClientCapability.WakeOnLan,
    }

    public enum SleepMode
    {
        InvalidMode,
        kSleepS0,
        Hibernate,
    }

    public enum RegisterResult
    {
        InternelError = -1,
        ServerERR = -2,
        ZAServerRegFail = -3,
    }

    public enum CheckAuthorizationResult
    {
        Unknown = -1,
        InvalidStatus = -2,
        NotReady = -3,
    }

    public enum AppType
    {
        DESKTOP,
        RDP,
    }

    public enum BindingCommandType
    {
    }

    public enum BindingResponseType
    {
        Success,
    }

    public enum MappingCommandType
    {
    }

    public enum QRAction
    {
    }

    public enum NotificationType
    {
        ToastV1,
    }

    public enum NotificationResult
    {
        Ok,
    }

    public enum SignalingReqCmd
    {
        SETUP,
    }

    public enum Recorder
    {
        CLIENT,
    }

    public enum STUN_NatType : byte
    {
        Unknow = 0xFF,
        StunTypeUnknown = Unknow,
    }

    public static class Fail
    {
        public const byte NoP2PIP = 0x01;
        public const byte NoSTUN = 0x02;
        public const byte Exception = 0x80;
        public const byte EXCEPTION = Exception;
    }

    public static class RdpProxyMsgType
    {
        public const uint Request = 1;
        public const uint Response = 2;
        public const uint UpdateAck = 3;
    }

    public enum RdpProxyCtrlCode : uint
    {
        CloseConversation,
        CloseProxy,
        LoginSuccess,
    }

    public enum RdpProxyResultCode : uint
    {
        None,
        Succeed,
        Failure,
        Error,
        Unsupported,
    }
}

namespace ZACommandWrapper.Connectivity.Util
{
    public enum CmdFunc
    {
        kCreateKnock,
    }

    public enum D0i3Behavior
    {
        kRtkWiFiConf = 2,
        kRtkEthConf = 3,
    }
}
