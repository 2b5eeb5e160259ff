using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using alreTia.Services;

namespace alreTia.Controls
{
    /// <summary>
    /// Waveform of the on-air track: the peaks of WaveformPeakService (0-255 each) drawn as bars,
    /// the played part in ProgressBrush and the rest in WaveBrush, with a line at the play position.
    /// </summary>
    public class WaveformVisualControl : FrameworkElement
    {
        public static readonly DependencyProperty WaveBrushProperty = DependencyProperty.Register(
            nameof(WaveBrush), typeof(Brush), typeof(WaveformVisualControl),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register(
            nameof(ProgressBrush), typeof(Brush), typeof(WaveformVisualControl),
            new FrameworkPropertyMetadata(Brushes.DeepSkyBlue, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush WaveBrush
        {
            get => (Brush)GetValue(WaveBrushProperty);
            set => SetValue(WaveBrushProperty, value);
        }

        public Brush ProgressBrush
        {
            get => (Brush)GetValue(ProgressBrushProperty);
            set => SetValue(ProgressBrushProperty, value);
        }

        private byte[] _peaks = Array.Empty<byte>();
        private double _progress;
        private CancellationTokenSource? _loadCts;

        /// <summary>
        /// Loads the peaks of a track and shows them from the start. A later call replaces a load
        /// that has not finished yet. A path without peaks (missing file, stream) clears the view.
        /// </summary>
        public async Task LoadTrackAsync(string filePath, long trackId = 0)
        {
            _loadCts?.Cancel();
            var cts = _loadCts = new CancellationTokenSource();

            _peaks = Array.Empty<byte>();
            _progress = 0;
            InvalidateVisual();

            byte[] peaks;
            try
            {
                peaks = await WaveformPeakService.Instance.GetOrCreatePeaksAsync(filePath, trackId, ct: cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (cts.IsCancellationRequested) return;
            _peaks = peaks;
            InvalidateVisual();
        }

        /// <summary>
        /// Moves the play position; positions outside the track are held at its ends.
        /// </summary>
        public void SetProgress(double positionMs, double durationMs)
        {
            double progress = durationMs > 0 ? Math.Clamp(positionMs / durationMs, 0, 1) : 0;
            if (Math.Abs(progress - _progress) < 0.0005) return;
            _progress = progress;
            InvalidateVisual();
        }

        public void Clear()
        {
            _loadCts?.Cancel();
            _peaks = Array.Empty<byte>();
            _progress = 0;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0 || _peaks.Length == 0) return;

            const double barWidth = 2, step = 3;
            int bars = Math.Max(1, (int)(width / step));
            double middle = height / 2;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                for (int b = 0; b < bars; b++)
                {
                    // Each bar shows the highest peak of its share of the track.
                    int from = (int)((long)b * _peaks.Length / bars);
                    int to = Math.Max(from + 1, (int)((long)(b + 1) * _peaks.Length / bars));
                    byte max = 0;
                    for (int i = from; i < to && i < _peaks.Length; i++)
                    {
                        if (_peaks[i] > max) max = _peaks[i];
                    }

                    double half = Math.Max(0.5, max / 255.0 * middle);
                    double x = b * step;
                    ctx.BeginFigure(new Point(x, middle - half), true, true);
                    ctx.PolyLineTo(new[] { new Point(x + barWidth, middle - half), new Point(x + barWidth, middle + half), new Point(x, middle + half) }, false, false);
                }
            }
            geometry.Freeze();

            double played = width * _progress;
            dc.PushClip(new RectangleGeometry(new Rect(played, 0, width - played, height)));
            dc.DrawGeometry(WaveBrush, null, geometry);
            dc.Pop();

            if (played > 0)
            {
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, played, height)));
                dc.DrawGeometry(ProgressBrush, null, geometry);
                dc.Pop();
                dc.DrawRectangle(ProgressBrush, null, new Rect(Math.Min(played, width - 1), 0, 1, height));
            }
        }
    }
}
