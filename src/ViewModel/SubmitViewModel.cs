/*
 * Backs the form for creating a support ticket: the name, email, subject and description the user
 * types, a product picked from the installed-software list, and an issue topic taken over from the
 * FAQ view model. OnNavigatedTo loads the topic and the product list and clears the text fields.
 * The IDataErrorInfo indexer validates each text field and records the outcome in private flags,
 * which CanExecuteRequestCommand reads to enable submission. ExecuteRequestCommand shows a busy
 * state and runs SubmitRequestTicket on a worker thread, which builds a JSON ticket with an OS
 * descriptor and posts it. On success it navigates to the log-upload page; on failure it shows a
 * failure message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using seltevan.Helper;
using seltevan.Model;
using DrabeRia.Libs;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using seltevan.ViewModel;
using DrabeRia.JSON;

namespace seltevan.ViewModel
{
    class SubmitViewModel : NavigableViewModel, IDataErrorInfo
    {
        #region variables
        /// <summary>
        /// The four flags are written only by the IDataErrorInfo indexer and read only by
        /// CanExecuteRequestCommand. They start false, so submission stays disabled until each of
        /// the four fields has been checked through the indexer and has passed.
        /// </summary>
        bool validEmail;
        bool validName;
        bool validSubject;
        bool validDescription;

        /// <summary>
        /// ProductList is cleared and refilled on every navigation to this page, so bindings keep
        /// the same collection instance; FaqList is replaced by the navigation parameter.
        /// </summary>
        public ObservableCollection<InstalledSoftware> ProductList { get; set; }
        public ObservableCollection<FaqTopics> FaqList { get; set; }        
        private Model.IDataService _dataService;
        private ITelemetryService _telemetryService;

        public const string SelectedProductPropertyName = "SelectedProduct";
        public const string SelectedIssuePropertyName = "SelectedIssue";

        DrabeRia.Libs.InstalledSoftware _selectedProduct;        
        public DrabeRia.Libs.InstalledSoftware SelectedProduct
        {
            get { return _selectedProduct; }

            set
            {
                if (_selectedProduct == value)
                    return;

                var oldValue = _selectedProduct;
                _selectedProduct = value;
                // The final true also broadcasts a change message with the old and new values
                // through the MvvmLight messenger, in addition to raising PropertyChanged.
                RaisePropertyChanged(SelectedProductPropertyName, oldValue, value, true);
            }
        }

        FaqTopics _selectedIssue;
        public FaqTopics SelectedIssue
        {
            get { return _selectedIssue; }

            set
            {
                if (_selectedIssue == value)
                    return;

                var oldValue = _selectedIssue;
                _selectedIssue = value;
                RaisePropertyChanged(SelectedIssuePropertyName, oldValue, value, true);
            }
        }

        private EmailValidation emailValidation = new EmailValidation();
        private string _name = string.Empty;
        public const string NamePropertyPropertyName = "Name";
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // Keeps only characters with codes 0 to 127, so "José" is stored as "Jos". The
                // equality check uses the filtered text, so input that differs only in dropped
                // characters raises no notification. The value must not be null, because Where is
                // called on it.
                var filterChars = new String(value.Where(c => c <= 127).ToArray());
                if (_name == filterChars)
                {
                    return;
                }
                var oldValue = _name;
                _name = filterChars;
                RaisePropertyChanged(NamePropertyPropertyName, oldValue, filterChars, true);
            }
        }

        private string _email = string.Empty;
        public const string EmailPropertyName = "Email";
        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                // Same 0 to 127 filter and same no-op rule as Name.
                var filterChars = new String(value.Where(c => c <= 127).ToArray());
                if (_email == filterChars)
                {
                    return;
                }
                var oldValue = _email;
                _email = filterChars;
                RaisePropertyChanged(EmailPropertyName, oldValue, filterChars, true);
            }
        }
        
        string _subject = string.Empty;
        public const string SubjectPropertyName = "Subject";
        public string Subject
        {
            get
            {
                return _subject;
            }

            set
            {
                // Same 0 to 127 filter and same no-op rule as Name.
                var filterChars = new String(value.Where(c => c <= 127).ToArray());
                if (_subject == filterChars)
                {
                    return;
                }
                var oldValue = _subject;
                _subject = filterChars;
                RaisePropertyChanged(SubjectPropertyName, oldValue, filterChars, true);
            }
        }

        string _description = string.Empty;
        public const string DescriptionPropertyName = "Description";
        public string Description
        {
            get
            {
                return _description;
            }

            set
            {
                // Same 0 to 127 filter and same no-op rule as Name.
                var filterChars = new String(value.Where(c => c <= 127).ToArray());
                if (_description == filterChars)
                {
                    return;
                }
                var oldValue = _description;
                _description = filterChars;
                RaisePropertyChanged(DescriptionPropertyName, oldValue, filterChars, true);
            }
        }

        string _message = string.Empty;
        public const string MessagePropertyName = "Message";
        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                // Set raises PropertyChanged only when the value actually changes.
                Set(MessagePropertyName, ref _message, value);
            }
        }

        bool _isBusy = false;
        public const string IsBusyPropertyName = "IsBusy";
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

        string _busyText;
        public const string BusyTextPropertyName = "BusyText";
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

        #endregion

        #region Constructor
        public SubmitViewModel(IDataService dataService, ITelemetryService telemetryService)
        {
            // FaqList is not created here; it stays null until OnNavigatedTo assigns it.
            _dataService = dataService;
            ProductList = new ObservableCollection<InstalledSoftware>();
            _telemetryService = telemetryService;
        }

        private void QueryInstalledProduct()
        {
            // The list is rebuilt inside the callback, so ProductList and the default selection
            // are updated whenever the data service invokes it.
            _dataService.GetInstalledProducts((productList) =>
            {
                ProductList.Clear();
                // An empty result becomes a single placeholder entry, so the list is never empty
                // and ProductList[0] below always exists.
                if (productList.Count == 0)
                {
                    ProductList.Add(new InstalledSoftware { Name = "My product is not listed", Version = "0.0.0.000", ProductId = 0, InstallLocation="" });
                }
                else
                 {                   
                    foreach (InstalledSoftware p in productList)
                    {
                        ProductList.Add(p);
                    }
                }  
                // An earlier selection is kept across later navigations; the first entry is chosen
                // only while nothing is selected.
                if(SelectedProduct == null)
                {
                    SelectedProduct = ProductList[0]; 
                } 
            });
        }

        #endregion

        #region NavigableViewModel
        public override void OnNavigatedTo(object parameter = null)
        {           
            var osVer = System.Environment.OSVersion.Version;
            // Major version 5 is the Windows XP and Server 2003 line. There the page shows a
            // ticket-only notice and returns without loading the topic, the products or the
            // cleared fields.
            if (osVer.Major == 5)
            {
                XPLogMessage xpLog = new XPLogMessage();
                xpLog.TicketOnlyMessage();  
                return;
            }

            // The as cast yields null when the parameter is not an
            // ObservableCollection<FaqTopics>.
            FaqList = parameter as ObservableCollection<FaqTopics>;

            FaqViewModel faqVM = ServiceLocator.Current.GetInstance<FaqViewModel>();
            // Writes the field, not the property, so no change notification is raised for
            // SelectedIssue.
            _selectedIssue = faqVM.SelectedTopic;

            QueryInstalledProduct();          
          
            // The fields are reset through their setters, so a notification is raised only for
            // fields that still held text from an earlier visit.
            Name = "";
            Email = "";
            Subject = "";
            Description = "";   
        }

        public override void OnNavigatingTo(object parameter = null)
        {                     
        }
        #endregion

    

        #region relay commands ..
        RelayCommand<string> _requestCommand;
        public RelayCommand<string> RequestCommand
        {
            get
            {
                // Created once on first access and reused after that, with
                // CanExecuteRequestCommand as its enable check.
                return _requestCommand
                    ?? (_requestCommand = new RelayCommand<string>(
                                       ExecuteRequestCommand,
                                       CanExecuteRequestCommand));
            }
        }

        private bool CanExecuteRequestCommand(string parameter)
        {
            // Needs an issue, a product and all four validation flags set to true.
            if((SelectedIssue != null) && (SelectedProduct != null) && (validEmail == true) && (validName == true) && (validSubject == true) && (validDescription == true))
                return true;

            return false;
        }

        RelayCommand _backCommand;
        public RelayCommand BackCommand
        {
            get
            {
                return _backCommand
                    ?? (_backCommand = new RelayCommand(
                                      () =>
                                      {
                                          _telemetryService.SendUserActionStream("Previous", "Create ticket page", OBJECT_TYPE.NONE);
                                          FaqViewModel faqVM = ServiceLocator.Current.GetInstance<FaqViewModel>();
                                          ViewModelFirstNavigationService navService = ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>();
                                          // Returns to the FAQ page and passes the topic currently
                                          // selected there as the navigation parameter.
                                          navService.NavigateTo<FaqViewModel>(faqVM.SelectedTopic);
                                      }));
            }
        }

        #endregion
        async void ExecuteRequestCommand(string parameter)
        {
            _telemetryService.SendUserActionStream("Submit", "Create ticket page", OBJECT_TYPE.NONE);

            // Writes the backing field directly, so no notification is raised. Each newline
            // sequence is removed, for example "Ann\r\nLee" becomes "AnnLee" on Windows, and the
            // Name getter then supplies the stripped value to ConfigData.
            _name = _name.Replace(Environment.NewLine, "");
            ConfigData.UserName = Name;
            ConfigData.EmailAddress = Email;

            
            // The busy state is set before the work starts, so it is shown while the request is in
            // flight.
            IsBusy = true;
            BusyText = "Creating a ticket, please wait...";

            // The request runs on a thread-pool thread. The await resumes on the calling context,
            // so IsBusy and navigation are updated there.
            bool ticketCreated = await Task.Factory.StartNew<bool>(() =>
            {
                return SubmitRequestTicket();
            });    
                    
            // The busy state is cleared whether or not the ticket was created.
            IsBusy = false;
            
            if (ticketCreated)
            {    
                ViewModelFirstNavigationService navService = ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>();
                navService.NavigateTo<UploadLogViewModel>("SubmitViewModel");
            }
            else
            {
                FileLogger.Instance.LogError("Failed to send create ticket request JSON payload to duckworth server..");
                TicketLogMessage ticketLog = new TicketLogMessage();
                ticketLog.TicketCreationFailureMessage();
            }
        }

        /// <summary>
        /// Returns true only when the POST reports success. ClientApplicationException and
        /// AggregateException are logged and give false; other exceptions are not caught here.
        /// </summary>
        bool SubmitRequestTicket()
        {
            RESTAPI client = null;           
            bool created = false;
            try
            {                      
                string issueName = SelectedIssue.Name;
                issueName = issueName.Replace(" ", "_");                

                // The form fields and selections are read on the worker thread when the payload is
                // built.
                DrabeRia.JSON.TicketRequest jsonTicketObj = new DrabeRia.JSON.TicketRequest
                {
                    group_id = DrabeRia.Libs.ConfigData.GroupId,
                    email = Email,
                    name = Name,
                    subject = Subject,
                    body = Description,
                    fieldItem =
                    {
                        issue_type = SelectedIssue.Value,
                        product = SelectedProduct.GetTicketProduct(),
                    }
                };

                DrabeRia.Libs.MbCheckFactory mbCheckFactory = new MbCheckFactory();
                // The using block disposes the factory once the OS information has been read, even
                // if reading it throws.
                using (mbCheckFactory)
                {
                    DrabeRia.JSON.WindowsOSInformation windowsOSInformation = new WindowsOSInformation();
                    mbCheckFactory.GetLogOnWIndowsOSInfo(windowsOSInformation);

                    string osInformation = "os_version_";

                    string osCaption = windowsOSInformation.Caption;
             
                    // Takes the first number with an optional decimal part, or "XP" or "Vista",
                    // from the OS caption. For example, "Microsoft Windows 8.1 Pro" matches "8.1".
                    var match = System.Text.RegularExpressions.Regex.Match(osCaption, "(\\d+(\\.\\d+)?|XP|Vista)");

                    if(match.Success)
                    {
                        // Only the exact string "x64" maps to 64_bit; any other value, null
                        // included, maps to 32_bit.
                        if(windowsOSInformation.OsArchitecture == "x64")
                        {
                            windowsOSInformation.OsArchitecture = "64_bit";
                        }
                        else
                        {

                            windowsOSInformation.OsArchitecture = "32_bit";
                        }
                        // For example, "8.1" on x64 gives "os_version_windows_8_1_64_bit".
                        osInformation = osInformation + "windows_" + match.Value.Replace('.', '_') + "_" + windowsOSInformation.OsArchitecture;

                    }
                    else
                    {
                        // A caption with no match gives "os_version_na".
                        osInformation += "na";
                    }
                    
                    // Lower-casing turns a matched "XP" or "Vista" into "xp" or "vista".
                    jsonTicketObj.fieldItem.OSVersion = osInformation.ToLower();
                }

                JsonUtility jsonUtil = new JsonUtility();
                string json = jsonUtil.Serialize(jsonTicketObj, Newtonsoft.Json.Formatting.Indented);

                client = new RESTAPI(RESTAPI.RequestServiceTicketUrl, HttpVerb.POST);
                // Result blocks this worker thread until the POST completes, and a fault in the
                // task surfaces as the AggregateException caught below.
                created = client.PostTicketRequestAsync(json).Result;
            }
            catch (ClientApplicationException e)
            {
                FileLogger.Instance.LogError(e.Message);
            }
            catch (AggregateException e)
            {
                // GetBaseException unwraps to the innermost exception, so the log shows the
                // underlying cause.
                FileLogger.Instance.LogError(e.GetBaseException().Message);
            }

            // Stays false when any caught exception occurred before the POST result was assigned.
            return created;
        }
        #region IDataErrorInfo

        /// <summary>
        /// For the four form columns, the indexer trims the value through its setter, records pass
        /// or fail in the matching flag, and returns the message to show. Any other column name
        /// returns "" and changes no flag.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
               
                if (columnName == EmailPropertyName)
                {
                    // Assigning the trimmed value goes through the setter, so a notification is
                    // raised only when trimming changed the text.
                    Email = Email.Trim();

                    if (!emailValidation.IsValidEmail(Email))
                    {
                        validEmail = false;
                        return "Please enter a valid email";
                    }
                    else
                    {
                        validEmail = true;
                    }


                }
                else if (columnName == NamePropertyPropertyName)
                {
                    Name = Name.Trim();

                    if (string.IsNullOrEmpty(Name))
                    {
                        validName = false;
                        return "Name should not be empty string";
                    }
                    else
                    {
                        validName = true;
                    }                    
                }
                else if (columnName == SubjectPropertyName)
                {
                    Subject = Subject.Trim();

                    if (string.IsNullOrEmpty(Subject))
                    {
                        validSubject = false;
                        return "Subject should not be empty string";
                    }
                    else
                    {
                        validSubject = true;
                    }
                }
                else if (columnName == DescriptionPropertyName)
                {
                    Description = Description.Trim();

                    if (string.IsNullOrEmpty(Description))
                    {
                        validDescription = false;
                        return "Description should not be empty string";
                    }
                    else
                    {
                        validDescription = true;
                    }

                }
                // An empty string means the column has no error.
                return "";
            }
        }

        public string Error
        {
            // The object-level error is always empty; errors are reported only per property
            // through the indexer.
            get { return string.Empty; }
        }
        #endregion IDataErrorInfo
    }

}
