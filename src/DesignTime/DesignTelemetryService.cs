namespace seltevan.DesignTime
{
    using DrabeRia.Libs;
    using System.Threading.Tasks;

    /// <summary>
    /// This class is meant to be used to provide a service for use in desgin mode if no other
    /// interface implementation will be used.
    /// </summary>
    public class DesignTelemetryService : ITelemetryService
    {
        /// <summary>
        /// Does nothing, so design mode sends no telemetry.
        /// </summary>
        public void SendAppLogStream(string error) {}
        /// <summary>
        /// Returns a completed task, so awaiting callers continue at once.
        /// </summary>
        public Task SendClientStream(TRIGGER_TYPE Trigger, string location)
        {
            return Task.CompletedTask;
        }
        public void SendUserActionStream(string ClickName, string location, OBJECT_TYPE objectType = OBJECT_TYPE.BUTTON)
        {}
    }
}
