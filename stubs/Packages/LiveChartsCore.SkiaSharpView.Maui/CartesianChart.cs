// Stands for the chart control of the LiveChartsCore.SkiaSharpView.Maui package, which no registry
// serves here. It draws nothing: it only holds the series and axes set or bound on it, so they can
// be read back.
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Maui.Controls;

namespace LiveChartsCore.SkiaSharpView.Maui
{
    public class CartesianChart : View
    {
        public static readonly BindableProperty SeriesProperty =
            BindableProperty.Create(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart));

        public static readonly BindableProperty XAxesProperty =
            BindableProperty.Create(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));

        public static readonly BindableProperty YAxesProperty =
            BindableProperty.Create(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public IEnumerable<ICartesianAxis> XAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
            set => SetValue(XAxesProperty, value);
        }

        public IEnumerable<ICartesianAxis> YAxes
        {
            get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
            set => SetValue(YAxesProperty, value);
        }
    }
}
