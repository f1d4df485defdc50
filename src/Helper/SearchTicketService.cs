using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Ioc;
using DrabeRia.JSON;
using DrabeRia.Libs;

namespace seltevan.Helper
{
    /// <summary>
    /// Looks up support tickets and reports the outcome to the caller only through the callback.
    /// </summary>
    public class SearchTicketService : ISearchTicket
    {
        /// <summary>
        /// Query tickets based on email and, if provided, ticket ID
        /// </summary>
        /// <param name="email">Required. email address</param>
        /// <param name="ticketId">Optional. single ticket ID</param>
        /// <param name="callback">action to perform after this method is completed</param>
        public async void GetTicketList(string email, string ticketId, Action<List<TicketInfo>, SEARCH_STATUS> callback)
        {
            // Declared async void, so callers cannot await it; the callback is the only completion
            // signal, and any other exception is reported as a failure.
            try
            {
                RESTAPI restApi = new RESTAPI(RESTAPI.RequestServiceTicketUrl, HttpVerb.Get);
                string result = await restApi.QueryTicketByIDAndEmail(ticketId, email);
                
                if (!string.IsNullOrEmpty(result))
                {
                    var jsonUtil = new JsonUtility();
                    var jsonResponse = jsonUtil.Deserialize<TicketResponse>(result);

                    // Any status other than "OK" is reported as an exceeded query limit, and the
                    // tickets list is passed on as received.
                    if (jsonResponse.status != "OK")
                    {
                        callback(jsonResponse.tickets, SEARCH_STATUS.EXCEED_LIMIT); // Exceed query limit
                    }
                    else if (jsonResponse.tickets.Count == 0)
                    {
                        // A successful reply with no tickets is treated as a failed search.
                        callback(null, SEARCH_STATUS.FAILURE);
                    }
                    else
                    {
                        callback(jsonResponse.tickets, SEARCH_STATUS.SUCCESS);
                    }
                }
                else
                {
                    // An empty response body counts as a failure too.
                    callback(null, SEARCH_STATUS.FAILURE);
                }
            }
            catch (ClientApplicationException ex)
            {
                FileLogger.Instance.LogError(ex.Message);

                //
                // Monitor internet - in case server is blocked, will be blamed on network...
                //
                if (!NetworkMonitor.IsAvailable)
                {
                    callback(null, SEARCH_STATUS.NETWORK_DOWN);
                }
                else
                {
                    callback(null, SEARCH_STATUS.FAILURE);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError(ex.Message);
                callback(null, SEARCH_STATUS.FAILURE);
            }
        }
    }
}
