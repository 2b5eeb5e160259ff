using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Holds the licence state. No reply of the licence server can be verified here, so the program
    /// runs as the free edition.
    /// </summary>
    public class LicenseService
    {
        private static readonly Lazy<LicenseService> _instance = new Lazy<LicenseService>(() => new LicenseService());
        public static LicenseService Instance => _instance.Value;

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();

        public bool IsPro => CurrentLicense.IsPro;

        public event Action<LicenseInfo>? OnLicenseChanged;

        private LicenseService()
        {
        }

        /// <summary>
        /// Sends the key and this machine's ID, signed, to the licence server. No key is held to verify
        /// a certificate, so no reply changes the licence: a refusal brings back the server's reason.
        /// </summary>
        public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
        {
            string machineId = SecurityHelper.GetMachineId();
            string payload = JsonSerializer.Serialize(new { license_key = licenseKey.Trim(), machine_id = machineId });
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, AppStationSettings.GetLicenseServerUrl())
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                SecurityHelper.ApplySecurityHeaders(request, machineId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), payload);

                using var response = await _http.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();
                var reply = string.IsNullOrWhiteSpace(body) ? null : JsonSerializer.Deserialize<LicenseActivationResult>(body);

                if (response.IsSuccessStatusCode && reply != null && reply.Activated)
                    return new LicenseActivationResult { Message = "El servidor de licencias dio la licencia por activada, pero su certificado no puede verificarse en este equipo: el programa sigue como edición gratuita." };

                return new LicenseActivationResult
                {
                    Message = string.IsNullOrWhiteSpace(reply?.Message)
                        ? $"El servidor de licencias rechazó la activación (HTTP {(int)response.StatusCode})."
                        : reply.Message
                };
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult { Message = $"No se pudo completar la activación con el servidor de licencias: {ex.Message}" };
            }
        }
    }
}
