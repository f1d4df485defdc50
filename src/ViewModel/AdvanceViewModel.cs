/*
 * Backs an advanced-options page with two description texts, a telemetry toggle, a busy overlay
 * driven by IsBusy and BusyText, and back, gather-logs and cleanup commands. Gather-logs runs on a
 * worker task: it starts the log collectors, waits for them within minute timeouts read from
 * ConfigData, and then shows a success or error dialog. Cleanup asks the data service whether
 * anything can be removed, asks the user to confirm, requests self-elevation, and then runs an
 * AdvancedCleanup that is handed this view model. Navigating here with "PostReboot" or "Cleanup"
 * runs the matching cleanup step directly. Bound properties changed from worker threads go through
 * DispatcherHelper, and _canRunCleanupCommand gates the cleanup command.
 */
using DrabeRia.Libs;
using seltevan.Helper;
using seltevan.Model;
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using CommonServiceLocator;
using System.Runtime;


namespace seltevan.ViewModel
{
/// <summary>
/// This manages all business logic for the Advanced View
/// </summary>
public class AdvanceViewModel : NavigableViewModel
{
    /// <summary>
    /// Property-name keys passed to Set and RaisePropertyChanged; each matches its property's name,
    /// for example "IsTelemetryChecked" for IsTelemetryChecked, so that bindings receive the
    /// change.
    /// </summary>
    public const string Option1PropertyName = "Option1";
    public const string Option2PropertyName = "Option2";
    public const string TelemetryCheckedPropertyName = "IsTelemetryChecked";

    public const string IsBusyPropertyName = "IsBusy";
    public const string BusyTextPropertyName = "BusyText";

    /// <summary>
    /// Shows the gather-logs and cleanup dialogs; its ShowMessage and ShowError calls are awaited
    /// and take a callback for the button the user presses.
    /// </summary>
    public readonly IMessageService dialogService;
    /// <summary>
    /// Built in the constructor from minute counts in ConfigData and turned into millisecond waits
    /// in GatherLogs.
    /// </summary>
    private TimeSpan collectLogTimeout;
    private TimeSpan collectMbgrabTimeout;

    public readonly IDataService _dataService;
    private readonly ITelemetryService _telemetryService;

    private string _option1;
    private string _option2;

    private bool _isBusy;
    private string _busyText;
    private RelayCommand _backCommand;
    private RelayCommand<object> _gatherLogsCommand;
    private RelayCommand<object> _cleanupCommand;
    /// <summary>
    /// Returned by CanExecuteCleanupCommand, so false disables the cleanup command. Bound buttons
    /// only see a change after the command manager requeries, which is why each path that sets it
    /// back to true also calls InvalidateRequerySuggested.
    /// </summary>
    public bool _canRunCleanupCommand = true;

    private bool _isTelemetryChecked = true;
    private string _title = "Advanced Options";

    public AdvanceViewModel(IMessageService dialogService, IDataService dataService, ITelemetryService telemetryService)
    {
        // Fixed description texts for the two options; Option2 is built from two pieces.
        _option1 = "Gathers Draberia and FRST logs from your machine and saves it to the desktop.";
        _option2 = "Removes all Draberia products from your machine and backs up your Premium license key to the Desktop. ";
        _option2 += "You will have the option to reinstall afterwards.";

        this.dialogService = dialogService;
        // The TimeSpan(hours, minutes, seconds) constructor takes the config value as minutes, so
        // a CollectLogTimeout of 5 becomes 300000 ms in GatherLogs. Both values are read only
        // once, when the view model is built.
        collectLogTimeout = new TimeSpan(0, ConfigData.CollectLogTimeout, 0);
        collectMbgrabTimeout = new TimeSpan(0, ConfigData.CollectMbgrabTimeout, 0);

        _dataService = dataService;
        _telemetryService = telemetryService;
    }


    /// <summary>
    /// Sets and gets the Title property.
    /// Changes to that property's value raise the PropertyChanged event. 
    /// </summary>
    public string Title
    {
        get
        {
            return _title;
        }

        set
        {
            _title = value;
            // Uses the expression overload, so the event names the Title property without a string
            // constant.
            RaisePropertyChanged(() => Title);
        }
    }


    /// <summary>
    /// Gets or sets the Option1 property.
    /// </summary>
    public string Option1
    {
        get
        {
            return _option1;
        }

        set
        {
            Set(Option1PropertyName, ref _option1, value);
        }
    }


    /// <summary>
    /// Gets or sets the Option2 property.
    /// </summary>
    public string Option2
    {
        get
        {
            return _option2;
        }

        set
        {
            Set(Option2PropertyName, ref _option2, value);
        }
    }

    /// <summary>
    /// Sets and gets the IsTelemetryChecked property.
    /// </summary>
    public bool IsTelemetryChecked
    {
        get
        {
            return _isTelemetryChecked;
        }

        set
        {
            // Assigning the current value returns here, with no telemetry event and no
            // notification; OnNavigatedTo relies on this when it copies the stored setting on
            // every visit.
            if (_isTelemetryChecked == value)
            {
                return;
            }

            // The disable event is sent while ConfigData.SendTelemetry is still true, and the
            // enable event only after it has become true, so both events are sent with the setting
            // on.
            if (value == false)
            {
                _telemetryService.SendUserActionStream("Telemetry Disabled", "Advance page",
                                                       OBJECT_TYPE.BUTTON);
            }

            var oldValue = _isTelemetryChecked;
            _isTelemetryChecked = value;
            // Stores the choice in the shared ConfigData, where other code reads it.
            ConfigData.SendTelemetry = _isTelemetryChecked;
            if (value == true)
            {
                _telemetryService.SendUserActionStream("Telemetry Enabled", "Advance page",
                                                       OBJECT_TYPE.BUTTON);
            }

            // The broadcast argument true also sends a property-changed message carrying the old
            // and new values through the messenger, in addition to the PropertyChanged event.
            RaisePropertyChanged(TelemetryCheckedPropertyName, oldValue, value, true);
        }
    }

    /// <summary>
    /// A string parameter of "PostReboot" or "Cleanup" starts that cleanup step. Any other string
    /// is only logged, and null or a non-string parameter only syncs the telemetry toggle.
    /// </summary>
    public override async void OnNavigatedTo(object parameter = null)
    {
        // Copies the stored setting into the toggle; telemetry is sent only if the stored value
        // differs from the current one.
        IsTelemetryChecked = ConfigData.SendTelemetry;

        var operation = parameter as string;
        if (operation != null)
        {
            FileLogger.Instance.LogInfo(string.Format("Operation: {0}", operation));
            if (operation == "PostReboot")
            {
                // The busy flag and text go through their properties, so the busy overlay shows
                // during the cleanup.
                _canRunCleanupCommand = false;
                IsBusy = true;
                BusyText = "Postreboot cleanup, please wait...";
                // Set for as long as the post-reboot cleanup runs and cleared after it, together
                // with the busy state and the cleanup gate.
                NetworkMonitor.disableMsg = true;
                // PostrebootTask blocks a worker thread until the cleanup's task finishes, and the
                // lines after this await run only once it returns.
                await Task.Factory.StartNew(PostrebootTask);
                IsBusy = false;
                _canRunCleanupCommand = true;
                NetworkMonitor.disableMsg = false;
            }
            else if (operation == "Cleanup")
            {
                // Unlike PostReboot, this branch sets no busy overlay and does not change the
                // cleanup gate.
                await Task.Factory.StartNew(CleanupTask);
            }
        }
    }

    /// <summary>
    /// Does nothing; all work on arrival happens in OnNavigatedTo.
    /// </summary>
    public override void OnNavigatingTo(object parameter = null)
    {
    }

    /// <summary>
    /// Sets and gets the IsBusy property.
    /// Changes to that property's value raise the PropertyChanged event. 
    /// </summary>
    public bool IsBusy
    {
        get
        {
            return _isBusy;
        }

        set
        {
            Set(IsBusyPropertyName, ref _isBusy, value);
        }
    }


    /// <summary>
    /// Sets and gets the BusyText property.
    /// Changes to that property's value raise the PropertyChanged event. 
    /// </summary>
    public string BusyText
    {
        get
        {
            return _busyText;
        }

        set
        {
            Set(BusyTextPropertyName, ref _busyText, value);
        }
    }


    /// <summary>
    /// Gets the BackCommand.
    /// When executed will navigate back to the Startup view
    /// </summary>
    public RelayCommand BackCommand
    {
        get
        {
            // The command is created on first access and cached, so every later get returns the
            // same instance.
            return _backCommand
                ?? (_backCommand = new RelayCommand(
                                      () =>
                {
                    _telemetryService.SendUserActionStream("Previous", "Advance page",
                                                           OBJECT_TYPE.BUTTON);
                    // Gets the navigation service from the service locator and returns to the home
                    // view model.
                    ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().NavigateTo<HomeViewModel>();
                }));
        }
    }


    /// <summary>
    /// Gets the GatherLogsCommand.
    /// Starts the Asynchronous GatherLogs task
    /// </summary>
    public RelayCommand<object> GatherLogsCommand
    {
        get
        {
            // Created once and cached, like BackCommand.
            return _gatherLogsCommand
                ?? (_gatherLogsCommand = new RelayCommand<object>(ExecuteGatherLogsCommand, CanExecuteGatherLogsCommand));
        }
    }

    /// <summary>
    /// Executes Gather Logs.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    private async void ExecuteGatherLogsCommand(object parameter)
    {
        try
        {
            _telemetryService.SendUserActionStream("Gather Logs", "Advance page",
                                                   OBJECT_TYPE.BUTTON);
            // Runs GatherLogs on a worker task so the waits it performs do not block the UI
            // thread.
            await Task.Factory.StartNew(GatherLogs);
        }
        catch (AggregateException e)
        {
            // Writes one log line for each inner exception, prefixed with the outer message.
            foreach (Exception inner in e.InnerExceptions)
            {
                FileLogger.Instance.LogError(e.Message + " " + inner.Message);
            }
        }
    }

    /// <summary>
    /// Determines when the GatherLogsCommand can be executed.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    private bool CanExecuteGatherLogsCommand(object parameter)
    {
        // Always returns true, so the gather-logs command stays enabled while logs are being
        // gathered.
        return true;
    }

    /// <summary>
    /// Gets the CleanupCommand.
    /// Starts the Asynchronous Cleanup Task
    /// </summary>
    public RelayCommand<object> CleanupCommand
    {
        get
        {
            return _cleanupCommand
                ?? (_cleanupCommand = new RelayCommand<object>(ExecuteCleanupCommand, CanExecuteCleanupCommand));
        }
    }


    /// <summary>
    /// Executes Software Cleanup.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    private async void ExecuteCleanupCommand(object parameter)
    {
        _telemetryService.SendUserActionStream("Clean", "Advance page",
                                               OBJECT_TYPE.BUTTON);
        // Disables the cleanup command until a dialog callback, the "No" branch or an elevation
        // that is not ready re-enables it; after a cleanup that runs it is never re-enabled here.
        _canRunCleanupCommand = false;
        await Task.Factory.StartNew(SoftwareCleanup);
    }


    /// <summary>
    /// Determines when the CleanupCommand can be executed.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    private bool CanExecuteCleanupCommand(object parameter)
    {
        // Reflects _canRunCleanupCommand, which ExecuteCleanupCommand sets to false and the
        // cleanup flow sets back on the UI thread.
        return _canRunCleanupCommand;
    }

    #region Asynchronous Methods

    /// <summary>
    /// Asynchronous Task method that Gathers Logs.
    /// </summary>
    private async void GatherLogs()
    {
        // Starts false, so every exception path below ends with the error dialog.
        var wasGatherLogsSuccessful = false;
        var stopwatch = new Stopwatch();
        try
        {
            // GatherLogs runs off the UI thread, so the bound busy properties are set through the
            // dispatcher.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = true;
                BusyText = "Gathering support logs, please wait";
            });

            // Holds the completion tasks of the first two collectors for a single combined wait.
            var tasks = new ConcurrentBag<Task>();

            // Disposes every collector added to the list when the block ends, including when an
            // exception leaves it.
            using (var disposableList = new DisposableList())
            {
                stopwatch.Start();

                // The first two collectors are started one after the other and waited on together;
                // the third starts only after they finish or time out.
                var mbchecklogs = disposableList.Add(new CollectMbchecklogs());
                mbchecklogs.CollectLogs();
                tasks.Add(mbchecklogs.tcsTask);

                var frstLogs = disposableList.Add(new CollectFrstLogs());
                DispatcherHelper.CheckBeginInvokeOnUI(() => { BusyText = "Gathering log information, please wait"; });
                frstLogs.CollectLogs();
                tasks.Add(frstLogs.tcsTask);


                // WaitAll returns false if the shared timeout passes first, in which case a
                // warning is logged and the zip step still runs. A faulted collector makes it
                // throw an AggregateException, which is caught below.
                if (!Task.WaitAll(tasks.ToArray(), Convert.ToInt32(collectLogTimeout.TotalMilliseconds)))
                {
                    FileLogger.Instance.LogWarning("FRST and mbcheck log files were not collected completely due to a timeout.");
                }

                stopwatch.Stop();
                FileLogger.Instance.LogInfo($"Collecting FRST and mbcheck log files took {stopwatch.Elapsed:G}.");

                // Restart resets the stopwatch, so the second logged duration covers only the zip
                // collection.
                stopwatch.Restart();
                var mbgrabLogs = disposableList.Add(new CollectMbgrabLogs());
                DispatcherHelper.CheckBeginInvokeOnUI(() => { BusyText = "Zipping up log files, please wait"; });
                mbgrabLogs.CollectLogs();
                // Wait returns false on timeout and throws an AggregateException if the task
                // faulted.
                var zipResult = mbgrabLogs.tcsTask.Wait(Convert.ToInt32(collectMbgrabTimeout.TotalMilliseconds));

                stopwatch.Stop();
                FileLogger.Instance.LogInfo($"Collecting mbst-grab-results.zip took {stopwatch.Elapsed:G}.");

                if (!zipResult)
                {
                    FileLogger.Instance.LogWarning("Failed to collect mbst-grab-results.zip due to timeout.");
                    wasGatherLogsSuccessful = false;
                }
                else
                {
                    // The collector's boolean result decides success only when the wait completed
                    // in time.
                    wasGatherLogsSuccessful = mbgrabLogs.tcsTask.Result;
                }
            }
        }
        catch (OperationCanceledException oops)
        {
            // Cancellation is logged and treated as a failure.
            FileLogger.Instance.LogError(oops.Message);
            wasGatherLogsSuccessful = false;
        }
        catch (AggregateException e)
        {
            wasGatherLogsSuccessful = false;
            foreach (Exception inner in e.InnerExceptions)
            {
                FileLogger.Instance.LogError(e.Message + " " + inner.Message);
            }
        }
        catch (Exception e)
        {
            wasGatherLogsSuccessful = false;
            FileLogger.Instance.LogError(e.Message);
        }

        // The flag picks which dialog is shown; both dialogs send an "Ok" telemetry event when
        // dismissed.
        if (wasGatherLogsSuccessful)
        {
            await dialogService.ShowMessage("mbst-grab-results.zip can be found on your desktop. Please provide this file to Draberia Support.",
                                             "Gather Logs", "Ok", () =>
                                             {
                                                 _telemetryService.SendUserActionStream("Ok", "Advance page",
                                                                                        OBJECT_TYPE.MESSAGE_DIALOG);
                                             });
        }
        else
        {
            await dialogService.ShowError("We were unable to create mbst-grab-results.zip, please notify Draberia Support.",
                                          "Gather Logs", "Ok", () =>
                                          {
                                              _telemetryService.SendUserActionStream("Ok", "Advance page",
                                                                                     OBJECT_TYPE.ERROR_DIALOG);
                                          });
        }
        // The busy overlay is cleared only after the dialog call has been awaited.
        DispatcherHelper.CheckBeginInvokeOnUI(() => { IsBusy = false; });
    }

    /// <summary>
    /// Asynchronous Task method that checks for MB products. 
    /// If product found asks if its okay to remove them
    /// If they say yes, creates SelfElevationMgr and restarts App.
    /// </summary>
    private async void SoftwareCleanup()
    {
        // If the check has not finished yet, the busy text is shown while waiting; a check that is
        // already complete skips the overlay.
        if (!_dataService.CanDoCleanup().IsCompleted)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = true;
                BusyText = "Looking for installed Draberia products...";
            });
        }
        bool canDoCleanup = await _dataService.CanDoCleanup();
        // Cleared whatever the answer, before any dialog is shown.
        DispatcherHelper.CheckBeginInvokeOnUI(() => { IsBusy = false; });
        if (!canDoCleanup)
        {
            await dialogService.ShowMessage("No Draberia software found on your machine.", "Draberia Cleanup",
                                            "Ok", () =>
            {
                _telemetryService.SendUserActionStream("Ok", "Advance page",
                                                       OBJECT_TYPE.INFO_DIALOG);
                // The only place on this branch where the cleanup command is re-enabled, once the
                // user dismisses the dialog.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    _canRunCleanupCommand = true;
                    CommandManager.InvalidateRequerySuggested();
                });
            });
        }
        else
        {
            // Set only inside the confirm callback and read after ShowMessage has been awaited.
            var wantToDoCleanUp = false;

            var messageText = "Are you sure you want to remove all Draberia products? You will need to reboot during the process. ";
            messageText += "After the reboot, you will be prompted to reinstall the latest version of Draberia for Windows.";

            await dialogService.ShowMessage(
               messageText,
               "Draberia Cleanup", "Yes", "No", "Yes", confirmed =>
            {
                // Only an answer equal to true counts as Yes; any other value sends the "No"
                // event.
                if (confirmed == true)
                {
                    _telemetryService.SendUserActionStream("Yes", "Advance page",
                                                           OBJECT_TYPE.CONFIRM_DIALOG);
                    wantToDoCleanUp = true;
                }
                else
                {
                    _telemetryService.SendUserActionStream("No", "Advance page",
                                                           OBJECT_TYPE.CONFIRM_DIALOG);
                }
            });

            if (wantToDoCleanUp == false)
            {
                // A declined cleanup re-enables the command and stops.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    _canRunCleanupCommand = true;
                    CommandManager.InvalidateRequerySuggested();
                });
                return;
            }

            var selfElevationMgr = new SelfElevationMgr();
            // Cleanup proceeds in this process only when the elevation manager reports
            // READY_ELEVATE; any other status re-enables the cleanup command.
            if (selfElevationMgr.ElevateSelf("-upgrade") == SelfElevationMgr.Status.READY_ELEVATE)
            {
                // Has to wait until self elevation is finished
                using (var disposableList = new DisposableList())
                {
                    // The cleanup is handed this view model.
                    AdvancedCleanup advancedCleanupTemp = disposableList.Add(new AdvancedCleanup(this));
                    advancedCleanupTemp.StartCleanup();
                    // Blocks this worker thread until the cleanup's task completes; the list then
                    // disposes the cleanup object.
                    advancedCleanupTemp.tcsTask.Wait();
                    FileLogger.Instance.LogInfo("Exit from StartCleanTask.");
                }
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    _canRunCleanupCommand = true;
                    CommandManager.InvalidateRequerySuggested();
                });
            }
        }
    }

    /// <summary>
    /// Runs the AdvancedCleanup post-reboot step and blocks until its task completes; OnNavigatedTo
    /// starts it on a worker task.
    /// </summary>
    private void PostrebootTask()
    {
        using (var disposableList = new DisposableList())
        {
            AdvancedCleanup advancedCleanupTemp = disposableList.Add(new AdvancedCleanup(this));
            advancedCleanupTemp.PostrebootTask();
            advancedCleanupTemp.tcsTask.Wait();
            FileLogger.Instance.LogInfo("Exit from PostrebootTask.");
        }
    }

    /// <summary>
    /// Asynchronous Task method that starts cleanup of MB products
    /// </summary>
    private void CleanupTask()
    {
        // Runs the same cleanup as the elevated path in SoftwareCleanup, with no availability
        // check, confirmation or elevation request; used for the "Cleanup" navigation parameter.
        using (var disposableList = new DisposableList())
        {
            AdvancedCleanup advancedCleanupTemp = disposableList.Add(new AdvancedCleanup(this));
            advancedCleanupTemp.StartCleanup();
            advancedCleanupTemp.tcsTask.Wait();
        }
    }

    #endregion
}
}
