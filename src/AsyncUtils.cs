/*
 * Runs an action after a delay on the dispatcher of the thread that scheduled it, and skips it if
 * the cancellation source is cancelled before it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace StyleViewKeypad
{
    public static class AsyncUtils
    {
        // Calls the action on the caller's thread after the delay, unless the source is cancelled first
        public static void DelayCall(int milliseconds, CancellationTokenSource cancelSource, Action action)
        {
            CancellationToken token = cancelSource.Token;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

            // OnlyOnRanToCompletion drops the continuation when cancellation cuts the delay short.
            Task.Delay(milliseconds, token).ContinueWith(t =>
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again on the dispatcher, since cancellation can come after the delay
                    // ends but before the queued call runs.
                    if (!token.IsCancellationRequested)
                    {
                        action();
                    }
                }));
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public static void DelayCall(int milliseconds, CancellationTokenSource cancelSource, Action<int> action, int argument)
        {
            DelayCall(milliseconds, cancelSource, () => action(argument));
        }
    }
}
