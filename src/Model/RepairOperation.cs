/*
 * Kind of repair operation to run, with None when nothing is selected.
 */
namespace seltevan.Model
{
    public enum RepairOperation
    {
        None,
        Clean,
        Repair,
        PostReboot
    }
}
