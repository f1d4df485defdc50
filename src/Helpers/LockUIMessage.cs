/*
 * MVVM Light message whose only payload is the Locked flag.
 */
using GalaSoft.MvvmLight.Messaging;

namespace seltevan.Helpers
{
    public class LockUIMessage : MessageBase
    {
        public bool Locked { get; set; }
    }
}
