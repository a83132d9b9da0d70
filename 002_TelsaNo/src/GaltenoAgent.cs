/*
 * Wraps a native remote-agent library so managed code can send it numbered commands with an
 * optional byte payload. Each call to Request opens a fresh native client with InitializeFunc,
 * makes one RpcGaltenoAgentRequest call, logs the outcome, and always closes that client in a
 * finally block. No native handle is kept between calls. SetFilePermissionForAgent turns a path
 * into a NUL-terminated UTF-16 buffer and sends it as command 0x000E. Callers reach a shared
 * instance through Instance, which is created lazily on first access.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno
{
    internal partial class GaltenoAgent : GaltenoLog
    {
        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitializeFunc")]
        private static extern IntPtr InitializeFunc();

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CloseRpcFunc")]
        private static extern long CloseRpcFunc(IntPtr ptr);

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RpcGaltenoAgentRequest")]
        private static extern bool RpcGaltenoAgentRequest(IntPtr ptr, int cmd, int len, IntPtr buf, ref uint result);

        [DllImport("BriveriaLinkRemoteAgentInterface.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ZaCmdFunc")]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string ZaCmdFunc(int cmd, int target, [MarshalAs(UnmanagedType.BStr)] string request);

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first calls to Instance
        /// still build only one GaltenoAgent.
        /// </summary>
        private static readonly Lazy<GaltenoAgent> LazyInstance = new Lazy<GaltenoAgent>(() => new GaltenoAgent());

        public static GaltenoAgent Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        public GaltenoAgent()
        {
        }

        /// <summary>
        /// Returns false, with result left at 0, when the client cannot be opened or when the
        /// native call throws. Otherwise it returns the native bool and whatever the native side
        /// wrote into result.
        /// </summary>
        private bool Request(int cmd, ref byte[] buf, out uint result)
        {
            bool r = false;
            result = 0;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = InitializeFunc();
                if (ptr != IntPtr.Zero)
                {
                    if (buf != null)
                    {
                        // The array is pinned so the garbage collector cannot move it while native
                        // code holds its address. The native side gets the length in bytes,
                        // buf.Length.
                        GCHandle gch = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        IntPtr intPtr = IntPtr.Zero;
                        try
                        {
                            intPtr = gch.AddrOfPinnedObject();
                            result = 0;
                            r = RpcGaltenoAgentRequest(ptr, cmd, buf.Length, intPtr, ref result);
                            
                            LogInfo(string.Format("Request cmd[{0}]=({1}, {2})", cmd, r, result));
                        }
                        catch (Exception e)
                        {
                            LogDebug("Exception", e);
                        }
                        finally
                        {
                            // The handle is freed only once an address was obtained, and the array
                            // becomes movable again as soon as the native call returns.
                            if (intPtr != IntPtr.Zero)
                            {
                                gch.Free();
                                intPtr = IntPtr.Zero;
                            }
                        }
                    }
                    else
                    {
                        LogInfo("buf=null");
                        try
                        {
                            result = 0;
                            // With no payload, a zero length and a null pointer are sent, so the
                            // command carries only its number.
                            r = RpcGaltenoAgentRequest(ptr, cmd, 0, IntPtr.Zero, ref result);

                            LogInfo(string.Format("Request cmd[{0}]=({1}, {2})", cmd, r, result));
                        }
                        catch (Exception e)
                        {
                            LogDebug("Exception", e);
                        }
                    }
                }
                else
                {
                    LogInfo("RpcClient == IntPtr.Zero");
                }
            }
            finally
            {
                // Runs on every path, including a native exception, so each opened client is
                // closed exactly once.
                if (ptr != IntPtr.Zero)
                {
                    CloseRpcFunc(ptr);
                    ptr = IntPtr.Zero;
                }
            }
            return r;
        }

        public bool SetFilePermissionForAgent(string path)
        {
            bool ret = false;
            uint result = 0;
            try
            {
                // The trailing '\0' gives native code a terminated wide string. For example,
                // "C:\a" is 4 chars plus NUL, which is 10 bytes sent as len.
                byte[] pathbytes = System.Text.Encoding.Unicode.GetBytes(path + '\0');
                ret = Request(0x000E /* CONST_SLA_SetFilePermissionForAgent */, ref pathbytes, out result);
            }
            catch (Exception e)
            {
                LogDebug("Exception", e);
            }
            return ret;
        }
    }
}
