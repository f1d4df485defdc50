/*
 * Contract for finding tickets by email and ticket ID, returning the list and a search status
 * through a callback.
 */
namespace seltevan.Model
{

    using DrabeRia.JSON;
    using System;
    using System.Collections.Generic;

    public enum TicketSearchStatus
    {
        Success,
        Failure,
        NetworkDown,
        LimitExceeded
    }

    public interface ISearchTicket
    {
        void GetTicketList(string email, string ticketId, Action<List<TicketInfo>, TicketSearchStatus> callback);
    }
}
