// Stand-in for LiveCharts: the values of one chart series, written from the callers
// (DetailedStorageViewModel). A plain observable list; it touches no WPF type.
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }
}
