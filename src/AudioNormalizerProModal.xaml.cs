/*
 * Shows its XAML content and closes itself when the wired close handler runs.
 */
using System.Windows;

namespace alreTia
{
    public partial class AudioNormalizerProModal : Window
    {
        public AudioNormalizerProModal()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
