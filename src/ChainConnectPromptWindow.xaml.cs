/*
 * Shows a 30-second countdown prompt for switching to the chain signal and reports the outcome
 * through Accepted and DialogResult. A one-second DispatcherTimer counts down and accepts
 * automatically at zero. The accept button accepts at once, and the postpone button declines. Both
 * accepting paths save the remember checkbox before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using alreTia.Services;

namespace alreTia
{
    public partial class ChainConnectPromptWindow : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The check runs after the decrement, so auto-accept fires on the 30th tick.
        /// </summary>
        private int _secondsRemaining = 30;

        public bool Accepted { get; private set; } = false;

        public ChainConnectPromptWindow(string commandType = "FORCE_CHAIN_NOW")
        {
            InitializeComponent();
            // Any other command type, including the default, keeps the detail text defined in the
            // markup.
            if (commandType == "CHAIN_AFTER_CURRENT_TRACK")
            {
                TxtPromptDetail.Text = "La estación central ha emitido la orden de encadenamiento. Se conmutará a la señal matriz de inmediato o al finalizar la canción actual.";
            }

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();

            // Sound failures are ignored so that the prompt still appears.
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            _secondsRemaining--;
            // The final tick goes straight to AutoAccept, so the display never shows 0. For
            // example, tick 29 shows "1 segundos" and tick 30 reaches zero.
            if (_secondsRemaining <= 0)
            {
                _timer.Stop();
                AutoAccept();
            }
            else
            {
                TxtCountdownSeconds.Text = $"{_secondsRemaining} segundos";
                PbCountdown.Value = _secondsRemaining;
            }
        }

        private void AutoAccept()
        {
            // A ticked box is saved on timeout too, not only on the accept click.
            SaveRememberSetting();
            Accepted = true;
            DialogResult = true;
            Close();
        }

        private void OnAcceptNowClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            SaveRememberSetting();
            Accepted = true;
            DialogResult = true;
            Close();
        }

        private void OnPostponeClick(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // The box means "always connect at once", so postponing never saves it.
            Accepted = false;
            DialogResult = false;
            Close();
        }

        private void SaveRememberSetting()
        {
            // Only a box that is explicitly ticked stores true. An unticked or indeterminate box
            // leaves the stored setting unchanged rather than clearing it.
            if (ChkRememberAction != null && ChkRememberAction.IsChecked == true)
            {
                AppStationSettings.SetChainAutoConnectImmediate(true);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // This stops the timer on every close, including the title-bar close, so no later tick
            // can run AutoAccept on a closed window.
            _timer?.Stop();
            base.OnClosed(e);
        }
    }
}
