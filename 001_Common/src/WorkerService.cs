using System;
using System.Threading;

namespace Common
{
    /// <summary>
    /// Runs DoServiceWork on a background thread: once at Start, then every WorkInterval until
    /// Stop. Starting a running service only sets the interval. An exception from the work is
    /// dropped and the next round runs as planned.
    /// </summary>
    public abstract class WorkerService
    {
        private readonly object _sync = new object();
        private CancellationTokenSource _running;
        private CancellationTokenSource _currentWait;

        public TimeSpan WorkInterval { get; set; }

        public void Start(TimeSpan interval)
        {
            lock (_sync)
            {
                WorkInterval = interval;
                if (_running != null)
                    return;

                _running = new CancellationTokenSource();
                var token = _running.Token;
                new Thread(() => Run(token)) { IsBackground = true, Name = GetType().Name }.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _running?.Cancel();
                _running = null;
            }
        }

        protected abstract void DoServiceWork();

        /// <summary>
        /// Ends the wait in progress and starts a new one with the current WorkInterval.
        /// </summary>
        protected void CancelCurrentWork()
        {
            lock (_sync)
            {
                _currentWait?.Cancel();
            }
        }

        private void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    DoServiceWork();
                }
                catch (Exception)
                {
                }

                while (!WaitInterval(token))
                {
                }
            }
        }

        /// <summary>
        /// False when CancelCurrentWork cut the wait short.
        /// </summary>
        private bool WaitInterval(CancellationToken token)
        {
            CancellationTokenSource wait;
            lock (_sync)
            {
                wait = _currentWait = CancellationTokenSource.CreateLinkedTokenSource(token);
            }

            try
            {
                return !wait.Token.WaitHandle.WaitOne(WorkInterval) || token.IsCancellationRequested;
            }
            finally
            {
                lock (_sync)
                {
                    _currentWait = null;
                }
                wait.Dispose();
            }
        }
    }
}
