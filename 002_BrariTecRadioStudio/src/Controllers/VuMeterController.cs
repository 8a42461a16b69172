/*
 * Turns raw peak levels into segment states on named WPF Border elements. The two vertical meters
 * fill from the bottom and the horizontal meter fills from the left. Each update maps the level to
 * a perceptual 0 to 1 scale, smooths it so it rises instantly and falls at a limited rate per
 * call, converts it to a count of lit segments, and repaints every segment's fill, opacity and
 * border. Initialize must run first: until then the segment arrays are empty and every update
 * returns without drawing. The smoothing and peak-hold state lives in fields, so updates are
 * expected to arrive repeatedly from one thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrariTecRadioStudio.Controllers
{
    /// <summary>
    /// Drives three segmented meters: two vertical braritec bars (left and right) and one horizontal
    /// Player A bar, each with a peak marker held for PeakHold.
    /// </summary>
    public sealed class VuMeterController
    {
        /// <summary>
        /// Looks elements up by name. Any result that is not a Border is skipped.
        /// </summary>
        private readonly Func<string, object?> _findName;

        /// <summary>
        /// Lit and off thickness are equal, so only the brush and opacity distinguish the states.
        /// </summary>
        private static readonly Thickness LitBorderThickness = new(1);
        private static readonly Thickness OffBorderThickness = new(1);
        private static readonly TimeSpan PeakHold = TimeSpan.FromMilliseconds(650);

        private readonly Brush _offBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#061021"));
        private readonly Brush _offBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15314D"));
        private readonly Brush _litBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5EF7FF"));
        private readonly Brush _peakBorderBrush = Brushes.WhiteSmoke;
        private readonly Brush _greenBrush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#39FF9A"), (Color)ColorConverter.ConvertFromString("#078B4D"), 0);
        private readonly Brush _yellowBrush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FFF06A"), (Color)ColorConverter.ConvertFromString("#D98A00"), 0);
        private readonly Brush _redBrush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FF6A78"), (Color)ColorConverter.ConvertFromString("#B80F28"), 0);

        /// <summary>
        /// Index 0 is the top segment, the highest-numbered name, as built by FindDescending.
        /// </summary>
        private Border[] _brariTecSegmentsLeft = Array.Empty<Border>();
        private Border[] _brariTecSegmentsRight = Array.Empty<Border>();
        /// <summary>
        /// Index 0 is the leftmost segment, PlayerAVuL01.
        /// </summary>
        private Border[] _playerASegments = Array.Empty<Border>();

        /// <summary>
        /// −1 means no peak marker is drawn. The vertical peaks use the top-down indices of their
        /// arrays.
        /// </summary>
        private int _playerAPeakIndex = -1;
        private int _brariTecLeftPeakIndex = -1;
        private int _brariTecRightPeakIndex = -1;
        private DateTime _playerAPeakUntilUtc = DateTime.MinValue;
        private DateTime _brariTecLeftPeakUntilUtc = DateTime.MinValue;
        private DateTime _brariTecRightPeakUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Smoothed display values carried between calls, so Step can decay them from their
        /// previous value.
        /// </summary>
        private float _vuDisplayLeftA;
        private float _vuDisplayRightA;
        private float _vuDisplayPlayerA;

        public VuMeterController(Func<string, object?> findName)
        {
            _findName = findName;
        }

        public void Initialize()
        {
            _brariTecSegmentsLeft = FindDescending("BrariTecVuL", 10);
            _brariTecSegmentsRight = FindDescending("BrariTecVuR", 10);
            _playerASegments = FindAscending("PlayerAVuL", 20);
            // Paints every segment in its off state once the elements are found.
            UpdateVertical(0f, true);
            UpdateVertical(0f, false);
            UpdateHorizontal(0f);
        }

        public void UpdateBrariTec(float leftLevel, float rightLevel, bool isActive)
        {
            // An inactive source targets zero, so the bars fall gradually through Step instead of
            // blanking at once.
            var targetLeft = isActive ? Normalize(leftLevel) : 0f;
            var targetRight = isActive ? Normalize(rightLevel) : 0f;

            _vuDisplayLeftA = Step(_vuDisplayLeftA, targetLeft);
            _vuDisplayRightA = Step(_vuDisplayRightA, targetRight);

            UpdateVertical(_vuDisplayLeftA, true);
            UpdateVertical(_vuDisplayRightA, false);
        }

        public void UpdatePlayerA(float leftLevel, float rightLevel, bool isActive)
        {
            // The single horizontal bar follows whichever channel is louder.
            var targetA = isActive ? Normalize(Math.Max(leftLevel, rightLevel)) : 0f;
            _vuDisplayPlayerA = Step(_vuDisplayPlayerA, targetA);
            UpdateHorizontal(_vuDisplayPlayerA);
        }

        private void UpdateHorizontal(float displayLevel)
        {
            if (_playerASegments.Length == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Levels at or below 0.008 light nothing. For example, 0.42 × 20 = 8.4, which rounds
            // up to 9 lit segments, so the current peak is index 8.
            var litSegments = displayLevel <= 0.008f
                ? 0
                : Math.Clamp((int)Math.Ceiling(displayLevel * _playerASegments.Length), 0, _playerASegments.Length);

            var currentPeak = litSegments > 0 ? litSegments - 1 : -1;
            // The marker jumps up at once, but it moves down or clears only after its hold time
            // has passed.
            if (currentPeak > _playerAPeakIndex || now >= _playerAPeakUntilUtc)
            {
                _playerAPeakIndex = currentPeak;
                _playerAPeakUntilUtc = currentPeak >= 0 ? now.Add(PeakHold) : DateTime.MinValue;
            }

            // Clears the marker once the bar is empty and the hold has run out.
            if (litSegments == 0 && now >= _playerAPeakUntilUtc)
            {
                _playerAPeakIndex = -1;
            }

            for (var index = 0; index < _playerASegments.Length; index++)
            {
                var isLit = index < litSegments;
                var isPeak = index == _playerAPeakIndex && _playerAPeakIndex >= 0;
                var segment = _playerASegments[index];
                segment.Background = isLit ? GetHorizontalBrush(index, _playerASegments.Length) : _offBrush;
                segment.Opacity = isLit ? 1.0 : 0.20;
                segment.BorderThickness = isLit || isPeak ? LitBorderThickness : OffBorderThickness;
                segment.BorderBrush = isPeak ? _peakBorderBrush : (isLit ? _litBorderBrush : _offBorderBrush);
            }
        }

        private void UpdateVertical(float displayLevel, bool isLeft)
        {
            var segments = isLeft ? _brariTecSegmentsLeft : _brariTecSegmentsRight;
            if (segments.Length == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var litSegments = displayLevel <= 0.008f
                ? 0
                : Math.Clamp((int)Math.Ceiling(displayLevel * segments.Length), 0, segments.Length);

            // Lit segments occupy the bottom of the array, so the highest lit one has the smallest
            // index. For example, 0.35 × 10 rounds up to 4 lit segments, indices 6 to 9, and the
            // peak is index 6.
            var currentPeak = litSegments > 0 ? segments.Length - litSegments : -1;
            if (isLeft)
            {
                // A smaller index is higher on screen, so "<" means the level rose. A fresh marker
                // or an expired hold also takes the current position.
                if (currentPeak >= 0 && (currentPeak < _brariTecLeftPeakIndex || _brariTecLeftPeakIndex < 0 || now >= _brariTecLeftPeakUntilUtc))
                {
                    _brariTecLeftPeakIndex = currentPeak;
                    _brariTecLeftPeakUntilUtc = now.Add(PeakHold);
                }

                if (litSegments == 0 && now >= _brariTecLeftPeakUntilUtc)
                {
                    _brariTecLeftPeakIndex = -1;
                }
            }
            else
            {
                if (currentPeak >= 0 && (currentPeak < _brariTecRightPeakIndex || _brariTecRightPeakIndex < 0 || now >= _brariTecRightPeakUntilUtc))
                {
                    _brariTecRightPeakIndex = currentPeak;
                    _brariTecRightPeakUntilUtc = now.Add(PeakHold);
                }

                if (litSegments == 0 && now >= _brariTecRightPeakUntilUtc)
                {
                    _brariTecRightPeakIndex = -1;
                }
            }

            var peakIndex = isLeft ? _brariTecLeftPeakIndex : _brariTecRightPeakIndex;

            for (var index = 0; index < segments.Length; index++)
            {
                // Lights indices from Length − litSegments to the end, which is the bottom of the
                // bar.
                var isLit = index >= segments.Length - litSegments;
                var isPeak = index == peakIndex && peakIndex >= 0;
                var segment = segments[index];
                segment.Background = isLit ? GetVerticalBrush(index) : _offBrush;
                segment.Opacity = isLit ? 1.0 : 0.20;
                segment.BorderThickness = isLit || isPeak ? LitBorderThickness : OffBorderThickness;
                segment.BorderBrush = isPeak ? _peakBorderBrush : (isLit ? _litBorderBrush : _offBorderBrush);
            }
        }

        /// <summary>
        /// Rises instantly but falls at most 0.055 per call. For example, current 0.5 with target 0
        /// gives 0.445. Near silence, once the stepped value is below 0.025, it snaps to 0 so the
        /// bar does not linger just above the threshold.
        /// </summary>
        private static float Step(float current, float target)
        {
            if (target >= current)
            {
                return target;
            }

            var step = current - 0.055f;
            if (target > step)
            {
                step = target;
            }

            if (target <= 0.002f && step < 0.025f)
            {
                return 0f;
            }

            return Math.Clamp(step, 0f, 1f);
        }

        /// <summary>
        /// Ignores levels at or below 0.0015, scales by 1.9 and applies a 0.6 power so quiet
        /// signals show more segments. For example, 0.2 becomes 0.38, then about 0.56. Any level
        /// from about 0.526 upward reaches 1.
        /// </summary>
        private static float Normalize(float level)
        {
            if (level <= 0.0015f)
            {
                return 0f;
            }

            var boosted = Math.Clamp(level * 1.9f, 0f, 1f);
            var perceived = Math.Pow(boosted, 0.6);
            return (float)Math.Clamp(perceived, 0d, 1d);
        }

        private Brush GetVerticalBrush(int index)
        {
            // Relies on index 0 being the top, so the top two segments are red, the next two
            // yellow and the rest green.
            if (index <= 1)
            {
                return _redBrush;
            }

            if (index <= 3)
            {
                return _yellowBrush;
            }

            return _greenBrush;
        }

        private Brush GetHorizontalBrush(int index, int totalSegments)
        {
            // Counts from the right end. With 20 segments, indices 16 to 19 are red, 13 to 15
            // yellow and 0 to 12 green.
            var reverseIndex = totalSegments - 1 - index;
            if (reverseIndex <= 3)
            {
                return _redBrush;
            }

            if (reverseIndex <= 6)
            {
                return _yellowBrush;
            }

            return _greenBrush;
        }

        private Border[] FindAscending(string prefix, int count)
        {
            var result = new List<Border>();
            for (var i = 1; i <= count; i++)
            {
                // Names are suffixed with a two-digit number, such as PlayerAVuL01. A missing or
                // non-Border name is skipped, which shortens the array and shifts the colour and
                // position mapping.
                if (_findName($"{prefix}{i:00}") is Border border)
                {
                    result.Add(border);
                }
            }

            return result.ToArray();
        }

        private Border[] FindDescending(string prefix, int count)
        {
            var result = new List<Border>();
            // Walks the numbers downward so the highest-numbered element ends up at index 0.
            for (var i = count; i >= 1; i--)
            {
                if (_findName($"{prefix}{i:00}") is Border border)
                {
                    result.Add(border);
                }
            }

            return result.ToArray();
        }
    }
}
