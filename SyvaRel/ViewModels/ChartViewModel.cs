/*
 * Builds the contents of a LiveCharts chart of timed values: a shared list of Y axes, the series
 * drawn against them, and one date-time X axis. Callers add a Y axis with AddYAxisOnMeasureChart
 * and pass the returned index when creating a series. They then append points by series name
 * through AddItemOnChart, which needs each series to hold an ObservableCollection of
 * DateTimePoint. Ranges keeps named min/max pairs, merging names that share a pair, and
 * ClearAllMeasureYAxes empties it together with the axes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SyvaRel.ViewModels
{
    public partial class ChartViewModel : BaseViewModel
    {

        /// <summary>
        /// Named min/max pairs kept in insertion order; a pair is matched only when both Min and
        /// Max are exactly equal as floats.
        /// </summary>
        public class Ranges
        {
            public class Range
            {
                public float Min;
                public float Max;
                public string Name;

                public Range(float min, float max, string name)
                {
                    Min = min;
                    Max = max;
                    Name = name;
                }
            }

            public List<Range> ranges = new List<Range>();

            /// <summary>
            /// A pair that is already present gets no new entry; the new name is appended to every
            /// matching entry instead, so adding (0, 10, "A") and then (0, 10, "B") leaves one
            /// entry named "A / B".
            /// </summary>
            public void AddRangeIfNotExist(float Min, float Max, string Name)
            {
                bool Exist = false;
                for (int i = 0; i < ranges.Count; i++)
                {
                    if(ranges[i].Min == Min && ranges[i].Max == Max)
                    {
                        Exist = true;
                        ranges[i].Name += " / " + Name;
                    }
                }
                if (!Exist)
                {
                    ranges.Add(new Range(Min, Max, Name));
                }
            }

            public void Clear()
            {
                ranges.Clear();
            }

            public int GetCount()
            {
                return ranges.Count;
            }

            public Range GetRange(int i)
            {
                return ranges[i];
            }

            /// <summary>
            /// Returns the index of the first entry with exactly this min and max, or -1 when none
            /// matches.
            /// </summary>
            public int GetIndexFromMinMax(float min, float max)
            {
                for (int i = 0; i < ranges.Count; i++)
                {
                    if (ranges[i].Min == min && ranges[i].Max == max)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        public Ranges ranges = new Ranges();

        public class ChartOptions
        {
            public int SeriesCount;
            public List<int> SeriesScalesY;
        }

        public ObservableCollection<ISeries> MeasureSeries { get; set; } = new ObservableCollection<ISeries>();
        public ObservableCollection<ICartesianAxis> MeasureYAxes { get; set; } = new ObservableCollection<ICartesianAxis>();

        /// <summary>
        /// One color shared by the name, label, tick and subtick paints of every Y axis.
        /// </summary>
        static readonly SKColor s_blue = new(25, 118, 210);
        private double _chartHeight;

        public double ChartHeight
        {
            get => _chartHeight;
            set => SetProperty(ref _chartHeight, value);
        }
        /// <summary>The one X axis (ScalesXAt 0): the records' time, at least an hour per step.</summary>
        public ICartesianAxis[] MeasureXAxes { get; set; } = { new DateTimeAxis(TimeSpan.FromHours(1), date => date.ToString("dd.MM.yyyy HH:mm")) };

        /// <summary>
        /// Clears the stored ranges and the Y axes together; series already in MeasureSeries keep
        /// the ScalesYAt indices they were given.
        /// </summary>
        public void ClearAllMeasureYAxes()
        {
            ranges.Clear();
            MeasureYAxes.Clear();
        }

        /// <summary>
        /// The RelayCommand attribute has the toolkit generate a command property for this method.
        /// The series uses the caller's collection itself as its values, has no Name and keeps the
        /// default axis indices.
        /// </summary>
        [RelayCommand]
        public void AddSeriesWithValues(ObservableCollection<DateTimePoint> values)
        {
            var newSeries = new LineSeries<DateTimePoint>
            {
                Values = values,
                Fill = null
            };

            MeasureSeries.Add(newSeries);
        }

        /// <summary>
        /// The series starts with an empty ObservableCollection, which AddItemOnChart later casts
        /// to and appends to. IndexScale must be a position in MeasureYAxes, such as the value
        /// returned by AddYAxisOnMeasureChart.
        /// </summary>
        public void AddMeasureSeries(ObservableCollection<ISeries> series,int IndexScale, string Name_in)
        {
            var newSeries = new LineSeries<DateTimePoint>
            {
                Values = new ObservableCollection<DateTimePoint>(),
                Fill = null,
                Name = Name_in,
                GeometrySize = 5,
                ScalesYAt = IndexScale,
                ScalesXAt = 0,
            };

            series.Add(newSeries);
        }

        /// <summary>
        /// Adds a Y axis on the given side and returns its position in MeasureYAxes, which a series
        /// then uses as ScalesYAt; with two axes already present the result is 2.
        /// </summary>
        public int AddYAxisOnMeasureChart(string Name_in, bool ShowSeparatorLines_in, AxisPosition axisPosition_in, IList<string> ListLabels)
        {
            Padding NamePaddingAxis;
            Padding PaddingAxis;

            // The Start side and any other side get mirrored padding values for the axis name and
            // the axis.
            if (axisPosition_in == AxisPosition.Start)
            {
                NamePaddingAxis = new Padding(0, 10, 0, 0);
                PaddingAxis = new Padding(0, 0, 10, 0);
            }
            else
            {
       
                NamePaddingAxis = new Padding(0, 0, 0, 10);
                PaddingAxis = new Padding(10, 0, 0, 0);
            }
 
            var newAxis = new Axis       
            {
                Name = Name_in,
                NameTextSize = 14,
                NamePaint = new SolidColorPaint(s_blue),
                NamePadding = NamePaddingAxis,
                Padding = PaddingAxis,
                TextSize = 12,
                LabelsPaint = new SolidColorPaint(s_blue),
                TicksPaint = new SolidColorPaint(s_blue),
                SubticksPaint = new SolidColorPaint(s_blue),
                DrawTicksPath = true,
                ShowSeparatorLines = ShowSeparatorLines_in,
                Position = axisPosition_in,
                Labels = ListLabels,
                CrosshairPaint = new SolidColorPaint(SKColors.DarkOrange, 1),
                
                IsVisible = true
            };
            
            MeasureYAxes.Add(newAxis);

            return MeasureYAxes.Count - 1;
        }

        /// <summary>
        /// Removes the most recently added series but stops once a single series remains.
        /// </summary>
        [RelayCommand]
        public void RemoveSeries()
        {
            if (MeasureSeries.Count == 1) return;
            MeasureSeries.RemoveAt(MeasureSeries.Count - 1);
        }

        /// <summary>
        /// Uses the first series whose Name equals name; if none matches, or that series is not a
        /// LineSeries of DateTimePoint, the point is dropped. The value is rounded to three
        /// decimals, so 2.71828 is stored as 2.718.
        /// </summary>
        public void AddItemOnChart(ObservableCollection<ISeries> series, string name, double value, DateTime dt)
        {
            var series_with_name = series.FirstOrDefault(s => s.Name == name) as LineSeries<DateTimePoint>;
            if (series_with_name != null)
                ((ObservableCollection<DateTimePoint>)series_with_name.Values).Add(new DateTimePoint() { DateTime = dt, Value = Math.Round(value, 3) });
        }

        /// <summary>
        /// Unlike AddMeasureSeries, this copies the given points into a new ObservableCollection
        /// and adds the series straight to MeasureSeries; the copy is what lets AddItemOnChart
        /// append points later.
        /// </summary>
        public void CreateMeasureSeriesWithValues(string name, int indexScale, List<DateTimePoint> values)
        {
            var newSeries = new LineSeries<DateTimePoint>
            {
                Values = new ObservableCollection<DateTimePoint>(values),
                Fill = null,
                Name = name,
                GeometrySize = 5,
                ScalesYAt = indexScale,
                ScalesXAt = 0,
                
            };

            MeasureSeries.Add(newSeries);
        }

        public void UpdateChartHeight(double ChartHeight_in)
        {
            ChartHeight = ChartHeight_in;
        }
    }
}
