using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno
{
    public enum POWER_MANAGEMENT_EVENT
    {
        PBT_APMSUSPEND = 0x4,
        PBT_APMRESUMEAUTOMATIC = 0x12
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_CAPABILITIES
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        private byte[] _before;
        [MarshalAs(UnmanagedType.U1)]
        public bool AoAc;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 55)]
        private byte[] _after;
    }
}

namespace BRIVERIA.Galteno.NativeApi
{
    public enum WTS_INFO_CLASS
    {
        WTSConnectState = 8
    }

    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive = 0,
        WTSConnected = 1,
        WTSDisconnected = 4
    }
}
