/*
 * Backs the page for opening a new support ticket. The four text properties validate when set and
 * record the result in flags, and CanExecuteSubmitCommand combines those flags with a chosen topic
 * and product. The constructor loads the help topics, and OnNavigatedTo fills the product list
 * once and takes a topic passed in by navigation. Submit copies the name and email into
 * ConfigData, sends the ticket on a background task, then navigates either to log collection or to
 * the finished page with a failure status.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using DrabeRia.Libs;
using seltevan.Helpers;
using seltevan.Model;
using System;
using System.Collections.ObjectModel;

namespace seltevan.ViewModel
{
    public class NewTicketViewModel : NavigableViewModel
    {
        /// <summary>
        /// The validity flags start false and only the property setters change them. Submit
        /// therefore stays unavailable until each text field has been accepted at least once, even
        /// though the backing fields begin as empty strings.
        /// </summary>
        bool validEmail;
        bool validName;
        bool validDescription;
        bool validSubject;
        private readonly IDataService _dataService;
        private readonly ITelemetryService _telemetryService;
        private readonly IMultiLevelNavigationService _navigationService;

        public ObservableCollection<HelpTopic> HelpTopics { get; set; }
        public ObservableCollection<InstalledSoftware> ProductList { get; set; }

        public const string NamePropertyName = "Name";
        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set
            {
                // Trimming before the check means whitespace-only input is rejected. On rejection
                // the setter throws, validName goes false and _name keeps its previous value.
                value = value.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    validName = false;
                    throw new ArgumentException("Name should not be empty string.");
                }

                validName = true;
                Set(() => Name, ref _name, value);
            }
        }

        public const string EmailPropertyName = "Email";
        private string _email = string.Empty;
        public string Email
        {
            get { return _email; }
            set
            {
                // Unlike the other text fields, the email is not trimmed. Any value the helper
                // rejects throws and leaves the old _email in place.
                if (!EmailValidation.IsValidEmail(value))
                {
                    validEmail = false;
                    throw new ArgumentException("Please enter a valid email.");
                }
                validEmail = true;
                Set(() => Email, ref _email, value);
            }
        }

        public const string SubjectPropertyName = "Subject";
        private string _subject = string.Empty;
        public string Subject
        {
            get { return _subject; }
            set
            {
                // Follows the same trim-then-reject rule as Name: a rejected value clears
                // validSubject but keeps the stored subject.
                value = value.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    validSubject = false;
                    throw new ArgumentException("Subject should not be empty string.");
                }
                validSubject = true;
                Set(() => Subject, ref _subject, value);
            }
        }

        public const string DescriptionPropertyName = "Description";
        private string _description = string.Empty;
        public string Description
        {
            get { return _description; }
            set
            {
                value = value.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    validDescription = false;
                    throw new ArgumentException("Description should not be empty string.");
                }
                validDescription = true;
                Set(() => Description, ref _description, value);
            }
        }

        public const string SelectedTopicPropertyName = "SelectedTopic";
        private HelpTopic _selectedTopic;
        public HelpTopic SelectedTopic
        {
            get { return _selectedTopic; }
            set
            {
                Set(() => SelectedTopic, ref _selectedTopic, value);
            }
        }

        public const string SelectedProductPropertyName = "SelectedProduct";
        private InstalledSoftware _selectedProduct;
        public InstalledSoftware SelectedProduct
        {
            get { return _selectedProduct; }
            set
            {
                Set(() => SelectedProduct, ref _selectedProduct, value);
            }
        }

        public const string IsBusyPropertyName = "IsBusy";
        private bool _isBusy = false;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                Set(() => IsBusy, ref _isBusy, value);
            }
        }

        public const string BusyTextPropertyName = "BusyText";
        private string _busyText = string.Empty;
        public string BusyText
        {
            get { return _busyText; }
            set
            {
                Set(() => BusyText, ref _busyText, value);
            }
        }

        public RelayCommand SubmitCommand { get; private set; }

        private async void ExecuteSubmitCommand()
        {
            // Locks the UI for the whole submission; the matching unlock is not sent from this
            // method.
            Messenger.Default.Send(new LockUIMessage { Locked = true });
            _telemetryService.SendUserActionStream("Submit", "Create ticket page", OBJECT_TYPE.BUTTON);

            // Newline sequences are stripped by writing the field directly, so no change
            // notification is raised. The cleaned name and the email are then stored in
            // ConfigData.
            this._name = this._name.Replace(Environment.NewLine, "");
            ConfigData.UserName = this._name;
            ConfigData.EmailAddress = this._email;
            IsBusy = true;
            BusyText = "Creating a ticket, please wait...";
            // The data-service call runs on a thread-pool task so the UI thread is free while it
            // is awaited. Its bool result picks the next page.
            var requestTicketTask = System.Threading.Tasks.Task.Factory.StartNew<bool>(() =>
            {
                return _dataService.SubmitRequestTicket(this._name, this._email, this._subject, this._selectedProduct, this._selectedTopic, this._description);
            });
            await requestTicketTask;
            // IsBusy is cleared before navigating, whichever way the call went.
            IsBusy = false;
            if (requestTicketTask.Result)
            {
                // On success, goes to log collection with uploads turned on and the finished page
                // set as the page to continue to.
                _navigationService.NavigateTo(GetStartedPage.LogCollection, new LogCollectionOptions()
                {
                    NextPage = GetStartedPage.Finished,
                    UploadLogs = true
                });

            }
            else
            {
                FileLogger.Instance.LogError("Failed to send create ticket request JSON payload to duckworth server..");
                // On failure, goes straight to the finished page, marked as a new ticket that
                // could not be created.
                _navigationService.NavigateTo(GetStartedPage.Finished, new TicketFinishedOptions 
                { 
                    ExistingTicket = false,
                    TicketStatus = TicketStatusEnum.FailToCreate 
                }) ;
            }
        }

        private bool CanExecuteSubmitCommand()
        {
            // Needs a selected topic, a selected product and all four validity flags.
            return SelectedTopic != null && SelectedProduct != null && validEmail && validName && validSubject && validDescription;
        }

        public RelayCommand BackCommand { get; private set; }

        private void ExecuteBackCommand()
        {
            // Returns to the help page, passing the current topic as the navigation parameter.
            _navigationService.NavigateTo(GetStartedPage.GetHelp, SelectedTopic);
        }

        public NewTicketViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, ITelemetryService telemetryService)
        {
            _navigationService = navigationService;
            _dataService = dataService;
            _telemetryService = telemetryService;
            SubmitCommand = new RelayCommand(ExecuteSubmitCommand, CanExecuteSubmitCommand);
            BackCommand = new RelayCommand(ExecuteBackCommand);
            ProductList = new ObservableCollection<InstalledSoftware>();
            // Help topics are requested once at construction. The list from the callback replaces
            // HelpTopics, and the callback's second argument is not used.
            _dataService.GetHelpTopics((list,ex)=> {
                HelpTopics = list;
            });
        }
        
        public override void OnNavigatedTo(object parameter = null)
        {
            // Products are loaded only while the list is empty, so later visits keep the existing
            // list and selection.
            if (ProductList.Count == 0)
            {
                // Blocks until the product lookup has finished before asking for its results.
                if (!_dataService.GetInstalledProductsCompleted())
                {
                    _dataService.WaitGetInstalledProducts();
                }
                _dataService.GetInstalledProducts((list) => {
                    // With no installed products, a single placeholder entry (ProductId 0) is
                    // added instead, and the selection is cleared.
                    if (list.Count == 0)
                    {
                        ProductList.Add(new InstalledSoftware { Name = "My product is not listed", Version = "0.0.0.000", ProductId = 0, InstallLocation = "" });
                        SelectedProduct = null;
                        return;
                    }

                    foreach (InstalledSoftware prod in list)
                    {
                        ProductList.Add(prod);
                    }
                });

                // Defaults the selection to the first entry. In the empty case that is the
                // placeholder row, even though the callback set the selection to null.
                if (SelectedProduct == null)
                {
                    SelectedProduct = ProductList[0];
                }
            }
            // A non-null parameter must be a HelpTopic or the cast throws. A null parameter leaves
            // the current topic unchanged.
            if (parameter != null)
            {
                SelectedTopic = (HelpTopic)parameter;
            }
        }
    }
}
