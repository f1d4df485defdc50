namespace seltevan.DesignTime
{
    /// <summary>
    /// Design-time source for Model.ISearchTicket. It ignores the email and ticket id and always
    /// returns the same fixed list.
    /// </summary>
    public class DesignSearchTicketService : Model.ISearchTicket
    {
        public void GetTicketList(string email, string ticketId, System.Action<System.Collections.Generic.List<DrabeRia.JSON.TicketInfo>, Model.TicketSearchStatus> callback)
        {
            System.Collections.Generic.List<DrabeRia.JSON.TicketInfo> tickets = new System.Collections.Generic.List<DrabeRia.JSON.TicketInfo>()
            {
                // Set four items as fake data
                new DrabeRia.JSON.TicketInfo { ticket_id= "3467", title = "Goofy Supporter", agent_name = "Alex Sample" },
                new DrabeRia.JSON.TicketInfo { ticket_id= "7895", title = "Lazzy worker", agent_name = "Chris Example" },
                new DrabeRia.JSON.TicketInfo { ticket_id= "7895", title = "Lazzy worker", agent_name = "Chris Example" },
                new DrabeRia.JSON.TicketInfo { ticket_id= "7895", title = "Lazzy worker", agent_name = "Chris Example" }
            };
            // The callback runs synchronously, before GetTicketList returns, and always reports
            // SUCCESS.
            callback(tickets, Model.TicketSearchStatus.Success);
        }
    }
}
