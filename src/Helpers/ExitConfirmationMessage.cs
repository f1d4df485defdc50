/*
 * MVVM Light message whose only payload is the SkipConfirmation flag.
 */
using GalaSoft.MvvmLight.Messaging;

namespace seltevan.Helpers
{
    public class ExitConfirmationMessage : MessageBase
    {
        public bool SkipConfirmation { get; set; }
    }
}
