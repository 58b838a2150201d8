// Stand-in for LiveCharts.Wpf: a pie chart and its series, a plain renderer written for the
// storage chart view. Each series is one slice, sized by the sum of its values and drawn with its
// Fill; the chart redraws when a series' values change.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class PieSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values),
            typeof(IEnumerable), typeof(PieSeries), new PropertyMetadata(null, OnValuesChanged));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title),
            typeof(string), typeof(PieSeries));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill),
            typeof(Brush), typeof(PieSeries), new PropertyMetadata(Brushes.Gray, (d, e) => ((PieSeries)d).Changed?.Invoke()));

        internal event Action Changed;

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

        internal double Total => Values?.Cast<object>().Sum(Convert.ToDouble) ?? 0;

        private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (PieSeries)d;
            if (e.OldValue is INotifyCollectionChanged oldValues) oldValues.CollectionChanged -= series.ValuesOnCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newValues) newValues.CollectionChanged += series.ValuesOnCollectionChanged;
            series.Changed?.Invoke();
        }

        private void ValuesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Changed?.Invoke();
    }

    [ContentProperty(nameof(Series))]
    public class PieChart : FrameworkElement
    {
        public PieChart()
        {
            Series.CollectionChanged += SeriesOnCollectionChanged;
        }

        public ObservableCollection<PieSeries> Series { get; } = new ObservableCollection<PieSeries>();

        /// <summary>
        /// The series are logical children, so their bindings see the chart's DataContext.
        /// </summary>
        protected override IEnumerator LogicalChildren => Series.GetEnumerator();

        private void SeriesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (PieSeries series in e.OldItems ?? new PieSeries[0])
            {
                series.Changed -= InvalidateVisual;
                RemoveLogicalChild(series);
            }

            foreach (PieSeries series in e.NewItems ?? new PieSeries[0])
            {
                series.Changed += InvalidateVisual;
                AddLogicalChild(series);
            }

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var total = Series.Sum(s => s.Total);
            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            if (total <= 0 || radius <= 0) return;

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var angle = -Math.PI / 2;
            foreach (var series in Series)
            {
                var sweep = 2 * Math.PI * series.Total / total;
                if (sweep <= 0) continue;

                if (sweep >= 2 * Math.PI - 1e-9)
                {
                    drawingContext.DrawEllipse(series.Fill, null, center, radius, radius);
                    return;
                }

                var figure = new PathFigure { StartPoint = center, IsClosed = true };
                figure.Segments.Add(new LineSegment(PointAt(center, radius, angle), false));
                figure.Segments.Add(new ArcSegment(PointAt(center, radius, angle + sweep), new Size(radius, radius), 0,
                    sweep > Math.PI, SweepDirection.Clockwise, false));
                drawingContext.DrawGeometry(series.Fill, null, new PathGeometry(new[] { figure }));
                angle += sweep;
            }
        }

        private static Point PointAt(Point center, double radius, double angle) =>
            new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
    }
}
