// Stand-in for LiveCharts.Wpf: a pie chart and its series, a plain stand-in written for the storage
// chart view. It draws nothing; the series keep their Values, Title and Fill, and are the chart's
// logical children so that their bindings see the chart's DataContext.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class PieSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values),
            typeof(IEnumerable), typeof(PieSeries));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title),
            typeof(string), typeof(PieSeries));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill),
            typeof(Brush), typeof(PieSeries));

        public IEnumerable Values
        {
            get => (IEnumerable)GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }
    }

    [ContentProperty(nameof(Series))]
    public class PieChart : FrameworkElement
    {
        public PieChart()
        {
            Series.CollectionChanged += SeriesOnCollectionChanged;
        }

        public ObservableCollection<PieSeries> Series { get; } = new ObservableCollection<PieSeries>();

        protected override IEnumerator LogicalChildren => Series.GetEnumerator();

        private void SeriesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (PieSeries series in e.OldItems ?? new PieSeries[0]) RemoveLogicalChild(series);
            foreach (PieSeries series in e.NewItems ?? new PieSeries[0]) AddLogicalChild(series);
        }
    }
}
