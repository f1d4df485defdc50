// Stand-in for the maker's libraries: the ticket messages exchanged with the support services (DrabeRia.JSON).
using System.Collections.Generic;

namespace DrabeRia.JSON
{
    public class TicketInfo
    {
        public string ticket_id { get; set; }
        public string title { get; set; }
        public string agent_name { get; set; }
    }

    /// <summary>Answer to a ticket query: status "OK" or "LIMIT_EXCEEDED", and the tickets found.</summary>
    public class TicketResponse
    {
        public string status { get; set; }
        public List<TicketInfo> tickets { get; set; } = new List<TicketInfo>();
    }

    public class TicketFieldItem
    {
        public string issue_type { get; set; }
        public string product { get; set; }
        public string OSVersion { get; set; }
    }

    public class TicketRequest
    {
        public string group_id { get; set; }
        public string email { get; set; }
        public string name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public TicketFieldItem fieldItem { get; set; } = new TicketFieldItem();
    }
}
