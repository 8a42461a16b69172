using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BrariTecRadioStudio.UI
{
    /// <summary>
    /// Pre-listen (CUE) player for deck B. It only shows state and raises requests; MainWindow
    /// carries them out on the playback service and feeds position, volume and waveform back.
    /// </summary>
    public partial class CuePlayerWindow : Window
    {
        private float[]? _peaks;
        private double _totalSeconds;
        // While the operator holds the position slider, UpdateState leaves it where the mouse is.
        private bool _seeking;
        // Set while the volume is applied from outside, so that does not echo back as a change.
        private bool _settingVolume;

        public event Action? PlayRequested;
        public event Action? PauseRequested;
        public event Action? StopRequested;
        /// <summary>Position in seconds from the start of the track.</summary>
        public event Action<double>? SeekRequested;
        /// <summary>Volume in percent, 0 to 100.</summary>
        public event Action<double>? VolumeChanged;

        public CuePlayerWindow()
        {
            InitializeComponent();
            BrariTecStudio.Ui.OasWindow.Apply(this);
            LanguageManager.ApplyTo(this);
        }

        public void SetTrackName(string name) => TrackNameText.Text = name ?? string.Empty;

        public void SetVolumePercent(double percent)
        {
            _settingVolume = true;
            try { VolumeSlider.Value = Math.Clamp(percent, 0, 100); }
            finally { _settingVolume = false; }
            VolumeText.Text = $"{VolumeSlider.Value:0}%";
        }

        public void UpdateState(double currentSeconds, double totalSeconds)
        {
            _totalSeconds = Math.Max(0, totalSeconds);
            var current = Math.Clamp(currentSeconds, 0, _totalSeconds);
            TimeText.Text = $"{Format(current)} / {Format(_totalSeconds)}";
            if (_seeking) return;
            PositionSlider.Maximum = _totalSeconds > 0 ? _totalSeconds : 1;
            PositionSlider.Value = current;
            PlayedRect.Width = _totalSeconds > 0 ? WaveCanvas.ActualWidth * current / _totalSeconds : 0;
        }

        public void ResetPosition()
        {
            _seeking = false;
            PositionSlider.Value = 0;
            PlayedRect.Width = 0;
            TimeText.Text = $"{Format(0)} / {Format(_totalSeconds)}";
        }

        /// <summary>Null clears the waveform; peaks are levels from 0 to 1, one per column.</summary>
        public void SetWaveform(float[]? peaks)
        {
            _peaks = peaks;
            DrawWaveform();
        }

        private void DrawWaveform()
        {
            var points = new PointCollection();
            double width = WaveCanvas.ActualWidth, height = WaveCanvas.ActualHeight, middle = height / 2;
            if (_peaks is { Length: > 0 } peaks && width > 0)
            {
                // The outline runs left to right along the top half and back along the bottom half.
                double step = width / Math.Max(1, peaks.Length - 1);
                for (int i = 0; i < peaks.Length; i++)
                    points.Add(new Point(i * step, middle - Level(peaks[i]) * middle));
                for (int i = peaks.Length - 1; i >= 0; i--)
                    points.Add(new Point(i * step, middle + Level(peaks[i]) * middle));
            }
            WavePolygon.Points = points;
        }

        private static double Level(float peak) => float.IsFinite(peak) ? Math.Clamp(peak, 0f, 1f) : 0;

        private static string Format(double seconds)
        {
            var time = TimeSpan.FromSeconds(seconds);
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
        }

        private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawWaveform();

        private void WaveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_totalSeconds <= 0 || WaveCanvas.ActualWidth <= 0) return;
            SeekRequested?.Invoke(_totalSeconds * Math.Clamp(e.GetPosition(WaveCanvas).X / WaveCanvas.ActualWidth, 0, 1));
        }

        private void PositionSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _seeking = true;

        private void PositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_seeking) return;
            _seeking = false;
            if (_totalSeconds > 0) SeekRequested?.Invoke(PositionSlider.Value);
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VolumeText is null) return;
            VolumeText.Text = $"{e.NewValue:0}%";
            if (!_settingVolume) VolumeChanged?.Invoke(e.NewValue);
        }

        private void Play_Click(object sender, RoutedEventArgs e) => PlayRequested?.Invoke();
        private void Pause_Click(object sender, RoutedEventArgs e) => PauseRequested?.Invoke();
        private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    }
}
