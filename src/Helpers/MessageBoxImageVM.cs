/*
 * Icon choices a view model can request for a message box.
 */
namespace seltevan.Helpers
{
   public enum MessageBoxImageVM
    {
        None,
        Information,
        Question,
        Error
    }
}
