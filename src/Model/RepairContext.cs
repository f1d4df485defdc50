/*
 * Options for one repair run; Repair stores it and reads Silent to skip its dialogs.
 */
namespace seltevan.Model
{
    public class RepairContext
    {
        public RepairOperation Operation { get; set; }
        public bool RepairSolsalix { get; set; }
        public bool RepairPrivacy { get; set; }
        public string RepairReasons { get; set; }
        public bool Silent { get; set; }

    }
}
