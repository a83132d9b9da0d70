/*
 * Finds the machine's usable local IPv4 addresses and network adapters. It can search every
 * adapter, or only the one the OS routing table picks toward a destination. The enumerating
 * methods share one filter: the adapter must be up, must not be PPP or loopback, and its
 * description must not contain any blocked word. The destination path parses the address string,
 * asks the native GetBestInterface call for an adapter index, then finds that index among IPv4 and
 * then IPv6 adapter indices. CheckAddress separately reports whether an Ethernet or Wi-Fi adapter
 * holding a given address is up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BRIVERIA.Galteno.Signaling
{
    public static class NetworkInformation
    {
        /// <summary>
        /// Native IP Helper call that writes the index of the adapter the routing table would use
        /// to reach destAddr, an IPv4 address as a 32-bit value in network byte order; a return of
        /// 0 means success and any other value is a Win32 error code.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface", CharSet = CharSet.Auto)]
        public static extern int GetBestInterface(UInt32 destAddr, out UInt32 bestIfIndex);


        
        /// <summary>
        /// Maps each qualifying adapter's Id to an IPv4 unicast address of that adapter. Add throws
        /// on a repeated key, so an adapter with two IPv4 addresses keeps only its first: the
        /// second Add throws, the catch logs it, and that adapter's remaining addresses are
        /// skipped.
        /// </summary>
        public static Dictionary<string, IPAddress> GetNicIdAndLocalAddress()
        {
            Dictionary<string, IPAddress> result = new Dictionary<string, IPAddress>();

            // Matched with a case-sensitive substring test against the adapter description, so a
            // description such as "Hyper-V Virtual Ethernet Adapter" is excluded, while one
            // containing only lowercase "virtual" is not.
            string[] blockedDescription = new string[] { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };
            NetworkInterface[] networkIntfs = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < networkIntfs.Length; i++)
            {
                // The try sits inside the loop, so an adapter whose properties cannot be read is
                // logged and skipped without aborting the scan of the rest.
                try
                {
                    if (networkIntfs[i].OperationalStatus == OperationalStatus.Up &&
                       networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Ppp &&
                       networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                       !blockedDescription.Any(networkIntfs[i].Description.Contains))
                    {
                        UnicastIPAddressInformationCollection ipCollections = networkIntfs[i].GetIPProperties().UnicastAddresses;
                        if (ipCollections.Count > 0)
                        {
                            foreach (var ip in ipCollections)
                            {
                                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    result.Add(networkIntfs[i].Id, ip.Address);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GaltenoLog.LogDebugStatic(null, nameof(NetworkInformation), $"[GetNicIdAndLocalAddress] Exception: ${ex.Message}");
                }

            }


            return result;
        }

        /// <summary>
        /// Uses the same filter and IPv4-only selection as GetNicIdAndLocalAddress but returns a
        /// flat list, so every IPv4 address of an adapter is kept, and an exception on one adapter
        /// skips only that adapter.
        /// </summary>
        public static List<IPAddress> GetLocalAddress()
        {
            List<IPAddress> result = new List<IPAddress>();
         
            string[] blockedDescription = new string[] { "Loopback", "ISATAP","Teredo", "VMware" , "Virtual", "Docker" };
            NetworkInterface[] networkIntfs = NetworkInterface.GetAllNetworkInterfaces();


            for (int i = 0; i < networkIntfs.Length; i++)
            {
                try
                {
                    if (networkIntfs[i].OperationalStatus == OperationalStatus.Up &&
                       networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Ppp &&
                       networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                       !blockedDescription.Any(networkIntfs[i].Description.Contains))
                    {
                        UnicastIPAddressInformationCollection ipCollections = networkIntfs[i].GetIPProperties().UnicastAddresses;
                        if (ipCollections.Count > 0)
                        {
                            foreach (var ip in ipCollections)
                            {
                                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    result.Add(ip.Address);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GaltenoLog.LogDebugStatic(null, nameof(NetworkInformation), $"[GetNicIdAndLocalAddress] Exception: ${ex.Message}");
                }

            }

            return result;
        }

        /// <summary>
        /// Returns the IPv4 addresses of the one adapter the OS would route to destAddr, provided
        /// it passes the usual filter. Every failure yields an empty list: an unparsable address, a
        /// nonzero native result, or no adapter found for the index (the null interface makes the
        /// status check throw into the empty catch).
        /// </summary>
        public static List<IPAddress> GetLocalAddress(string destAddr)
        {
            List<IPAddress> result = new List<IPAddress>();

            string[] blockedDescription = new string[] { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };
            try
            {
                NetworkInterface networkIntf = GetBestInterface(destAddr);

                if (networkIntf.OperationalStatus == OperationalStatus.Up &&
                    networkIntf.NetworkInterfaceType != NetworkInterfaceType.Ppp &&
                    networkIntf.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    !blockedDescription.Any(networkIntf.Description.Contains))
                {
                    UnicastIPAddressInformationCollection ipCollections = networkIntf.GetIPProperties().UnicastAddresses;
                    if (ipCollections.Count > 0)
                    {
                        foreach (var ip in ipCollections)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                result.Add(ip.Address);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Counts qualifying adapters, not addresses, with the same filter as the enumerating
        /// methods; it has no try block, so an exception while reading an adapter reaches the
        /// caller.
        /// </summary>
        public static int GetNetworkInterfaceCount()
        {
            string[] blockedDescription = new string[] { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };
            var  count = 0;
            NetworkInterface[] networkIntfs = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < networkIntfs.Length; i++)
            {
                if (networkIntfs[i].OperationalStatus == OperationalStatus.Up &&
                   networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Ppp &&
                   networkIntfs[i].NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                   !blockedDescription.Any(networkIntfs[i].Description.Contains))
                {
                    count = count + 1;
                }
            }

            return count;
        }

        public static NetworkInterface GetBestInterface(string destAddr)
        {
            // Convert address to native integer.
            var addressBytes = IPAddress.Parse(destAddr).GetAddressBytes();
            uint nativeAddress = BitConverter.ToUInt32(addressBytes, 0);

            // Get the index of the network interface that is used to route packets to specified address.
            // GetBestInterface is limited to IPv4 addresses.
            UInt32 index;
            int result = GetBestInterface(nativeAddress, out index);

            // Check result
            if (result != 0)
                // Throw exception with the returned error code
                throw new Win32Exception(result);

            // Return a NetworkInterface corresponding to the returned index
            return GetNetworkInterfaceByIndex(index);
        }

        /// <summary>
        /// Looks up the native index first among IPv4 adapter indices and then among IPv6 ones,
        /// returning null if neither matches; SingleOrDefault throws InvalidOperationException if
        /// two adapters in one family report the same index.
        /// </summary>
        private static NetworkInterface GetNetworkInterfaceByIndex(UInt32 index)
        {
            // Try IPv4 interface indices first
            var ipv4Result = NetworkInterface.GetAllNetworkInterfaces()
                // Select only those interfaces which support IPv4
                .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4))
                // ... and get that support info
                .Select(thisInterface => new { thisInterface, ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties() })
                // Select only those interfaces whose IPv4 adapter index matches the specified index
                .Where(c => c.ipv4Properties != null && c.ipv4Properties.Index == index)
                // Select just the network interface for the next step
                .Select(c => c.thisInterface)
                // Get the single match or null if no match
                .SingleOrDefault();
            // An IPv4 match is returned even if some adapter's IPv6 index also equals the value.
            if (ipv4Result != null)
                return ipv4Result;

            // Now try IPv6 interface indices
            return NetworkInterface.GetAllNetworkInterfaces()
              // Select only those interfaces which support IPv6
              .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv6))
              // ... and get that support info
              .Select(thisInterface => new { thisInterface, ipv6Properties = thisInterface.GetIPProperties().GetIPv6Properties() })
              // Select only those interfaces whose IPv6 adapter index matches the specified index
              .Where(c => c.ipv6Properties != null && c.ipv6Properties.Index == index)
              // Select just the network interface for the next step
              .Select(c => c.thisInterface)
              // Get the single match or null if no match
              .SingleOrDefault();
        }


        /// <summary>
        /// Reports whether an Ethernet or Wi-Fi adapter owning the IPv4 address addr is up. The
        /// first such adapter decides the result if its status is Up (true) or Down (false). For
        /// any other status, such as Dormant or Testing, the search goes on, and no deciding match
        /// gives false.
        /// </summary>
        public static bool CheckAddress(IPAddress addr)
        {
            var networks = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var network in networks)
            {
                if (network.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    network.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    var info = network.GetIPProperties().UnicastAddresses;
                    foreach (var i in info)
                    {
                        if (i.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                            i.Address.Equals(addr))
                        {
                            GaltenoLog.LogDebugStatic(null, nameof(NetworkInformation), string.Format(@"[CheckAddress] {0}: {1}", network.Name, network.OperationalStatus));
                            if (network.OperationalStatus == OperationalStatus.Up)
                            {
                                return true;
                            }
                            else if (network.OperationalStatus == OperationalStatus.Down)
                            {
                                return false;
                            }
                            
                        }
                    }
                }
            }

            return false;
        }
    }
}
