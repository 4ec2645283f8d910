/*
 * Tests LivePlottingViewModel, which reads StreamingPoint values from a channel into one
 * LiveCharts line series and keeps the x and y axes in step with it. The view model is built with
 * millisecond timestamps taken as time since the last package. Points are placed at negative x,
 * meaning seconds before now.
 */
using System.Globalization;
using System.Threading.Channels;
using eddyPlotting.Core;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Xunit;

namespace Tests
{
    public class LivePlottingViewModelTests
    {
        private readonly LivePlottingViewModel _plot = new(TimeStampDivider.Milliseconds, TimingMode.TimeSinceLastPackage);

        /// <summary>
        /// Reads the plotted points back from the first series, the only one these tests use.
        /// </summary>
        private StreamingPoint[] Plotted => ((LineSeries<StreamingPoint>)_plot.Series[0]).Values!.ToArray();

        /// <summary>
        /// ReadData is expected to loop until IsReading is cleared, so the flag is set before the
        /// reader starts and cleared only once the channel is drained, allowing up to five seconds.
        /// </summary>
        private void Read(params StreamingPoint[] points)
        {
            var channel = Channel.CreateUnbounded<StreamingPoint>();
            foreach (StreamingPoint point in points)
                channel.Writer.TryWrite(point);
            _plot.IsReading = true;
            Task reading = Task.Run(() => _plot.ReadData(channel.Reader));
            SpinWait.SpinUntil(() => channel.Reader.Count == 0, TimeSpan.FromSeconds(5));
            _plot.IsReading = false;
            reading.Wait();
        }

        [Fact]
        public void ReadDataKeepsThePointsOfTheTimeWindow()
        {
            // 40 points 500 ms apart span 20 seconds; the default window keeps 31 of them,
            // dropping the first nine.
            Read(Enumerable.Range(0, 40).Select(i => new StreamingPoint(500, i)).ToArray());

            StreamingPoint[] plotted = Plotted;
            Assert.Equal(31, plotted.Length);
            Assert.Equal(-4.5, plotted[0].timestamp);
            Assert.Equal(9, plotted[0].measuredValue);
            Assert.Equal(-19.5, plotted[^1].timestamp);
        }

        [Fact]
        public void ValuesAreClampedToTheYAxisOnceItIsSet()
        {
            // A point read before any y-axis range is set stays unclamped at -50.
            Read(new StreamingPoint(100, -50));
            _plot.SwitchYAxisScale(0, 10);
            // After the range is set, values are clamped into 0..10: -5 becomes 0, 20 becomes 10,
            // 7 stays.
            Read(new StreamingPoint(100, -5), new StreamingPoint(100, 20), new StreamingPoint(100, 7));

            Assert.Equal([-50.0, 0, 10, 7], Plotted.Select(p => p.measuredValue));
            Assert.Equal(10, _plot.YAxes[0].MaxLimit);
        }

        [Fact]
        public void SwitchXAxisScaleSetsTheWindowAndItsSeparators()
        {
            // A 30-second window sets the minimum to -30 and puts a separator every 10 seconds
            // from 0.
            _plot.SwitchXAxisScale(30);

            Assert.Equal(-30, _plot.XAxes[0].MinLimit);
            Assert.Equal([0.0, -10, -20, -30], _plot.XAxes[0].CustomSeparators);
            // The wider window now holds all 40 points of the 20-second run.
            Read(Enumerable.Range(0, 40).Select(i => new StreamingPoint(500, i)).ToArray());
            Assert.Equal(40, Plotted.Length);
        }

        [Fact]
        public void LineThicknessBuildsTheSeriesAnew()
        {
            var before = _plot.Series[0];
            // Changing the thickness replaces the series object rather than editing its stroke.
            _plot.LineThickness = 3;

            Assert.NotSame(before, _plot.Series[0]);
            Assert.Equal(3, ((SolidColorPaint)((LineSeries<StreamingPoint>)_plot.Series[0]).Stroke!).StrokeThickness);
        }

        [Fact]
        public void ResetSeriesKeepsThePointsAndReinitSeriesEmptiesThem()
        {
            Read(new StreamingPoint(100, 1), new StreamingPoint(100, 2));

            // ResetSeries keeps the points read so far; ReinitSeries clears them.
            _plot.ResetSeries();
            Assert.Equal(2, Plotted.Length);
            _plot.ReinitSeries();
            Assert.Empty(Plotted);
        }

        [Fact]
        public void XAxisLabelsSayHowLongAgo()
        {
            // Invariant culture makes the decimal separator a dot for the "2.5" label.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Func<double, string> label = _plot.XAxes[0].Labeler;

            // The labeler shows the absolute seconds followed by "secs ago".
            Assert.Equal("0 secs ago", label(0));
            Assert.Equal("5 secs ago", label(-5));
            Assert.Equal("2.5 secs ago", label(-2.5));
        }
    }
}
