using System;
using System.Management;
using System.ServiceModel;

namespace BRIVERIA.Galteno
{
    class NetworkAdapter
    {
        public VendorType type;             // 網卡類型
        public String deviceID;             // 網卡ID，作為唯一編號，不一定是都需要
        public String driverVersion;        // 網卡驅動版本
        public System.Net.NetworkInformation.NetworkInterface nic;
        public bool wowCapability = false;

        public NetworkAdapter()
        {
        }

    }
}
