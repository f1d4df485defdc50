/*
 * Drives the self-serve help page. The user picks a topic from FaqList, and the page lists that
 * topic's help links in HelpTopicList. Choosing a link either starts it as a process or sends a
 * messenger notification. A "CreateTicket" notification comes back to this class's own handler,
 * which navigates to the ticket page with the selected topic; the New Ticket button does the same
 * except when the OS major version is 5, which also changes where Back goes. The first visit also
 * starts a background check of installed versions that can show a reinstall prompt.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;
using DrabeRia.Libs;
using DrabeRia.JSON;

namespace seltevan.ViewModel
{
    public class GetHelpViewModel : NavigableViewModel
    {
        /// <summary>
        /// Passed on to ReinstallDialog by the background version check.
        /// </summary>
        public readonly IDialogService dialogService;
        private readonly ITelemetryService _telemetryService;
        private readonly IDataService _dataService;
        private readonly IProgressService _progressService;
        private readonly IMultiLevelNavigationService _navigationService;

        /// <summary>
        /// The messenger handler registered here reads _navigationService only when a message
        /// arrives. Assigning the field at the end of the constructor is enough unless a
        /// "CreateTicket" notification is sent during construction.
        /// </summary>
        public GetHelpViewModel(IDialogService dialogService, ITelemetryService telemetryService, IDataService dataService, IProgressService progressService, IMultiLevelNavigationService navigationService)
        {
            // The topics are the data service's list, the same instances the ticket page uses;
            // FaqList[0] is the default selection when no topic is passed in.
            dataService.GetHelpTopics((list, ex) => FaqList = list);
            // Created once and afterwards only cleared and refilled, so a view bound to it keeps
            // the same collection and sees each rebuild as collection changes.
            HelpTopicList = new ObservableCollection<HelpTopicLink>();

            // Written to the fields rather than through the setters, so no PropertyChanged is
            // raised for these initial texts.
            _message = "Please select your issue below and click the link that best describes your problem. ";
            _question = "Not seeing what you are looking for, click New Ticket to contact Draberia Support.";

            // A link whose Url is "CreateTicket" sends this notification from
            // HandleOnLinkSelected, which ends up here and goes to the ticket page with the selected
            // topic.
            Messenger.Default.Register<NotificationMessageAction<object>>(this, m =>
                {
                    // Any other NotificationMessageAction<object>, such as the "Run mbclean" one
                    // this class also sends, falls through unhandled.
                    if (m.Notification == "CreateTicket")
                    {
                        // SelectedTopic is read when the message arrives, so the ticket page
                        // receives whichever topic is selected at that moment.
                        _navigationService.NavigateTo(GetStartedPage.NewTicket, SelectedTopic);
                    }
                });

            this.dialogService = dialogService;
            this._telemetryService = telemetryService;
            _dataService = dataService;
            _progressService = progressService;
            _navigationService = navigationService;
        }

        /// <summary>
        /// Set on the first OnNavigatedTo and never cleared, so the version check runs at most once
        /// per instance.
        /// </summary>
        private bool _versionsQueried;

        /// <summary>
        /// A HelpTopic parameter preselects that topic; otherwise the first topic is used. This
        /// always leaves SelectedTopic non-null before the link list is rebuilt.
        /// </summary>
        public override void OnNavigatedTo(object parameter = null)
        {
              // Runs in the background on the first visit only, so the reinstall prompt appears
              // while the page is already showing and the dialog window is listening.
              if (!_versionsQueried)
              {
                  // The flag is set before the check starts, so revisiting the page while the
                  // background work is still running does not start a second check.
                  _versionsQueried = true;
                  QueryInstalledMB3Versions();
              }

              // The as cast turns a parameter of any other type into null, which falls back to the
              // first topic.
              HelpTopic topic = parameter as HelpTopic;
              // The field is written directly, so no SelectedTopic change is raised here. An empty
              // FaqList would throw at index 0.
              if (topic == null) _selectedTopic = FaqList[0];
              else _selectedTopic = topic;

              // Rebuilds the links on every visit, including a repeat visit with the same topic,
              // and sends the topic telemetry again.
              HandleOnSelectionChange();

        }

        public override void OnNavigatingFrom(object parameter = null)
        {
           
        }

        /// <summary>
        /// Plain auto-property with no change notification; it is filled from the GetHelpTopics
        /// callback in the constructor.
        /// </summary>
        public ObservableCollection<HelpTopic> FaqList
        {
            get;
            set;
        }

        /// <summary>
        /// This class never replaces it after the constructor; HandleOnSelectionChange only clears
        /// and refills it.
        /// </summary>
        public ObservableCollection<HelpTopicLink> HelpTopicList
        {
            get;
            set;
        }

        public const string QuestionPropertyName = "Question";
        private string _question = string.Empty;
        public string Question
        {
            get { return _question; }
            set { Set(QuestionPropertyName, ref _question, value); }
        }

        public const string MessagePropertyName = "Message";
        private string _message = string.Empty;
        public string Message
        {
            get { return _message; }
            set { Set(MessagePropertyName, ref _message, value); }
        }

        public const string SelectedTopicPropertyName = "SelectedTopic";
        private HelpTopic _selectedTopic;
        public HelpTopic SelectedTopic
        {
            get { return _selectedTopic; }
            set
            {
                // Set raises SelectedTopic only when the value differs. It does not rebuild the
                // links; the OnSelectionChange command does that.
                Set(SelectedTopicPropertyName, ref _selectedTopic, value);
            }
        }

        public const string SelectedLinkPropertyName = "SelectedLink";
        private HelpTopicLink _selectedLink;

        public HelpTopicLink SelectedLink
        {
            get { return _selectedLink; }
            set
            {
                // HandleOnLinkSelected sets this back to null after each use, which raises
                // SelectedLink through Set because the previous value was non-null.
                Set(SelectedLinkPropertyName, ref _selectedLink, value);
            }
        }

        private RelayCommand _onSelectionChange;
        public RelayCommand OnSelectionChange
        {
            get
            {
                // Created lazily and cached, so the view keeps one command instance. Each
                // execution rebuilds the link list for the current SelectedTopic.
                return _onSelectionChange
                    ?? (_onSelectionChange = new RelayCommand(() =>
                    {
                        HandleOnSelectionChange();
                    }));
            }
        }

        /// <summary>
        /// Needs a non-null SelectedTopic, because both the telemetry call and the switch read it.
        /// The list is cleared first so that only the current topic's links remain, and an Id with
        /// no case below leaves it empty. For example, WebsiteBlock yields three links, and the
        /// third carries the "CreateTicket" action instead of a web address.
        /// </summary>
        private void HandleOnSelectionChange()
        {
            // Telemetry records the topic name with the page label and the dropdown object type
            // before any link is built.
            _telemetryService.SendUserActionStream(SelectedTopic.Name, "Self-serve page",OBJECT_TYPE.Dropdown);
            HelpTopicList.Clear();
            switch (SelectedTopic.Id)
            {
                // Links are new objects on every rebuild. A link shared by several topics, such as
                // the license key page, is a separate object in each case.
                case TopicID.LicenseKey:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Where do I find my license key?",
                        Url = "https://support.vendor.example/docs/DOC-1264"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I setup My Account?",
                        Url = "https://support.vendor.example/docs/DOC-1036"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "View subscriptions in My Account.",
                        Url = "https://support.vendor.example/docs/DOC-1032"
                    });
                    break;

                case TopicID.InstallProduct:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Install Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1141"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Install Draberia for Windows (Video).",
                        Url = "https://support.vendor.example/videos/1017"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Upgrade to the latest version of Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1125"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Draberia for Windows \"Upgrade Available\" notification.",
                        Url = "https://support.vendor.example/docs/DOC-2142"
                    });
                    break;

                case TopicID.ActivateProduct:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I activate Draberia for Windows?",
                        Url = "https://support.vendor.example/docs/DOC-1142"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Activate Draberia for Windows (Video).",
                        Url = "https://support.vendor.example/videos/1016"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How many devices may I install Draberia for Windows on?",
                        Url = "https://support.vendor.example/docs/DOC-1084"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Can I activate the license on a computer with multiple operating systems?",
                        Url = "https://support.vendor.example/docs/DOC-1068"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Where do I find my license key?",
                        Url = "https://support.vendor.example/docs/DOC-1264"
                    });
                    break;

                case TopicID.ConfigureProduct:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Check Real-Time Protection status with Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1126"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Setup a scheduled scan in Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1547"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Change the language in Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1223"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Automatic updates and scans do not run in Draberia for Windows Premium.",
                        Url = "https://support.vendor.example/docs/DOC-2269"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Where can I find the User Guides?",
                        Url = "https://www.vendor.example/support/guides/"
                    });
                    break;

                case TopicID.RealTimeProtection:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Check Real-Time Protection status with Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1126"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Draberia for Windows Real-Time Protection layer turning off.",
                        Url = "https://support.vendor.example/docs/DOC-1115"
                    });
                    break;

                case TopicID.RemoveInfection:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Manually scan with Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1156"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "What should I do if none of my security applications will run?",
                        Url = "https://support.vendor.example/docs/DOC-1267"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Submit a malicious file or website to Draberia.",
                        Url = "https://support.vendor.example/docs/DOC-1087"
                    });
                    break;

                // The last entry's Url is an action name rather than a web address, and
                // HandleOnLinkSelected turns it into a ticket notification.
                case TopicID.WebsiteBlock:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Configure exclusions with Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1130"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Received a website blocked notification.",
                        Url = "https://support.vendor.example/docs/DOC-1040"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "I want to report a website false-positive to Draberia.",
                        Url = "CreateTicket"
                    });
                    break;

                // The first two links are the same as for WebsiteBlock; only the name of the
                // ticket entry differs.
                case TopicID.BlockedExploit:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How-To: Configure exclusions with Draberia for Windows.",
                        Url = "https://support.vendor.example/docs/DOC-1130"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Received a website blocked notification.",
                        Url = "https://support.vendor.example/docs/DOC-1040"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "I want to report an exploit false-positive to Draberia.",
                        Url = "CreateTicket"
                    });
                    break;

                case TopicID.AccountPortal:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Where do I login to My Account?",
                        Url = "https://my.vendor.example/en/login#"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I register to My Account?",
                        Url = "https://my.vendor.example/en/register#"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I setup My Account?",
                        Url = "https://support.vendor.example/docs/DOC-1036"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I view my subscriptions in My Account?",
                        Url = "https://support.vendor.example/docs/DOC-1032"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I change my billing information in My Account?",
                        Url = "https://support.vendor.example/docs/DOC-1106"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Where do I find my license key?",
                        Url = "https://support.vendor.example/docs/DOC-1264"
                    });
                    break;

                case TopicID.BillingIssue:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Draberia Billing and Licensing FAQs.",
                        Url = "https://support.vendor.example/docs/DOC-1114"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I change my billing information in My Account?",
                        Url = "https://support.vendor.example/docs/DOC-1106"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "How do I renew using PayPal?",
                        Url = "https://support.vendor.example/docs/DOC-1188"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Cancel my Draberia Premium subscription.",
                        Url = "https://support.vendor.example/docs/DOC-1208"
                    });
                    break;

                // The "Contact Us." entry is the third topic's route to the ticket page through
                // the "CreateTicket" Url.
                case TopicID.OtherIssue:
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Ask the Forums?",
                        Url = "https://forums.vendor.example/"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Manage My Account.",
                        Url = "https://my.vendor.example/"
                    });
                    HelpTopicList.Add(new HelpTopicLink()
                    {
                        Name = "Contact Us.",
                        Url = "CreateTicket"
                    });
                    break;
            }
        }

        private RelayCommand _onLinkSelected;
        public RelayCommand OnLinkSelected
        {
            get
            {
                // Cached like the other commands. The handler takes no command parameter and works
                // only from SelectedLink.
                return _onLinkSelected
                    ?? (_onLinkSelected = new RelayCommand(() =>
                    {
                        HandleOnLinkSelected();
                    }));
            }
        }

        /// <summary>
        /// Url drives the action: "teldafen-clean" and "CreateTicket" are sent as messenger
        /// notifications, and anything else is handed to the shell to open. Clearing SelectedLink
        /// afterwards lets the same link be chosen again.
        /// </summary>
        private void HandleOnLinkSelected()
        {
            // Returns early without telemetry when nothing is selected, which includes the null
            // this method itself leaves in SelectedLink.
            if (SelectedLink == null)
            {
                return;
            }
            // Telemetry records the Url, not the link's name, so action links are logged by their
            // action string.
            _telemetryService.SendUserActionStream(SelectedLink.Url, "Self-serve page", OBJECT_TYPE.Link);
            if (SelectedLink.Url == "teldafen-clean")
            {
                // The callback does nothing, so a receiver that executes it has no effect back
                // here.
                var runMbCleanNotifier = new NotificationMessageAction<object>
                (
                    this,
                    "Run mbclean",
                    (o) =>
                    {

                    }
                );

                Messenger.Default.Send(runMbCleanNotifier);
            }
            
            else if (SelectedLink.Url == "CreateTicket")
            {

                var createTicketNotifier = new NotificationMessageAction<object>
                (
                    this,
                    "CreateTicket",
                    (o) =>
                    {

                    }
                );

                // The default messenger delivers synchronously, so the navigation this triggers
                // happens before SelectedLink is cleared below.
                Messenger.Default.Send(createTicketNotifier);
            }
            else
            {
                // Any other Url is started as a process from its text, and an exception from
                // Process.Start propagates out of the command.
                Process.Start(new ProcessStartInfo(SelectedLink.Url));
            }
            SelectedLink = null;
        }

        private RelayCommand _backCommand;
        public RelayCommand BackCommand
        {
            get
            {
                // Back depends on the OS major version: 5 goes to GetStartedPage.Land, and any
                // other version goes to ExistingTicketsPage.Search.
                return _backCommand
                    ?? (_backCommand = new RelayCommand(() =>
                    {
                        _telemetryService.SendUserActionStream("Previous", "Self-serve page", OBJECT_TYPE.Button);
                        var osVersion = System.Environment.OSVersion.Version;
                        
                        if (osVersion.Major == 5)
                        {
                            _navigationService.NavigateTo(GetStartedPage.Land);
                        }
                        else
                        {
                            _navigationService.NavigateTo(ExistingTicketsPage.Search);
                        }
                        
                    }));
            }
        }

        private RelayCommand _submitCommand;
        public RelayCommand SubmitCommand
        {
            get
            {
                return _submitCommand ?? (_submitCommand = new RelayCommand(() =>
                {
                    _telemetryService.SendUserActionStream("New Ticket", "Self-serve page", OBJECT_TYPE.Button);
                    var osVersion = System.Environment.OSVersion.Version;
                    // On OS major version 5, the ticket form is skipped and the user goes straight
                    // to collecting logs. The options say where that page goes afterwards.
                    if (osVersion.Major == 5)
                    {
                        _navigationService.NavigateTo(GetStartedPage.LogCollection, new LogCollectionOptions { NextPage = GetStartedPage.Finished, UploadLogs = false });
                    }
                    else
                    {
                        // Passes SelectedTopic as the parameter, the same value the "CreateTicket"
                        // messenger path sends.
                        _navigationService.NavigateTo(GetStartedPage.NewTicket, SelectedTopic);
                    }

                }));
            }
        }

        /// <summary>
        /// Starts the version check and returns right away. StartNew with an async lambda yields a
        /// task wrapping another task, and the outer one completes at the first await. Neither task
        /// is kept, so the caller never waits for the check or observes its outcome.
        /// </summary>
        private void QueryInstalledMB3Versions()
        {
            try
            {
                Task.Factory.StartNew(async () =>
                {
                    bool hasNebulaInstalled = false;
                    // hasNebulaInstalled is read right after this call returns, so only a value
                    // the callback has set by then affects the check.
                    _dataService.GetInstalledProducts(productList =>
                    {
                        // A product whose ProductId equals 1024 makes the method skip the version
                        // check entirely.
                        hasNebulaInstalled = productList.Exists(product => product.ProductId == 1024);
                    });

                    if (!hasNebulaInstalled)
                    {
                        var updInfo = new UpdateInformation();
                        // GetUpdateInformation fills updInfo, and the factory is disposed before
                        // the strings are parsed.
                        using (var mgr = new MbCheckFactory())
                        {
                            mgr.GetUpdateInformation(updInfo);
                        }
                        Version installerVersion = null;
                        // A missing or unparsable version becomes 0.0, the value of new Version().
                        if (!Version.TryParse(updInfo.InstallerVersion, out installerVersion))
                            installerVersion = new Version();
                        Version controllerVersion = null;
                        if (!Version.TryParse(updInfo.ControllerVersion, out controllerVersion))
                            controllerVersion = new Version();

                        // An installer version of 0.0 means nothing usable was read, so no prompt
                        // is shown. Otherwise either version being older than its latest value
                        // triggers the prompt. For example, an installer at 3.1 against a latest
                        // of 3.2 compares below zero and the prompt shows. A controller version
                        // that failed to parse is 0.0 and so counts as older than any nonzero
                        // latest value.
                        if (installerVersion.CompareTo(new Version()) != 0 &&
                            (installerVersion.CompareTo(ConfigData.LatestMB3Installer) < 0 ||
                             controllerVersion.CompareTo(ConfigData.LatestMB3Controller) < 0))
                        {
                            // The prompt is awaited inside the using block, so the dialog is
                            // disposed only after the task from ShowDownloadPrompt completes.
                            using (var reinstallVersionDialog = new ReinstallDialog(_dataService, dialogService, _progressService, _telemetryService))
                            {
                                await reinstallVersionDialog.ShowDownloadPrompt();
                            }
                        }
                    }
                });
            }
            catch (AggregateException ex)
            {
                // Each inner exception's message is logged separately to the file log.
                foreach (var inner in ex.InnerExceptions)
                {
                    FileLogger.Instance.LogError(inner.Message);
                }
            }
        }     
    }
}
