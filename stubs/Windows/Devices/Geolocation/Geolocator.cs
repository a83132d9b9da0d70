// Stands in for WinRT's Windows.Devices.Geolocation (the device's location service): a position located by IP only, its civic address the machine's region setting (none under the invariant culture, region "IV").
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    public enum GeolocationAccessStatus
    {
        Unspecified,
        Allowed,
        Denied,
    }

    public enum PositionAccuracy
    {
        Default,
        High,
    }

    public enum PositionSource
    {
        Cellular,
        Satellite,
        WiFi,
        IPAddress,
        Unknown,
        Default,
        Obfuscated,
    }

    public class CivicAddress
    {
        public string Country { get; internal set; }
    }

    public class Geocoordinate
    {
        public double Accuracy { get; internal set; }
        public PositionSource PositionSource { get; internal set; }
    }

    public class Geoposition
    {
        public CivicAddress CivicAddress { get; internal set; }
        public Geocoordinate Coordinate { get; internal set; }
    }

    public class Geolocator
    {
        public uint? DesiredAccuracyInMeters { get; set; }
        public PositionAccuracy DesiredAccuracy { get; set; }

        public static Task<GeolocationAccessStatus> RequestAccessAsync() => Task.FromResult(GeolocationAccessStatus.Allowed);

        public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            var located = region != "IV";
            return Task.FromResult(new Geoposition
            {
                CivicAddress = new CivicAddress { Country = located ? region : string.Empty },
                Coordinate = new Geocoordinate { Accuracy = DesiredAccuracyInMeters ?? 0, PositionSource = located ? PositionSource.IPAddress : PositionSource.Unknown },
            });
        }
    }

    public static class GeolocationTaskExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellationToken)
        {
            return operation.ContinueWith(t => t.Result, cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
