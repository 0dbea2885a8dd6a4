// Stands in for Android's main (UI) thread and its looper: one thread that runs posted work in order, with a synchronization context so awaits come back to it.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Runtime;

namespace Android.Host
{
    /// <summary>
    /// The device's main thread. Lifecycle callbacks, listeners, dialogs and Xamarin.Forms'
    /// BeginInvokeOnMainThread all run here. An exception escaping posted work is raised to
    /// AndroidEnvironment.UnhandledExceptionRaiser; if no handler marks it handled, the next
    /// Invoke or WaitIdle throws it (where Android would end the app).
    /// </summary>
    public static class MainLoop
    {
        private static readonly object _gate = new object();
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static Thread _thread;
        private static bool _running;
        private static ExceptionDispatchInfo _crash;

        public static bool IsMainThread => Thread.CurrentThread == _thread;

        /// <summary>Starts the main thread once; later calls do nothing.</summary>
        public static void Start()
        {
            lock (_gate)
            {
                if (_thread != null)
                    return;
                _thread = new Thread(Run) { IsBackground = true, Name = "main" };
                _thread.Start();
            }
        }

        /// <summary>Queues <paramref name="action"/> to run on the main thread.</summary>
        public static void Post(Action action)
        {
            Start();
            lock (_gate)
            {
                _queue.Enqueue(action);
                Monitor.PulseAll(_gate);
            }
        }

        public static void PostDelayed(Action action, TimeSpan delay)
        {
            Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);
        }

        /// <summary>Runs <paramref name="action"/> on the main thread and waits for it; its exception is thrown here.</summary>
        public static void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Invoke<T>(Func<T> func)
        {
            ThrowIfCrashed();
            if (IsMainThread)
                return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the main thread has nothing queued or running. Work the app runs on other
        /// threads may still post more later.
        /// </summary>
        /// <returns>False when <paramref name="timeout"/> passed first.</returns>
        public static bool WaitIdle(TimeSpan timeout)
        {
            Start();
            var end = DateTime.UtcNow + timeout;
            lock (_gate)
            {
                while (_running || _queue.Count > 0)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_gate, left))
                        break;
                }

                ThrowIfCrashed();
                return !_running && _queue.Count == 0;
            }
        }

        private static void ThrowIfCrashed()
        {
            var crash = Interlocked.Exchange(ref _crash, null);
            crash?.Throw();
        }

        private static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new MainLoopSynchronizationContext());
            while (true)
            {
                Action next;
                lock (_gate)
                {
                    _running = false;
                    while (_queue.Count == 0)
                    {
                        Monitor.PulseAll(_gate);
                        Monitor.Wait(_gate);
                    }

                    next = _queue.Dequeue();
                    _running = true;
                }

                try
                {
                    next();
                }
                catch (Exception e)
                {
                    if (!AndroidEnvironment.Raise(e))
                        Interlocked.CompareExchange(ref _crash, ExceptionDispatchInfo.Capture(e), null);
                }
            }
        }

        private sealed class MainLoopSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                MainLoop.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                Invoke(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
