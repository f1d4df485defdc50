using DrabeRia.Libs;
using DrabeRia.SELTANIACommon;
using System;
using System.Collections.Generic;

namespace seltevan.Model
{
    public class SearchTicketService : ISearchTicket
    {
        /// <summary>
        /// This method calls telemetry REST API to query server for the list of ticket corresponding to the input parameters.
        /// </summary>
        /// <param name="email">User email id</param>
        /// <param name="ticketId">Ticket Id</param>
        /// <param name="callback">callback to invoke when we receive response from server or after catching exception</param>
        public async void GetTicketList(string email, string ticketId, Action<List<DrabeRia.JSON.TicketInfo>, TicketSearchStatus> callback)
        {
            // Because the method is async void, callers cannot await it; the callback is the only
            // way results reach them.
            try
            {
                var restApi = new RESTAPI(RESTAPI.RequestServiceTicketUrl);
                // call API to query ticket by email and ticket id
                string response = await restApi.QueryTicketByIDAndEmail(ticketId, email);
                if (!String.IsNullOrEmpty(response))
                {
                    var jsonUtil = new JsonUtility();
                    var jsonResponse = jsonUtil.Deserialize<DrabeRia.JSON.TicketResponse>(response);
                    // Any status other than "OK" is reported as LimitExceeded, passing along
                    // whatever tickets came back, possibly null.
                    if (jsonResponse.status != "OK")
                    {
                        callback(jsonResponse.tickets, TicketSearchStatus.LimitExceeded);
                        return;
                    }
                    // A null tickets list throws here and ends up reported as Failure by the
                    // generic catch.
                    if (jsonResponse.tickets.Count == 0)
                    {
                        callback(null, TicketSearchStatus.Failure);
                        return;
                    }
                    else
                    {
                        callback(jsonResponse.tickets, TicketSearchStatus.Success);
                        return;
                    }
                }
                // A null or empty response body is reported as Failure, not as an empty result.
                callback(null, TicketSearchStatus.Failure);
            }
            catch (ClientApplicationException clientAppException)
            {
                FileLogger.Instance.LogError(clientAppException.Message);
                // A client error counts as NetworkDown only if the monitor reports the network
                // unavailable when the catch runs.
                if (!NetworkMonitor.IsAvailable)
                {
                    callback(null, TicketSearchStatus.NetworkDown);
                }
                else
                {
                    callback(null, TicketSearchStatus.Failure);
                }
            }
            catch (Exception exception)
            {
                FileLogger.Instance.LogError(exception.Message);
                callback(null, TicketSearchStatus.Failure);
            }
        }
    }
}
