/*
 * Holds one audio device's name, driver, index and default and enabled flags; ToString returns the
 * name, so lists show it.
 */
namespace alreTia.Services
{
    public class AudioDeviceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Driver { get; set; } = string.Empty;
        public int Index { get; set; }
        public bool IsDefault { get; set; }
        public bool IsEnabled { get; set; }

        public override string ToString() => Name;
    }
}
