/*
 * Builds the language menu, refreshes the localized playout header, and switches the main window
 * between compact and standard layouts. RebuildLanguageMenu makes one checkable item per language
 * that LocalizationService offers. GetFlagIcon gives each item an icon from an image file, an
 * application resource or an emoji, and clicking an item sets and persists that language.
 * UpdateLocalizedPlayoutHeaderTexts refreshes the idle header, the next-track panels, the marquees
 * and the loop and auto-stop buttons. ApplyResponsiveLayout runs on each SizeChanged, flips
 * _isCompactMode at 1360 px width or 760 px height, and rewrites sizes only when the mode changes
 * or a force is requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using alreTia.Models;
using alreTia.Services;

namespace alreTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the menu from scratch on every call, so the check mark always follows
        /// CurrentLanguage at call time and a reloaded language list appears without stale entries.
        /// </summary>
        private void RebuildLanguageMenu()
        {
            // Returns with nothing built when the menu root is null. Clearing first keeps repeated
            // rebuilds from stacking duplicate items, and the old items' click handlers are
            // dropped along with them.
            if (MenuLanguageRoot == null) return;
            MenuLanguageRoot.Items.Clear();

            // The active code is compared ignoring case, so "EN" in settings still checks the item
            // whose code is "en".
            string activeLang = LocalizationService.Instance.CurrentLanguage;

            foreach (var lang in LocalizationService.Instance.AvailableLanguages)
            {
                // Tag carries the language code that the click handler reads back. IsCheckable
                // lets WPF toggle this item's own mark on click, but the other items are only
                // corrected when the menu is rebuilt.
                var menuItem = new MenuItem
                {
                    Header = lang.NativeName,
                    IsCheckable = true,
                    IsChecked = string.Equals(lang.Code, activeLang, StringComparison.OrdinalIgnoreCase),
                    Tag = lang.Code,
                    FontSize = 12
                };

                // The icon comes from an image file, then a known resource, then a text glyph, in
                // that order.
                object flagIcon = GetFlagIcon(lang.Code, lang.FlagEmoji, lang.FlagImagePath);
                if (flagIcon != null) menuItem.Icon = flagIcon;

                // The code is read from the clicked item's Tag instead of the loop variable, and
                // persist: true stores the choice as well as applying it.
                menuItem.Click += (s, e) =>
                {
                    if (s is MenuItem item && item.Tag is string code)
                    {
                        LocalizationService.Instance.SetLanguage(code, persist: true);
                    }
                };

                MenuLanguageRoot.Items.Add(menuItem);
            }

            // Agregar separador y opciones de mantenimiento
            MenuLanguageRoot.Items.Add(new Separator());

            // These two maintenance headers are chosen from IsSpanish alone, not from the string
            // tables, so every non-Spanish language shows the English text.
            var openFolderItem = new MenuItem
            {
                Header = LocalizationService.Instance.IsSpanish ? "📂 Abrir Carpeta de Idiomas..." : "📂 Open Languages Folder...",
                FontSize = 12
            };
            // Both maintenance items reuse the named handlers below, so they behave the same as
            // any other caller of those handlers.
            openFolderItem.Click += OnOpenLanguagesFolderClick;
            MenuLanguageRoot.Items.Add(openFolderItem);

            var reloadItem = new MenuItem
            {
                Header = LocalizationService.Instance.IsSpanish ? "🔄 Recargar Idiomas de Disco" : "🔄 Reload Languages from Disk",
                FontSize = 12
            };
            reloadItem.Click += OnReloadLanguagesClick;
            MenuLanguageRoot.Items.Add(reloadItem);
        }

        /// <summary>
        /// Returns a WPF element to use as a menu icon. An existing image file wins; otherwise a
        /// known language code maps to an application resource; otherwise a TextBlock shows the
        /// emoji or "🌐". For example, code "pt" with no image path uses the FlagBrazil resource
        /// when it exists and is an ImageSource, and otherwise falls back to the emoji.
        /// </summary>
        private object GetFlagIcon(string code, string flagEmoji, string flagImagePath)
        {
            // A path that is set but has no file on disk skips straight to the resource lookup.
            if (!string.IsNullOrEmpty(flagImagePath) && File.Exists(flagImagePath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // UriKind.Absolute makes a relative path throw here; the catch below then
                    // sends it on to the resource lookup.
                    bitmap.UriSource = new Uri(flagImagePath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze then makes the bitmap read-only and usable from other
                    // threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    // 20×14 with Uniform stretch keeps the flag's aspect ratio inside the menu's
                    // icon slot. The resource branch below uses the same size.
                    return new Image
                    {
                        Source = bitmap,
                        Width = 20,
                        Height = 14,
                        Stretch = Stretch.Uniform
                    };
                }
                catch { }
            }

            // code must not be null, because ToLowerInvariant is called on it. Both "es" and "ve"
            // map to the same resource key, and an unknown code yields an empty key that skips the
            // resource step.
            string resKey = code.ToLowerInvariant() switch
            {
                "es" => "FlagVenezuela",
                "de" => "FlagGermany",
                "ve" => "FlagVenezuela",
                "en" => "FlagUSA",
                "pt" => "FlagBrazil",
                "fr" => "FlagFrance",
                "it" => "FlagItaly",
                _ => ""
            };

            // Contains is checked before indexing, and Application.Current may be null, for
            // example outside a running app. Either miss falls through to the text glyph.
            if (!string.IsNullOrEmpty(resKey) && Application.Current != null && Application.Current.Resources.Contains(resKey))
            {
                // The as-cast gives null when the resource exists but is not an ImageSource, and
                // that case also ends at the text glyph.
                var imgSource = Application.Current.Resources[resKey] as ImageSource;
                if (imgSource != null)
                {
                    return new Image
                    {
                        Source = imgSource,
                        Width = 20,
                        Height = 14,
                        Stretch = Stretch.Uniform
                    };
                }
            }

            // A null, empty or whitespace-only emoji is shown as the generic globe instead.
            return new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(flagEmoji) ? flagEmoji : "🌐",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Re-applies language-dependent header text after a language change. Idle artist and title
        /// strings are written only when no track is playing; a playing track keeps its own
        /// metadata. The next-track panels, marquees and bottom buttons are refreshed in every
        /// case.
        /// </summary>
        private void UpdateLocalizedPlayoutHeaderTexts()
        {
            // Si no hay pista activa, actualizar los fallbacks visuales
            if (_playout.CurrentTrack == null)
            {
                // Both the field and the TextBlock are updated, so later code that reads
                // _currentArtist and _currentTitle sees the localized idle text. The second
                // argument of GetString is the fallback text.
                _currentArtist = LocalizationService.Instance.GetString("Header_Idle_Artist", "En Espera / Playout Detenido");
                _currentTitle = LocalizationService.Instance.GetString("Header_Idle_Title", "Sin Emisión Activa");

                TxtOnAirArtist.Text = _currentArtist;
                TxtOnAirTitle.Text = _currentTitle;
            }

            // Actualizar panel de siguiente pista
            UpdateNextTrackUi(_playout.NextTrack);

            // Re-animar marquesinas de artista y título para reflejar el idioma activo
            UpdateAllMarquees();

            // Actualizar botones inferiores
            UpdateTrackLoopUi();
            // The loop and auto-stop helpers run last, after the header texts are set.
            UpdateAutoStopUi();
        }

        /// <summary>
        /// Fills both the standard and the compact next-track panels with the same strings, so
        /// switching layout needs no refill. A null track shows "---" as the artist and a title
        /// that depends on the Auto DJ rule.
        /// </summary>
        private void UpdateNextTrackUi(TrackItem? next)
        {
            string nextArtist = "---";
            // nextTitle and nextDur are assigned on both branches, so they need no initial value.
            string nextTitle;
            string nextDur;

            if (next != null)
            {
                nextArtist = next.Artist;
                nextTitle = next.Title;
                string durPrefix = LocalizationService.Instance.GetString("Header_Next_Duration_Prefix", "Duración:");
                // The colon in the format is escaped because TimeSpan custom formats need literal
                // characters escaped. For example, 215000 ms gives "03:35", shown as "Duración:
                // 03:35" with the default prefix.
                nextDur = $"{durPrefix} {TimeSpan.FromMilliseconds(next.DurationMs):mm\\:ss}";
            }
            else
            {
                // A null rotation engine counts as Auto DJ off, so the end-of-list text is shown.
                nextTitle = _rotationEngine != null && _rotationEngine.Rules.AutoDjEnabled
                    ? LocalizationService.Instance.GetString("Header_Next_AutoDj", "🎧 Auto DJ Continuo")
                    : LocalizationService.Instance.GetString("Header_Next_EndOfList", "(Fin de lista)");
                nextDur = LocalizationService.Instance.GetString("Header_Next_Duration_Empty", "Duración: ---");
            }

            // Each target is null-checked on its own, so a template without one of the panels
            // still gets the others filled.
            if (TxtNextArtist != null) TxtNextArtist.Text = nextArtist;
            if (TxtNextTitle != null) TxtNextTitle.Text = nextTitle;
            if (TxtNextDuration != null) TxtNextDuration.Text = nextDur;
            if (TxtNextArtistCompact != null) TxtNextArtistCompact.Text = nextArtist;
            if (TxtNextTitleCompact != null) TxtNextTitleCompact.Text = nextTitle;
            if (TxtNextDurationCompact != null) TxtNextDurationCompact.Text = nextDur;
        }

        /// <summary>
        /// Fixed-language handlers; each one applies and persists the same way as a click on a
        /// dynamic menu item.
        /// </summary>
        private void OnSelectLanguageEs(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("es", persist: true);
        private void OnSelectLanguageEn(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("en", persist: true);
        private void OnSelectLanguagePt(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("pt", persist: true);
        private void OnSelectLanguageFr(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("fr", persist: true);
        private void OnSelectLanguageIt(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("it", persist: true);
        private void OnSelectLanguageDe(object sender, RoutedEventArgs e) => LocalizationService.Instance.SetLanguage("de", persist: true);

        /// <summary>
        /// Opening the folder is left entirely to LocalizationService.
        /// </summary>
        private void OnOpenLanguagesFolderClick(object sender, RoutedEventArgs e)
        {
            LocalizationService.Instance.OpenLanguagesFolder();
        }

        /// <summary>
        /// The reload must run before the rebuild, so the menu lists the languages just read from
        /// disk.
        /// </summary>
        private void OnReloadLanguagesClick(object sender, RoutedEventArgs e)
        {
            LocalizationService.Instance.ReloadAvailableLanguages();
            RebuildLanguageMenu();
        }

        /// <summary>
        /// Refreshing the check marks is done by a full rebuild, so it also picks up any change in
        /// the language list.
        /// </summary>
        private void UpdateLanguageMenuCheck()
        {
            RebuildLanguageMenu();
        }

        /// <summary>
        /// Passes both new dimensions, so the height threshold uses the size from the event rather
        /// than a possibly stale ActualHeight.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var size = e.NewSize;
            ApplyResponsiveLayout(size.Width, size.Height);
        }

        /// <summary>
        /// Compact mode applies when the width is under 1360 or the known height is under 760. For
        /// example, 1400×700 is compact, 1400×800 is standard, and a width of exactly 1360 is not
        /// compact by width. force re-applies the current mode's sizes even when the mode has not
        /// changed.
        /// </summary>
        private void ApplyResponsiveLayout(double windowWidth, double windowHeight = 0.0, bool force = false)
        {
            // A non-positive width returns at once, skipping the marquee refresh at the end as
            // well.
            if (windowWidth <= 0) return;

            // A missing height falls back to ActualHeight. If that is still 0, the height test is
            // ignored and only the width decides.
            if (windowHeight <= 0) windowHeight = ActualHeight;

            bool shouldBeCompact = windowWidth < 1360 || (windowHeight > 0 && windowHeight < 760);

            // Resize events that keep the same mode skip the property rewrites below.
            // _isCompactMode is stored before the branch runs, so it records the layout being
            // applied.
            if (_isCompactMode != shouldBeCompact || force)
            {
                _isCompactMode = shouldBeCompact;

                // Compact branch: shrinks rows, paddings, covers and fonts, hides secondary lists
                // and button labels, and shows the compact next-track block.
                if (shouldBeCompact)
                {
                    // === IMPLEMENTAR AJUSTES COMPACTOS (MENOS ALTURA) ===

                    // 1. Reducir altura fila de decks
                    if (RowPlayoutDecks != null)
                        RowPlayoutDecks.Height = new GridLength(126);

                    // 2. Reducir paddings de tarjetas Deck A e Interior
                    if (BorderHistoryDeck != null)
                        BorderHistoryDeck.Padding = new Thickness(8, 5, 8, 5);

                    // Zero margin and centring let the top history track fill the shorter 126 px
                    // deck row.
                    if (BorderHistoryTopTrack != null)
                    {
                        BorderHistoryTopTrack.Margin = new Thickness(0, 0, 0, 0);
                        BorderHistoryTopTrack.VerticalAlignment = VerticalAlignment.Center;
                    }

                    // 3. Reducir paddings y márgenes de Central OnAir
                    if (BorderOnAirDeck != null)
                        BorderOnAirDeck.Padding = new Thickness(10, 4, 10, 4);

                    if (GridOnAirHeader != null)
                        GridOnAirHeader.Margin = new Thickness(0, 0, 0, 2);

                    // 4. Reducir paddings de tarjetas Deck B e Interior
                    if (BorderNextDeck != null)
                        BorderNextDeck.Padding = new Thickness(8, 5, 8, 5);

                    // The standard branch leaves this margin and alignment as set here, because
                    // the block is collapsed in standard mode.
                    if (BorderNextTrackCompact != null)
                    {
                        BorderNextTrackCompact.Margin = new Thickness(0, 0, 0, 0);
                        BorderNextTrackCompact.VerticalAlignment = VerticalAlignment.Center;
                    }

                    // 5. Ocultar listas largas de historia y survey de siguiente pista
                    if (RowHistoryList != null)
                        RowHistoryList.Height = new GridLength(0);
                    // Row height 0 and Collapsed both apply, so the history list takes no space at
                    // all.
                    if (ListHistory != null)
                        ListHistory.Visibility = Visibility.Collapsed;
                    if (PanelNextTrackStandard != null)
                        PanelNextTrackStandard.Visibility = Visibility.Collapsed;

                    // 6. Mostrar bloque compacto de próxima pista
                    if (BorderNextTrackCompact != null)
                        BorderNextTrackCompact.Visibility = Visibility.Visible;

                    // 7. Mantener el panel de Artista y Título "En Emisión" en la cabecera estándar
                    if (ContainerStandardHeader != null && PanelArtistTitle != null)
                    {
                        // A WPF element can have only one parent panel. It is removed from the
                        // compact header before being added to the standard one, because adding it
                        // while it still has a parent would throw.
                        if (ContainerCompactHeader != null && ContainerCompactHeader.Children.Contains(PanelArtistTitle))
                            ContainerCompactHeader.Children.Remove(PanelArtistTitle);

                        if (!ContainerStandardHeader.Children.Contains(PanelArtistTitle))
                            ContainerStandardHeader.Children.Add(PanelArtistTitle);

                        // Both branches end with the panel in the standard header and the compact
                        // header collapsed on a zero-height row, so the artist and title stay in
                        // the standard header in either mode.
                        if (ContainerCompactHeader != null)
                            ContainerCompactHeader.Visibility = Visibility.Collapsed;

                        if (RowCompactHeader != null)
                            RowCompactHeader.Height = new GridLength(0);

                        // Ajustar columnas y tamaños de fuente del artista y título compactado
                        if (ColStandardArtistTitle != null)
                            ColStandardArtistTitle.Width = new GridLength(1, GridUnitType.Star);
                        if (ColOnAirHeaderRight != null)
                            ColOnAirHeaderRight.Width = GridLength.Auto;

                        // Each marquee container height is set alongside its font size: 11.5 pt
                        // text in a 16 px box and 14.5 pt in a 20 px box here, against 13/20 and
                        // 20/30 in standard mode.
                        if (TxtOnAirArtist != null)
                            TxtOnAirArtist.FontSize = 11.5;
                        if (MarqueeArtistContainer != null)
                            MarqueeArtistContainer.Height = 16;

                        if (TxtOnAirTitle != null)
                            TxtOnAirTitle.FontSize = 14.5;
                        if (MarqueeTitleContainer != null)
                            MarqueeTitleContainer.Height = 20;
                    }

                    // 8. Reducir anchos de columnas Historia y Siguiente Pista (~25%)
                    if (ColPreviousTracks != null)
                        ColPreviousTracks.Width = new GridLength(205);
                    // Fixed pixel widths of 205 and 210 replace the standard 280 and 290.
                    if (ColNextTrack != null)
                        ColNextTrack.Width = new GridLength(210);

                    // 9. Reducir carátula y ajustar controles
                    if (BorderOnAirCover != null)
                    {
                        // The on-air cover drops from 140 px to 85 px, and its right margin from
                        // 12 to 8.
                        BorderOnAirCover.Width = 85;
                        BorderOnAirCover.Height = 85;
                        BorderOnAirCover.Margin = new Thickness(0, 0, 8, 0);
                        BorderOnAirCover.VerticalAlignment = VerticalAlignment.Center;
                    }

                    if (BorderNextCover != null)
                    {
                        BorderNextCover.Width = 68;
                        BorderNextCover.Height = 68;
                    }

                    if (GridControlsOnAir != null)
                        GridControlsOnAir.VerticalAlignment = VerticalAlignment.Center;

                    if (GridBodyOnAir != null)
                    {
                        GridBodyOnAir.VerticalAlignment = VerticalAlignment.Center;
                        GridBodyOnAir.Margin = new Thickness(0);
                    }

                    if (WaveformContainer != null)
                    {
                        // The waveform height drops from 42 to 34, and its bottom margin from 8 to
                        // 4.
                        WaveformContainer.Height = 34;
                        WaveformContainer.Margin = new Thickness(0, 0, 0, 4);
                    }

                    // Ocultar slider de ducking directo para ganar espacio en los botones
                    if (SldLiveDucking != null)
                        SldLiveDucking.Visibility = Visibility.Collapsed;
                    if (TxtLiveDuckingValue != null)
                        TxtLiveDuckingValue.Visibility = Visibility.Collapsed;

                    // Botón Fade a icono de micrófono en compacto
                    if (BtnManualFade != null)
                    {
                        // The FADE label becomes just the microphone icon, and the tooltip carries
                        // the full name instead.
                        BtnManualFade.Content = "🎙️";
                        BtnManualFade.ToolTip = "Atenuación Ducking para micrófono (FADE)";
                        BtnManualFade.Padding = new Thickness(8, 4, 8, 4);
                        BtnManualFade.Margin = new Thickness(0, 0, 0, 0);
                    }

                    // Ocultar textos de los botones quedando solo iconos
                    if (BorderLiveDucking != null)
                        BorderLiveDucking.Padding = new Thickness(3, 2, 3, 2);

                    // With the labels collapsed, each icon's right margin is zeroed below so the
                    // icon sits centred in its button.
                    if (TxtBtnPlay != null) TxtBtnPlay.Visibility = Visibility.Collapsed;
                    if (TxtBtnPause != null) TxtBtnPause.Visibility = Visibility.Collapsed;
                    if (TxtBtnStop != null) TxtBtnStop.Visibility = Visibility.Collapsed;
                    if (TxtBtnNext != null) TxtBtnNext.Visibility = Visibility.Collapsed;
                    if (TxtBtnAutoStop != null) TxtBtnAutoStop.Visibility = Visibility.Collapsed;
                    if (TxtBtnLoop != null) TxtBtnLoop.Visibility = Visibility.Collapsed;

                    if (IconPlay != null) IconPlay.Margin = new Thickness(0);
                    if (IconPause != null) IconPause.Margin = new Thickness(0);
                    if (IconStop != null) IconStop.Margin = new Thickness(0);
                    if (IconNext != null) IconNext.Margin = new Thickness(0);
                    if (IconAutoStop != null) IconAutoStop.Margin = new Thickness(0);
                    if (IconLoop != null) IconLoop.Margin = new Thickness(0);

                    // These six buttons are not null-checked, unlike the other elements here, so
                    // they must already exist whenever this method runs.
                    BtnPlay.Padding = new Thickness(8, 4, 8, 4);
                    BtnPause.Padding = new Thickness(8, 4, 8, 4);
                    BtnStop.Padding = new Thickness(8, 4, 8, 4);
                    BtnNext.Padding = new Thickness(8, 4, 8, 4);
                    BtnAutoStop.Padding = new Thickness(8, 4, 8, 4);
                    BtnTrackLoop.Padding = new Thickness(8, 4, 8, 4);

                    // Reducir ancho de los vúmetros
                    if (PanelVumeters != null)
                    {
                        // The VU meters narrow from 110 to 65, and their right margin from 10 to
                        // 6.
                        PanelVumeters.Width = 65;
                        PanelVumeters.Margin = new Thickness(0, 0, 6, 0);
                    }

                    // Ocultar contador Progreso/Total
                    if (PanelTimeElapsedTotal != null)
                        PanelTimeElapsedTotal.Visibility = Visibility.Collapsed;

                    if (TxtTimeRemaining != null)
                    {
                        // The remaining-time text becomes the only time display once the
                        // elapsed/total panel is hidden, at 16 pt instead of 22.
                        TxtTimeRemaining.FontSize = 16;
                        TxtTimeRemaining.Margin = new Thickness(6, 0, 6, 0);
                    }

                    // Ajustar Header superior
                    if (BadgeOnAir != null)
                        BadgeOnAir.Padding = new Thickness(6, 2, 6, 2);
                    // The license badge is hidden and the clock shrinks from 19 pt to 14 pt to fit
                    // the compact header.
                    if (BadgeLicense != null)
                        BadgeLicense.Visibility = Visibility.Collapsed;
                    if (TxtClock != null)
                        TxtClock.FontSize = 14;
                }
                else
                {
                    // === RESTAURAR TAMAÑOS NORMALES (STANDARD LAYOUT) ===

                    // 1. Restaurar altura fila de decks
                    if (RowPlayoutDecks != null)
                        RowPlayoutDecks.Height = new GridLength(215);

                    // 2. Restaurar paddings de tarjetas Deck A e Interior
                    if (BorderHistoryDeck != null)
                        BorderHistoryDeck.Padding = new Thickness(10);

                    if (BorderHistoryTopTrack != null)
                    {
                        BorderHistoryTopTrack.Margin = new Thickness(0, 0, 0, 6);
                        BorderHistoryTopTrack.VerticalAlignment = VerticalAlignment.Stretch;
                    }

                    // 3. Restaurar paddings y márgenes de Central OnAir
                    if (BorderOnAirDeck != null)
                        BorderOnAirDeck.Padding = new Thickness(12, 8, 12, 8);

                    if (GridOnAirHeader != null)
                        GridOnAirHeader.Margin = new Thickness(0, 0, 0, 6);

                    // 4. Restaurar paddings de tarjeta Deck B
                    if (BorderNextDeck != null)
                        BorderNextDeck.Padding = new Thickness(12);

                    // 5. Restaurar listas largas y ocultar bloque compacto de próxima pista
                    if (RowHistoryList != null)
                        RowHistoryList.Height = new GridLength(1, GridUnitType.Star);
                    if (ListHistory != null)
                        ListHistory.Visibility = Visibility.Visible;

                    if (PanelNextTrackStandard != null)
                        PanelNextTrackStandard.Visibility = Visibility.Visible;
                    if (BorderNextTrackCompact != null)
                        BorderNextTrackCompact.Visibility = Visibility.Collapsed;

                    // 6. Restaurar posición de Artista/Título a su cabecera estándar
                    if (ContainerStandardHeader != null && PanelArtistTitle != null)
                    {
                        // Same move as in compact mode: detach from the compact header before
                        // adding to the standard one, so the element never has two parents.
                        if (ContainerCompactHeader != null && ContainerCompactHeader.Children.Contains(PanelArtistTitle))
                            ContainerCompactHeader.Children.Remove(PanelArtistTitle);

                        if (!ContainerStandardHeader.Children.Contains(PanelArtistTitle))
                            ContainerStandardHeader.Children.Add(PanelArtistTitle);

                        if (ContainerCompactHeader != null)
                            ContainerCompactHeader.Visibility = Visibility.Collapsed;

                        if (RowCompactHeader != null)
                            RowCompactHeader.Height = new GridLength(0);

                        // Restaurar tamaños de fuente de artista y título
                        if (ColStandardArtistTitle != null)
                            ColStandardArtistTitle.Width = new GridLength(1, GridUnitType.Star);
                        if (ColOnAirHeaderRight != null)
                            ColOnAirHeaderRight.Width = GridLength.Auto;

                        if (TxtOnAirArtist != null)
                            TxtOnAirArtist.FontSize = 13;
                        if (MarqueeArtistContainer != null)
                            MarqueeArtistContainer.Height = 20;

                        if (TxtOnAirTitle != null)
                            TxtOnAirTitle.FontSize = 20;
                        if (MarqueeTitleContainer != null)
                            MarqueeTitleContainer.Height = 30;
                    }

                    // 7. Restaurar anchos de columnas originales
                    if (ColPreviousTracks != null)
                        ColPreviousTracks.Width = new GridLength(280);
                    if (ColNextTrack != null)
                        ColNextTrack.Width = new GridLength(290);

                    // 8. Restaurar carátulas grandes y fuentes originales
                    if (BorderOnAirCover != null)
                    {
                        BorderOnAirCover.Width = 140;
                        BorderOnAirCover.Height = 140;
                        BorderOnAirCover.Margin = new Thickness(0, 0, 12, 0);
                        BorderOnAirCover.VerticalAlignment = VerticalAlignment.Center;
                    }

                    if (BorderNextCover != null)
                    {
                        BorderNextCover.Width = 90;
                        BorderNextCover.Height = 90;
                    }

                    if (GridControlsOnAir != null)
                        GridControlsOnAir.VerticalAlignment = VerticalAlignment.Center;

                    if (GridBodyOnAir != null)
                    {
                        GridBodyOnAir.VerticalAlignment = VerticalAlignment.Center;
                        GridBodyOnAir.Margin = new Thickness(0);
                    }

                    if (WaveformContainer != null)
                    {
                        WaveformContainer.Height = 42;
                        WaveformContainer.Margin = new Thickness(0, 0, 0, 8);
                    }

                    // Restaurar slider directo y tamaño de FADE
                    if (SldLiveDucking != null)
                    {
                        SldLiveDucking.Visibility = Visibility.Visible;
                        // The slider width is set to 70 as well as made visible, so it has a known
                        // width after being collapsed.
                        SldLiveDucking.Width = 70;
                    }
                    if (TxtLiveDuckingValue != null)
                        TxtLiveDuckingValue.Visibility = Visibility.Visible;

                    if (BtnManualFade != null)
                    {
                        // The label text and a longer tooltip come back together with the wider
                        // padding and the 5 px right margin.
                        BtnManualFade.Content = "🎙️ FADE";
                        BtnManualFade.ToolTip = "Atenúa la música suavemente para hablar por el micrófono";
                        BtnManualFade.Padding = new Thickness(10, 4, 10, 4);
                        BtnManualFade.Margin = new Thickness(0, 0, 5, 0);
                    }

                    // Restaurar paddings de labels y botones estándar
                    if (BorderLiveDucking != null)
                        BorderLiveDucking.Padding = new Thickness(6, 2, 6, 2);

                    if (TxtBtnPlay != null) TxtBtnPlay.Visibility = Visibility.Visible;
                    if (TxtBtnPause != null) TxtBtnPause.Visibility = Visibility.Visible;
                    if (TxtBtnStop != null) TxtBtnStop.Visibility = Visibility.Visible;
                    if (TxtBtnNext != null) TxtBtnNext.Visibility = Visibility.Visible;
                    if (TxtBtnAutoStop != null) TxtBtnAutoStop.Visibility = Visibility.Visible;
                    if (TxtBtnLoop != null) TxtBtnLoop.Visibility = Visibility.Visible;

                    if (IconPlay != null) IconPlay.Margin = new Thickness(0, 0, 5, 0);
                    if (IconPause != null) IconPause.Margin = new Thickness(0, 0, 5, 0);
                    if (IconStop != null) IconStop.Margin = new Thickness(0, 0, 5, 0);
                    if (IconNext != null) IconNext.Margin = new Thickness(0, 0, 5, 0);
                    if (IconAutoStop != null) IconAutoStop.Margin = new Thickness(0, 0, 5, 0);
                    if (IconLoop != null) IconLoop.Margin = new Thickness(0, 0, 5, 0);

                    // The standard paddings differ per button (14, 12 or 11 horizontally), whereas
                    // compact mode uses 8 for all six.
                    BtnPlay.Padding = new Thickness(14, 6, 14, 6);
                    BtnPause.Padding = new Thickness(12, 6, 12, 6);
                    BtnStop.Padding = new Thickness(12, 6, 12, 6);
                    BtnNext.Padding = new Thickness(14, 6, 14, 6);
                    BtnAutoStop.Padding = new Thickness(11, 6, 11, 6);
                    BtnTrackLoop.Padding = new Thickness(11, 6, 11, 6);

                    // Ensanchar de nuevo vúmetros
                    if (PanelVumeters != null)
                    {
                        PanelVumeters.Width = 110;
                        PanelVumeters.Margin = new Thickness(0, 0, 10, 0);
                    }

                    // Restaurar Header principal
                    if (BadgeOnAir != null)
                        BadgeOnAir.Padding = new Thickness(10, 4, 10, 4);

                    // The elapsed/total counter returns, so the remaining time goes back to 22 pt
                    // beside it.
                    if (PanelTimeElapsedTotal != null)
                        PanelTimeElapsedTotal.Visibility = Visibility.Visible;

                    if (TxtTimeRemaining != null)
                        TxtTimeRemaining.FontSize = 22;

                    // The title font is set here as well because the block above runs only when
                    // both header containers exist.
                    if (TxtOnAirTitle != null)
                        TxtOnAirTitle.FontSize = 20;
                    if (BadgeLicense != null)
                        BadgeLicense.Visibility = Visibility.Visible;
                    if (TxtClock != null)
                        TxtClock.FontSize = 19;
                }

                // The loop button is refreshed only after an actual mode switch or a forced apply.
                UpdateTrackLoopUi();
            }

            // Runs on every call with a positive width, including resizes that keep the same mode,
            // not only when the layout switches.
            UpdateAllMarquees();
        }
    }
}
