/*
 * Holds shared names, a data folder path, server addresses and the parts of a web API route that
 * are joined into one address.
 */
using System;

namespace BRIVERIA.Galteno
{
    internal class Constants
    {
        #region variable

        internal const string DeviceUUID = "DeviceUUID";

        /// <summary>
        /// Under ConfigureManager's naming with the default source, a section with this name is
        /// stored as element CommonInformation.Galteno.
        /// </summary>
        internal const string CommonInformationSection = "CommonInformation";

        //path
        internal const string DataPath = "/BRIVERIA/BRIVERIA System Control Interface/LinktoMyBRIVERIA";

        //default(US) traffic server
        internal static readonly Uri zA_default_baseUrl = new Uri("https://traffic-us.example");
        internal const string zA_default_stun = "203.0.113.10";

        //cn traffic server
        internal static readonly Uri zA_CN_baseUrl = new Uri("https://portal-cn.example");
        internal const string zA_CN_stun = "203.0.113.20";

        //fallback traffic server(for CN)
        internal const string zA_WUS_stun = "203.0.113.10";

        internal const string WebAPIVersion = "V1";

        internal const string WebAPIServer = "https://appserver.example:18920/api/api/";

        internal const string WebAPIQueryCountry = "/App/GetCountryCode2";

        internal const string QueryGeoAPIUrl = "https://www.geoip-db.com/json/";

        /// <summary>
        /// WebAPIServer ends in "/", so the result ends in "/api/api/V1/App/GetCountryCode2".
        /// </summary>
        internal static string GetAPI_WebAPIQueryCountry()
        {
            return WebAPIServer + WebAPIVersion + WebAPIQueryCountry;
        }

        #endregion variable
    }
}
