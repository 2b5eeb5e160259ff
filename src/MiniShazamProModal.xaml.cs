/*
 * Shows a modal licence notice for identification; its only button closes it.
 */
using System.Windows;

namespace alreTia
{
    public partial class MiniShazamProModal : Window
    {
        public MiniShazamProModal()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
