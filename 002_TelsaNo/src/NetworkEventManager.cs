/*
 * Tracks whether the machine has working internet access and which network adapters report WoW
 * support, behind a lazily created singleton. The constructor snapshots each NIC's id and local
 * address, subscribes to the system NetworkChange events, then runs NetworkChecker once.
 * NetworkChecker rescans adapters from the registry and probes each recognised vendor in its own
 * way: a Realtek registry capability bit, an Intel native DLL call, or the exit code of a Qualcomm
 * tool. It then decides availability from interface traffic plus a ping, raising
 * NetworkChangedEvent only when the value flips. Address changes rerun the check only when a NIC's
 * id/address pair is new.
 */
using BRIVERIA.Galteno.Signaling;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno
{
    internal class NetworkEventManager : GaltenoLog
    {
        /// <summary>
        /// Built on first access through the Lazy below, so that first access runs the
        /// constructor's full scan and ping synchronously.
        /// </summary>
        public static NetworkEventManager Instance { get { return LazyInstance.Value; } }

        /// <summary>
        /// The native export receives a pointer to a UTF-16 copy of the adapter id plus a size,
        /// which the caller passes as a character count.
        /// </summary>
        [DllImport("BriveriaLinkIntelWiFiHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IntelWifiIsRemoteWakeSupported(IntPtr pNetID, int size);

        /// <summary>
        /// Starts false and is written only by NetworkChecker.
        /// </summary>
        public bool IsAvailable { get; private set; }
        /// <summary>
        /// The argument is the new availability value; it is raised on a thread-pool task so
        /// subscribers never block the checker.
        /// </summary>
        public event EventHandler<bool> NetworkChangedEvent;

        /// <summary>
        /// The Intel and both Realtek flags are only ever set to true inside this class, so a later
        /// rescan never clears them; the Qualcomm flag is overwritten with each probe result.
        /// </summary>
        public bool SupportIntelWoW { get; private set; }
        public bool SupportQualcommWoW { get; private set; }
        public bool SupportRtkWIFIWoW { get; private set; }
        public bool SupportRtkEthWoW { get; private set; }
        /// <summary>
        /// A comma-separated TELSANO_PING_HOSTS overrides the two default hosts; entries are split
        /// but not trimmed, so "a, b" yields " b".
        /// </summary>
        List<string> addressList = Environment.GetEnvironmentVariable("TELSANO_PING_HOSTS")?.Split(',').ToList() ?? new List<string>() { "www.microsoft.com", "www.briveria.com" };
        /// <summary>
        /// Also used as the lock object in NetworkChecker, and cleared and refilled on every scan.
        /// </summary>
        public List<NetworkAdapter> nicList { get; private set; } = new List<NetworkAdapter>();
        /// <summary>
        /// Held only while the address-change handler swaps in a freshly read map.
        /// </summary>
        readonly object nic_ip_list_locker = new object();
        public Dictionary<string, System.Net.IPAddress> NIC_IPList { get; private set; } = new Dictionary<string, System.Net.IPAddress>();

        /// <summary>
        /// A failure reading the initial map is swallowed, leaving the empty dictionary.
        /// Subscribing before the first check means system events can call NetworkChecker while the
        /// constructor's own call is still running.
        /// </summary>
        public NetworkEventManager()
        {
            try
            {
                NIC_IPList = NetworkInformation.GetNicIdAndLocalAddress();
            }
            catch { }
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChecker();
        }

        public void GetNetworkAdapters()
        {
            string basePath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

            using (Microsoft.Win32.RegistryKey classKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(basePath))
            {
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (nics != null && classKey != null)
                {
                    // Cleared before rescanning so the list holds only adapters found by this
                    // pass.
                    nicList.Clear();
                    foreach (string regKey in classKey.GetSubKeyNames())
                    {
                        try
                        {
                            // These two subkeys are not per-adapter entries.
                            if (regKey == "Properties" || regKey == "Configuration")
                                continue;

                            Microsoft.Win32.RegistryKey registryKey = classKey.OpenSubKey(regKey);
                            if (registryKey != null)
                            {
                                string netCfgInstanceId = (string)registryKey.GetValue("NetCfgInstanceId");
                                string deviceInstanceID = (string)registryKey.GetValue("DeviceInstanceID");
                                // A subkey lacking IfTypePreStart makes this unboxing cast throw,
                                // which the catch below logs before moving on to the next subkey.
                                int ifType = (int)registryKey.GetValue("IfTypePreStart");
                                string driverVersion = (string)registryKey.GetValue("DriverVersion");
                                // Links the registry entry to a live interface by matching its id;
                                // entries with no present interface are skipped.
                                var targetNics = nics.Where(x => x.Id == netCfgInstanceId).ToList();
                                if (targetNics != null && targetNics.Count > 0)
                                {
                                    VendorType type = VendorType.Unknown;
                                    bool devWowFeature = false;
                                    // The vendor comes from a substring of the device instance id,
                                    // tested in this order, and only the first match is used.
                                    if (deviceInstanceID.Contains("VEN_10EC"))
                                    {
                                        type = VendorType.RTK;
                                        object rtk_cap = registryKey.GetValue("RtHwCapability");
                                        if (rtk_cap != null)
                                        {
                                            LogInfo("RtHwCapability(" + rtk_cap.ToString() + ")!");
                                            int rtkCap;
                                            // The value is parsed from its string form and only
                                            // its 8 bit matters: 12 gives 12 & 8 = 8, so true; 4
                                            // gives 0, and a non-numeric value leaves false.
                                            if (int.TryParse(rtk_cap.ToString(), out rtkCap) && (rtkCap & 8) > 0)
                                                devWowFeature = true;

                                            LogInfo("RTK device = " + deviceInstanceID);
                                            LogInfo("RTK iftype = " + ifType.ToString());
                                            LogInfo("Type:RTK devWowFeature = " + devWowFeature.ToString());

                                            // NetworkInterfaceType values equal the standard
                                            // ifType numbers, so the registry integer compares
                                            // directly.
                                            if (devWowFeature && ifType == (int)NetworkInterfaceType.Wireless80211)
                                                SupportRtkWIFIWoW = true;
                                            else if (devWowFeature && ifType == (int)NetworkInterfaceType.Ethernet)
                                                SupportRtkEthWoW = true;
                                        }
                                    }
                                    else if (deviceInstanceID.Contains("VEN_8086"))
                                    {
                                        type = VendorType.INTEL;
                                        // The unmanaged copy is freed in the finally below, even
                                        // when the native call throws.
                                        IntPtr intPtr = Marshal.StringToHGlobalUni(netCfgInstanceId);
                                        try
                                        {
                                            devWowFeature = IntelWifiIsRemoteWakeSupported(intPtr, netCfgInstanceId.Length);
                                            LogInfo("Intel device = " + deviceInstanceID);
                                            LogInfo("Intel iftype = " + ifType.ToString());
                                            LogInfo("Type:INTEL devWowFeature = " + devWowFeature.ToString());
                                            if (devWowFeature && ifType == (int)NetworkInterfaceType.Wireless80211)
                                                SupportIntelWoW = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            // On failure devWowFeature stays false, but the
                                            // adapter is still added as INTEL.
                                            LogFatal(ex, "GetNetworkAdapters: Intel WoW feature query failed");
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(intPtr);
                                        }
                                    }
                                    else if (deviceInstanceID.Contains("VEN_168C"))
                                    {
                                        type = VendorType.QCOM;

                                        int ret = 0;
                                        string toolName_qualcomm = "BriveriaLinkQualcommWiFiConf.exe";
                                        // This string is only logged; the process itself is
                                        // launched from the ProcessStartInfo below.
                                        string cmd = AppDomain.CurrentDomain.BaseDirectory + toolName_qualcomm + " get_wow_capability";
                                        LogInfo(cmd);
                                        // Although it runs on a task, the Wait below blocks the
                                        // scan until the tool exits, with no timeout.
                                        Task<int> task = Task.Run(() =>
                                        {
                                            ProcessStartInfo processInfo = new ProcessStartInfo()
                                            {
                                                CreateNoWindow = true,
                                                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                                UseShellExecute = false,
                                                FileName = toolName_qualcomm,
                                                WindowStyle = ProcessWindowStyle.Hidden,
                                                Arguments = "get_wow_capability",
                                            };
                                            var p = Process.Start(processInfo);
                                            p.WaitForExit();
                                            LogInfo(toolName_qualcomm + " = 0x" + p.ExitCode.ToString("X8"));
                                            return p.ExitCode;
                                        });
                                        // An exception inside the task surfaces here, is caught by
                                        // the per-subkey catch, and the adapter is then not added.
                                        task.Wait();
                                        ret = task.Result;

                                        // Only exit code 1 counts as support; 0 or any other code,
                                        // logged as eight hex digits, sets false.
                                        SupportQualcommWoW = devWowFeature = ret == 1 ? true : false;
                                        LogInfo($"Set SupportQualcommWoW = {SupportQualcommWoW}");
                                    }

                                    // Only adapters from the three recognised vendors are
                                    // recorded.
                                    if (type != VendorType.Unknown)
                                    {
                                        var adapter = new NetworkAdapter();
                                        adapter.type = type;
                                        adapter.deviceID = deviceInstanceID;
                                        adapter.driverVersion = driverVersion;
                                        adapter.wowCapability = devWowFeature;
                                        nicList.Add(adapter);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogFatal(ex, "GetNetworkAdapters: exception occured");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rescans adapters first, then recomputes availability, notifying only on a transition
        /// such as false to true after the first successful ping.
        /// </summary>
        public void NetworkChecker()
        {
            // the availability and address events call this on their own threads: one at a time clears and fills the adapter list
            lock (nicList)
            {
                GetNetworkAdapters();
            }

            // The local interface test runs first; hosts are pinged only when some interface shows
            // traffic.
            if (IsNetworkAvailable())
            {
                bool available = PingHost(addressList);
                if (available != IsAvailable)
                {
                    lock (this)
                    {
                        IsAvailable = available;
                    }
                    Task.Run(() => NetworkChangedEvent?.Invoke(this, IsAvailable));
                }
            }
            else
            {
                // With no usable interface, availability drops to false without pinging, and the
                // event fires only if it was true before.
                if (IsAvailable)
                {
                    lock (this)
                    {
                        IsAvailable = false;
                    }
                    Task.Run(() => NetworkChangedEvent?.Invoke(this, IsAvailable));
                }
            }
        }

        /// <summary>
        /// Every availability notification reruns the full adapter scan and ping.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            LogDebugStatic(null, "NetworkEventManager", $"NetworkChange_NetworkAvailabilityChanged={e.IsAvailable}");
            NetworkChecker();
        }

        /// <summary>
        /// Reruns NetworkChecker only when some NIC's current address differs from the stored map;
        /// the map is refreshed either way.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            bool isChanged = false;
            try
            {
                foreach (var item in NetworkInformation.GetNicIdAndLocalAddress())
                {
                    isChanged = NIC_IPList.Where(x => x.Key == item.Key && x.Value.ToString() == item.Value.ToString()).ToList().Count <= 0;
                    if (isChanged)
                    {
                        LogDebugStatic(null, "NetworkEventManager", "NIC address changed: (" + item.Key + ", " + item.Value.ToString() + ")");
                        try
                        {
                            var p = NIC_IPList.Where(x => x.Key == item.Key).ToList();
                            if (p.Count > 0)
                                LogDebugStatic(null, "NetworkEventManager", "Old NIC address: (" + p[0].Key + ", " + p[0].Value.ToString() + ")");
                        }
                        catch { }
                        // The first change found is enough; the rest are not checked or logged.
                        break;
                    }
                }
            }
            catch { }

            try
            {
                LogDebugStatic(null, "NetworkEventManager", "Update NIC IP List");
                lock (nic_ip_list_locker)
                {
                    // Refreshed even when nothing changed, so the next comparison uses the latest
                    // addresses.
                    NIC_IPList = NetworkInformation.GetNicIdAndLocalAddress();
                }
            }
            catch { }

            try
            {
                LogDebugStatic(null, "NetworkEventManager", $"NetworkChange_NetworkAddressChanged={isChanged}");
                // Unchanged address sets skip the costly rescan and ping.
                if ( isChanged)
                    NetworkChecker();
            }
            catch { }
        }

        /// <summary>
        /// Requires an interface that is up, is neither tunnel nor loopback, and has nonzero IPv4
        /// bytes received and sent; the system-wide availability flag alone is not enough.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                foreach (NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var stat = ni.GetIPv4Statistics();
                        if (stat.BytesReceived > 0 && stat.BytesSent > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries hosts in list order and stops at the first success, so an empty list returns
        /// false. Ping and socket errors are logged and the next host is tried; other exceptions
        /// propagate after the Ping is disposed.
        /// </summary>
        public static bool PingHost(List<string> nameOrAddressList)
        {
            bool pinged = false;

            Ping pinger = null;

            try
            {
                pinger = new Ping();
                foreach (var nameOrAddress in nameOrAddressList)
                {
                    try
                    {
                        // Each Send uses Ping's default timeout, so unreachable hosts delay the
                        // result one after another.
                        pinged = pinger.Send(nameOrAddress).Status == IPStatus.Success;
                    }
                    catch (Exception e) when (e is PingException || e is System.Net.Sockets.SocketException)
                    {
                        LogDebugStatic(e, "NetworkEventManager", "[PingHost]");
                    }
                    if (pinged)
                        break;
                }
            }
            finally
            {
                if (pinger != null)
                    pinger.Dispose();
            }

            LogDebugStatic(null, "NetworkEventManager", $"pingable={pinged}");

            return pinged;
        }

        #region Static
        /// <summary>
        /// The factory runs once even if several threads touch Instance at the same time, since
        /// Lazy defaults to thread-safe creation.
        /// </summary>
        private static readonly Lazy<NetworkEventManager> LazyInstance = new Lazy<NetworkEventManager>(() => { return new NetworkEventManager(); });
        #endregion
    }
}
