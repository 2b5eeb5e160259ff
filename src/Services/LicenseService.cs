using System;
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

        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();

        public bool IsPro => CurrentLicense.IsPro;

        public event Action<LicenseInfo>? OnLicenseChanged;

        private LicenseService()
        {
        }
    }
}
