// Stand-in for Caliburn.Micro 3 (WPF side): the UI thread as the WPF dispatcher gives it, which
// Execute uses once the bootstrapper has started.
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    internal class DispatcherUiThread : IUiThread
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherUiThread(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// An exception of the action is thrown to the caller, not to the dispatcher.
        /// </summary>
        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Exception exception = null;
            _dispatcher.Invoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exception = e;
                }
            });
            if (exception != null) throw new TargetInvocationException("An error occurred while dispatching a call to the UI Thread", exception);
        }

        public void BeginOnUIThread(Action action) => _dispatcher.BeginInvoke(action);

        public Task OnUIThreadAsync(Func<Task> function) => _dispatcher.InvokeAsync(function).Task.Unwrap();
    }
}
