/*
 * A sponsor banner's text, target link and button color, which is kept as a hex string. The two
 * brushes are built from that string each time they are read, so they always match the color. An
 * invalid string falls back to the default color.
 */
using System;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace alreTia.Models
{
    /// <summary>
    /// A sponsor banner; the two brushes are computed from ButtonColorHex and are not serialized.
    /// </summary>
    public class SponsorBannerItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string ButtonText { get; set; } = string.Empty;
        public string ButtonColorHex { get; set; } = "#0284C7";
        public string TargetUrl { get; set; } = string.Empty;
        public string BadgeText { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;

        [JsonIgnore]
        public Brush ButtonBrush => new SolidColorBrush(ParseColor());

        [JsonIgnore]
        public Brush BorderBrush
        {
            get
            {
                var c = ParseColor();
                // Each channel moves halfway toward 255: the default (2, 132, 199) becomes (128,
                // 193, 227).
                return new SolidColorBrush(Color.FromRgb((byte)((c.R + 255) / 2), (byte)((c.G + 255) / 2), (byte)((c.B + 255) / 2)));
            }
        }

        private Color ParseColor()
        {
            // An unparsable string yields the same color as the default hex.
            try { return (Color)ColorConverter.ConvertFromString(ButtonColorHex); }
            catch { return Color.FromRgb(2, 132, 199); }
        }

        /// <summary>
        /// Shallow copy; the clone keeps the same Id.
        /// </summary>
        public SponsorBannerItem Clone() => (SponsorBannerItem)MemberwiseClone();
    }
}
