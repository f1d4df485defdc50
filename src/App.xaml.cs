/*
 * Keeps one copy of the tool running, logs unhandled exceptions, and starts or stops the app's
 * background services. The static constructor runs before any startup event, so it creates the
 * named mutex, captures the UI dispatcher and hooks the domain-wide exception handler first. On
 * startup the process either keeps running and starts LogFilesMgr, or, if another instance holds
 * the mutex, it brings that instance's window forward and kills itself. Admin mode from the
 * command line skips the mutex check. On exit, services are stopped in a fixed order, and failures
 * are logged rather than thrown.
 */
using System;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using seltevan.Views;
using DrabeRia.Libs;
using seltevan.Model;
using seltevan.ViewModel;

namespace seltevan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        const int SW_SHOWNORMAL = 1;
        /// <summary>
        /// Every process that opens a mutex by this name gets the same kernel object, which is how
        /// a second launch detects the first.
        /// </summary>
        const String MUTEXNAME = "SingleInstance";
        private static readonly    Mutex _mutex;

        static App()
        {
            // The first process to create the mutex owns it from here on. A later process opens
            // the existing mutex without getting ownership, so its WaitOne below fails.
            _mutex = new Mutex(true, MUTEXNAME);
            // DispatcherHelper records the dispatcher of the calling thread, so this must run on
            // the UI thread before any view model marshals work through it.
            DispatcherHelper.Initialize();

            // setup exception handlers
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // This handler only logs. It does not mark the exception handled or keep the process
            // alive.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalUnhandledException);
        }

        private static void GlobalUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            // The exception is turned into text first so the log holds the detail produced by
            // ExceptionInfo rather than just the message.
            string strException = ExceptionInfo.GetExceptionMessage(e);
            FileLogger.Instance.LogError(strException);
        }

        private void SelteVan_Startup(object sender, StartupEventArgs e)
        {
            try
            { 
                Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
                Trace.AutoFlush = true;
                Trace.WriteLine("SelteVan_Startup");

                FileLogger.Instance.LogInfo("Starting running teldafen-support tool");
                // The || short-circuits, so in admin mode the mutex is never waited on and several
                // admin instances can run side by side. In the first instance, the thread that
                // owns the mutex re-enters it at once, so a zero timeout returns true.
                if (CommandLineParser.IsAdminModeOn() || _mutex.WaitOne(TimeSpan.Zero))  
                {
                    LogFilesMgr.Start();
                }
                else
                {
                    // This branch runs in the duplicate process, where WaitOne returned false
                    // without waiting.
                    FileLogger.Instance.LogInfo("Detect an instance of teldafen-support running."); 
                    ShowExistingWindow();
                    // Kill ends the duplicate at once, so SelteVan_Exit cleanup never runs for
                    // it.
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception ex)
            {
                // Any failure during startup is only logged. The app keeps running without the
                // startup work that did not finish.
                FileLogger.Instance.LogError(ex.Message);
            }
        }

        private void SelteVan_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // Network monitoring stops first, then log handling, then view models are cleaned
                // up. A throw at any step skips the steps after it, and only that message is
                // logged.
                NetworkMonitor.StopMonitor();
                LogFilesMgr.Terminate();
                ViewModelLocator.Cleanup();
                FileLogger.Instance.LogInfo("Exit teldafen-support tool successfully.");
            }
            catch (Exception ex) 
            {
                FileLogger.Instance.LogError(ex.Message);
            }
        }

        private void ShowExistingWindow()
        {
            // get reference to the current process
            Process currentProcess = Process.GetCurrentProcess();
            // get all processes by the same name
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

            // The current process has the same name and is in this list too. During Startup it has
            // no window yet, so its handle is zero and the loop passes over it.
            foreach (var process in processes)
            {
                // if this process has a MainWindowHandle (not 0), it has a visible window
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    // restore window and bring it to the forefront
                    NativeWin32.ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
                    // SW_SHOWNORMAL (1) restores a minimized window before it is brought to the
                    // foreground. The break stops at the first process that has a window.
                    NativeWin32.SetForegroundWindow(process.MainWindowHandle);
                    break;
                }
            }
        }
    }
}
