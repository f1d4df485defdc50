/*
 * Scans the host's installed software through a native call on a background task and keeps the
 * results in static state that every DataService instance shares. From the same scan it sets a
 * product type: Consumer unless an entry's ProductId matches a bit mask, which makes it Business.
 * CanDoCleanup and GetInstalledProducts call NeedToWait first, which starts a scan when none has
 * succeeded, and then await the shared task before they read the list. QueryInstalledProducts
 * always starts a new scan. GetLatestMB3Versions runs apart from the scan: it waits for the
 * network, fetches version strings and stores the ones that parse into ConfigData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Threading;
using seltevan.ViewModel;
using DrabeRia.Controls;
using DrabeRia.Libs;
using Microsoft.Threading.Tasks;
using Resx = seltevan.Resources.Strings;
namespace seltevan.Model
{
    public class DataService : IDataService
    {
        /// <summary>
        /// One list for all instances, cleared and refilled by each scan; callers are handed this
        /// same list object, not a copy.
        /// </summary>
        private static List<InstalledSoftware> _installedSoftwareList = new List<InstalledSoftware>();

        /// <summary>
        /// The most recent scan; null means no scan has been started yet, which NeedToWait treats
        /// as a reason to start one.
        /// </summary>
        private static Task task = null;

        /// <summary>
        /// Before any scan this holds the enum's default value; each scan resets it to Consumer
        /// first.
        /// </summary>
        private static Product_Type productType { get; set; }

        public DataService()
        {
            
  
        }

        /// <summary>
        /// Returns false only when the last scan ran to completion; when there is no task, or it
        /// faulted or was canceled, it starts a new scan and returns true; while a scan is still
        /// running it also returns true so the caller awaits it.
        /// </summary>
        private bool NeedToWait()
        {
            if (task == null)
            {
                GetInstalledSoftwareList();
                return true;
            }

            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    return false;
                case TaskStatus.Faulted:
                case TaskStatus.Canceled:
                    GetInstalledSoftwareList();
                    return true;
                default:
                    return true;
            }
        }
        /// <summary>
        /// Query installed software list and identify the product type between Consumer and Business
        /// </summary>
        /// <returns>Task</returns>
        private Task GetInstalledSoftwareList()
        {
            // The new task is stored in the static field before it is returned, so NeedToWait and
            // any await read this scan.
            task = Task.Factory.StartNew(() =>
            {
                productType = Product_Type.Consumer; // default is Consumer
                bool bRet = false;
                INSTALLED_SOFTWARE_LIST pInstalledSoft = new INSTALLED_SOFTWARE_LIST();

                // Clearing first means a failed native call leaves an empty list rather than the
                // previous scan's entries.
                _installedSoftwareList.Clear();

                bRet = NativeMbCleanApi.GetInstalledSoftwareList(ref pInstalledSoft, true);
                if (bRet)
                {
                    int size = Marshal.SizeOf(typeof(INSTALLED_SOFTWARE));
                    for (int i = 0; i < pInstalledSoft.softwareCount; i++)
                    {
                        // The native result is an array of structs, so element i sits at base +
                        // size * i; with a size of 40 bytes, element 2 would start at base + 80.
                        IntPtr pSoftware = new IntPtr(pInstalledSoft.pInstalledSoftware.ToInt64() + (size * i));

                        var nativeInstalledSoft = (INSTALLED_SOFTWARE)Marshal.PtrToStructure(pSoftware, typeof(INSTALLED_SOFTWARE));
                        InstalledSoftware installedSoft = new InstalledSoftware();

                        installedSoft.Name = nativeInstalledSoft.DisplayName;
                        installedSoft.Version = nativeInstalledSoft.Version;
                        installedSoft.ProductId = nativeInstalledSoft.ComponentId;
                        installedSoft.InstallLocation = nativeInstalledSoft.InstallLocation;

                        _installedSoftwareList.Add(installedSoft);

                        // Frees the memory owned by the element's fields once its strings have
                        // been copied into the managed object.
                        Marshal.DestroyStructure(pSoftware, typeof(INSTALLED_SOFTWARE));

                        // Any bit of the mask being set marks the product as Business, and nothing
                        // in the loop switches it back to Consumer.
                        if ((installedSoft.ProductId & 1040u) != 0)
                        {
                            FileLogger.Instance.LogInfo("Draberia business product is found in your system.");

                            productType = Product_Type.Business;
                        }
                        
                    }

                    // The array block itself is freed only after every element has been read and
                    // destroyed.
                    if (pInstalledSoft.pInstalledSoftware != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pInstalledSoft.pInstalledSoftware);
                    }
                }
                else
                {
                    // On this path the list stays empty and the type stays Consumer.
                    FileLogger.Instance.LogDebug("Failed to get the installed software list from the host.");
                }
                
            });

            return task;
        }

        public async Task<bool> CanDoCleanup()
        {
            try
            {
                // Awaiting a faulted task rethrows its exception, which the catch blocks below log
                // instead of passing on.
                if (NeedToWait())
                    await DataService.task;
            }
            catch (AggregateException e)
            {
                foreach (Exception err in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(e.Message + " " + err.Message);
                }
            }
            catch (Exception e)
            {
                FileLogger.Instance.LogError(e.Message);
            }

            // False both when the scan failed and when it found no software.
            return (DataService._installedSoftwareList.Count != 0);
        }

        /// <summary>
        /// async void, so the caller cannot await it; the result arrives only through the callback,
        /// which still runs with the shared list, possibly empty, after a failed scan.
        /// </summary>
        public async void GetInstalledProducts(Action<List<InstalledSoftware>> callback)
        {
            try
            {
                if (NeedToWait())
                    await DataService.task;
            }
            catch (AggregateException e)
            {
                foreach (Exception err in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(e.Message + " " + err.Message);
                }
            }
            catch (Exception e)
            {
                FileLogger.Instance.LogError(e.Message);
            }
            if (callback != null) callback(DataService._installedSoftwareList);
        }

        public Product_Type GetProductType()
        {
            // Read without waiting, so during a scan this may still show Consumer even if a
            // Business entry is about to be found.
            return productType;
        }

        public void QueryInstalledProducts()
        {
            try
            {
                // Setting task to null before the call makes GetInstalledSoftwareList start a new
                // scan even if an earlier one is still running.
                task = null;
                GetInstalledSoftwareList();
            }
            catch (AggregateException e)
            {
                foreach (Exception err in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(e.Message + " " + err.Message);
                }
            }
        }

        private async void GetVersionsFromArk()
        {
            try
            {
                // Nothing is fetched until the network is reported available.
                await NetworkMonitor.WaitForNetworkAvailable();

                FileLogger.Instance.LogDebug("Networking available");
                ArkApi arkApi = new ArkApi();
                List<KeyValuePair<ArkApi.MB3VersionType, string>> versions = await arkApi.GetLatestVersions();
                Version version;
                foreach (var item in versions)
                {
                    version = null;
                    // Values that do not parse as a Version are skipped, and keys other than the
                    // three below are ignored.
                    if (Version.TryParse(item.Value, out version))
                    {
                        if (item.Key == ArkApi.MB3VersionType.GENERIC_INSTALLER)
                        {
                            ConfigData.LatestMB3Installer = version;
                        }
                        else if (item.Key == ArkApi.MB3VersionType.CONTROLLER)
                        {
                            ConfigData.LatestMB3Controller = version;
                        }
                        else if (item.Key == ArkApi.MB3VersionType.DATABASE)
                        {
                            ConfigData.LatestMB3Database = version;
                        }
                    }
                   
                }
                
            }
            catch (ClientApplicationException e)
            {
                FileLogger.Instance.LogError(e.Message);
            }
        }

        public void GetLatestMB3Versions()
        {

            try
            {
                // The started task is not awaited, so this returns at once; the AggregateException
                // catch only covers exceptions thrown while starting the task.
                Task.Factory.StartNew(() =>
                {
                    GetVersionsFromArk();
                });
            }
            catch (AggregateException e)
            {
                foreach (Exception err in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(err.Message);
                }
            }


        }
  
    }

    public class EndingMessage
    {
        public string Heading { get; set; }
        public string Message { get; set; }
        public string Link { get; set; }
        public string LinkText { get; set; }

        public EndingMessage() 
        { 
            this.Heading = "";
            this.Message = "";
            this.Link = "";
            this.LinkText = "";
        }
    
    }

    public class FaqTopics
    {
        public string Name { get; set; }
        public TopicID Id { get; set; }
        public string Value { get; set; }
    }
}
