/*
 * Possible answers a message box reports back to a view model.
 */
namespace seltevan.Helpers
{
    public enum MessageBoxResultVM
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }
}
