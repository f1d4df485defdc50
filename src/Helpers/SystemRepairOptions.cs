/*
 * Holds four independent flags that choose which repairs to perform.
 */
namespace seltevan.Helpers
{
    public class SystemRepairOptions
    {
        public bool FixWMI { get; set; }
        public bool FixBFE { get; set; }
        public bool FixRpcSs { get; set; }
        public bool FixFirewall { get; set; }
    }
}
