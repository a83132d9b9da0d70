using System.Security.Cryptography;

namespace BRIVERIA.Galteno
{
    enum ZaCmd
    {
        ZaRegisterV1_5 = 10001,
        ZaLogout = 10002
    }

    public enum VendorType
    {
        Unknown,
        RTK,
        INTEL,
        QCOM
    }

    public class PBK
    {
        public RSAParameters pubkey;
    }
}
