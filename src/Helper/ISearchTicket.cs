/*
 * Declares a ticket lookup by email and ticket id. Results come through a callback that gets the
 * ticket list together with a SEARCH_STATUS, which tells a successful search apart from a general
 * failure, a network outage or an exceeded limit.
 */
using System;
using System.Collections.Generic;
using DrabeRia.JSON;

namespace seltevan.Helper
{
    public enum SEARCH_STATUS
    {
        SUCCESS,
        FAILURE,
        NETWORK_DOWN,
        EXCEED_LIMIT
    }

    public interface ISearchTicket
    {
        void GetTicketList(String email, String ticketId, Action<List<TicketInfo>, SEARCH_STATUS> callback);
    }
}
