/*
 * Runs work on the AutoCAD main thread and funnels caught failures into one report.
 * RegisterMainThread records the thread id. Schedule then runs an action inline on that thread, or
 * queues it and hooks Application.Idle once so DrainPendingOnIdle empties the queue on the next
 * idle tick. RunAsync returns a task built on Schedule, while Run<T> blocks the caller on its own
 * one-shot Idle handler. Failures reach ReportUnhandled, which notifies the event, the active
 * editor and telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Marshals work to the AutoCAD main/UI thread. All database and editor access must stay on this thread.
    /// </summary>
    internal static class AutoCadMainThread
    {
        /// <summary>
        /// Stays -1 until RegisterMainThread runs, which makes IsMainThread false on every thread,
        /// so Schedule queues everything until then.
        /// </summary>
        private static int _mainThreadId = -1;
        private static readonly ConcurrentQueue<(Action Action, string FeatureLabel)> _pending = new ConcurrentQueue<(Action Action, string FeatureLabel)>();
        /// <summary>
        /// Set to 1 while DrainPendingOnIdle is subscribed to Idle; it is swapped atomically so
        /// concurrent callers subscribe the handler only once.
        /// </summary>
        private static int _idleProcessorHooked;

        /// <summary>Raised when a background or deferred action throws.</summary>
        public static event Action<string> UnhandledError;

        /// <summary>Captures the current thread as the main UI thread.</summary>
        public static void RegisterMainThread()
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static bool IsMainThread => _mainThreadId >= 0 && Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        /// <summary>Schedules an action on the main thread. Exceptions are caught and reported via <see cref="UnhandledError"/>.</summary>
        public static void Schedule(Action action, string featureLabel = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            // On the main thread the action runs before Schedule returns, ahead of anything still
            // waiting in the queue.
            if (IsMainThread)
            {
                SafeRun(action, featureLabel);
                return;
            }

            _pending.Enqueue((action, featureLabel));
            EnsureIdleProcessor();
        }

        /// <summary>Schedules async work on the main thread. Failures are reported via <see cref="UnhandledError"/>.</summary>
        public static void Schedule(Func<Task> work, string featureLabel = null)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // work() itself runs on the main thread; a synchronous throw from it is caught by
            // SafeRun, and a faulted task is caught by ObserveTask.
            Schedule(() => ObserveTask(work(), featureLabel), featureLabel);
        }

        private static void EnsureIdleProcessor()
        {
            if (Interlocked.Exchange(ref _idleProcessorHooked, 1) == 1) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += DrainPendingOnIdle;
            }
            catch
            {
                // If subscribing throws, the flag resets so a later Schedule retries, and queued
                // items keep waiting.
                Interlocked.Exchange(ref _idleProcessorHooked, 0);
            }
        }

        private static void DrainPendingOnIdle(object sender, EventArgs e)
        {
            try
            {
                // Drains until the queue is empty, so actions queued by running actions also run
                // in this tick.
                while (_pending.TryDequeue(out var item))
                    SafeRun(item.Action, item.FeatureLabel);
            }
            finally
            {
                // Unsubscribe only when the queue is empty, then check again. A Schedule that
                // enqueued after the emptiness check but before the flag was cleared saw 1 and did
                // not hook, so the recheck hooks for it.
                if (_pending.IsEmpty)
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= DrainPendingOnIdle; }
                    catch { /* ignore */ }
                    Interlocked.Exchange(ref _idleProcessorHooked, 0);
                    if (!_pending.IsEmpty) EnsureIdleProcessor();
                }
            }
        }

        private static async void ObserveTask(Task task, string featureLabel)
        {
            try
            {
                // Do not capture the UI synchronization context here.
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ReportUnhandled(ex, featureLabel);
            }
        }

        /// <summary>Runs an action on the main thread and returns a task that completes when it finishes.</summary>
        public static Task RunAsync(Action action, string featureLabel = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // Keeps the awaiting caller's continuation from running inline on the main thread
            // inside TrySetResult.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Schedule(() =>
            {
                // A failure is both reported and stored in the task, so the awaiting caller sees
                // it too.
                try { action(); tcs.TrySetResult(true); }
                catch (Exception ex) { ReportUnhandled(ex, featureLabel); tcs.TrySetException(ex); }
            }, featureLabel);
            return tcs.Task;
        }

        /// <summary>Runs an action synchronously on the main thread (blocks caller until done).</summary>
        public static void Run(Action action, TimeSpan? timeout = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            Run(() =>
            {
                action();
                return true;
            }, timeout);
        }

        /// <summary>
        /// Runs a synchronous function on the AutoCAD main/UI thread and returns its result.
        /// If already on main thread, executes immediately.
        /// </summary>
        public static T Run<T>(Func<T> func, TimeSpan? timeout = null)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));

            // If RegisterMainThread has not run, a call from the main thread takes the waiting
            // path below.
            if (IsMainThread)
            {
                try { return func(); }
                catch (Exception ex)
                {
                    ReportUnhandled(ex, null);
                    throw;
                }
            }

            var wait = timeout ?? TimeSpan.FromSeconds(15);
            T result = default;
            Exception error = null;

            var gate = new ManualResetEventSlim(false);

            // The handler unsubscribes itself first so func runs once, and it sets the gate in
            // finally so the waiter is released even when func throws.
            void Handler(object s, EventArgs e)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= Handler;
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    gate.Set();
                }
            }

            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += Handler;

            // After a timeout the handler stays subscribed, so func may still run on a later idle
            // tick and its result is discarded.
            if (!gate.Wait(wait))
                throw new TimeoutException("AutoCAD main-thread operation timed out.");

            if (error != null)
            {
                ReportUnhandled(error, null);
                throw error;
            }

            return result;
        }

        private static void SafeRun(Action action, string featureLabel)
        {
            try { action(); }
            catch (Exception ex) { ReportUnhandled(ex, featureLabel); }
        }

        /// <summary>
        /// Each sink has its own try/catch, so one failing sink does not stop the others. Example:
        /// the label "telemetry" gives the prefix "Lanretia (telemetry)", and a blank label gives
        /// "Lanretia".
        /// </summary>
        public static void ReportUnhandled(Exception ex, string featureLabel)
        {
            if (ex == null) return;
            var prefix = string.IsNullOrWhiteSpace(featureLabel)
                ? "Lanretia"
                : $"Lanretia ({featureLabel})";
            // GetBaseException returns the innermost exception, so wrappers such as
            // AggregateException show the root message.
            var message = ex.GetBaseException().Message;
            var full = $"{prefix} encountered an error: {message}";

            try { UnhandledError?.Invoke(full); } catch { /* ignore */ }

            try
            {
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n[{prefix}] {message}");
            }
            catch { /* ignore */ }

            try
            {
                // A null label is logged as an empty feature string.
                Telemetry.LogRaw("{\"ts\":\"" + Telemetry.NowIso() + "\","
                    + "\"event\":\"plugin_unhandled_exception\","
                    + "\"feature\":\"" + Telemetry.Esc(featureLabel ?? "") + "\","
                    + "\"message\":\"" + Telemetry.Esc(message) + "\"}");
            }
            catch { /* ignore */ }
        }
    }
}
