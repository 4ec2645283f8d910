using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Channels;


namespace eddyPlotting.Core
{
    // Scales according to https://livecharts.dev/docs/winforms/2.0.0-rc2/other-features.scaling-and-zooming
    public class LivePlottingViewModel
    {
        private readonly Random _random = new();
        private readonly Axis _customXAxis;
        private readonly Axis _customYAxis;
        private double _currentTime = 0;

        private TimeStampDivider currentTimeStampDivider;
        private TimingMode currentTimingMode;

        public object Sync { get; } = new object();
        public bool IsReading { get; set; } = false;
        public bool IsRunning { get; set; } = false;

        private ObservableCollection<StreamingPoint> _values = new();
        public ObservableCollection<ISeries> Series { get; set; }

        public Axis[] XAxes { get; set; }
        public Axis[] YAxes { get; set; }
        private int _lineThickness = 1;

        public int LineThickness
        {
            get => _lineThickness;
            set
            {
                if (_lineThickness != value)
                {
                    _lineThickness = value;
                    OnLineThicknessChanged(value); // optional hook
                }
            }
        }

        protected virtual void OnLineThicknessChanged(int newValue)
        {
            SetUpSeries(Series.Count <= 0);
        }

        public LivePlottingViewModel(TimeStampDivider tsd, TimingMode timingMode)
        {
            this.currentTimeStampDivider = tsd;
            this.currentTimingMode = timingMode;
            // x = _currentTime - timestamp puts the newest point at 0 and older points at negative
            // x, matching the -15..0 axis.
            var mapper = LiveCharts.Configurations.Mappers.Xy<StreamingPoint>()
                       .X(p => _currentTime - p.timestamp)
                       .Y(p => p.measuredValue);

            LiveCharts.Charting.For<StreamingPoint>(mapper);

            SetUpSeries(true);

            // the x-axis uses fixed separators, so the shown range
            // [-15sec ... -10sec ... -5sec ... 0secs]
            // remains stable as new values come to the chart
            _customXAxis = new Axis
            {
                MinLimit = -15,
                MaxLimit = 0,

                // force the axis to be stable, this is iportant when the axis range is constant.
                CustomSeparators = [0, -5, -10, -15], // start, -5 sec, -10 sec, min
                AnimationsSpeed = TimeSpan.Zero,
                SeparatorsPaint = new SolidColorPaint(SKColors.White),
                LabelsPaint = new SolidColorPaint(SKColors.White),
                Labeler = val =>
                FormatLabel(val) // formats the text shown on the axis labels
            };
            // No limits are set here, so ReadData clamps nothing until SwitchYAxisScale sets them.
            // A null bound turns off clamping on that side, because the lifted comparison is
            // false.
            _customYAxis = new Axis
            {
                LabelsPaint = new SolidColorPaint(SKColors.White),
                AnimationsSpeed = TimeSpan.Zero
            };
            IsRunning = true;
            XAxes = [_customXAxis];
            YAxes = [_customYAxis];
        }

        /// <summary>
        /// This holds because the first branch assigns Series, and the else branch only runs when
        /// Series is already non-null.
        /// </summary>
        [MemberNotNull( nameof( Series ))]
        private void SetUpSeries(bool init)
        {
            if (init || Series == null)
            {
                Series =
                [
                    new LineSeries<StreamingPoint>
                    {
                        // Both branches bind the same _values instance, so rebuilding the series
                        // keeps the collected points.
                        Values = _values,
                        Fill = null,
                        Mapping = (point, index) => MapPoint( point ),
                        Stroke = new SolidColorPaint(SKColors.DodgerBlue) {StrokeThickness = LineThickness },
                        IsHoverable = false,
                        GeometryFill = null,
                        GeometryStroke = null,
                        LineSmoothness = 0,
                        EasingFunction = null,
                        AnimationsSpeed = TimeSpan.FromTicks( 100 ),
                        DataPadding = new LvcPoint( 0, 0 ), // Flat lines at y-min and y-max would be cut off in the plot otherwise
                    }
                ];
            }
            else
            {
                // The series object is replaced so the stroke takes the current LineThickness.
                // Series must already hold at least one element here.
                Series[0] = new LineSeries<StreamingPoint>
                {
                    Values = _values,
                    Fill = null,
                    Mapping = (point, index) => MapPoint(point),
                    Stroke = new SolidColorPaint(SKColors.DodgerBlue) {StrokeThickness = LineThickness},
                    IsHoverable = false,
                    GeometryFill = null,
                    GeometryStroke = null,
                    LineSmoothness = 0,
                    EasingFunction = null,
                    AnimationsSpeed = TimeSpan.FromTicks(100),
                    DataPadding = new LvcPoint(0, 0), // Flat lines at y-min and y-max would be cut off in the plot otherwise
                };
            }
        } 

        private Coordinate MapPoint(StreamingPoint point)
        {
            var x = _currentTime - point.timestamp; // x-value is inverted, pointing to the left as time passes
            return new Coordinate(x, point.measuredValue);
        }

        public void ReadData( ChannelReader<StreamingPoint> cr)
        {
            // This is evaluated once per call, so only a collection that is empty on entry, e.g.
            // after ReinitSeries, resets the time origin.
            bool scaleAfterFirst = _values.Count < 1;

            while (IsReading)
            {
                // Each read and its changes to _values happen under Sync, so other code that
                // touches _values or the axes from another thread should take the same lock.
                lock (Sync)
                {
                    // TryRead returns false on an empty channel, and the loop keeps trying until
                    // IsReading is cleared.
                    if (cr.TryRead(out var streamingPoint))
                    {
                        // update current time  for compatibility of x axis ranging
                        _currentTime -= streamingPoint.timestamp/(int)this.currentTimeStampDivider;

                        // scale to first received value after switch between fixed scale mode and dynamic scale mode
                        if (scaleAfterFirst)
                        {
                            // The first delta has already been subtracted, so zeroing here makes
                            // the first point the time origin.
                            _currentTime = 0;
                            scaleAfterFirst = false;
                        }

                        // clamp the measured value to the shown y-axis range
                        if (streamingPoint.measuredValue < this.YAxes[0].MinLimit)
                        {
                            streamingPoint.measuredValue = this.YAxes[0].MinLimit.Value;
                        }
                        else if (streamingPoint.measuredValue > this.YAxes[0].MaxLimit)
                        {
                            streamingPoint.measuredValue = this.YAxes[0].MaxLimit.Value;
                        }

                        // update time stamp to make compatible with the set x-axis limit
                        streamingPoint.timestamp = _currentTime;
                        _values.Add(streamingPoint);

                        // Remove points out of the visible time window.
                        var min = _currentTime + -1 * this.XAxes[0].MinLimit; // currentTime - MinLimit because x-axes values are negative
                        int countBefore = _values.Count;
                        // Removes points whose x would fall left of MinLimit. With MinLimit -15
                        // and _currentTime -20, min is -5, so a point stamped -4 (x = -16) is
                        // dropped. The newest point has timestamp == _currentTime and stays while
                        // MinLimit ≤ 0, so First() never runs on an empty collection. A null
                        // MinLimit makes the comparison false, so nothing is removed.
                        while (_values.First().timestamp > min)
                        {
                            _values.RemoveAt(0);
                        }

                        // refresh the series after many points were removed at once
                        if (Math.Abs(_values.Count - countBefore) > 100)
                        {
                            ResetSeries();
                        }
                    }
                }
            }
        }

        public void ReinitSeries()
        {
            _values.Clear();
            SetUpSeries(false);
        }

        /// <summary>
        /// Update newly measured values to new Series.
        /// </summary>
        public void ResetSeries()
        {
            SetUpSeries(false);
        }

        /// <summary>
        /// Format the shown values on the x-axis.
        /// </summary>
        /// <param name="val">x-value on the axis.</param>
        /// <returns></returns>
        private string FormatLabel(double val)
        {
            // Negating 0 gives -0.0, which can print as "-0", so zero is handled first.
            if (val == 0) return (0.ToString() + " secs ago");
            if ((val % 1) == 0) // scaling values with 1 secs difference
            {
                return ( (-1 * val).ToString() + " secs ago");
            }
            else // scaling value with 0.5 secs difference
            {
                // A value of -2.5 is shown as "2.5 secs ago".
                return ( (-1 * val).ToString("F1") + " secs ago");
            }
        }

        /// <summary>
        /// Switch the range of displayed values on the y-axis.
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void SwitchYAxisScale( double? min, double? max)
        {
            this.YAxes[0].MinLimit = min;
            this.YAxes[0].MaxLimit = max;
        }

        /// <summary>
        /// Switch the range of displayed values on the x-axis.
        /// </summary>
        /// <param name="limit">Displayed time range.</param>
        public void SwitchXAxisScale( double limit)
        {
            // Remove values that are out of the current x-axis limit.
            if(_values.Count > 0)
            {
                var min = _currentTime + -1 * this.XAxes[0].MinLimit;
                while (_values.First().timestamp > min)
                {
                    _values.RemoveAt(0);
                }
            }

            // update axis limit
            SetUpSeries(false);
            this.XAxes[0].MinLimit = -1 * limit;
            // The int cast truncates toward zero: limit 10 gives separators 0, -3, -6, -10, and
            // limit 15 gives 0, -5, -10, -15.
            this.XAxes[0].CustomSeparators = [0, (int)(-1.0 / 3 * limit), (int)(-2.0 / 3 * limit), -1 * limit];
        }

    }

    /// <summary>
    /// Struct for a value and a time stamp.
    /// </summary>
    public struct StreamingPoint
    {
        /// <summary>
        /// ReadData overwrites this with the running clock in seconds, so stored points no longer
        /// hold the device's raw unit.
        /// </summary>
        public double timestamp;
        public double measuredValue;
        public StreamingPoint(double time, double measure)
        {
            this.timestamp = time;
            this.measuredValue = measure;
        }
    }

    /// <summary>
    /// Define with which unit the timestamp of the packages is handled.
    /// </summary>
    public enum TimeStampDivider : int
    {
        Seconds = 1,
        /// <summary>
        /// These values are used directly as divisors in ReadData: a timestamp of 250 with
        /// Milliseconds moves the clock by 0.25 seconds.
        /// </summary>
        Milliseconds = 1000,
        Microseconds = 1000000
    }

    /// <summary>
    /// Define the timing behavior of the device.
    /// </summary>
    public enum TimingMode
    {
        TimeSinceLastPackage,
        TimeSinceDeviceStartUp,
        TimeSince1970
    }
}
