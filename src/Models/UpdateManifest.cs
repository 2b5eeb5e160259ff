using System;

namespace alreTia.Models
{
    /// <summary>
    /// The published version manifest (descargas/version.json).
    /// </summary>
    public class UpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }

    public class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; set; }
        public UpdateManifest? Manifest { get; set; }
        public Version CurrentVersion { get; set; } = new Version(1, 0, 0);
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
