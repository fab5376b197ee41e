/*
 * Asks a license server once, with a GET carrying this machine's name in the query, whether the
 * installation is activated. It returns true only for a success status whose JSON has activated
 * set to true. Every other outcome shows a warning that the app will close and returns false: an
 * error status, an empty or negative answer, a timeout, or a network or JSON failure.
 */
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SaludVisual.Windows;

/// <summary>
/// Comprueba con el servidor de licencias que esta instalación está activada. Sin respuesta
/// afirmativa del servidor la aplicación no arranca.
/// </summary>
internal static class LicenseService
{
    /// <summary>The server's address; the environment variable points it elsewhere.</summary>
    private const string ServerUrlVariable = "SALUDVISUAL_LICENSE_URL";
    private const string DefaultServerUrl = "https://licencias.saludvisual.example/api/activacion";

    public static async Task<bool> EnsureActivatedAsync()
    {
        string reason;
        try
        {
            var baseUrl = Environment.GetEnvironmentVariable(ServerUrlVariable);
            // "?equipo=" is appended literally, so an override must be a bare URL with no query
            // string; the machine name is escaped for the query.
            var url = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultServerUrl : baseUrl)
                      + "?equipo=" + Uri.EscapeDataString(Environment.MachineName);
            // A reply slower than 10 seconds raises an exception and lands in the catch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                using var body = await response.Content.ReadAsStreamAsync();
                var answer = (ActivationAnswer?)new DataContractJsonSerializer(typeof(ActivationAnswer)).ReadObject(body);
                // A null answer, or a missing or false activated field, falls through to the
                // refusal below.
                if (answer?.Activated == true)
                    return true;
            }

            reason = "El servidor de licencias no confirma la activacion de esta instalacion.";
        }
        catch (Exception ex)
        {
            reason = "No se pudo contactar con el servidor de licencias: " + ex.Message;
        }

        // Shown for both the negative and the failed case, since both set reason.
        MessageBox.Show(
            reason + "\n\nSaludVisual se cerrara.",
            "SaludVisual - licencia",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return false;
    }

    [DataContract]
    private sealed class ActivationAnswer
    {
        [DataMember(Name = "activated")]
        public bool Activated { get; set; }
    }
}
