using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace alreTia.Services
{
    /// <summary>
    /// Rotation and Auto DJ: picks tracks honouring track and artist separation.
    /// </summary>
    public class RotationEngineService
    {
        private static readonly Regex FeaturingPart = new Regex(@"\s*[\(\[]?\b(feat\.?|ft\.?|featuring)\s.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// "artist|title" in lower case without accents, featuring credits or punctuation, so two
        /// copies of one song give the same key. Empty tags are taken from the file name.
        /// </summary>
        public static string NormalizeSongSignature(string artist, string title, string filePath)
        {
            var resolved = TagCleanerService.CleanSongMetadata(artist, title, Path.GetFileNameWithoutExtension(filePath ?? string.Empty));
            string a = Fold(FeaturingPart.Replace(TagCleanerService.CleanText(resolved.Artist), string.Empty));
            string t = Fold(FeaturingPart.Replace(TagCleanerService.CleanText(resolved.Title), string.Empty));
            if (a.Length == 0 && t.Length == 0) return string.Empty;
            return a + "|" + t;
        }

        private static string Fold(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            return sb.ToString().Trim();
        }
    }
}
