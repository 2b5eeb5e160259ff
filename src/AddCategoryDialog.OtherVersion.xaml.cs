using System;
using System.Windows;
using System.Windows.Input;

namespace alreTia
{
    public partial class AddCategoryDialog : Window
    {
        /// <summary>
        /// This is set only when Accept succeeds, so it stays null after Cancel or Escape.
        /// </summary>
        public string CategoryName { get; private set; }

        public AddCategoryDialog()
        {
            InitializeComponent();
            // Focus waits until the window has loaded. SelectAll lets typing replace any existing
            // text.
            Loaded += (s, e) =>
            {
                TxtCategoryName.Focus();
                TxtCategoryName.SelectAll();
            };
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            string name = TxtCategoryName.Text?.Trim() ?? string.Empty;

            // Whitespace-only input is rejected, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Por favor escribe el nombre de la categoría o rubro.", "Campo Requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtCategoryName.Focus();
                return;
            }

            CategoryName = name;
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The buttons have no IsDefault or IsCancel, so Enter and Escape work only while the text
        /// box has focus.
        /// </summary>
        private void OnTxtCategoryKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OnAcceptClick(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                OnCancelClick(sender, e);
            }
        }
    }
}
