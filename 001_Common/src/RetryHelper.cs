using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Runs an operation up to three times, one second apart. An exception is retried when no
    /// filter is given or the filter returns true, otherwise it is thrown at once; after the last
    /// attempt it is thrown. A result is retried when the result filter returns true; after the last
    /// attempt the result is returned as it is. onRetry runs before each new attempt, with the
    /// exception or, for a retried result, null.
    /// </summary>
    public static class RetryHelper
    {
        private const int MaxAttempts = 3;
        private static readonly TimeSpan Delay = TimeSpan.FromSeconds(1);

        public static void Execute(Action action)
        {
            Execute<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Execute<T>(Func<T> func, Action<Exception> onRetry = null, Func<T, bool> isValidResult = null, Func<Exception, bool> isValidException = null)
        {
            for (var attempt = 1; ; attempt++)
            {
                T result;
                try
                {
                    result = func();
                }
                catch (Exception ex) when (attempt < MaxAttempts && (isValidException == null || isValidException(ex)))
                {
                    onRetry?.Invoke(ex);
                    Thread.Sleep(Delay);
                    continue;
                }

                if (attempt < MaxAttempts && isValidResult != null && isValidResult(result))
                {
                    onRetry?.Invoke(null);
                    Thread.Sleep(Delay);
                    continue;
                }

                return result;
            }
        }

        public static async Task ExecuteAsync(Func<Task> executeAsync, Action<Exception> onFail = null, Func<Exception, bool> retry = null)
        {
            await ExecuteAsync<object>(async () =>
            {
                await executeAsync();
                return null;
            }, onFail, null, retry);
        }

        public static async Task<T> ExecuteAsync<T>(Func<Task<T>> executeAsync, Action<Exception> onFail = null, Func<T, bool> isValidResult = null, Func<Exception, bool> retry = null)
        {
            for (var attempt = 1; ; attempt++)
            {
                T result;
                try
                {
                    result = await executeAsync();
                }
                catch (Exception ex) when (attempt < MaxAttempts && (retry == null || retry(ex)))
                {
                    onFail?.Invoke(ex);
                    await Task.Delay(Delay);
                    continue;
                }

                if (attempt < MaxAttempts && isValidResult != null && isValidResult(result))
                {
                    onFail?.Invoke(null);
                    await Task.Delay(Delay);
                    continue;
                }

                return result;
            }
        }
    }
}
