/*
 * Outcome of a ticket submission, with distinct failure cases and a cancellation value.
 */
namespace seltevan.Helpers
{
    public enum TicketStatusEnum
    {
        Success,
        TooMany,
        FailToCreate,
        GrabFail,
        UploadFail,
        UploadExceeded,
        Canceled
    }
}
