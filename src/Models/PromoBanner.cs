/*
 * Plain data for one promotional banner: text, link target, badge label and hex accent colour,
 * with defaults for all fields except title and subtitle.
 */
namespace alreTia.Models
{
    public class PromoBanner
    {
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string ActionText { get; set; } = "Ver Más";
        public string TargetUrl { get; set; } = "https://panel.example";
        public string BadgeText { get; set; } = "SPONSOR";
        public string AccentColorHex { get; set; } = "#00e5ff";
    }
}
