/*
 * Switches the WPF colour theme by replacing the theme resource dictionary among the application's
 * merged dictionaries. SetTheme stores the choice, applies it and then raises OnThemeChanged.
 */
using System;
using System.Windows;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// The colour theme of the application: one resource dictionary per AppThemeMode
    /// (Themes/Theme.{mode}.xaml), swapped in the application's merged dictionaries. The choice is
    /// kept in AppStationSettings.
    /// </summary>
    public class ThemeService
    {
        private static readonly Lazy<ThemeService> _instance = new Lazy<ThemeService>(() => new ThemeService());
        public static ThemeService Instance => _instance.Value;

        public event Action<AppThemeMode>? OnThemeChanged;

        public AppThemeMode CurrentTheme => AppStationSettings.GetUiTheme();

        public void ApplyThemeToApplication(AppThemeMode mode)
        {
            if (Application.Current == null) return;
            var merged = Application.Current.Resources.MergedDictionaries;

            // Walks backwards so that RemoveAt does not shift entries still to be checked. Every
            // theme dictionary is removed, duplicates included.
            for (int i = merged.Count - 1; i >= 0; i--)
            {
                if (merged[i].Source != null && merged[i].Source.OriginalString.Contains("Themes/Theme.", StringComparison.OrdinalIgnoreCase))
                {
                    merged.RemoveAt(i);
                }
            }

            // Inserted first, so dictionaries merged after it win for any keys they also define.
            merged.Insert(0, new ResourceDictionary { Source = new Uri($"/alreTia;component/Themes/Theme.{mode}.xaml", UriKind.Relative) });
        }

        public void SetTheme(AppThemeMode mode)
        {
            // Stored first, so CurrentTheme already returns the new mode when handlers run.
            AppStationSettings.SetUiTheme(mode);
            ApplyThemeToApplication(mode);
            OnThemeChanged?.Invoke(mode);
        }
    }
}
