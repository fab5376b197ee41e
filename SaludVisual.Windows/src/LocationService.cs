/*
 * Looks up approximate coordinates from the public IP with one GET to a geolocation service; the
 * environment variable replaces that URL whole. It returns ok with the numbers only when the reply
 * says success and carries both lat and lon. Every other case, exceptions included, gives (false,
 * 0, 0), so callers never see it throw. Continuations use ConfigureAwait(false), so the method may
 * finish on a thread-pool thread.
 */
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SaludVisual.Windows;

/// <summary>Ubicación aproximada del equipo a partir de su IP pública.</summary>
internal static class LocationService
{
    /// <summary>The service's address; the environment variable points it elsewhere.</summary>
    private const string ServiceUrlVariable = "SALUDVISUAL_GEOIP_URL";
    private const string DefaultServiceUrl = "http://ip-api.com/json/?fields=status,message,lat,lon";

    public static async Task<(bool ok, double lat, double lon)> TryIpGeolocateAsync()
    {
        try
        {
            var url = Environment.GetEnvironmentVariable(ServiceUrlVariable);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.GetAsync(string.IsNullOrWhiteSpace(url) ? DefaultServiceUrl : url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, 0, 0);

            using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var answer = (GeoAnswer?)new DataContractJsonSerializer(typeof(GeoAnswer)).ReadObject(body);
            // A reply whose status is not success, or that lacks either coordinate, counts as no
            // location; no range check is made here.
            if (answer?.Status != "success" || answer.Lat is not double lat || answer.Lon is not double lon)
                return (false, 0, 0);

            return (true, lat, lon);
        }
        catch
        {
            // Timeouts, network errors and malformed answers all mean "no location".
            return (false, 0, 0);
        }
    }

    [DataContract]
    private sealed class GeoAnswer
    {
        [DataMember(Name = "status")]
        public string? Status { get; set; }

        /// <summary>
        /// Nullable so an absent field reads as null rather than 0, which keeps a missing value
        /// apart from a real 0 coordinate.
        /// </summary>
        [DataMember(Name = "lat")]
        public double? Lat { get; set; }

        [DataMember(Name = "lon")]
        public double? Lon { get; set; }
    }
}
