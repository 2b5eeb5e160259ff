/*
 * Edits the sponsor banner list kept by SponsorService. The constructor copies the stored items
 * into an observable collection bound to the grid. Selecting a grid row fills the form and the
 * preview, and form edits are written straight back into the selected item. Adding, deleting and
 * reordering change only that collection. Save All is the only handler that passes the collection
 * to the service, while Cancel closes without saving. The _isUpdatingForm flag stops the change
 * handlers from running while PopulateForm fills the controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class SponsorsEditorDialog : Window
    {
        /// <summary>
        /// The grid's ItemsSource, so Add, Remove and Move show up in the grid without rebinding.
        /// </summary>
        private readonly ObservableCollection<SponsorBannerItem> _sponsors = new();
        /// <summary>
        /// The item the form edits. When it is null, the edit, color, delete and move handlers all
        /// return early without doing anything.
        /// </summary>
        private SponsorBannerItem? _selectedSponsor;
        /// <summary>
        /// Set while PopulateForm writes the controls, so the field and color handlers don't copy a
        /// half-filled form back into the item.
        /// </summary>
        private bool _isUpdatingForm;

        public SponsorsEditorDialog()
        {
            InitializeComponent();

            // Cargar sponsors existentes
            var existing = SponsorService.Instance.GetSponsors();
            foreach (var item in existing)
            {
                _sponsors.Add(item);
            }
            
            DgSponsors.ItemsSource = _sponsors;

            // Seleccionar el primero si existe
            if (_sponsors.Count > 0)
            {
                // An empty list leaves no row to select, so the preview is reset to its
                // placeholder state directly instead.
                DgSponsors.SelectedIndex = 0;
            }
            else
            {
                UpdatePreview(null);
            }
        }

        private void OnSponsorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgSponsors.SelectedItem is SponsorBannerItem selected)
            {
                _selectedSponsor = selected;
                PopulateForm(selected);
                UpdatePreview(selected);
            }
            else
            {
                _selectedSponsor = null;
                // With no selection the form is disabled. PopulateForm enables it again when a row
                // is selected.
                PnlForm.IsEnabled = false;
                UpdatePreview(null);
            }
        }

        private void PopulateForm(SponsorBannerItem item)
        {
            // The finally block clears the flag even if a control setter throws, so later edits
            // are not ignored for good.
            _isUpdatingForm = true;
            try
            {
                PnlForm.IsEnabled = true;
                TxtTitle.Text = item.Title;
                TxtSubtitle.Text = item.Subtitle;
                TxtButtonText.Text = item.ButtonText;
                TxtBadgeText.Text = item.BadgeText;
                TxtColorHex.Text = item.ButtonColorHex;
                TxtTargetUrl.Text = item.TargetUrl;
                ChkIsEnabled.IsChecked = item.IsEnabled;
            }
            finally
            {
                _isUpdatingForm = false;
            }
        }

        private void OnFormFieldChanged(object sender, RoutedEventArgs e)
        {
            // The color is not written here; OnColorHexChanged handles it. A blank button or badge
            // text is stored as its default in the item, but the text box still shows it blank.
            if (_isUpdatingForm || _selectedSponsor == null) return;

            _selectedSponsor.Title = TxtTitle.Text.Trim();
            _selectedSponsor.Subtitle = TxtSubtitle.Text.Trim();
            _selectedSponsor.ButtonText = string.IsNullOrWhiteSpace(TxtButtonText.Text) ? "Ver Oferta" : TxtButtonText.Text.Trim();
            _selectedSponsor.BadgeText = string.IsNullOrWhiteSpace(TxtBadgeText.Text) ? "SPONSOR" : TxtBadgeText.Text.Trim();
            _selectedSponsor.TargetUrl = TxtTargetUrl.Text.Trim();
            _selectedSponsor.IsEnabled = ChkIsEnabled.IsChecked ?? false;

            UpdatePreview(_selectedSponsor);
        }

        private void OnColorHexChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingForm || _selectedSponsor == null) return;

            var hex = TxtColorHex.Text.Trim();
            // The text is accepted only if it has at least 4 characters and either starts with '#'
            // or is exactly 6 characters long. "0284c7" becomes "#0284c7" and "#fff" is kept as
            // typed. "abcde" is ignored, so the item keeps its previous color while the user is
            // still typing.
            if (hex.Length >= 4 && (hex.StartsWith("#") || hex.Length == 6))
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                _selectedSponsor.ButtonColorHex = hex;
                UpdatePreview(_selectedSponsor);
            }
        }

        private void OnPaletteColorClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex && _selectedSponsor != null)
            {
                // The Tag string is stored exactly as it is, without the length and '#' checks
                // used for typed input.
                TxtColorHex.Text = hex;
                _selectedSponsor.ButtonColorHex = hex;
                UpdatePreview(_selectedSponsor);
            }
        }

        private void UpdatePreview(SponsorBannerItem? item)
        {
            if (item == null)
            {
                // These fixed texts and colors are shown only when no item is selected.
                PrevBadge.Text = "SPONSOR";
                PrevTitle.Text = "Sin Anuncio Activo";
                PrevSubtitle.Text = "Añada o seleccione un sponsor de la lista.";
                PrevButton.Content = "Ver Oferta";
                PrevButton.Background = new SolidColorBrush(Color.FromRgb(2, 132, 199));
                PrevButton.BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            }
            else
            {
                // These placeholders affect only the preview; the item's own fields are left
                // unchanged.
                PrevBadge.Text = string.IsNullOrWhiteSpace(item.BadgeText) ? "SPONSOR" : item.BadgeText;
                PrevTitle.Text = string.IsNullOrWhiteSpace(item.Title) ? "(Sin Título)" : item.Title;
                PrevSubtitle.Text = string.IsNullOrWhiteSpace(item.Subtitle) ? "(Sin Subtítulo)" : item.Subtitle;
                PrevButton.Content = string.IsNullOrWhiteSpace(item.ButtonText) ? "Ver Oferta" : item.ButtonText;
                
                // The brushes come from the item itself and are not built here from
                // ButtonColorHex.
                PrevButton.Background = item.ButtonBrush;
                PrevButton.BorderBrush = item.BorderBrush;
            }
        }

        private void OnAddSponsorClick(object sender, RoutedEventArgs e)
        {
            var newSponsor = new SponsorBannerItem
            {
                Title = "Nuevo Sponsor Publicitario",
                Subtitle = "Descripción breve del producto o servicio promocionado.",
                ButtonText = "Ver Oferta",
                ButtonColorHex = "#0284c7",
                TargetUrl = "https://sponsors-network.example",
                BadgeText = "SPONSOR",
                IsEnabled = true
            };

            // Selecting the new item fills the form. Focusing the title and selecting all its text
            // lets the user type straight over the placeholder.
            _sponsors.Add(newSponsor);
            DgSponsors.SelectedItem = newSponsor;
            TxtTitle.Focus();
            TxtTitle.SelectAll();
        }

        private void OnDeleteSponsorClick(object sender, RoutedEventArgs e)
        {
            if (_selectedSponsor == null) return;

            // Deleting is refused when only one sponsor is left, so this button can never empty
            // the list.
            if (_sponsors.Count <= 1)
            {
                MessageBox.Show("Debe existir al menos un sponsor en el sistema.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show($"¿Desea eliminar permanentemente el sponsor '{_selectedSponsor.Title}'?", 
                                          "Confirmar Eliminación", 
                                          MessageBoxButton.YesNo, 
                                          MessageBoxImage.Question);

            if (confirm == MessageBoxResult.Yes)
            {
                // The index is taken before removal so a neighbouring item can be selected
                // afterwards. Removing index 2 of 3 leaves 2 items, and Clamp(2, 0, 1) selects
                // index 1. Removing index 0 selects the item that moved into position 0.
                int idx = _sponsors.IndexOf(_selectedSponsor);
                _sponsors.Remove(_selectedSponsor);
                
                if (_sponsors.Count > 0)
                {
                    DgSponsors.SelectedIndex = Math.Clamp(idx, 0, _sponsors.Count - 1);
                }
            }
        }

        private void OnMoveUpClick(object sender, RoutedEventArgs e)
        {
            if (_selectedSponsor == null) return;
            int idx = _sponsors.IndexOf(_selectedSponsor);
            if (idx > 0)
            {
                // Move keeps the same object, and selecting it again keeps the grid's selection on
                // the moved row.
                _sponsors.Move(idx, idx - 1);
                DgSponsors.SelectedItem = _selectedSponsor;
            }
        }

        private void OnMoveDownClick(object sender, RoutedEventArgs e)
        {
            if (_selectedSponsor == null) return;
            int idx = _sponsors.IndexOf(_selectedSponsor);
            // The idx >= 0 check also skips the case where the item is not found in the
            // collection.
            if (idx >= 0 && idx < _sponsors.Count - 1)
            {
                _sponsors.Move(idx, idx + 1);
                DgSponsors.SelectedItem = _selectedSponsor;
            }
        }

        private void OnSaveAllClick(object sender, RoutedEventArgs e)
        {
            // This passes the current order and field values to the service. The message box and
            // close run after the call returns.
            SponsorService.Instance.SaveSponsors(_sponsors);
            
            MessageBox.Show("¡Sponsors publicitarios actualizados correctamente!", "eBoss Studio Radio", MessageBoxButton.OK, MessageBoxImage.Information);
            // The true result tells the caller that the list was saved.
            DialogResult = true;
            Close();
        }

        private void OnExportServerSheetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Guardar Hoja de Sponsors para Servidor Web",
                    FileName = "sponsors.json",
                    Filter = "Archivo JSON (*.json)|*.json"
                };

                if (dlg.ShowDialog() == true)
                {
                    // Success is reported only when the export returns true; a false result shows
                    // nothing. Exceptions from the save dialog or the export are caught below and
                    // shown as an error.
                    if (SponsorService.Instance.ExportSponsorsToJson(dlg.FileName))
                    {
                        MessageBox.Show($"¡Hoja de sponsors exportada exitosamente en:\n{dlg.FileName}\n\nSúbala a su servidor en 'https://radio-studio.example/api/sponsors.json'.\nTodas las estaciones eBoss Studio Radio conectadas descargarán automáticamente estos anuncios.", 
                                        "Exportar Hoja de Sponsors", 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al exportar la hoja de sponsors: {ex.Message}", "Error al Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closes without calling SaveSponsors.
            DialogResult = false;
            Close();
        }
    }
}
