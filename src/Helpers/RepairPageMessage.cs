/*
 * A messenger message that carries one flag, Show, and no other data.
 */
using GalaSoft.MvvmLight.Messaging;

namespace seltevan.Helpers
{
    public class RepairPageMessage : MessageBase
    {
        public bool Show { get; set; }
    }
}
