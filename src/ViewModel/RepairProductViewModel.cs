/*
 * Lets the user choose which product groups to repair. OnNavigatedTo reads the installed products
 * from the data service and sorts their product codes into a protection group and a privacy group.
 * From those groups it sets each checkbox's checked state, enabled state and label. The two Repair
 * flags drive ExecuteNavigateRepair's CanExecute, and NavigateRepair passes both choices in a
 * RepairContext to the Reason page.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using seltevan.Helpers;
using seltevan.Model;
using Microsoft.Win32;
using DrabeRia.Libs;
using System;
using System.Linq;

namespace seltevan.ViewModel
{
    public class RepairProductViewModel : NavigableViewModel 
    {
        private readonly IMultiLevelNavigationService _navigationService;
        private readonly IDataService _dataService;
        /// <summary>
        /// Base labels that OnNavigatedTo shows, with the NotFound suffix appended when a group is
        /// not detected.
        /// </summary>
        private const string DraberiaProtectionProductName = "Draberia Protection";
        private const string DraberiaPrivacyProductName = "Draberia Privacy";
        private const string NotFound = "(Not Found)";


        #region Properties
        /// <summary>
        /// Controls whether the protection choice can be changed. It is true only when protection
        /// products were found and neither the VPN nor tamper protection blocks repair.
        /// </summary>
        private bool _enableRepairSolsalix;
        public bool EnableRepairSolsalix
        {
            get { return _enableRepairSolsalix; }
            set
            {
                Set(() => EnableRepairSolsalix, ref _enableRepairSolsalix, value);
            }
        }

        private bool _enableRepairPrivacy;
        public bool EnableRepairPrivacy
        {
            get { return _enableRepairPrivacy; }
            set
            {
                Set(() => EnableRepairPrivacy, ref _enableRepairPrivacy, value);
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                Set(() => IsBusy, ref _isBusy, value);
            }
        }

        private string _busyText = string.Empty;
        public string BusyText
        {
            get { return _busyText; }
            set
            {
                Set(() => BusyText, ref _busyText, value);
            }
        }

        private string _draberiaPrivacyProduct;
        public string DraberiaPrivacyProduct
        {
            get { return _draberiaPrivacyProduct; }
            set
            {
                Set(() => DraberiaPrivacyProduct, ref _draberiaPrivacyProduct, value);
            }
        }

        private string _draberiaProtectionProduct;
        public string DraberiaProtectionProduct
        {
            get { return _draberiaProtectionProduct; }
            set
            {
                Set(() => DraberiaProtectionProduct, ref _draberiaProtectionProduct, value);
            }
        }

        private bool _repairDraberiaPrivacy;
        public bool RepairDraberiaPrivacy
        {
            get
            {
                return _repairDraberiaPrivacy;
            }
            set
            {
                Set(() => RepairDraberiaPrivacy, ref _repairDraberiaPrivacy, value);
                // Re-raising CanExecuteChanged on each change makes the repair button re-check its
                // condition. Without it, the button would keep its old enabled state after a
                // checkbox toggles.
                ExecuteNavigateRepair.RaiseCanExecuteChanged();
            }
        }
        
        private bool _repairDraberiaProtection;
        public bool RepairDraberiaProtection
        {
            get
            {
                return _repairDraberiaProtection;
            }
            set
            {
                Set(() => RepairDraberiaProtection, ref _repairDraberiaProtection, value);
                ExecuteNavigateRepair.RaiseCanExecuteChanged();
            }
        }
        
        public string HeaderText
        {
            get
            {
                return "Which product(s) do you need help with?";
            }
        }

        public RelayCommand ExecuteNavigateRepair { get; }
        #endregion // Properties

        #region Constructors
        public RepairProductViewModel(IMultiLevelNavigationService navigationService, IDataService dataService, IDialogService dialogService, ITelemetryService telemetryService)
        {
            _navigationService = navigationService;
            _dataService = dataService;

            // The command can run only while at least one of the two product groups is checked.
            ExecuteNavigateRepair = new RelayCommand(NavigateRepair, () => RepairDraberiaProtection || RepairDraberiaPrivacy);
        }
        #endregion // Constructors
        
        private void NavigateRepair()
        {
            // The protection choice is carried in the RepairSolsalix field, and the privacy choice
            // in RepairPrivacy.
            var repairParams = new RepairContext
            {
                RepairSolsalix = RepairDraberiaProtection,
                RepairPrivacy = RepairDraberiaPrivacy
            };

            _navigationService.NavigateTo(RepairPage.Reason, repairParams);
        }

        public override void OnNavigatedTo(object parameter = null)
        {
            var installed = new System.Collections.Generic.List<InstalledSoftware>();
            // The Any checks below read installed right after this call, so they see the
            // callback's list only if the callback has run by then. Otherwise they search the
            // empty list, and every product counts as not installed.
            _dataService.GetInstalledProducts((list) => installed = list);

            // A product counts as installed only if an entry with its code has a non-null,
            // non-empty Version. Entries with a blank Version are ignored.
            var draberiaVpn = installed.Any(a => a.ProductId == (uint)ProductCode.DRABERIA_VPN_INSTALL &&
                                                !String.IsNullOrEmpty(a.Version));
            var solsalix = installed.Any(a => a.ProductId == (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP &&
                                !String.IsNullOrEmpty(a.Version));
            var solsalix64 = installed.Any(a => a.ProductId == (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP_64BIT &&
                                !String.IsNullOrEmpty(a.Version));
            var privacy = installed.Any(a => a.ProductId == (uint)ProductCode.PRIVACY_INSTALL &&
                                !String.IsNullOrEmpty(a.Version));
            var privacy64 = installed.Any(a => a.ProductId == (uint)ProductCode.PRIVACY_INSTALL_64BIT &&
                                !String.IsNullOrEmpty(a.Version));
            var anti = installed.Any(a => a.ProductId == (uint)ProductCode.ANTI_EXPLOIT_INSTALL &&
                                !String.IsNullOrEmpty(a.Version));
            var antiFiles = installed.Any(a => a.ProductId == (uint)ProductCode.ANTI_EXPLOIT_INSTALL_FILES &&
                                !String.IsNullOrEmpty(a.Version));
            var datashredder = installed.Any(a => a.ProductId == (uint)ProductCode.DATA_SHREDDER_INSTALL &&
                                !String.IsNullOrEmpty(a.Version));

            // The protection group is present if any of its five codes is found. For example, a
            // data shredder install alone makes teldafen true.
            var teldafen = solsalix || solsalix64 || anti || antiFiles || datashredder;
            var mbe = privacy || privacy64;

            // A detected VPN or active tamper protection unchecks and disables both groups,
            // whatever is installed. The labels below still show which products were detected.
            if (draberiaVpn || NativeMbCleanApi.isTamperProtectionActive())
            {
                RepairDraberiaProtection = false;
                RepairDraberiaPrivacy = false;
                EnableRepairSolsalix = false;
                EnableRepairPrivacy = false;
            }
            else
            {
                // Each group is checked and enabled exactly when it was found. For example, with
                // protection found and privacy missing, protection is checked and editable,
                // privacy is unchecked and locked, and the repair button is enabled.
                RepairDraberiaProtection = teldafen;
                RepairDraberiaPrivacy = mbe;
                EnableRepairSolsalix = teldafen;
                EnableRepairPrivacy = mbe;
            }

            // A missing product keeps its label with a suffix, for example "Draberia Protection (Not
            // Found)".
            DraberiaProtectionProduct = teldafen ? DraberiaProtectionProductName : string.Join(" ", DraberiaProtectionProductName, NotFound);
            // The privacy label follows the same rule. string.Join with a single-space separator
            // puts exactly one space before the suffix.
            DraberiaPrivacyProduct = mbe ? DraberiaPrivacyProductName : string.Join(" ", DraberiaPrivacyProductName, NotFound);
        }
    }
}
