/*
 * Builds the action buttons and context menu for each library tree node, and keeps the AutoDJ
 * queue filled and playing. Tree nodes send their add action either to the internet-stream dialog
 * or to the folder prompt, and open batch identification behind a license gate. Adding a folder
 * leads to ScheduleAutoDjRefillAfterFolder. That method refills the buffer at once or starts
 * playout after a configured delay. Both paths share _playlistManager and _playout and start
 * playout only when it is stopped and the queue has items. HookAutoDjUiEvents sends manager and
 * playout events to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using alreTia.Services;
using Microsoft.Win32;

namespace alreTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Uses a case-insensitive comparer, so ".MP3" and ".mp3" count as the same extension.
        /// </summary>
        private static readonly HashSet<string> _audioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".m4a", ".flac", ".ogg", ".wma"
        };

        // ES: Brush pre-congelado reutilizado.
        // EN: Reused pre-frozen brush.
        private static readonly SolidColorBrush FadeClockIconBrush = CreateFrozenBrush(167, 139, 250);

        /// <summary>
        /// ES: Repone el buffer AutoDJ a 10 canciones y, parado, arranca la reproducción.
        /// EN: Refills the AutoDJ buffer to 10 songs and starts playout when stopped.
        /// </summary>
        private async Task EnsureAutoDjBufferAndStartAsync()
        {
            // Waits until the queue has been topped up to 10 songs, so the check below sees the
            // refilled queue.
            await _playlistManager.EnsureAutoDjBufferAsync(10);
            // Starts playout only when it is stopped and the queue has something to play; a
            // running playout is left alone.
            if (!_playout.IsPlaying && _playlistManager.Queue.Count > 0)
            {
                await _playout.StartPlayoutAsync();
            }
        }

        private void AddTreeExplorerActionButtons(TreeViewItem item, string fullPath, TreeHeaderAppearance headerAppearance)
        {
            // When the header hides the add button, the method returns before it sets any context
            // menu or header, so the node keeps what it had.
            if (headerAppearance.HideAddButton) return;

            // Shared by the button and the context menu. The "STREAM_ROOT" node opens the
            // internet-stream dialog, and any other path is treated as a folder to prompt for.
            void doAdd()
            {
                if (fullPath == "STREAM_ROOT")
                {
                    OnAddInternetStreamClick(this, new RoutedEventArgs());
                    return;
                }
                AddFolderToPlaylistPrompt(fullPath);
            }

            Button btnAdd = new Button
            {
                Width = 106, Height = 32, Background = Brushes.Transparent,
                BorderBrush = (SolidColorBrush)FindResource("RackBorder"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 6),
                Style = TryFindResource("NavButtonStyle") as Style
            };
            TextBlock txtAddLabel = new TextBlock { Text = "☷ AÑADIR EN LISTA", Foreground = (SolidColorBrush)FindResource("TextPrimary"), FontSize = 9, FontWeight = FontWeights.Bold, FontFamily = new FontFamily(headerAppearance.FontFamily), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            btnAdd.MouseEnter += (s, ev) =>
            {
                btnAdd.SetResourceReference(Control.BorderBrushProperty, "AccentCyan");
                txtAddLabel.SetResourceReference(TextBlock.ForegroundProperty, "AccentCyan");
            };
            btnAdd.MouseLeave += (s, ev) =>
            {
                btnAdd.SetResourceReference(Control.BorderBrushProperty, "RackBorder");
                txtAddLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            };
            // Marking the click handled stops the routed Click from bubbling up to the
            // TreeViewItem.
            btnAdd.Click += (s, ev) => { ev.Handled = true; doAdd(); };
            btnAdd.Content = txtAddLabel;

            ContextMenu itemMenu = new ContextMenu();
            // Only the "STREAM_ROOT" node gets the two stream entries, and they come before the
            // shared "Añadir en lista" entry.
            if (fullPath == "STREAM_ROOT")
            {
                MenuItem miAddStream = new MenuItem { Header = "Añadir stream de Internet" };
                miAddStream.Click += (s, ev) => OnAddInternetStreamClick(this, new RoutedEventArgs());
                itemMenu.Items.Add(miAddStream);

                MenuItem miReloadStreams = new MenuItem { Header = "Recargar emisoras" };
                // Starts the stations reload without awaiting it.
                miReloadStreams.Click += (s, ev) => LoadStreamStationsLibraryAsync();
                itemMenu.Items.Add(miReloadStreams);
            }
            MenuItem miAddToList = new MenuItem { Header = "Añadir en lista" };
            miAddToList.Click += (s, ev) => doAdd();
            itemMenu.Items.Add(miAddToList);
            // Each call replaces the item's context menu with this new one.
            item.ContextMenu = itemMenu;

            Button btnMiniShazam = new Button
            {
                Width = 106, Height = 32, Background = Brushes.Transparent,
                BorderBrush = (SolidColorBrush)FindResource("RackBorder"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 6),
                Style = TryFindResource("NavButtonStyle") as Style,
                ToolTip = "Identifica y etiqueta la música desconocida de esta carpeta. Carpetas con muchísimas canciones suelen ser 'continuidades' (encadenan la canción anterior con la siguiente) y no identificables una a una: el iD3 falla por completo y MiniShazam es obligatorio. Si tienes más de 15, baja el pitch unos 200 cents o reduce velocidad al 5% (hoyuelos estirados)."
            };
            TextBlock txtMiniLabel = new TextBlock { Text = "✢ AUTOMÁTICO", Foreground = (SolidColorBrush)FindResource("TextPrimary"), FontSize = 9, FontWeight = FontWeights.Bold, FontFamily = new FontFamily(headerAppearance.FontFamily), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            btnMiniShazam.Content = txtMiniLabel;

            Button btnRefresh = new Button
            {
                Width = 106, Height = 32, Background = Brushes.Transparent,
                BorderBrush = (SolidColorBrush)FindResource("RackBorder"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 0),
                Style = TryFindResource("NavButtonStyle") as Style
            };
            TextBlock txtRefreshLabel = new TextBlock { Text = "✺ REFRESCAR", Foreground = (SolidColorBrush)FindResource("TextPrimary"), FontSize = 9, FontWeight = FontWeights.Bold, FontFamily = new FontFamily(headerAppearance.FontFamily), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            btnRefresh.Content = txtRefreshLabel;

            btnMiniShazam.Click += (s, ev) =>
            {
                // Pro licenses skip the check. Other users go on only when CanUseTrackMatch allows
                // it; otherwise they see the Pro modal and no batch window opens.
                if (!LicenseService.Instance.IsPro)
                {
                    if (!AppStationSettings.CanUseTrackMatch())
                    {
                        var proModal = new MiniShazamProModal { Owner = this };
                        proModal.ShowDialog();
                        return;
                    }
                }

                // ShowDialog blocks until the batch window closes. Only then is the node
                // refreshed, so tags written during the batch show in the tree.
                var mshWindow = new BatchMiniShazamWindow(fullPath) { Owner = this };
                mshWindow.ShowDialog();
                RefreshTreeFolderNode(item, fullPath);
            };
            // Any mouse press on the node selects it, including a press on its header buttons.
            item.MouseDown += (s, ev) => item.IsSelected = true;
            btnRefresh.Click += (s, ev) => RefreshTreeFolderNode(item, fullPath);

            // Panel derecho compacto: solo ✢ y ✺.
            StackPanel actionColumn = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            actionColumn.Children.Add(btnMiniShazam);
            actionColumn.Children.Add(btnRefresh);
            // Replaces the node's header with a column holding the identify and refresh buttons.
            item.Header = actionColumn;
        }

        /// <summary>
        /// ES: Repone el buffer AutoDJ al añadir una carpeta y arranca la reproducción tras el retardo configurado.
        /// EN: Refills the AutoDJ buffer when a folder is added and starts playout after the configured delay.
        /// </summary>
        private void ScheduleAutoDjRefillAfterFolder()
        {
            // A delay of zero or less takes the immediate path below.
            int delaySec = alreTia.Services.AppStationSettings.AutoDjRefillDelaySeconds;
            if (delaySec <= 0)
            {
                // Refills and may start playout at once; the task is discarded and not awaited.
                _ = EnsureAutoDjBufferAndStartAsync();
                return;
            }

            // ES: Sincroniza el buffer en segundo plano; tras el retardo, arranca si está parado.
            // EN: Syncs the buffer in the background; after the delay, starts if stopped.
            var refill = Task.Run(() => _playlistManager.EnsureAutoDjBufferAsync(10));
            // Runs the wait off the UI thread, so the delay never blocks the window, while the
            // refill started above runs in parallel.
            _ = Task.Run(async () =>
            {
                // The setting is in seconds, so a value of 3 waits 3000 ms; a refill still running
                // then is awaited.
                await Task.Delay(delaySec * 1000);
                // Makes sure the queue is filled before deciding whether to start, even when the
                // refill takes longer than the delay.
                await refill;

                // This code runs on a thread-pool thread, so the playout and queue checks and the
                // start call are moved to the dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    // Checked again after the delay, because playout may have started, or the
                    // queue emptied, in the meantime.
                    if (!_playout.IsPlaying && _playlistManager.Queue.Count > 0)
                    {
                        _ = _playout.StartPlayoutAsync();
                    }
                });
            });
        }

        private void HookAutoDjUiEvents()
        {
            // BeginInvoke queues the UI update without blocking whoever raised the event, whatever
            // thread that is.
            _playlistManager.OnQueueModified += () => Dispatcher.BeginInvoke(new Action(UpdateDeleteOnPlayAvailability));

            // Shows the new station identity name in the active playlist label, set on the UI
            // thread.
            _playout.StationIdentityChanged += name => Dispatcher.BeginInvoke(() => TxtActivePlaylistName.Text = name);
        }
    }
}
