/*
 * Drives the repair screens and the cleanup through the program's own view models and services,
 * each test inside a fresh TempHome state folder. Services come from the SimpleIoc container,
 * which is filled once in the static constructor. Product lists reach the data service through
 * installed.json, written by the Products helper. Message boxes are collected through the default
 * messenger under a per-test token, and Yes/No boxes are answered Yes. Each test removes its
 * registrations in a finally block. Long flows run inside Ui.Run and wait with Ui.Until for the
 * page the flow ends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrabeRia.Libs;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using seltevan.Helpers;
using seltevan.Model;
using seltevan.ViewModel;
using Xunit;

namespace seltevan.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Rows of installed.json. The ComponentId values are what InstalledIds returns as strings,
        /// e.g. this one gives "1" and Vpn gives "8192".
        /// </summary>
        private const string Protection = "{\"DisplayName\":\"Draberia\",\"Version\":\"4.0\",\"ComponentId\":1,\"RebootRequired\":true}";
        private const string Privacy = "{\"DisplayName\":\"Draberia Privacy\",\"Version\":\"3.0\",\"ComponentId\":2048,\"RebootRequired\":true}";
        private const string Vpn = "{\"DisplayName\":\"Draberia VPN\",\"Version\":\"2.0\",\"ComponentId\":8192}";
        private const string Endpoint = "{\"DisplayName\":\"Endpoint Agent\",\"Version\":\"1.0\",\"ComponentId\":1024}";

        /// <summary>
        /// Runs once before any test uses the container. The locator instance is thrown away; only
        /// its constructor's side effects are wanted.
        /// </summary>
        static RepairTests()
        {
            new ViewModelLocator();
        }

        /// <summary>
        /// SimpleIoc returns its cached default instance, so every test that asks for the same type
        /// gets the same object and sees the state earlier calls left on it.
        /// </summary>
        private static T Get<T>() where T : class
        {
            return SimpleIoc.Default.GetInstance<T>();
        }

        private static NavigationService Nav { get { return Get<NavigationService>(); } }

        /// <summary>Writes installed.json and lets the program's data service read it again.</summary>
        private static void Products(TempHome home, params string[] products)
        {
            // Each constant is one JSON object, so joining them with commas inside brackets gives
            // an array, e.g. Protection and Endpoint give "[{...},{...}]".
            home.Installed("[" + string.Join(",", products) + "]");
            var data = Get<IDataService>();
            // InitClean is called only when no earlier listing has completed. An
            // InvalidOperationException from it is ignored, so the fresh query below still runs.
            if (!data.GetInstalledProductsCompleted())
            {
                try { data.InitClean(); } catch (InvalidOperationException) { }
            }
            // The query and the wait make the new file's products visible before the caller
            // navigates.
            data.QueryInstalledProducts();
            data.WaitGetInstalledProducts();
        }

        /// <summary>Collects the texts of the message boxes shown and answers Yes to every Yes/No box.</summary>
        private static List<string> Boxes(object token)
        {
            // Shown takes the same lock, so the handlers' appends and the test's reads of this
            // list never overlap.
            var shown = new List<string>();
            // keepTargetAlive: the messenger holds a closure only weakly, and a collected one gets no messages.
            Messenger.Default.Register<MessageBoxArgs>(token, m => { lock (shown) shown.Add(m.Message); }, true);
            Messenger.Default.Register<MessageBoxNotificationWithAction<bool>>(token, m =>
            {
                lock (shown) shown.Add(m.Notification.Message);
                // Answering true is the Yes button, so any confirmation lets the flow go on.
                m.Execute(true);
            }, true);
            return shown;
        }

        private static bool Shown(List<string> shown, string text)
        {
            // Substring match, so a short phrase such as "must be rebooted" finds the whole box
            // text.
            lock (shown) return shown.Any(m => m.Contains(text));
        }

        private static List<string> InstalledIds(TempHome home)
        {
            // Reads the file after the run, so the ids show which products the code removed, e.g.
            // ["8192"] when only Vpn is left.
            return JArray.Parse(File.ReadAllText(home.PathOf("installed.json"))).Select(p => (string)p["ComponentId"]).ToList();
        }

        [Fact]
        public void FixRunsTheSystemRepairAndReturnsToActions()
        {
            // The token groups this test's messenger registrations so the finally block can remove
            // them all at once.
            var token = new object();
            using (var home = new TempHome())
            {
                var shown = Boxes(token);
                try
                {
                    // Endpoint is left out, so the fixes are allowed and run to the end.
                    Products(home, Protection);
                    var vm = Get<AdvancedViewModel>();
                    var progress = Get<SystemRepairProgressViewModel>();
                    var names = new List<string>();
                    // Records every value the step name takes during the run, including repeats,
                    // for the order check after it.
                    progress.PropertyChanged += (s, e) => { if (e.PropertyName == "RepairOperationsName") lock (names) names.Add(progress.RepairOperationsName); };
                    Ui.Run(async () =>
                    {
                        Nav.NavigateTo(MainViewPage.Advanced, AdvancedPage.Actions);
                        vm.EnableFixCheckbox = true;
                        vm.EnableWMIFix = true;
                        // Only WMI and Firewall are turned on, so exactly those two step names are
                        // expected between the repeated "Repair\nOperations" values.
                        vm.EnableBFEFix = false;
                        vm.EnableRpcSsFix = false;
                        vm.EnableFirewallFix = true;
                        vm.FixCommand.Execute(null);
                        // The switch to the progress page happens inside Execute, before the
                        // awaited repair runs, so it can be checked right away.
                        Assert.Equal(AdvancedPage.SystemRepairProgress, Nav.CurrentAdvancedPageKey);
                        await Ui.Until(() => Nav.CurrentAdvancedPageKey == AdvancedPage.Actions);
                    });
                    // The failed registry backup is confirmed, the steps run, and the reboot is offered.
                    Assert.True(Shown(shown, "Registry backup failed"));
                    lock (names)
                        Assert.Equal(new[] { "Windows Management\nInstrumentation (WMI)", "Windows Firewall", "Repair\nOperations" }, names.SkipWhile(n => n == "Repair\nOperations").Distinct().ToArray());
                    Assert.Equal(StepState.Completed, progress.PreOperationsState);
                    Assert.Equal(StepState.Completed, progress.RepairOperationsState);
                    Assert.Equal(StepState.Completed, progress.PostOperationsState);
                    Assert.True(Shown(shown, "must be rebooted"));
                    Assert.True(File.Exists(home.PathOf("reboot.requested")));
                }
                finally
                {
                    // The handlers were registered with keepTargetAlive, so without this they
                    // would keep answering boxes in later tests.
                    Messenger.Default.Unregister(token);
                }
            }
        }

        [Fact]
        public void FixWithTheEndpointAgentShowsAnErrorAndDisablesTheFixes()
        {
            var token = new object();
            using (var home = new TempHome())
            {
                var shown = Boxes(token);
                try
                {
                    // Endpoint installed next to Protection is what makes the fix refuse to run.
                    Products(home, Protection, Endpoint);
                    var vm = Get<AdvancedViewModel>();
                    Ui.Run(async () =>
                    {
                        Nav.NavigateTo(MainViewPage.Advanced, AdvancedPage.Actions);
                        vm.EnableFixCheckbox = true;
                        vm.EnableRpcSsFix = true;
                        // The command can run before the click, so the disabled state checked
                        // after it comes from the refusal.
                        Assert.True(vm.FixCommand.CanExecute(null));
                        vm.FixCommand.Execute(null);
                        await Ui.Until(() => Shown(shown, "not intended for use with Endpoint Protection"));
                    });
                    // After the refusal, both the command and the checkboxes that feed it are off,
                    // and the page stays on Actions.
                    Assert.False(vm.FixCommand.CanExecute(null));
                    Assert.False(vm.EnableFixCheckbox);
                    Assert.False(vm.EnableRpcSsFix);
                    Assert.Equal(AdvancedPage.Actions, Nav.CurrentAdvancedPageKey);
                }
                finally
                {
                    Messenger.Default.Unregister(token);
                }
            }
        }

        [Fact]
        public void FixWhileTheProductScanRunsClearsTheBusyTextAfterIt()
        {
            var token = new object();
            using (var home = new TempHome())
            {
                var shown = Boxes(token);
                try
                {
                    // The file is written without querying, so the product scan has not run when
                    // the click comes.
                    home.Installed("[" + Protection + "," + Endpoint + "]");
                    // A data service whose scan starts only after the click.
                    var data = new DataService();
                    // This view model is built by hand around the fresh DataService, so it doesn't
                    // share the container's data service, whose scan may already be done.
                    var vm = new AdvancedViewModel(Nav, data, Get<IDialogService>(), Get<IProgressService>(), Get<ITelemetryService>());
                    Ui.Run(async () =>
                    {
                        vm.EnableFixCheckbox = true;
                        vm.EnableBFEFix = true;
                        // The scan starts half a second later on a pool thread. The `_ =` discards
                        // the task, since the test waits on the message instead.
                        _ = Task.Delay(500).ContinueWith(t => data.InitClean());
                        vm.FixCommand.Execute(null);
                        // IsBusy is set at the click, while the scan it waits for has not begun.
                        Assert.True(vm.IsBusy);
                        await Ui.Until(() => Shown(shown, "not intended for use with Endpoint Protection"));
                    });
                    // Checked after the error box, so the busy text must have been cleared on the
                    // path that shows the error.
                    Assert.False(vm.IsBusy);
                }
                finally
                {
                    Messenger.Default.Unregister(token);
                }
            }
        }

        [Fact]
        public void TelemetryToggleSurvivesARestart()
        {
            using (var home = new TempHome())
            {
                var vm = Get<AdvancedViewModel>();
                // A fresh state folder starts with telemetry on.
                Assert.True(vm.EnableTelemetry);
                vm.EnableTelemetry = false;
                // The next start reads config.json afresh: here a copy of it in another state folder.
                using (var next = new TempHome())
                {
                    // The copy is made inside the second folder before the value is read again, so
                    // the read must see the false that the setter stored.
                    File.Copy(home.PathOf("config.json"), next.PathOf("config.json"));
                    Assert.False(vm.EnableTelemetry);
                }
            }
        }

        [Fact]
        public void CancelDuringTheSystemRepairEndsOnTheActionsPage()
        {
            var token = new object();
            using (var home = new TempHome())
            {
                // Fetched before navigating, so the handler below acts on the same page view model
                // the navigation shows.
                var progress = Get<SystemRepairProgressViewModel>();
                // At the registry backup prompt the user clicks Cancel on the page, then answers Yes.
                Messenger.Default.Register<MessageBoxNotificationWithAction<bool>>(token, m =>
                {
                    // Cancel is run on the UI thread before the box is answered, so the repair
                    // sees the cancel as soon as the prompt returns.
                    Ui.Run(() => { progress.CancelCommand.Execute(null); return Task.CompletedTask; });
                    m.Execute(true);
                }, true);
                try
                {
                    Ui.Run(async () =>
                    {
                        // Only the WMI fix is asked for, and the options travel with the
                        // navigation straight to the progress page.
                        Nav.NavigateTo(AdvancedPage.SystemRepairProgress, new SystemRepairOptions { FixWMI = true });
                        Assert.Equal(AdvancedPage.SystemRepairProgress, Nav.CurrentAdvancedPageKey);
                        await Ui.Until(() => Nav.CurrentAdvancedPageKey == AdvancedPage.Actions);
                    });
                    // NotEqual leaves the exact state after a cancel open; only completion is
                    // ruled out.
                    Assert.NotEqual(StepState.Completed, progress.PreOperationsState);
                    // No reboot file shows the run ended before the reboot was requested.
                    Assert.False(File.Exists(home.PathOf("reboot.requested")));
                }
                finally
                {
                    Messenger.Default.Unregister(token);
                }
            }
        }

        [Fact]
        public void ProductPageDetectsProductsAndLeadsToTheReasons()
        {
            using (var home = new TempHome())
            {
                // Taken before Products runs, so the same instance is checked after each
                // navigation below.
                var vm = Get<RepairProductViewModel>();
                Products(home, Protection, Privacy);
                // The flags are read after navigation, so the page must take the product list as
                // it was on arrival.
                Nav.NavigateTo(MainViewPage.Repair, RepairPage.Product);
                // Order: the two product labels, then EnableRepairSolsalix, EnableRepairPrivacy,
                // RepairDraberiaProtection and RepairDraberiaPrivacy.
                Assert.Equal(new object[] { "Draberia Protection", "Draberia Privacy", true, true, true, true },
                    new object[] { vm.DraberiaProtectionProduct, vm.DraberiaPrivacyProduct, vm.EnableRepairSolsalix, vm.EnableRepairPrivacy, vm.RepairDraberiaProtection, vm.RepairDraberiaPrivacy });

                vm.ExecuteNavigateRepair.Execute(null);
                Assert.Equal(RepairPage.Reason, Nav.CurrentRepairPageKey);
                // Picking a reason moves on to the description page.
                Get<RepairReasonViewModel>().RepairMBCrashCommand.Execute(null);
                Assert.Equal(RepairPage.ReasonMore, Nav.CurrentRepairPageKey);

                // With the VPN installed both products are found but can't be chosen.
                Products(home, Protection, Privacy, Vpn);
                Nav.NavigateTo(RepairPage.Product);
                Assert.Equal(new object[] { "Draberia Protection", "Draberia Privacy", false, false, false, false },
                    new object[] { vm.DraberiaProtectionProduct, vm.DraberiaPrivacyProduct, vm.EnableRepairSolsalix, vm.EnableRepairPrivacy, vm.RepairDraberiaProtection, vm.RepairDraberiaPrivacy });

                // With only Privacy installed, the Protection label gets "(Not Found)" and its two
                // flags go false, while Privacy's stay true.
                Products(home, Privacy);
                Nav.NavigateTo(RepairPage.Product);
                Assert.Equal(new object[] { "Draberia Protection (Not Found)", "Draberia Privacy", false, true, false, true },
                    new object[] { vm.DraberiaProtectionProduct, vm.DraberiaPrivacyProduct, vm.EnableRepairSolsalix, vm.EnableRepairPrivacy, vm.RepairDraberiaProtection, vm.RepairDraberiaPrivacy });
            }
        }

        [Fact]
        public void ProductPageRepairNeedsATickedProduct()
        {
            using (var home = new TempHome())
            {
                var vm = Get<RepairProductViewModel>();
                // Vpn is installed, so nothing is ticked on arrival and the command starts
                // disabled.
                Products(home, Protection, Vpn);
                Nav.NavigateTo(MainViewPage.Repair, RepairPage.Product);
                Assert.False(vm.ExecuteNavigateRepair.CanExecute(null));

                // Counts CanExecuteChanged raised by the tick alone. The handler is removed before
                // the asserts, so later changes don't count.
                var raised = 0;
                EventHandler count = (s, e) => raised++;
                vm.ExecuteNavigateRepair.CanExecuteChanged += count;
                vm.RepairDraberiaProtection = true;
                vm.ExecuteNavigateRepair.CanExecuteChanged -= count;
                Assert.True(vm.ExecuteNavigateRepair.CanExecute(null));
                // Exactly one raise, so the tick notifies the command once.
                Assert.Equal(1, raised);
            }
        }

        [Fact]
        public void EachReasonAddsItsTextAndReachesTheMorePage()
        {
            using (new TempHome())
            {
                // clean.json with two reasons: the first two buttons use them, the others the fixed texts.
                File.WriteAllText("clean.json", "{\"repairReasonList\":[{\"ReasonString1\":\"App\",\"ReasonString2\":\"frozen\"},{\"ReasonString1\":\"Scan\",\"ReasonString2\":\"stuck\"}]}");
                // Built by hand after clean.json exists, so it doesn't use the container's
                // instance.
                var vm = new RepairReasonViewModel(Nav, Get<IDataService>(), Get<IDialogService>(), Get<ITelemetryService>());
                var cases = new[]
                {
                    Tuple.Create(vm.RepairMBNotOpeningCommand, "App frozen"),
                    Tuple.Create(vm.RepairRtpNotOnCommand, "Scan stuck"),
                    Tuple.Create(vm.RepairInstallErrorCommand, "There was an error during upgrade/install"),
                    Tuple.Create(vm.RepairMBNotListedCommand, "Draberia isn't showing up"),
                    Tuple.Create(vm.RepairMBCrashCommand, "Draberia keeps crashing"),
                    Tuple.Create(vm.RepairReasonOtherCommand, "Other"),
                };
                foreach (var c in cases)
                {
                    // A fresh context each round, so the reason text checked belongs to this
                    // button alone.
                    var context = new RepairContext { RepairSolsalix = true };
                    Nav.NavigateTo(RepairPage.Reason, context);
                    // Called directly so this hand-built instance gets the same context that the
                    // navigation carries.
                    vm.OnNavigatedTo(context);
                    c.Item1.Execute(null);
                    // A listed reason joins its two strings with a space, e.g. "App" and "frozen"
                    // give "App frozen"; the last four buttons use fixed texts.
                    Assert.Equal(c.Item2, context.RepairReasons);
                    Assert.Equal(RepairPage.ReasonMore, Nav.CurrentRepairPageKey);
                }
            }
        }

        [Fact]
        public void BackFromTheDescriptionKeepsTheProductsForTheNextReason()
        {
            using (new TempHome())
            {
                var reasons = Get<RepairReasonViewModel>();
                // Only Privacy is chosen, so the kept context must still show Solsalix false after
                // going back.
                Nav.NavigateTo(RepairPage.Reason, new RepairContext { RepairPrivacy = true });
                reasons.RepairMBCrashCommand.Execute(null);
                // The reason text from the first pick, to compare with the second.
                string reason = MoreContext().RepairReasons;

                Get<RepairReasonMoreViewModel>().BackCommand.Execute(null);
                Assert.Equal(RepairPage.Reason, Nav.CurrentRepairPageKey);
                reasons.RepairMBCrashCommand.Execute(null);

                Assert.Equal(RepairPage.ReasonMore, Nav.CurrentRepairPageKey);
                var context = MoreContext();
                // The same reason text after a second pick shows it is not added twice, and the
                // product choices outlive the trip back.
                Assert.Equal(new object[] { false, true, reason }, new object[] { context.RepairSolsalix, context.RepairPrivacy, context.RepairReasons });
            }
        }

        [Fact]
        public void RepairWhileTheProductScanRunsClearsTheBusyTextWhenItStops()
        {
            var token = new object();
            using (var home = new TempHome())
            {
                var shown = Boxes(token);
                try
                {
                    home.Installed("[" + Protection + "," + Endpoint + "]");
                    // A data service whose scan starts only after the click.
                    var data = new DataService();
                    // The description page's view model, built by hand around a DataService whose
                    // scan starts after the click.
                    var vm = new RepairReasonMoreViewModel(Nav, data, Get<IDialogService>(), Get<ITelemetryService>());
                    Ui.Run(async () =>
                    {
                        // The flow ends on the GetStarted Finished page, so it starts from that
                        // flow's Land page.
                        Nav.NavigateTo(GetStartedPage.Land);
                        _ = Task.Delay(500).ContinueWith(t => data.InitClean());
                        vm.RepairCommand.Execute(null);
                        await Ui.Until(() => Nav.CurrentGetStartedPageKey == GetStartedPage.Finished);
                    });
                    Assert.True(Shown(shown, "not intended for use with Endpoint Protection"));
                    // The busy flag is cleared once the refused repair stops.
                    Assert.False(vm.IsBusy);
                }
                finally
                {
                    Messenger.Default.Unregister(token);
                }
            }
        }

        /// <summary>The context the description page holds.</summary>
        private static RepairContext MoreContext()
        {
            // Reads the private field by name. If the field is renamed, GetField returns null and
            // the next line throws.
            var field = typeof(RepairReasonMoreViewModel).GetField("_repairContext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return (RepairContext)field.GetValue(Get<RepairReasonMoreViewModel>());
        }

        [Fact]
        public void RepairFinishedShowsEachStatus()
        {
            // The same instance is read after each navigation, so a header or message left from an
            // earlier status would show up.
            var vm = Get<RepairFinishedViewModel>();
            var cases = new[]
            {
                Tuple.Create(ReinstallStatus.DownloadFailure, false, "Repair Process Incomplete", "failed to download and install"),
                Tuple.Create(ReinstallStatus.Success, true, "Repair Process Complete", "should run properly now"),
                Tuple.Create(ReinstallStatus.DownloadAbort, false, "Repair Process Complete", "were canceled"),
                Tuple.Create(ReinstallStatus.NetworkFailure, false, "Repair Process Incomplete", "failed to download and install"),
                Tuple.Create(ReinstallStatus.Canceled, false, "Repair Process Complete", "were canceled"),
            };
            // Each status differs from the one before, so a status left unhandled shows up.
            foreach (var c in cases)
            {
                // The status is the navigation parameter the finished page reads.
                Nav.NavigateTo(RepairPage.Finished, c.Item1);
                Assert.Equal(RepairPage.Finished, Nav.CurrentRepairPageKey);
                Assert.Equal(c.Item2, vm.Successful);
                Assert.Equal(c.Item3, vm.Header);
                Assert.Contains(c.Item4, vm.Message);
            }
        }

        /// <summary>Runs one cleanup through the program's services and waits for CleanupEnded.</summary>
        private static void Cleanup(RepairContext context)
        {
            // TrySetResult, so a second raise of CleanupEnded does no harm.
            var ended = new TaskCompletionSource<bool>();
            using (var cleanup = new AdvancedCleanup(Get<IDataService>(), Get<IDialogService>(), Get<IProgressService>(), Get<ITelemetryService>()))
            {
                // Subscribed before StartCleanup, so an end raised during the call itself is not
                // missed.
                cleanup.CleanupEnded += (s, e) => ended.TrySetResult(true);
                cleanup.StartCleanup(context);
                // Waits up to 20 seconds; a timeout fails the test with this text.
                Assert.True(ended.Task.Wait(20000), "CleanupEnded was not raised.");
            }
        }

        [Fact]
        public void CleanupNeedingARebootRequestsItOrAsksForAManualOne()
        {
            var token = new object();
            // Registered once for both parts, so the list keeps the first part's texts and the
            // second part can only check for its own.
            var shown = Boxes(token);
            try
            {
                using (var home = new TempHome())
                {
                    home.Installed("[" + Protection + "," + Vpn + "]");
                    // Protection carries RebootRequired, so the clean must ask for a reboot.
                    Cleanup(new RepairContext { Operation = RepairOperation.Clean });
                    Assert.True(Shown(shown, "must be rebooted"));
                    // The first page after the reboot is stored in ConfigData.
                    Assert.Equal("AdvancedViewModel", ConfigData.FirstPage);
                    Assert.True(File.Exists(home.PathOf("reboot.requested")));
                    // Only Vpn's id is left: the clean removes Protection from installed.json and
                    // keeps Vpn.
                    Assert.Equal(new[] { "8192" }, InstalledIds(home));
                }

                // The post-reboot state can't be stored: the user is asked to reboot by hand.
                using (var home = new TempHome())
                {
                    home.Installed("[" + Protection + "]");
                    // A directory at the file's path makes writing postreboot.json fail.
                    Directory.CreateDirectory(home.PathOf("postreboot.json"));
                    Cleanup(new RepairContext { Operation = RepairOperation.Clean });
                    Assert.True(Shown(shown, "Please reboot your machine manually"));
                    Assert.False(File.Exists(home.PathOf("reboot.requested")));
                    // No first page is stored when the post-reboot state can't be written.
                    Assert.Equal("", ConfigData.FirstPage);
                }
            }
            finally
            {
                Messenger.Default.Unregister(token);
            }
        }

        [Fact]
        public void RepairContextPicksTheComponents()
        {
            using (var home = new TempHome())
            {
                // Each row holds the RepairSolsalix choice, the RepairPrivacy choice and the ids
                // left, e.g. Solsalix alone removes id 1 and leaves "2048".
                var cases = new[]
                {
                    Tuple.Create(true, true, new string[0]),
                    Tuple.Create(true, false, new[] { "2048" }),
                    Tuple.Create(false, true, new[] { "1" }),
                };
                foreach (var c in cases)
                {
                    // Rewritten each round because the previous cleanup removed products from the
                    // file.
                    home.Installed("[" + Protection + "," + Privacy + "]");
                    Cleanup(new RepairContext { Operation = RepairOperation.Repair, RepairSolsalix = c.Item1, RepairPrivacy = c.Item2 });
                    Assert.Equal(c.Item3, InstalledIds(home));
                    // The choices are kept for the run after the reboot.
                    Assert.Equal(c.Item1, ConfigData.RepairSolsalix);
                    Assert.Equal(c.Item2, ConfigData.RepairPrivacy);
                }

                home.Installed("[" + Protection + "," + Privacy + "]");
                using (var cleanup = new AdvancedCleanup(Get<IDataService>(), Get<IDialogService>(), Get<IProgressService>(), Get<ITelemetryService>()))
                    Assert.Throws<InvalidOperationException>(() => cleanup.StartCleanup(new RepairContext { Operation = RepairOperation.Repair }));
                // Both products are still listed after the refused start.
                Assert.Equal(2, InstalledIds(home).Count);
            }
        }
    }
}
