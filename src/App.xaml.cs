/*
 * Sets up localization and applies the current theme before the main window is created, so it
 * opens already translated and themed.
 */
using System.Windows;
using alreTia.Services;

namespace alreTia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LocalizationService.Instance.Initialize();
            ThemeService.Instance.ApplyThemeToApplication(ThemeService.Instance.CurrentTheme);

            new MainWindow().Show();
        }
    }
}
