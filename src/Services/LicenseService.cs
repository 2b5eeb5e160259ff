using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Holds the licence state. A licence counts as Pro only once the licence server confirmed it;
    /// until then the program runs as the free edition.
    /// </summary>
    public class LicenseService
    {
        public static LicenseService Instance { get; } = new LicenseService();

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();

        public bool IsPro => CurrentLicense.IsPro;

        public event Action<LicenseInfo>? OnLicenseChanged;

        private LicenseService()
        {
        }

        /// <summary>
        /// Sends the key and this machine's ID, signed, to the licence server. The licence changes
        /// only when the server confirms it with a certificate; otherwise the server's reason comes back.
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

                if (!response.IsSuccessStatusCode || reply == null || !reply.Activated || reply.Certificate == null)
                {
                    return new LicenseActivationResult
                    {
                        Message = string.IsNullOrWhiteSpace(reply?.Message)
                            ? $"El servidor de licencias rechazó la activación (HTTP {(int)response.StatusCode})."
                            : reply.Message
                    };
                }

                var cert = reply.Certificate.Payload;
                CurrentLicense = new LicenseInfo
                {
                    Tier = Enum.TryParse(cert.Tier, true, out LicenseTier tier) ? tier : LicenseTier.ProCommercial,
                    BillingModel = cert.BillingModel,
                    LicenseKey = cert.LicenseKey,
                    LicenseHolder = cert.CustomerName,
                    CustomerEmail = cert.CustomerEmail,
                    ExpirationDate = cert.ExpiresAt,
                    UpdatesUntil = cert.UpdatesUntil,
                    LastPingUtc = DateTime.UtcNow,
                    DeviceFingerprint = machineId
                };
                OnLicenseChanged?.Invoke(CurrentLicense);
                return reply;
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult { Message = $"No se pudo completar la activación con el servidor de licencias: {ex.Message}" };
            }
        }
    }
}
