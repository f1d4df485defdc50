using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace seltevan.Tests
{
    /// <summary>
    /// One long-lived dispatcher thread for every test that needs MVVM Light's UI thread: await
    /// continuations and DispatcherHelper.CheckBeginInvokeOnUI come back to it.
    /// </summary>
    public static class Ui
    {
        private static readonly Dispatcher UiDispatcher = StartThread();

        // What an async void handler threw on the UI thread: in the program that ends the process.
        private static Exception _unhandled;

        private static Dispatcher StartThread()
        {
            var ready = new TaskCompletionSource<Dispatcher>();
            var thread = new Thread(() =>
            {
                DispatcherHelper.Initialize();
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher.CurrentDispatcher));
                ready.SetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            return ready.Task.Result;
        }

        /// <summary>Runs the body on the UI thread and waits for it (and its awaits) to finish.</summary>
        public static void Run(Func<Task> body, int timeoutMs = 60000)
        {
            var done = new TaskCompletionSource<bool>();
            UiDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(async () =>
            {
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            if (!done.Task.Wait(timeoutMs))
                throw new TimeoutException("The UI-thread test body did not finish.");
            done.Task.GetAwaiter().GetResult();
            Exception unhandled = Interlocked.Exchange(ref _unhandled, null);
            if (unhandled != null)
                throw new InvalidOperationException("Unhandled exception on the UI thread.", unhandled);
        }

        /// <summary>Waits, letting the UI thread run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
        {
            var start = DateTime.UtcNow;
            while (!condition())
            {
                if ((DateTime.UtcNow - start).TotalMilliseconds > timeoutMs)
                    throw new TimeoutException("Condition not reached.");
                await Task.Delay(20);
            }
        }

        private class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;

            public DispatcherContext(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    try { d(state); }
                    catch (Exception e) { _unhandled = e; }
                }));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    /// <summary>
    /// A fresh state folder (SELTEVAN_HOME) and working directory holding the shipped clean.json.
    /// </summary>
    public class TempHome : IDisposable
    {
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "seltevan-test-" + Guid.NewGuid().ToString("N"));

        public TempHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("SELTEVAN_HOME", Folder);
            System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clean.json"), Path.Combine(Folder, "clean.json"));
            Directory.SetCurrentDirectory(Folder);
        }

        /// <summary>Writes the installed products the cleaning engine reports.</summary>
        public void Installed(string json)
        {
            System.IO.File.WriteAllText(Path.Combine(Folder, "installed.json"), json);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
