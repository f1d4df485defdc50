/*
 * Button sets a view model can request for a message box.
 */
namespace seltevan.Helpers
{
    public enum MessageBoxButtonVM
    {
        OK,
        OKCancel,
        YesNo
    }
}
