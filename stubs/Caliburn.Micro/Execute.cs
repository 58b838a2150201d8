// Stand-in for Caliburn.Micro 3: running work on the UI thread, written from the callers
// (Execute.OnUIThread / OnUIThreadAsync in view models and managers, and the event aggregator).
// Without a dispatcher (no bootstrapper has started, e.g. under Mono) the work runs inline on the
// calling thread; BootstrapperBase.Initialize switches to the WPF dispatcher.
using System;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    public static class Execute
    {
        internal static IUiThread UiThread = new InlineUiThread();

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public static void OnUIThread(Action action) => UiThread.OnUIThread(action);

        /// <summary>
        /// Queues the action on the UI thread; the task ends when it has run.
        /// </summary>
        public static Task OnUIThreadAsync(Action action) => UiThread.OnUIThreadAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });

        /// <summary>
        /// Queues the asynchronous work on the UI thread; the task ends when that work has ended.
        /// </summary>
        public static Task OnUIThreadAsync(Func<Task> function) => UiThread.OnUIThreadAsync(function);

        internal static void BeginOnUIThread(Action action) => UiThread.BeginOnUIThread(action);
    }

    internal interface IUiThread
    {
        void OnUIThread(Action action);

        void BeginOnUIThread(Action action);

        Task OnUIThreadAsync(Func<Task> function);
    }

    internal class InlineUiThread : IUiThread
    {
        public void OnUIThread(Action action) => action();

        public void BeginOnUIThread(Action action) => action();

        public Task OnUIThreadAsync(Func<Task> function)
        {
            try
            {
                return function();
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
}
