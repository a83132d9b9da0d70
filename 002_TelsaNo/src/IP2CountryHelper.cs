using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using Windows.Devices.Geolocation;

namespace BRIVERIA.Galteno
{
    [DataContract]
    internal class GeoIPDBData
    {
        [DataMember]
        public string country_code { get; set; }

        [DataMember]
        public string country_name { get; set; }

        [DataMember]
        public double latitude { get; set; }

        [DataMember]
        public double longitude { get; set; }
    }


    public class IP2CountryHelper : GaltenoLog
    {
        private static readonly Lazy<IP2CountryHelper> LazyInstance = new Lazy<IP2CountryHelper>(() => {
            return new IP2CountryHelper();
        });

        public static bool use_msft_geo_location = false;

        private HttpClient public_httpclient;

        public static IP2CountryHelper Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        private string _currentCountryCode = string.Empty;
        private object _currentCountryCode_lock = new object();

        private IP2CountryHelper()
        {
            public_httpclient = new HttpClient();
        }

        public async Task<string> GetCountry()
        {
            try
            {
                string countryCode = string.Empty;

                LogDebug($"use_msft_geo_location = {use_msft_geo_location}");

                if (use_msft_geo_location == false)
                {
                    countryCode = await GetCountryCodeFromWebAPI();
                }
                else
                {
                    countryCode = "-";
                }

                if (string.IsNullOrEmpty(countryCode) || countryCode == "-")
                {
                    countryCode = GetCountryCodeFromGalteno();
                }
                if (string.IsNullOrEmpty(countryCode) || countryCode == "-")
                {
                    countryCode = await GetGeolocation(20000, 10000);
                }

                lock (_currentCountryCode_lock)
                {
                    _currentCountryCode = countryCode.ToUpper().TrimEnd('\0');
                }
            }
            catch (Exception)
            {
                lock (_currentCountryCode_lock)
                {
                    _currentCountryCode = string.Empty;
                }
            }
            return _currentCountryCode;
        }

        public string GetCountryCodeFromGalteno()
        {
            return string.Empty;
        }


        public async Task<string> GetGeolocation(int millisecondsDelay, uint desiredAccuracyInMeters)
        {
            LogDebug("Call GetGeolocation");
            string result = string.Empty;

            try
            {
                GeolocationAccessStatus accessStatus = await Geolocator.RequestAccessAsync();

                LogDebug($"accessStatus = {accessStatus}");

                switch (accessStatus)
                {
                    case GeolocationAccessStatus.Allowed:

                        // Get cancellation token
                        CancellationToken token = new CancellationTokenSource(millisecondsDelay).Token;

                        // If DesiredAccuracy or DesiredAccuracyInMeters are not set (or value is 0), DesiredAccuracy.Default is used.
                        Geolocator geolocator = new Geolocator();
                        geolocator.DesiredAccuracyInMeters = desiredAccuracyInMeters;
                        geolocator.DesiredAccuracy = PositionAccuracy.Default;

                        // Carry out the operation
                        Geoposition pos = await geolocator.GetGeopositionAsync(maximumAge: TimeSpan.FromMinutes(5), timeout: TimeSpan.FromSeconds(30)).AsTask(token);

                        LogDebug($"Country = {pos.CivicAddress.Country}");
                        LogDebug($"PositionSource = {pos.Coordinate.PositionSource}");
                        LogDebug($"Accuracy = {pos.Coordinate.Accuracy}");

                        if (pos.Coordinate.PositionSource == PositionSource.IPAddress)
                        {
                            result = pos.CivicAddress.Country.ToString();
                            result = result.ToUpper().TrimEnd('\0');
                        }
                        else
                        {
                            result = "-";
                        }

                        break;

                    case GeolocationAccessStatus.Denied:
                        result = "-";
                        break;

                    case GeolocationAccessStatus.Unspecified:
                        result = "-";
                        break;
                }
            }
            catch (Exception ex)
            {
                result = "-";
                LogDebug("Exception", ex);
            }

            LogDebug($"GetGeolocation country code: {result}");

            return result;
        }


        private async Task<string> GetCountryCodeFromWebAPI()
        {
            LogDebug("Call GetCountryCodeFromWebAPI");
            string country = string.Empty;
            string apiUrl = Constants.GetAPI_WebAPIQueryCountry();

            try
            {
                HttpClient httpClient = public_httpclient ?? (public_httpclient = new HttpClient());

                GeoIPDBData val = JsonSerializer.DeserializeJSon<GeoIPDBData>(await httpClient.GetStringAsync(apiUrl));
                country = val.country_code;

                if (country == "TEST")
                {
                    LogDebug("GetCountryCodeFromWebAPI Raw = " + country);
                    country = "TW";
                }
                else if (country == "TEST2")
                {
                    LogDebug("GetCountryCodeFromWebAPI Raw = " + country);
                    country = "CN";
                }
            }
            catch (Exception ex)
            {
                LogDebug("Exception", ex);
            }

            LogDebug("GetCountryCodeFromWebAPI country code: " + country);

            return country;
        }
    }
}
