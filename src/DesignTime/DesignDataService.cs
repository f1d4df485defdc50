/*
 * Answers every data-service call at once with fixed values and no side effects: a consumer
 * product type, a succeeded clean init, an empty EULA, one catch-all help topic, an empty product
 * list, and true for each ticket submission.
 */
namespace seltevan.DesignTime
{
    using DrabeRia.Libs;
    using seltevan.Model;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;

    /// <summary>
    /// This class is meant to be used to provide a service for use in desgin mode if no other
    /// interface implementation will be used.
    /// </summary>
    public class DesignDataService : IDataService
    {
        public ProductType ProductType => ProductType.Consumer;
        public Task<INIT_RESULT> InitClean() => Task.FromResult(INIT_RESULT.CLEAN_INIT_SUCCEEDED);
        public string GetEulaRTF() => "";
        public void QueryInstalledProducts() {}
        public void GetHelpTopics(Action<ObservableCollection<HelpTopic>, Exception> callback)
        {
            // The callback runs synchronously on the caller's thread, with a null error.
            callback(new ObservableCollection<HelpTopic> { new HelpTopic { Name = "Any other type of question or request", Id = TopicID.OtherIssue, Value = "" } }, null);
        }
        public void GetInstalledProducts(Action<List<InstalledSoftware>> callback)
        {
            callback(new List<InstalledSoftware>());
        }
        /// <summary>
        /// Returns true at once because GetInstalledProducts completes synchronously, so the wait
        /// below has nothing to wait for.
        /// </summary>
        public bool GetInstalledProductsCompleted() => true;
        public void WaitGetInstalledProducts() {}
        public bool SubmitRequestTicket(string name, string email, string subject, InstalledSoftware product, HelpTopic issue, string description) => true;
        public void GetLatestMB3Versions() {}
    }
}
