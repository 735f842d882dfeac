using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaVo.Utilities
{
    /// <summary>
    /// Runs queued actions one at a time on one background thread. Invoke blocks the caller until
    /// its action finishes.
    /// </summary>
    public class SingleThreadWorker : IDisposable
    {
        private Thread? _thread;
        private CancellationTokenSource? _cts;
        private BlockingCollection<Action> _workQueue = new BlockingCollection<Action>();
        private readonly object _lock = new();

        public SingleThreadWorker()
        {
            // Auto-start the thread immediately
            Start();
        }

        /// <summary>
        /// Start the worker thread if not already running.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                // If there's already a running thread, do nothing.
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }

                // If a previous queue is completed, we need a new one.
                if (_workQueue.IsAddingCompleted)
                {
                    _workQueue = new BlockingCollection<Action>();
                }

                _cts = new CancellationTokenSource();
                _thread = new Thread(() => WorkerLoop(_cts.Token))
                {
                    IsBackground = true,
                    Name = "SingleThreadWorker"
                };
                _thread.Start();
            }
        }

        /// <summary>
        /// Stop the worker thread gracefully, cancel tasks, and clean up.
        /// </summary>
        public void Stop()
        {
            // Start, Invoke's token read and Stop share _lock, so they wait for each other.
            lock (_lock)
            {
                // Attempt to cancel the worker
                try
                {
                    _cts?.Cancel();
                }
                catch
                {
                    // ignore
                }

                // Prevent further queue adds
                try
                {
                    _workQueue.CompleteAdding();
                }
                catch
                {
                    // ignore
                }

                // Wait briefly for thread to exit (avoid indefinite block)
                try
                {
                    if (_thread != null && _thread.IsAlive)
                    {
                        // A running action is not interrupted. After 500 ms Stop moves on, and the
                        // old thread may still be finishing its current action.
                        _thread.Join(500);
                    }
                }
                catch
                {
                    // ignore
                }

                // Dispose of the token source if not null
                try
                {
                    _cts?.Dispose();
                }
                catch
                {
                    // ignore
                }

                // Reset references
                _thread = null;
                // With _thread null, the next Start or Invoke creates a new thread.
                _cts = null;

                // Replace the completed queue with a fresh one
                _workQueue = new BlockingCollection<Action>();
            }
        }

        private void WorkerLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Block until there's an item or we're canceled
                    Action action = _workQueue.Take(token);
                    try
                    {
                        action();
                    }
                    catch
                    {
                        // Ignore exceptions from the action to keep the worker loop alive.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path — do nothing.
            }
            catch (InvalidOperationException)
            {
                // This can happen if CompleteAdding was called and the queue is empty.
                // Normal shutdown path — do nothing.
            }
        }

        /// <summary>
        /// Lets Invoke run nested calls inline. Otherwise an action waiting on the queue that only
        /// its own thread drains would deadlock.
        /// </summary>
        public bool IsOnWorkerThread => Thread.CurrentThread == _thread;

        /// <summary>
        /// Enqueue an action (void) and block the caller until it completes.
        /// If the worker is stopped, it will be restarted automatically.
        /// </summary>
        public void Invoke(Action action)
        {
            if (IsOnWorkerThread)
            {
                action();
                return;
            }

            // Ensure thread is running
            Start();
            // Stop cancels this token and drops what is still queued
            CancellationToken token;
            // If Stop ran after Start, _cts is null. The already cancelled token then makes the
            // wait throw OperationCanceledException at once.
            lock (_lock) token = _cts?.Token ?? new CancellationToken(true);

            // Keeps the caller's continuation off the worker thread, so SetResult returns
            // promptly.
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Throws InvalidOperationException if the queue was completed between Start and this
            // call.
            _workQueue.Add(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    // GetResult rethrows this on the calling thread, so the loop's catch only sees
                    // exceptions from actions queued without Invoke.
                    tcs.SetException(ex);
                }
            });

            // Block until this task is done, or Stop cancels it
            tcs.Task.WaitAsync(token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Enqueue a function and block the caller until it returns a value.
        /// If the worker is stopped, it will be restarted automatically.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            // Same rules as Invoke(Action). The value comes back through tcs.
            if (IsOnWorkerThread)
            {
                return func();
            }

            // Ensure thread is running
            Start();
            // Stop cancels this token and drops what is still queued
            CancellationToken token;
            lock (_lock) token = _cts?.Token ?? new CancellationToken(true);

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _workQueue.Add(() =>
            {
                try
                {
                    var result = func();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            // Block until the result is set, or Stop cancels it
            return tcs.Task.WaitAsync(token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stop leaves a fresh queue, and a later Invoke restarts the thread, so a disposed worker
        /// can still run work.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
