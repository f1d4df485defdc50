/*
 * Supplies the view models with data from the native cleaning library, a fixed set of help topics,
 * the EULA text and the helpdesk ticket service. The constructor builds two tasks but does not
 * start them. InitClean starts the native init task, and its continuation starts the
 * installed-software scan only when init succeeds. GetInstalledProducts and
 * WaitGetInstalledProducts wait on that chain, while QueryInstalledProducts waits for it and then
 * rescans into the same shared list. Ticket submission blocks its caller on the HTTP POST, and the
 * version lookup updates ConfigData in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using DrabeRia.JSON;
using DrabeRia.Libs;
using seltevan.Properties;
using seltevan.ViewModel;

namespace seltevan.Model
{
    public class DataService : IDataService
    {
        /// <summary>
        /// Built on the first GetHelpTopics call and reused after that, so every caller gets the
        /// same collection instance.
        /// </summary>
        private ObservableCollection<HelpTopic> _helpTopics = null;
        /// <summary>
        /// Created once in the constructor and never replaced. Each scan clears and refills this
        /// same instance, so a list already handed to a callback changes if a later scan runs.
        /// </summary>
        private List<InstalledSoftware> _installedSoftware = null;
        /// <summary>
        /// The constructor's instance is started by InitClean's continuation.
        /// PopulateInstalledSoftwareList replaces it with a new task that is already started.
        /// </summary>
        private Task _installedSoftwareTask = null;
        /// <summary>
        /// Can run only once, because Task.Start throws InvalidOperationException on a task that
        /// was already started, so InitClean can be called only once per instance.
        /// </summary>
        private Task<INIT_RESULT> _initTask = null;
        /// <summary>
        /// Set to Consumer at the start of every scan in GetInstalledSoftwareList; nothing shown
        /// sets any other value.
        /// </summary>
        public ProductType ProductType { get; private set; }

        public DataService()
        {
            // Created but not started, so no native work runs until InitClean is called.
            _initTask = new Task<INIT_RESULT>(() => { return SafeCleanInitV3(); });
            _installedSoftwareTask = new Task(() => { GetInstalledSoftwareList(); });
            // Empty until a scan succeeds, so callers get an empty list rather than null when init
            // fails.
            _installedSoftware = new List<InstalledSoftware>();
        }

        /// <summary>
        /// Wrapper around CleanInitV3 that catches SEHException and any other exception
        /// at the .NET boundary, preventing an unhandled exception
        /// from crashing the process.
        /// </summary>
        private static INIT_RESULT SafeCleanInitV3()
        {
            try
            {
                return NativeMbCleanApi.CleanInitV3(false, false, false);
            }
            catch (SEHException ex)
            {
                FileLogger.Instance.LogError("SEH in CleanInitV3: " + ex.Message);
                // Every exception is mapped to CLEAN_INIT_FAILED, so the init task never faults.
                // As a result, t.Result in InitClean's continuation and _initTask.Result elsewhere
                // return a value instead of throwing.
                return INIT_RESULT.CLEAN_INIT_FAILED;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Unexpected exception in CleanInitV3: " + ex.Message);
                return INIT_RESULT.CLEAN_INIT_FAILED;
            }
        }

        /// <summary>
        /// Perform initialization of mbclean.dll
        /// </summary>
        /// <returns></returns>
        public Task<INIT_RESULT> InitClean()
        {
            // A second call throws InvalidOperationException, because the init task can be started
            // only once.
            _initTask.Start();
            // The continuation is not returned; callers get the init task itself and may resume
            // before the scan has been started. GetInstalledProducts still handles that case,
            // because awaiting the not-yet-started scan task waits until this continuation starts
            // it and it completes.
            _initTask.ContinueWith(t =>
            {
                // Reading Result is safe here: SafeCleanInitV3 catches every exception, so t
                // cannot be faulted.
                switch (t.Result)
                {
                    case INIT_RESULT.CLEAN_INIT_SUCCEEDED:
                        FileLogger.Instance.LogDebug("mbclean.dll initialized.");
                        // The scan starts only on success. On any other result
                        // _installedSoftwareTask stays unstarted and the list stays empty.
                        _installedSoftwareTask.Start();
                        break;

                    case INIT_RESULT.CLEAN_INIT_MISSING_CONF_FILE:
                        FileLogger.Instance.LogError("Missing clean.json file");
                        break;

                    case INIT_RESULT.CLEAN_INIT_BAD_DATA:
                        FileLogger.Instance.LogError("clean.json has corrupt data.");
                        break;

                    case INIT_RESULT.CLEAN_INIT_FAILED:
                        FileLogger.Instance.LogError("Error while initializing mbclean.dll");
                        break;

                    // Any other result value is ignored: nothing is logged and the scan is not
                    // started.
                    default:
                        break;
                };
            });
            return _initTask;
        }

        /// <summary>
        /// Gets the end user license agreement(eula) in RTF to be displayed 
        /// in a RichTextBox control
        /// </summary>
        /// <returns></returns>
        public string GetEulaRTF()
        {
            // Looks for the RTF beside the running executable, so the lookup does not depend on
            // the current working directory.
            string eulaPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\Draberia EULA.rtf";
            try
            {
                return File.ReadAllText(eulaPath);
            }
            catch (Exception)
            {
            }
            // A missing or unreadable file yields an empty string instead of an exception.
            return "";
        }

        /// <summary>
        /// Get a list of all available help topics.
        /// </summary>
        /// <param name="callback"></param>
        public void GetHelpTopics(Action<ObservableCollection<HelpTopic>, Exception> callback)
        {
            // The list is filled once; later calls go straight to the callback.
            if (null == _helpTopics)
            {
                _helpTopics = new ObservableCollection<HelpTopic>();
                
                // Name is the text shown to the user, and Value is what SubmitRequestTicket sends
                // as the ticket's issue_type.
                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help retrieving my license key",
                    Id = TopicID.LicenseKey,
                    Value ="wf_issue_type_retrieving_my_license_key",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help installing or upgrading a Draberia product",
                    Id = TopicID.InstallProduct,
                    Value ="wf_issue_type_installing_or_upgrading",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help activating a Draberia product",
                    Id = TopicID.ActivateProduct,
                    Value ="wf_issue_type_activating",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help configuring a Draberia product",
                    Id = TopicID.ConfigureProduct,
                    Value ="wf_issue_type_help_configuring",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "The \"Real-Time Protection\" feature is not behaving correctly or as expected",
                    Id = TopicID.RealTimeProtection,
                    Value ="wf_issue_type_the__real_time_protection",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Draberia is blocking a website I need to access",
                    Id = TopicID.WebsiteBlock,
                    Value ="wf_issue_type_blocking_a_website",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help removing a malware infection",
                    Id = TopicID.RemoveInfection,
                    Value ="wf_issue_type_need_help_removing_malware_infection",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Draberia is blocking a program I use",
                    Id = TopicID.BlockedExploit,
                    Value ="wf_issue_type_question_about_a_blocked_exploit",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "I have a question about the My Account portal",
                    Id = TopicID.AccountPortal,
                    Value ="wf_issue_type_question_about_the_my_account_portal",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "I have a billing related question or issue",
                    Id = TopicID.BillingIssue,
                    Value ="wf_issue_type_billing_related_question",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "My license exceeds maximum installations allowed",
                    Id = TopicID.KeyExceeded,
                    Value ="wf_issue_type_key_is_exceeded",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Need help transferring my license to a new device",
                    Id = TopicID.TransferLicense,
                    Value ="wf_issue_type_transfer_license_to_new_device",
                });

                _helpTopics.Add(new HelpTopic()
                {
                    Name = "Any other type of question or request",
                    Id = TopicID.OtherIssue,
                    Value ="wf_issue_type_any_other_type_of_question_or_request",
                });
            }

            // The exception argument is always null. The cached collection itself is passed, so
            // changes made by one caller are seen by later callers.
            callback(_helpTopics, null);
        }

        /// <summary>
        /// Gets a list of installed software that was cleaned before.
        /// </summary>
        /// <param name="callback"></param>
        public async void GetInstalledProducts(Action<List<InstalledSoftware>> callback)
        {
            // Waits only when init is not yet in a final state; Canceled, Faulted and
            // RanToCompletion all mean there is nothing left to wait for.
            if (!(TaskStatus.Canceled == _initTask.Status 
                || TaskStatus.Faulted == _initTask.Status 
                || TaskStatus.RanToCompletion == _initTask.Status))
            {
                // As an async void method, it returns to its caller at the first await that has to
                // wait; the callback then runs later, after the awaited work finishes.
                await _initTask;
            }

            // If init did not succeed, this task was never started, so it is not awaited and the
            // callback gets the empty list.
            if (INIT_RESULT.CLEAN_INIT_SUCCEEDED == _initTask.Result
                && !(TaskStatus.Canceled == _installedSoftwareTask.Status
                || TaskStatus.Faulted == _installedSoftwareTask.Status
                || TaskStatus.RanToCompletion == _installedSoftwareTask.Status))
            {
                await _installedSoftwareTask;
            }

            // Receives the shared list instance, which is empty when init failed or the scan found
            // nothing.
            callback(_installedSoftware);
        }

        /// <summary>
        /// Checks if initialization and get installed products are
        /// completed.
        /// </summary>
        /// <returns></returns>
        public bool GetInstalledProductsCompleted()
        {
            // IsCompleted is also true for faulted and canceled tasks, so this reports finished
            // work, not success. After a failed init the scan task is never started, which keeps
            // this false.
            return _initTask.IsCompleted && _installedSoftwareTask.IsCompleted;
        }

        /// <summary>
        /// Checks if initialization is complete before waiting for
        /// installed products.
        /// </summary>
        public void WaitGetInstalledProducts()
        {
            // Blocks the calling thread; like the await above, it never returns if init was never
            // started, and it skips the software task that a failed init never starts.
            _initTask.Wait();
            if (INIT_RESULT.CLEAN_INIT_SUCCEEDED == _initTask.Result)
                _installedSoftwareTask.Wait();
        }

        /// <summary>
        /// Starts a task to populate the installed software list.
        /// </summary>
        private void PopulateInstalledSoftwareList()
        {
            try
            {
                // A new task is needed because the previous one has already run and cannot be
                // started again. Replacing the field also makes later waits target this new scan.
                _installedSoftwareTask = new Task(() => { GetInstalledSoftwareList(); });

                // Returns without waiting; the scan refills _installedSoftware in the background.
                _installedSoftwareTask.Start();
            }
            catch (AggregateException e)
            {
                foreach (var ie in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(e.Message + " " + ie.Message);
                }
            }
        }

        /// <summary>
        /// Submits a helpdesk ticket request to duckworth server.
        /// </summary>
        /// <param name="Email"></param>
        /// <param name="product"></param>
        /// <param name="issue"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public bool SubmitRequestTicket(string Name, string Email, string Subject,
                                        InstalledSoftware product, 
                                        HelpTopic issue, string Description)
        {
            // Stays false unless the POST returns true, so every caught failure reports the ticket
            // as not created.
            bool bTicketRequestSuccess = false;
            try
            {
                string issue_type = issue.Name.Replace(" ", "_");
                // fieldItem uses a nested object initializer, which sets issue_type and product on
                // the instance the TicketRequest already holds rather than creating a new one.
                // GroupId is read from ConfigData at submit time.
                TicketRequest ticketRequest = new TicketRequest()
                {
                    group_id = DrabeRia.Libs.ConfigData.GroupId,
                    email = Email,
                    name = Name,
                    body = Description,
                    subject = Subject,
                    fieldItem =
                    {
                        issue_type = issue.Value,
                        product = product.GetTicketProduct()
                    }
                };

                // The check object is disposed as soon as the OS information has been read.
                using (MbCheckFactory check = new MbCheckFactory())
                {
                    WindowsOSInformation winOSInfo = new WindowsOSInformation();
                    check.GetLogOnWIndowsOSInfo(winOSInfo);

                    // Prefix of the OS field; it ends in "na" when the caption matches nothing.
                    string os = "os_version_";

                    // Takes the first number (with at most one decimal part) or the word XP or
                    // Vista from the caption. For example, a caption containing "Windows 8.1" with
                    // OsArchitecture "x64" gives os_version_windows_8_1_64_bit.
                    var match = System.Text.RegularExpressions.Regex.Match(winOSInfo.Caption, @"(\d+(\.\d+)?|XP|Vista)");
                    if (match.Success)
                    {
                        // Any architecture value other than exactly "x64" is reported as 32_bit.
                        if (winOSInfo.OsArchitecture == "x64")
                            winOSInfo.OsArchitecture = "64_bit";
                        else
                            winOSInfo.OsArchitecture = "32_bit";

                        os += "windows_" + match.Value.Replace('.', '_') + "_" + winOSInfo.OsArchitecture;
                    }
                    else
                        os += "na";

                    // Lower-casing turns XP and Vista into xp and vista, for example
                    // os_version_windows_xp_32_bit.
                    ticketRequest.fieldItem.OSVersion = os.ToLower();
                }

                string jsonData = new JsonUtility(null).Serialize(ticketRequest, Newtonsoft.Json.Formatting.Indented);

                // Result blocks the calling thread until the POST finishes; a failure surfaces as
                // an AggregateException and is reported as a ticket not created.
                bTicketRequestSuccess = new RESTAPI(
                        RESTAPI.RequestServiceTicketUrl,
                        HttpVerb.POST).PostTicketRequestAsync(jsonData).Result;
            }
            catch (ClientApplicationException e)
            {
                // Only ClientApplicationException and AggregateException are caught here. Any
                // other exception reaches the caller, such as the NullReferenceException raised
                // when issue or product is null.
                FileLogger.Instance.LogError(e.Message);
            }
            catch (AggregateException e)
            {
                FileLogger.Instance.LogError(e.GetBaseException().Message);
            }

            return bTicketRequestSuccess;
        }

        /// <summary>
        /// Waits for any init or scan still running before starting a new scan, so two scans never
        /// clear and fill the shared list at the same time. The new scan is started but not
        /// awaited.
        /// </summary>
        public void QueryInstalledProducts()
        {
            if (!GetInstalledProductsCompleted())
                WaitGetInstalledProducts();
            PopulateInstalledSoftwareList();
        }

        /// <summary>
        /// Returns at once; the lookup runs on a pool thread and only touches ConfigData once
        /// versions arrive.
        /// </summary>
        public void GetLatestMB3Versions()
        {
            try
            {
                // wait for network connection.
                Task.Factory.StartNew(() =>
                {
                    // GetVersionsFromArk is async void, so the StartNew task completes as soon as
                    // that method first awaits, not when the versions are stored.
                    GetVersionsFromArk();
                });
            }
            catch (AggregateException e)
            {
                foreach (var ie in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(ie.Message);
                }
            }
        }

        /// <summary>
        /// Asynchronously waits for network availability and gets the versions from the ARK API (Akamai rest API).
        /// </summary>
        /// <returns></returns>
        private async void GetVersionsFromArk()
        {
            try
            {
                await NetworkMonitor.WaitForNetworkAvailable();
                FileLogger.Instance.LogDebug("Networking available"); 
                ArkApi arkApi = new ArkApi();
                var versions = await arkApi.GetLatestVersions();
                // Each entry pairs a version type with a version string.
                foreach (var item in versions)
                {
                    System.Version version = null;
                    if (System.Version.TryParse(item.Value, out version))
                    {
                        // Keys other than the three known types are ignored.
                        if (item.Key == ArkApi.MB3VersionType.MB3INSTALLER)
                            DrabeRia.Libs.ConfigData.LatestMB3Installer = version;
                        else if (item.Key == ArkApi.MB3VersionType.MB3CONTROLLER)
                            DrabeRia.Libs.ConfigData.LatestMB3Controller = version;
                        else if (item.Key == ArkApi.MB3VersionType.MB3DATABASE)
                            DrabeRia.Libs.ConfigData.LatestMB3Database = version;
                    }
                }
            }
            catch (ClientApplicationException ex)
            {
                // Other exception types are not caught here, and as an async void method it has no
                // task through which a caller could observe them.
                FileLogger.Instance.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Gets the list of installed software registered to the named product which contains Draberia.
        /// This list will be used to get information about the software that was cleaned from the host.
        /// </summary>
        private void GetInstalledSoftwareList()
        {
            // Reset before the native call, so a failed scan still leaves ProductType as Consumer.
            ProductType = ProductType.Consumer;
            INSTALLED_SOFTWARE_LIST list = new INSTALLED_SOFTWARE_LIST();
            // Cleared first, so a failed native call leaves the list empty rather than holding the
            // previous scan's entries.
            _installedSoftware.Clear();
            // On success the native side fills list with a count and a pointer to a contiguous
            // array of INSTALLED_SOFTWARE structs.
            if (NativeMbCleanApi.GetInstalledSoftwareList(ref list, true))
            {
                var structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(INSTALLED_SOFTWARE));
                for (int i = 0; i < list.softwareCount; i++)
                {
                    // Entry addresses step by the marshalled struct size. For example, with a
                    // 40-byte struct, entry 2 starts 80 bytes past the array start.
                    IntPtr pEntry = new IntPtr((list.pInstalledSoftware.ToInt64()) + (structSize * i));
                    // PtrToStructure copies the entry into a managed struct, so its fields can be
                    // read before the unmanaged memory is released.
                    INSTALLED_SOFTWARE data = (INSTALLED_SOFTWARE)System.Runtime.InteropServices.Marshal.PtrToStructure(pEntry, typeof(INSTALLED_SOFTWARE));
                    InstalledSoftware item = new InstalledSoftware();
                    item.Name = data.DisplayName;
                    item.Version = data.Version;
                    item.ProductId = data.ComponentId;
                    item.InstallLocation = data.InstallLocation;
                    _installedSoftware.Add(item);
                    // Releases the memory that the entry's fields point to, and only after those
                    // values were copied into item.
                    System.Runtime.InteropServices.Marshal.DestroyStructure(pEntry, typeof(INSTALLED_SOFTWARE));
                }
                // The array itself is freed with FreeCoTaskMem once the loop is done, which
                // matches memory allocated with CoTaskMemAlloc.
                if (list.pInstalledSoftware != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(list.pInstalledSoftware);
            }
            else
            {
                FileLogger.Instance.LogDebug("Failed to get the installed software list from the host.");
            }
        }
    }
}
