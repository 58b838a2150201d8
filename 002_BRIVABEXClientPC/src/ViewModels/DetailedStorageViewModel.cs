/*
 * Feeds a two-series storage chart: one value for used space and one for unused space, with their
 * colours and titles, plus the used and total figures as text. The data comes from
 * ShareListItemManager and is read again on activation and whenever a chart-share or language
 * change message arrives. A logout message empties both series. The instance subscribes to the
 * event aggregator in its constructor, so it receives messages even before it is first activated.
 */
using System.Collections.Generic;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.Models;
using Caliburn.Micro;
using Common.Events.Messages;
using LiveCharts;
using LiveCharts.Wpf;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class DetailedStorageViewModel : Screen, IHandle<ChartSharesChangedMessage>, IHandle<LanguageChangedMessage>,
        IHandle<RequestLogoutMessage>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ShareListItemManager _shareManager;
        private string _totalSpace;
        private string _unUsedSpaceColor;
        private string _unUsedSpaceSeriesTitle;
        private string _usedSpace;
        private string _usedSpaceColor;
        private string _usedSpaceSeriesTitle;

        public DetailedStorageViewModel(ShareListItemManager shareManager, IEventAggregator eventAggregator)
        {
            _shareManager = shareManager;
            _eventAggregator = eventAggregator;

            _eventAggregator.Subscribe(this);

            // The collections are created once and afterwards only cleared and refilled, so the
            // chart stays bound to the same instances.
            UsedSpaceChartValues = new ChartValues<double>();
            UnUsedSpaceChartValues = new ChartValues<double>();
        }

        public ChartValues<double> UsedSpaceChartValues { get; set; }
        public ChartValues<double> UnUsedSpaceChartValues { get; set; }

        public string UsedSpace
        {
            get => _usedSpace;
            set
            {
                _usedSpace = value;
                NotifyOfPropertyChange(() => UsedSpace);
            }
        }

        public string TotalSpace
        {
            get => _totalSpace;
            set
            {
                _totalSpace = value;
                NotifyOfPropertyChange(() => TotalSpace);
            }
        }

        public string UnUsedSpaceSeriesTitle
        {
            get => _unUsedSpaceSeriesTitle;
            set
            {
                _unUsedSpaceSeriesTitle = value;
                NotifyOfPropertyChange(() => UnUsedSpaceSeriesTitle);
            }
        }

        public string UsedSpaceSeriesTitle
        {
            get => _usedSpaceSeriesTitle;
            set
            {
                _usedSpaceSeriesTitle = value;
                NotifyOfPropertyChange(() => UsedSpaceSeriesTitle);
            }
        }

        public string UnUsedSpaceColor
        {
            get => _unUsedSpaceColor;
            set
            {
                _unUsedSpaceColor = value;
                NotifyOfPropertyChange(() => UnUsedSpaceColor);
            }
        }

        public string UsedSpaceColor
        {
            get => _usedSpaceColor;
            set
            {
                _usedSpaceColor = value;
                NotifyOfPropertyChange(() => UsedSpaceColor);
            }
        }

        public void Handle(ChartSharesChangedMessage message)
        {
            UpdateChart();
        }

        /// <summary>
        /// Rebuilding on a language change re-reads Resources.l_of for TotalSpace and the share
        /// names used as series titles.
        /// </summary>
        public void Handle(LanguageChangedMessage message)
        {
            UpdateChart();
        }

        /// <summary>
        /// Only the chart values are emptied; the text, colours and titles keep their last values
        /// until the next UpdateChart.
        /// </summary>
        public void Handle(RequestLogoutMessage message)
        {
            UnUsedSpaceChartValues.Clear();
            UsedSpaceChartValues.Clear();
        }

        protected override void OnActivate()
        {
            UpdateChart();
        }

        private void UpdateChart()
        {
            // "0.#" keeps at most one decimal and drops a trailing zero: 12.34 gives "12.3", and
            // 12.0 gives "12".
            UsedSpace = _shareManager.UsedSpaceInGb.ToString("0.#");
            // For a total of 49.96 this yields the l_of resource text followed by "50 GB", because
            // the same format rounds to one decimal.
            TotalSpace = $"{Resources.l_of} {_shareManager.TotalSpaceInGb:0.#} GB";
            UpdateTotalSeries();
        }

        private void UpdateTotalSeries()
        {
            var shares = _shareManager.GetChartShares();
            UpdateSeries(shares);
        }

        /// <summary>
        /// Expects at least two entries, with used space first and unused space second; fewer
        /// throws ArgumentOutOfRangeException, and any further entries are ignored.
        /// </summary>
        private void UpdateSeries(List<ShareListItem> shares)
        {
            var usedSpaceShare = shares[0];
            var unUsedSpaceShare = shares[1];

            // Each series is cleared before the add, so it holds exactly one value after every
            // update instead of accumulating values.
            UnUsedSpaceChartValues.Clear();
            UnUsedSpaceChartValues.Add(unUsedSpaceShare.SizeInGygaBytes);

            UsedSpaceChartValues.Clear();
            UsedSpaceChartValues.Add(usedSpaceShare.SizeInGygaBytes);

            UsedSpaceColor = usedSpaceShare.IconColorCode;
            UnUsedSpaceColor = unUsedSpaceShare.IconColorCode;

            UsedSpaceSeriesTitle = usedSpaceShare.Name;
            UnUsedSpaceSeriesTitle = unUsedSpaceShare.Name;
        }
    }
}
