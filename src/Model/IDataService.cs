/*
 * Application data contract covering initialization, license text, help topics, installed products
 * and ticket submission. Several members return their results through callbacks rather than return
 * values. The installed-products query also has separate members to check for completion and to
 * wait for it.
 */
namespace seltevan.Model
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;

    using DrabeRia.Libs;

    public interface IDataService
    {
        ProductType ProductType { get; }
        Task<INIT_RESULT> InitClean();

        string GetEulaRTF();
        void QueryInstalledProducts();

        void GetHelpTopics( Action<ObservableCollection<HelpTopic>, Exception> callback );
        void GetInstalledProducts( Action<List<InstalledSoftware>> callback );
        bool GetInstalledProductsCompleted();
        void WaitGetInstalledProducts();
        bool SubmitRequestTicket(string name, string email, string subject, InstalledSoftware product, HelpTopic issue, string description);

        void GetLatestMB3Versions();

    }
}
