using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Common.Events.Messages;
using Caliburn.Micro;
using OblaRo;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Runs work that ends the session (logout, exit) once the pending uploads are sent, showing
    /// the loading indicator meanwhile; it waits at most a minute, as uploads may wait for a
    /// connection.
    /// </summary>
    public class TransferCheckTaskRunner
    {
        private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(1);
        private readonly IEventAggregator _eventAggregator;
        private readonly IGarleVoEx _garleVo;

        public TransferCheckTaskRunner(IGarleVoEx garleVo, IEventAggregator eventAggregator)
        {
            _garleVo = garleVo;
            _eventAggregator = eventAggregator;
        }

        public Task Run(Action action) => Run(() => Task.Run(action));

        public async Task Run(Func<Task> work)
        {
            if (_garleVo.calculateTotalUpload() > 0)
            {
                _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
                var waited = Stopwatch.StartNew();
                while (_garleVo.calculateTotalUpload() > 0 && !_garleVo.IsUploadPaused() && waited.Elapsed < MaxWait)
                    await Task.Delay(500);
                _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));
            }

            await work();
        }
    }
}
