/*
 * Checks for a newer release. A single shared instance fetches a JSON version manifest over HTTP,
 * reads its Version field and compares it with the running assembly's version. Every outcome comes
 * back as an UpdateCheckResult instead of an exception. Network failures and timeouts become
 * ServerUnavailable, and an unreadable manifest or any other exception becomes Error with a
 * message. Only a parsed version strictly greater than the current one yields UpdateAvailable.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Compares the running version with the version manifest published at the address kept in
    /// the station settings (AppStationSettings.GetUpdateManifestUrl).
    /// </summary>
    public class UpdateService
    {
        private static readonly Lazy<UpdateService> _instance = new Lazy<UpdateService>(() => new UpdateService());
        public static UpdateService Instance => _instance.Value;

        /// <summary>
        /// One client is shared by every check. When the 5-second timeout expires, it surfaces as a
        /// TaskCanceledException, which the check reports as ServerUnavailable.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Falls back to 1.0.0 when the assembly carries no version, so the comparison always has a
        /// version to compare against.
        /// </summary>
        public Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

        private UpdateService() { }

        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            var result = new UpdateCheckResult { CurrentVersion = CurrentVersion };
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, AppStationSettings.GetUpdateManifestUrl());
                request.Headers.Add("User-Agent", "alreTia/1.0");
                using var response = await _httpClient.SendAsync(request);
                // Any non-success HTTP status, such as 404 or 500, counts as the server being
                // unavailable rather than as an error.
                if (!response.IsSuccessStatusCode)
                {
                    result.Status = UpdateCheckStatus.ServerUnavailable;
                    return result;
                }

                var manifest = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A manifest that deserializes to null is an Error, and so is a Version string
                // that Version.TryParse rejects, such as "v2". Property names match regardless of
                // case.
                if (manifest == null || !Version.TryParse(manifest.Version, out var latest))
                {
                    result.Status = UpdateCheckStatus.Error;
                    result.ErrorMessage = "El manifiesto de versión no indica una versión válida.";
                    return result;
                }

                result.Manifest = manifest;
                // The comparison is strict. A manifest of 1.3.0 against a running 1.2.5 gives
                // UpdateAvailable, while an equal or older manifest gives UpToDate.
                result.Status = latest > CurrentVersion ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                result.Status = UpdateCheckStatus.ServerUnavailable;
            }
            catch (Exception ex)
            {
                result.Status = UpdateCheckStatus.Error;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }
    }
}
