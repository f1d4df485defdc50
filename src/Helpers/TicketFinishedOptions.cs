/*
 * Plain data holder of an ExistingTicket flag and a TicketStatus value.
 */
namespace seltevan.Helpers
{
    public class TicketFinishedOptions
    {
        public bool ExistingTicket { get; set; }
        public TicketStatusEnum TicketStatus { get; set; }
    }
}
