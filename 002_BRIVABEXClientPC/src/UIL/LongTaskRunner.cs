using System;
using System.Threading.Tasks;
using Common.Events.Messages;
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Awaits a long task off the UI thread; with showLoading the loading indicator is shown until
    /// it ends.
    /// </summary>
    public class LongTaskRunner
    {
        private readonly IEventAggregator _eventAggregator;

        public LongTaskRunner(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public async Task RunTask(Task task, bool? showLoading = null)
        {
            if (showLoading == true) _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            try
            {
                await task.ConfigureAwait(false);
            }
            finally
            {
                if (showLoading == true) _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));
            }
        }

        public Task Run(Action action, bool showLoading) => RunTask(Task.Run(action), showLoading);
    }
}
