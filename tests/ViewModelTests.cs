/*
 * Drives the screens' view models through one shared ViewModelLocator and its NavigationService,
 * mostly on the single UI dispatcher thread via Ui.Run, with each test in a fresh TempHome.
 * Helpers seed the installed-product list through installed.json, capture message boxes sent over
 * the default Messenger, and fill or enter form fields. Because the locator and the view models it
 * hands out live across tests, tests navigate to a known page before acting. Environment variables
 * such as the server URL are reset in finally blocks. Connection failures use a free port where
 * nothing listens, and ticket round trips use a local support server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using DrabeRia.Libs;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;
using seltevan.ViewModel;
using Xunit;

namespace seltevan.Tests
{
    /// <summary>The screens' jobs through the locator's container, the navigation service and the stand-ins.</summary>
    public class ViewModelTests
    {
        /// <summary>
        /// There is one locator for the whole class, so view models resolved through Get keep
        /// state, such as the remembered sub-pages, from test to test. Within a test, two
        /// resolutions return the same instance, as the Same asserts rely on.
        /// </summary>
        private static readonly ViewModelLocator Locator = new ViewModelLocator();

        private static NavigationService Nav => Locator.Navigation;

        private static T Get<T>() => ServiceLocator.Current.GetInstance<T>();

        /// <summary>
        /// The synchronous body is wrapped as an already completed task, so it still runs on the UI
        /// dispatcher thread and Ui.Run rethrows its failures.
        /// </summary>
        private static void OnUi(Action body) => Ui.Run(() => { body(); return Task.CompletedTask; });

        /// <summary>Makes the data service's installed-product list the given installed.json.</summary>
        private static void Products(TempHome home, string json)
        {
            home.Installed(json);
            var data = Get<IDataService>();
            try { data.InitClean(); } catch (InvalidOperationException) { } // started once per data service
            // The first wait lets a query still running from init finish before installed.json is
            // read again. The second wait holds until the new query is done, so the list reflects
            // the file just written.
            data.WaitGetInstalledProducts();
            data.QueryInstalledProducts();
            data.WaitGetInstalledProducts();
        }

        private static string Product(uint id, string version = "4.0.0")
        {
            // For example, Product(1024, "1.2") yields one entry with DisplayName P1024, Version
            // 1.2 and ComponentId 1024. The four source backslashes become two in the JSON text,
            // which parse to the single backslash of C:\P.
            return "[{\"DisplayName\":\"P" + id + "\",\"Version\":\"" + version + "\",\"ComponentId\":" + id + ",\"InstallLocation\":\"C:\\\\P\"}]";
        }

        /// <summary>
        /// The port is reported free and nothing is started on it, so requests to this URL cannot
        /// connect.
        /// </summary>
        private static string ServerDown() => "http://127.0.0.1:" + SupportServer.Server.FreePort() + "/";

        /// <summary>The message boxes the dialog service sends, as a view would receive them.</summary>
        private sealed class Boxes : IDisposable
        {
            private readonly List<MessageBoxArgs> _shown = new List<MessageBoxArgs>();

            public Boxes()
            {
                // The Boxes instance registers itself as the recipient, so Dispose removes only
                // this registration. The lock is needed because messages may arrive on another
                // thread than the one calling Next.
                Messenger.Default.Register<MessageBoxArgs>(this, m => { lock (_shown) _shown.Add(m); });
            }

            /// <summary>
            /// Returns the oldest box not yet taken, waiting up to Until's 20 s default for one to
            /// arrive.
            /// </summary>
            public async Task<MessageBoxArgs> Next()
            {
                await Ui.Until(() => { lock (_shown) return _shown.Count > 0; });
                lock (_shown)
                {
                    var box = _shown[0];
                    _shown.RemoveAt(0);
                    return box;
                }
            }

            public void Dispose() => Messenger.Default.Unregister(this);
        }

        [Fact]
        public void Start_LicenceNotAccepted_ShowsLicencePage()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    // Starting on About makes the assert prove that ShowFirstPage moved to the
                    // licence page, instead of the page merely having been there already.
                    Nav.NavigateTo(MainViewPage.About);
                    Get<MainWindowViewModel>().ShowFirstPage();
                    Assert.Equal(MainWindowPage.Eula, Nav.CurrentTopPageKey);
                    Assert.IsType<EulaViewModel>(Nav.CurrentViewModel);
                });
        }

        [Fact]
        public void Licence_TickEnablesNextAndStoresAcceptance_UntickTakesItBack()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    var eula = Get<EulaViewModel>();
                    // Ticking the box writes ConfigData.AcceptLicense at once. No Next is needed,
                    // and unticking clears it again.
                    eula.IsEulaChecked = true;
                    Assert.True(eula.NextCommand.CanExecute(null));
                    Assert.True(ConfigData.AcceptLicense);
                    eula.IsEulaChecked = false;
                    Assert.False(eula.NextCommand.CanExecute(null));
                    Assert.False(ConfigData.AcceptLicense);
                });
        }

        [Fact]
        public void Navigation_RemainingPageKeysReachTheirViewModels()
        {
            // Only the keys that no other test reaches.
            var pages = new List<Tuple<object, MainViewPage?, Type>>
            {
                Tuple.Create<object, MainViewPage?, Type>(MainViewPage.About, MainViewPage.About, typeof(AboutViewModel)),
                Tuple.Create<object, MainViewPage?, Type>(ExistingTicketsPage.Finished, MainViewPage.ExistingTickets, typeof(TicketFinishedViewModel)),
                Tuple.Create<object, MainViewPage?, Type>(RepairPage.Start, MainViewPage.Repair, typeof(RepairReasonMoreViewModel)),
                Tuple.Create<object, MainViewPage?, Type>(RepairPage.Progress, MainViewPage.Repair, typeof(RepairProgressViewModel)),
            };
            // Item1 is the key to navigate to, Item2 the main section expected afterwards, and
            // Item3 the expected view model type.
            using (var home = new TempHome())
                OnUi(() =>
                {
                    // The installed-product list is set to empty before the repair pages are
                    // visited.
                    Products(home, "[]");
                    foreach (var page in pages)
                    {
                        Nav.NavigateTo(page.Item1);
                        Assert.IsType(page.Item3, Nav.CurrentViewModel);
                        // CurrentKeyOf reads the navigation property that matches the key's enum
                        // type, so each key is compared with its own section's current page.
                        Assert.Equal(page.Item1, CurrentKeyOf(page.Item1));
                        if (page.Item2 != null)
                            Assert.Equal(page.Item2.Value, Nav.CurrentMainPageKey);
                    }
                });
        }

        /// <summary>
        /// Any key that is neither a MainViewPage nor an ExistingTicketsPage is read as a repair
        /// sub-page, which covers the RepairPage entries in the list.
        /// </summary>
        private static object CurrentKeyOf(object key)
        {
            if (key is MainViewPage) return Nav.CurrentMainPageKey;
            if (key is ExistingTicketsPage) return Nav.CurrentExistingTicketsPageKey;
            return Nav.CurrentRepairPageKey;
        }

        [Fact]
        public void Navigation_SectionKeepsSubPage_SubPageParameterOpensIt()
        {
            var changed = new List<string>();
            PropertyChangedEventHandler record = (s, e) => changed.Add(e.PropertyName);
            using (new TempHome())
                OnUi(() =>
                {
                    // The handler is attached on the UI thread and removed in the finally block,
                    // so the shared NavigationService stops recording into this list before later
                    // tests run.
                    Nav.PropertyChanged += record;
                    try
                    {
                        Nav.NavigateTo(RepairPage.Reason);
                        Nav.NavigateTo(MainViewPage.About);
                        // The Repair section remembers Reason while About is shown, so returning
                        // to Repair without a parameter reopens the reason page.
                        Assert.Equal(RepairPage.Reason, Nav.CurrentRepairPageKey);
                        Nav.NavigateTo(MainViewPage.Repair);
                        Assert.IsType<RepairReasonViewModel>(Nav.CurrentViewModel);

                        Nav.NavigateTo(MainViewPage.About);
                        // A sub-page key passed as the parameter opens that sub-page in place of
                        // the remembered one.
                        Nav.NavigateTo(MainViewPage.Repair, RepairPage.Product);
                        Assert.Equal(MainViewPage.Repair, Nav.CurrentMainPageKey);
                        Assert.Equal(RepairPage.Product, Nav.CurrentRepairPageKey);
                        Assert.IsType<RepairProductViewModel>(Nav.CurrentViewModel);

                        // Another parameter goes to the section's current sub-page.
                        var help = Get<GetHelpViewModel>();
                        Nav.NavigateTo(GetStartedPage.GetHelp);
                        Nav.NavigateTo(MainViewPage.About);
                        // The parameter is a topic, not a page key, so it goes to GetHelp, the
                        // GetStarted section's current sub-page, which takes it as its
                        // SelectedTopic.
                        Nav.NavigateTo(MainViewPage.GetStarted, help.FaqList[2]);
                        Assert.Same(help, Nav.CurrentViewModel);
                        Assert.Same(help.FaqList[2], help.SelectedTopic);
                    }
                    finally
                    {
                        Nav.PropertyChanged -= record;
                    }
                    // These asserts run after the handler is removed and check that every kind of
                    // navigation property raised PropertyChanged.
                    Assert.Contains("CurrentRepairPageKey", changed);
                    Assert.Contains("CurrentGetStartedPageKey", changed);
                    Assert.Contains("CurrentMainPageKey", changed);
                    Assert.Contains("CurrentViewModel", changed);
                });
        }

        [Fact]
        public void Navigation_LeavingExistingTicketsFromFinished_SendsItBackToSearch()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    Nav.NavigateTo(GetStartedPage.Land);
                    // With ExistingTicket set, the Finished page counts as part of the
                    // ExistingTickets section.
                    Nav.NavigateTo(ExistingTicketsPage.Finished, new TicketFinishedOptions { ExistingTicket = true, TicketStatus = TicketStatusEnum.Success });
                    Assert.Equal(MainViewPage.ExistingTickets, Nav.CurrentMainPageKey);

                    Nav.NavigateTo(MainViewPage.GetStarted);
                    Assert.Equal(MainViewPage.GetStarted, Nav.CurrentMainPageKey);
                    // GetStarted returns to its remembered Land page, while the ExistingTickets
                    // section is reset from Finished to Search.
                    Assert.Equal(GetStartedPage.Land, Nav.CurrentGetStartedPageKey);
                    Assert.IsType<LandingPageViewModel>(Nav.CurrentViewModel);
                    Assert.Equal(ExistingTicketsPage.Search, Nav.CurrentExistingTicketsPageKey);
                });
        }

        [Fact]
        public void Landing_RepairChecksProducts_UploadLogsOpensSearch()
        {
            using (var home = new TempHome())
            using (var boxes = new Boxes())
                Ui.Run(async () =>
                {
                    var land = Get<LandingPageViewModel>();

                    Products(home, Product((uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP));
                    // Setting Repair's remembered sub-page to Reason first shows that the command
                    // opens the product page rather than reusing the remembered one.
                    Nav.NavigateTo(RepairPage.Reason);
                    Nav.NavigateTo(GetStartedPage.Land);
                    land.GoToRepairCommand.Execute(null);
                    // The command navigates asynchronously, so the test polls until the section
                    // changes.
                    await Ui.Until(() => Nav.CurrentMainPageKey == MainViewPage.Repair);
                    Assert.Equal(RepairPage.Product, Nav.CurrentRepairPageKey);
                    Assert.IsType<RepairProductViewModel>(Nav.CurrentViewModel);

                    // The endpoint agent, then tamper protection: an error and no navigation.
                    foreach (var blocked in new[] { Tuple.Create(Product(1024, "1.2"), "Endpoint Protection"), Tuple.Create(Product(1), "Tamper Protection") })
                    {
                        Products(home, blocked.Item1);
                        // The tamper case also needs the tamper_protection marker. It is deleted
                        // after the loop so later steps are not blocked.
                        if (blocked.Item2 == "Tamper Protection")
                            File.WriteAllText(home.PathOf("tamper_protection"), "");
                        Nav.NavigateTo(GetStartedPage.Land);
                        land.GoToRepairCommand.Execute(null);
                        var error = await boxes.Next();
                        Assert.Equal(seltevan.ViewModel.MessageBoxImageVM.Error, error.Icon);
                        Assert.Contains(blocked.Item2, error.Message);
                        // The 200 ms pause lets any late navigation happen before the test asserts
                        // that the landing page is still shown.
                        await Task.Delay(200);
                        Assert.IsType<LandingPageViewModel>(Nav.CurrentViewModel);
                    }
                    File.Delete(home.PathOf("tamper_protection"));

                    Products(home, "[]");
                    // Presetting Success means the FailToCreate assert shows the command itself
                    // wrote the status.
                    Get<TicketFinishedViewModel>().TicketStatus = TicketStatusEnum.Success;
                    land.GoToRepairCommand.Execute(null);
                    // With no installed products the command shows a message box, then opens
                    // GetStarted's Finished page with FailToCreate.
                    Assert.Contains("No Draberia software found", (await boxes.Next()).Message);
                    await Ui.Until(() => Nav.CurrentGetStartedPageKey == GetStartedPage.Finished);
                    Assert.IsType<TicketFinishedViewModel>(Nav.CurrentViewModel);
                    Assert.Equal(TicketStatusEnum.FailToCreate, Get<TicketFinishedViewModel>().TicketStatus);

                    // Setting the ExistingTickets sub-page to Search first fixes the expected view
                    // model, whatever an earlier step left there.
                    Nav.NavigateTo(ExistingTicketsPage.Search);
                    Nav.NavigateTo(GetStartedPage.Land);
                    land.GoToUploadLogsCommand.Execute(null);
                    Assert.Equal(MainViewPage.ExistingTickets, Nav.CurrentMainPageKey);
                    Assert.IsType<SearchTicketViewModel>(Nav.CurrentViewModel);
                });
        }

        [Fact]
        public void Landing_RepairWhileTheProductScanRunsShowsTheBusyText()
        {
            using (var home = new TempHome())
                Ui.Run(async () =>
                {
                    Products(home, Product((uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP));
                    // A data service whose scan starts only after the click.
                    var data = new DataService();
                    var land = new LandingPageViewModel(Nav, data, Get<IDialogService>(), Get<ITelemetryService>());
                    Nav.NavigateTo(GetStartedPage.Land);
                    _ = Task.Delay(500).ContinueWith(t => data.InitClean());
                    land.GoToRepairCommand.Execute(null);
                    // IsBusy is already true when Execute returns, since the scan has not
                    // finished. It must be cleared once navigation to Repair happens.
                    Assert.True(land.IsBusy);
                    await Ui.Until(() => Nav.CurrentMainPageKey == MainViewPage.Repair);
                    Assert.False(land.IsBusy);
                });
        }

        [Fact]
        public async Task Dialogs_ConfirmWithoutACallbackReturnsTheAnswer()
        {
            var token = new object();
            // The handler answers every confirmation with true. The final true is MVVM Light's
            // keepTargetAlive, so the weakly referenced lambda is not dropped before the message
            // is sent.
            Messenger.Default.Register<MessageBoxNotificationWithAction<bool>>(token, m => m.Execute(true), true);
            try
            {
                // With a null callback, the answer comes back as the result of the awaited
                // ShowMessage task.
                Assert.True(await Get<IDialogService>().ShowMessage("Go on?", "Title", "Yes", "No", "Yes", null));
            }
            finally
            {
                Messenger.Default.Unregister(token);
            }
        }

        [Fact]
        public void GetHelp_TopicGivesLinks_PassedTopicPreselected_CreateTicketOpensNewTicket()
        {
            using (var home = new TempHome())
                OnUi(() =>
                {
                    Products(home, "[]");
                    var help = Get<GetHelpViewModel>();
                    var ticket = Get<NewTicketViewModel>();
                    // The help page and the new-ticket form share the same topic list instance.
                    Assert.Same(help.FaqList, ticket.HelpTopics);

                    var website = help.FaqList.First(t => t.Id == TopicID.WebsiteBlock);
                    Nav.NavigateTo(GetStartedPage.GetHelp, website);
                    Assert.Same(website, help.SelectedTopic);
                    // Passing a topic when navigating preselects it and fills its links. The
                    // website topic has three, one of them the CreateTicket entry.
                    Assert.Equal(3, help.HelpTopicList.Count);

                    help.SelectedTopic = help.FaqList.First(t => t.Id == TopicID.LicenseKey);
                    // The link list is rebuilt only when OnSelectionChange runs after
                    // SelectedTopic is set. The licence-key topic gives three links, one ending in
                    // DOC-1264, and no CreateTicket entry.
                    help.OnSelectionChange.Execute(null);
                    Assert.Equal(3, help.HelpTopicList.Count);
                    Assert.Contains(help.HelpTopicList, l => l.Url.EndsWith("DOC-1264"));
                    Assert.DoesNotContain(help.HelpTopicList, l => l.Url == "CreateTicket");

                    help.SelectedTopic = website;
                    help.OnSelectionChange.Execute(null);
                    // Choosing the CreateTicket link opens the NewTicket page and carries the
                    // selected topic into the form.
                    help.SelectedLink = help.HelpTopicList.Single(l => l.Url == "CreateTicket");
                    help.OnLinkSelected.Execute(null);
                    Assert.Equal(GetStartedPage.NewTicket, Nav.CurrentGetStartedPageKey);
                    Assert.Same(ticket, Nav.CurrentViewModel);
                    Assert.Same(website, ticket.SelectedTopic);
                });
        }

        /// <summary>
        /// Sets four valid fields. The tests call it again after each invalid value to restore a
        /// valid form.
        /// </summary>
        private static void Fill(NewTicketViewModel ticket)
        {
            ticket.Name = "Ann Example";
            ticket.Email = "ann@example.com";
            ticket.Subject = "Scan stops";
            ticket.Description = "The scan stops at 40%.";
        }

        [Fact]
        public void NewTicket_InvalidFieldsKeepSubmitDisabled_FailedSubmitGoesToFinished()
        {
            using (var home = new TempHome())
                Ui.Run(async () =>
                {
                    Products(home, "[]");
                    var ticket = Get<NewTicketViewModel>();
                    Nav.NavigateTo(GetStartedPage.NewTicket, ticket.HelpTopics[0]);
                    Fill(ticket);
                    Assert.True(ticket.SubmitCommand.CanExecute(null));

                    // Each setter throws ArgumentException: a blank name, an email with nothing
                    // after the @, an empty subject and a blank description. Even so, the submit
                    // command must be disabled afterwards.
                    var invalid = new Action[] { () => ticket.Name = "  ", () => ticket.Email = "ann@", () => ticket.Subject = "", () => ticket.Description = " " };
                    foreach (var set in invalid)
                    {
                        Assert.Throws<ArgumentException>(set);
                        Assert.False(ticket.SubmitCommand.CanExecute(null));
                        Fill(ticket);
                    }
                    // A missing topic also keeps submit disabled.
                    ticket.SelectedTopic = null;
                    Assert.False(ticket.SubmitCommand.CanExecute(null));
                    ticket.SelectedTopic = ticket.HelpTopics[0];

                    // Submitting to the dead port makes ticket creation fail. The variable is
                    // process-wide, so the finally block clears it for later tests.
                    Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", ServerDown());
                    try
                    {
                        // Presetting Success shows that the failed submit itself set FailToCreate.
                        Get<TicketFinishedViewModel>().TicketStatus = TicketStatusEnum.Success;
                        ticket.SubmitCommand.Execute(null);
                        await Ui.Until(() => Nav.CurrentGetStartedPageKey == GetStartedPage.Finished);
                        Assert.Equal(TicketStatusEnum.FailToCreate, Get<TicketFinishedViewModel>().TicketStatus);
                        Assert.False(ticket.IsBusy);
                    }
                    finally
                    {
                        Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", null);
                    }
                });
        }

        /// <summary>Sets a search field and validates it as a binding would.</summary>
        private static string Enter(SearchTicketViewModel search, string property, string value)
        {
            // After the property is set, the indexer returns the validation text for that
            // property; an empty string means the value is valid.
            if (property == SearchTicketViewModel.EmailPropertyName)
                search.Email = value;
            else
                search.TicketId = value;
            return search[property];
        }

        [Fact]
        public void Search_ValidEmailAndDigitsEnableSearch_LettersDoNot()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    var search = Get<SearchTicketViewModel>();
                    // Spaces around an otherwise valid email are accepted.
                    Assert.Equal("", Enter(search, SearchTicketViewModel.EmailPropertyName, " ann@example.com "));
                    Assert.Equal("", Enter(search, SearchTicketViewModel.TicketIdPropertyName, "12345"));
                    Assert.True(search.SearchCommand.CanExecute(null));

                    // A letter in the ticket id produces an error text and disables search.
                    Assert.NotEqual("", Enter(search, SearchTicketViewModel.TicketIdPropertyName, "12a45"));
                    Assert.False(search.SearchCommand.CanExecute(null));
                    // The id is restored so that only the email decides the next check.
                    Enter(search, SearchTicketViewModel.TicketIdPropertyName, "12345");
                    Assert.NotEqual("", Enter(search, SearchTicketViewModel.EmailPropertyName, "ann.example.com"));
                    Assert.False(search.SearchCommand.CanExecute(null));
                });
        }

        [Fact]
        public void Search_PostedTicketIsFound_UnknownShowsError()
        {
            using (var home = new TempHome())
            using (var boxes = new Boxes())
            using (var server = new SupportServer.Server(SupportServer.Server.FreePort()))
            {
                server.Start();
                // The URL is set before the UI body runs so that the submit and the search both
                // talk to the local server.
                Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", server.BaseUrl);
                try
                {
                    Ui.Run(async () =>
                    {
                        var data = Get<IDataService>();
                        var topic = Get<NewTicketViewModel>().HelpTopics[0];
                        var product = new InstalledSoftware { Name = "P1", Version = "4.0.0", ProductId = 1 };
                        // The synchronous submit runs on a pool thread so the UI dispatcher stays
                        // free while it waits on the server. The created ticket's id is then read
                        // back from ConfigData.
                        Assert.True(await Task.Run(() => data.SubmitRequestTicket("Ann", "ann@example.com", "Scan stops", product, topic, "It stops.")));
                        string id = ConfigData.TicketId;

                        var search = Get<SearchTicketViewModel>();
                        Enter(search, SearchTicketViewModel.EmailPropertyName, "ann@example.com");
                        Enter(search, SearchTicketViewModel.TicketIdPropertyName, id);
                        search.SearchCommand.Execute(null);
                        await Ui.Until(() => search.TicketList.Count == 1);
                        Assert.Equal(id, search.TicketList[0].ticket_id);
                        Assert.False(search.IsBusy);

                        // Appending a digit keeps the id well formed but matches no ticket, so the
                        // search shows an error box and leaves the list empty.
                        Enter(search, SearchTicketViewModel.TicketIdPropertyName, id + "9");
                        search.SearchCommand.Execute(null);
                        var error = await boxes.Next();
                        Assert.Equal("Invalid information", error.Title);
                        Assert.StartsWith("Couldn't find a ticket", error.Message);
                        Assert.Empty(search.TicketList);
                    });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", null);
                }
            }
        }

        [Fact]
        public void Search_BackAndGetHelpReachTheirPages()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    var search = Get<SearchTicketViewModel>();
                    Nav.NavigateTo(ExistingTicketsPage.Search);
                    // Back leaves the ExistingTickets section for GetStarted's landing page.
                    search.BackCommand.Execute(null);
                    Assert.Equal(MainViewPage.GetStarted, Nav.CurrentMainPageKey);
                    Assert.IsType<LandingPageViewModel>(Nav.CurrentViewModel);

                    Nav.NavigateTo(ExistingTicketsPage.Search);
                    search.GetHelpCommand.Execute(null);
                    Assert.Equal(GetStartedPage.GetHelp, Nav.CurrentGetStartedPageKey);
                    Assert.IsType<GetHelpViewModel>(Nav.CurrentViewModel);
                });
        }

        [Fact]
        public void TicketFinished_OptionsSetStatusHeaderAndMessage()
        {
            using (new TempHome())
                OnUi(() =>
                {
                    var finished = Get<TicketFinishedViewModel>();
                    var window = Get<MainWindowViewModel>();
                    // ConfirmExit is cleared first, so the later true shows that opening the
                    // Finished page set it.
                    window.ConfirmExit = false;
                    // The UploadFail status selects the "How to Get More Help" header and a
                    // message pointing to MyAccount.
                    Nav.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions { TicketStatus = TicketStatusEnum.UploadFail });
                    Assert.Equal(TicketStatusEnum.UploadFail, finished.TicketStatus);
                    Assert.Equal("How to Get More Help", finished.Header);
                    Assert.Contains("Log into MyAccount", finished.Message);
                    Assert.True(window.ConfirmExit);
                });
        }
    }
}
