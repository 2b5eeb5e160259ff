using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace alreTia.Services
{
    /// <summary>
    /// Cleans tag text and file names: drops CJK mojibake, video/quality noise and track numbers,
    /// and splits "Artist - Title" names.
    /// </summary>
    public static class TagCleanerService
    {
        private static readonly Regex NoiseGroups = new Regex(
            @"[\(\[\{][^\)\]\}]*\b(official|oficial|video|v[ií]deo|audio|lyrics?|letra|hd|hq|4k|mp3|visualizer|remaster(ed)?)\b[^\)\]\}]*[\)\]\}]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NoiseWords = new Regex(@"\b(con\s+mp3|\.?mp3|\.?wav|\.?m4a)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LeadingTrackNumber = new Regex(@"^\s*\d{1,3}\s*([\.\-_)]\s*|\s+(?=\D))", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Removes CJK ideographs, kana, hangul and full-width forms (what broken encodings leave in
        /// tags) and collapses the spaces left behind. Null gives "".
        /// </summary>
        public static string PurgeAsianCharacters(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                bool asian = (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3000' && c <= '\u30FF') ||
                             (c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF') ||
                             (c >= '\uAC00' && c <= '\uD7AF') || (c >= '\uF900' && c <= '\uFAFF') ||
                             (c >= '\uFF00' && c <= '\uFFEF');
                if (!asian) sb.Append(c);
            }
            return Spaces.Replace(sb.ToString(), " ").Trim();
        }

        /// <summary>
        /// Text fit for matching and searching: no mojibake, underscores as spaces, no bracketed
        /// "(Official Video)"-style groups, no file-format words, single spaces.
        /// </summary>
        public static string CleanText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            string s = PurgeAsianCharacters(text).Replace('_', ' ');
            s = NoiseGroups.Replace(s, " ");
            s = NoiseWords.Replace(s, " ");
            return Spaces.Replace(s, " ").Trim(' ', '-', '.');
        }

        /// <summary>
        /// Splits a file name without extension such as "01 - Artist - Title" into artist and title
        /// at the first " - " after the track number. Without a separator the artist is empty.
        /// </summary>
        public static (string Artist, string Title) ParseArtistTitleFromFileName(string fileNameWithoutExt)
        {
            string s = CleanText(LeadingTrackNumber.Replace(fileNameWithoutExt ?? string.Empty, string.Empty));
            s = s.Replace(" – ", " - ").Replace(" — ", " - ");
            int sep = s.IndexOf(" - ", StringComparison.Ordinal);
            if (sep <= 0) return (string.Empty, s);
            return (s.Substring(0, sep).Trim(), s.Substring(sep + 3).Trim());
        }

        /// <summary>
        /// Tag values win; an empty title (or artist) is taken from the file name.
        /// </summary>
        public static (string Artist, string Title) CleanSongMetadata(string artist, string title, string fileNameBase)
        {
            string cleanArtist = PurgeAsianCharacters(artist ?? string.Empty);
            string cleanTitle = PurgeAsianCharacters(title ?? string.Empty);
            if (string.IsNullOrWhiteSpace(cleanTitle) || string.IsNullOrWhiteSpace(cleanArtist))
            {
                var (parsedArtist, parsedTitle) = ParseArtistTitleFromFileName(fileNameBase ?? string.Empty);
                if (string.IsNullOrWhiteSpace(cleanTitle))
                    cleanTitle = !string.IsNullOrWhiteSpace(parsedTitle) ? parsedTitle : (fileNameBase ?? string.Empty);
                if (string.IsNullOrWhiteSpace(cleanArtist))
                    cleanArtist = parsedArtist;
            }
            return (cleanArtist, cleanTitle);
        }
    }
}
