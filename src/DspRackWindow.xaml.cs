/*
 * Shows and edits the shared DSP processor: seven EQ bands built in code, plus AGC drive, stereo
 * width and ceiling sliders from XAML. LoadFromProcessor copies the processor's state into the
 * controls with _isLoading raised, so the ValueChanged events this causes are not taken as edits.
 * A real edit is sent to the processor and switches it to the custom preset. Processor events
 * update the enable box, the trial text and the gain-reduction meters; they are attached after the
 * first load and detached when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using alreTia.Services;

namespace alreTia
{
    public partial class DspRackWindow : Window
    {
        private readonly DspMasterProcessor _dsp = DspMasterProcessor.Instance;
        private readonly Slider[] _bandSliders = new Slider[7];
        private readonly TextBlock[] _bandValues = new TextBlock[7];
        private readonly ProgressBar[] _bandMeters = new ProgressBar[7];
        /// <summary>
        /// True while code sets control values; handlers then return early, so a programmatic
        /// change is never stored as an operator edit. It starts true, so events raised while the
        /// sliders are built are ignored.
        /// </summary>
        private bool _isLoading = true;

        public DspRackWindow()
        {
            InitializeComponent();

            for (int i = 0; i < 7; i++)
            {
                // Copied on each iteration so each slider's handler sets its own band rather than
                // the loop's final index.
                int band = i;
                float hz = DspMasterProcessor.BandCenterFrequencies[i];
                // The range is ±12, displayed in dB by ShowValues.
                _bandSliders[i] = new Slider { Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Height = 180, HorizontalAlignment = HorizontalAlignment.Center };
                _bandSliders[i].ValueChanged += (_, e) =>
                {
                    if (_isLoading) return;
                    _dsp.SetBandGain(band, (float)e.NewValue);
                    SaveAsCustom();
                };
                _bandValues[i] = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
                // The meter shows the absolute gain reduction, up to 20.
                _bandMeters[i] = new ProgressBar { Height = 10, Minimum = 0, Maximum = 20, Margin = new Thickness(0, 4, 0, 0) };
                var column = new StackPanel { Margin = new Thickness(4) };
                column.Children.Add(new TextBlock { Text = DspMasterProcessor.BandNames[i], FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
                // Frequencies of 1000 and above show in kHz with one optional decimal, so 2500
                // gives 2.5 kHz; lower ones show whole hertz, so 150 gives 150 Hz.
                column.Children.Add(new TextBlock { Text = hz >= 1000 ? $"{hz / 1000:0.#} kHz" : $"{hz:0} Hz", HorizontalAlignment = HorizontalAlignment.Center });
                column.Children.Add(_bandSliders[i]);
                column.Children.Add(_bandValues[i]);
                column.Children.Add(_bandMeters[i]);
                PanelBands.Children.Add(column);
            }

            // The controls are filled before the subscriptions below, so no processor event
            // reaches a half-built window.
            LoadFromProcessor();
            ShowTrial(_dsp.TrialRemaining);

            _dsp.OnDspStateChanged += HandleDspStateChanged;
            _dsp.OnTrialTick += HandleTrialTick;
            _dsp.OnGainReductionsUpdated += HandleGainReductions;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaching stops the processor instance from calling into a closed window, which it
            // would otherwise keep referenced through these handlers.
            _dsp.OnDspStateChanged -= HandleDspStateChanged;
            _dsp.OnTrialTick -= HandleTrialTick;
            _dsp.OnGainReductionsUpdated -= HandleGainReductions;
            base.OnClosed(e);
        }

        private void LoadFromProcessor()
        {
            _isLoading = true;
            ChkDspEnabled.IsChecked = _dsp.IsEnabled;
            // A preset name not in the list selects the last item, the same item SaveAsCustom
            // picks.
            CmbPreset.SelectedItem = CmbPreset.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Content == _dsp.PresetName)
                                     ?? CmbPreset.Items.Cast<ComboBoxItem>().Last();
            float[] gains = _dsp.GetCurrentBandGainsCopy();
            for (int i = 0; i < 7; i++) _bandSliders[i].Value = gains[i];
            SldAgcDrive.Value = _dsp.AgcDriveDb;
            SldStereoWidth.Value = _dsp.StereoWidth;
            SldCeiling.Value = _dsp.CeilingDb;
            ShowValues();
            _isLoading = false;
        }

        private void ShowValues()
        {
            // Positive values and zero get a plus sign: 0 shows +0.0 dB and -3.5 shows -3.5 dB.
            for (int i = 0; i < 7; i++) _bandValues[i].Text = $"{_bandSliders[i].Value:+0.0;-0.0} dB";
            TxtAgcDrive.Text = $"{SldAgcDrive.Value:+0.0;-0.0}";
            TxtStereoWidth.Text = $"{SldStereoWidth.Value:0}";
            TxtCeiling.Text = $"{SldCeiling.Value:0.0}";
        }

        /// <summary>
        /// A hand-made setting is kept as the "Personalizado" preset, the only one that keeps its
        /// saved values on the next start.
        /// </summary>
        private void SaveAsCustom()
        {
            // _isLoading is raised around the selection so OnPresetChanged does not apply the
            // chosen preset again and reload the sliders in the middle of an edit.
            _dsp.ApplyPresetByName("Personalizado");
            _isLoading = true;
            CmbPreset.SelectedItem = CmbPreset.Items.Cast<ComboBoxItem>().Last();
            _isLoading = false;
            ShowValues();
        }

        private void ShowTrial(TimeSpan remaining)
        {
            // A Pro licence shows no countdown. Otherwise whole days come first, then the hours
            // part, as in 2 d 03:15:00, with (en pausa) added while the trial clock is stopped.
            TxtTrialStatus.Text = LicenseService.Instance.IsPro
                ? "Licencia Pro"
                : $"Prueba gratuita: {(int)remaining.TotalDays} d {remaining:hh\\:mm\\:ss} restantes{(_dsp.IsTrialRunning ? "" : " (en pausa)")}";
        }

        private void OnEnabledClick(object sender, RoutedEventArgs e)
        {
            _dsp.SetEnabled(ChkDspEnabled.IsChecked == true);
        }

        private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while loading. A real choice applies the preset and reads its values back
            // into every control.
            if (_isLoading || CmbPreset.SelectedItem is not ComboBoxItem item) return;
            _dsp.ApplyPresetByName((string)item.Content);
            LoadFromProcessor();
        }

        private void OnMasterSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            // One handler serves three sliders; any sender other than drive or width is treated as
            // the ceiling.
            if (sender == SldAgcDrive) _dsp.AgcDriveDb = (float)e.NewValue;
            else if (sender == SldStereoWidth) _dsp.StereoWidth = (float)e.NewValue;
            else _dsp.CeilingDb = (float)e.NewValue;
            SaveAsCustom();
        }

        private void HandleDspStateChanged(bool enabled)
        {
            // BeginInvoke queues the update on the window's thread, whichever thread raised the
            // event.
            Dispatcher.BeginInvoke(() =>
            {
                ChkDspEnabled.IsChecked = enabled;
                ShowTrial(_dsp.TrialRemaining);
            });
        }

        private void HandleTrialTick(TimeSpan remaining)
        {
            Dispatcher.BeginInvoke(() => ShowTrial(remaining));
        }

        private void HandleGainReductions(float master, float[] bands)
        {
            Dispatcher.BeginInvoke(() =>
            {
                PbMasterReduction.Value = Math.Abs(master);
                TxtMasterReduction.Text = $"{master:0.0}";
                // Bounded by both seven and the array length, so a shorter array updates fewer
                // meters.
                for (int i = 0; i < 7 && i < bands.Length; i++) _bandMeters[i].Value = Math.Abs(bands[i]);
            });
        }
    }
}
