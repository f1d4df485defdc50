/*
 * State of one step in a multistep operation: waiting, running or finished.
 */
namespace seltevan.Helpers
{
    public enum StepState
    {
        Pending,
        Running,
        Completed
    }
}
