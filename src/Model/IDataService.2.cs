/*
 * Declares what the app asks about installed products. The installed-software list is delivered
 * through a callback, there is an async check on whether cleanup can run, and the product is
 * classed as Consumer or Business. TopicID lists the support topics from licence keys to billing,
 * with OtherIssue for anything else.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrabeRia.Libs;

namespace seltevan.Model
{
    public enum Product_Type
    {
        Consumer,
        Business
    }

    public enum TopicID
    {
        LicenseKey,
        InstallProduct,
        ActivateProduct,
        ConfigureProduct,
        RealTimeProtection,
        RemoveInfection,
        WebsiteBlock,
        BlockedExploit,
        AccountPortal,
        BillingIssue,
        OtherIssue
    }

    public interface IDataService
    {
        void GetInstalledProducts(Action<List<InstalledSoftware>> callback);

        Task<bool> CanDoCleanup();

        Product_Type GetProductType();

        void QueryInstalledProducts();

        void GetLatestMB3Versions();
    }
}
