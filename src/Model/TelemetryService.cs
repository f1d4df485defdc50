using System;
using System.Threading.Tasks;
using DrabeRia.JSON;
using DrabeRia.Libs;
using DrabeRia.JSON.Telemetry;
using Newtonsoft.Json;
using seltevan.Helpers;
 
namespace seltevan.Model
{
    /// <summary>
    /// Sends three kinds of telemetry by filling shared static templates and serializing them;
    /// nothing is sent while ConfigData.SendTelemetry is off.
    /// </summary>
    public class TelemetryService : ITelemetryService
    {
        private static object initLockObj = new object();
        /// <summary>
        /// Templates are static, so every instance shares them; they are built once, on the first
        /// send.
        /// </summary>
        private static bool streamsCreated = false;

        // Stream templates
        private static ClientData Client; // base object for both stream classes
        /// <summary>
        /// All three streams reference the same Client and Header, so a value set for one stream
        /// stays in the next one serialized unless it is overwritten.
        /// </summary>
        private static HeaderData Header; // required for both
        private static CallerData Caller; // required for client stream
        private static EventData Event;  // required for client and user streams
        private static LogEventData LogEvent; // required for Applog

        // to be sent to the server - subclassed to Client so serializable
        private static ClientStream ClientStream;   // client heartbeat
        private static UserActionStream UserActionStream; // user click events
        private static ApplogStream ApplogStream;   // diagnostic log in case of crash

        // Send Client Stream - represent a Client heartbeat type sent to server
        public Task SendClientStream(TRIGGER_TYPE Trigger, string location)
        {
            if (!ConfigData.SendTelemetry)
            { // caller determines if Telemetry should be sent based on UI options selected
                return Task.CompletedTask;
            }
            // An async lambda makes StartNew return Task<Task>; Unwrap makes the returned task
            // finish when the post finishes, not at the first await.
            return Task.Factory.StartNew(async () =>
            {
                CreateStreams();
                try
                {
                    Header.SetLocation(location);         // set requestor's current state ie "Scan"
                    Header.SetCurrentTime();              // set timestamp of the Client's request

                    Caller.SetTrigger(Trigger.ToText());  // set event that trigged this call
                    Caller.SetCaller("SELTANIA-C");           // default heartbeat caller is SELTANIA-C

                    // Only batch uploads wait for connectivity; other triggers post at once and a
                    // failure is only logged.
                    if (Trigger == TRIGGER_TYPE.BATCH_UPLOAD)
                    {
                        // only applies to telemetry sthat are sent after the fact
                        await NetworkMonitor.WaitForNetworkAvailable();
                    }
                    var jsonUtil = new JsonUtility();
                    var json = jsonUtil.Serialize(ClientStream, Formatting.Indented);
                    var restApi = new RESTAPI(RESTAPI.PostClientStreamUrl, HttpVerb.POST);
                    // Blocks this worker thread until the post completes.
                    bool result = restApi.PostTelemetryAsync(json).Result;
                    if (!result)
                    {
                        FileLogger.Instance.LogError(string.Format("Failed to send Client Stream ({0}) to server.", Trigger));
                    }
                }
                catch (ClientApplicationException clientAppException)
                {
                    FileLogger.Instance.LogError(clientAppException.Message);
                }
            }).Unwrap();
        }


        // Send User Action Stream - one sent for each user click event
        public void SendUserActionStream(string ClickName, string location, OBJECT_TYPE objectType)
        {
            if (!ConfigData.SendTelemetry)
            { // caller determines if Telemetry should be sent based on UI options selected
                return;
            }
            // Fire and forget: the task is not returned, so callers cannot observe completion or
            // failure.
            Task.Factory.StartNew(() =>
            {
                CreateStreams();
                try
                {
                    Header.SetLocation(location);              // set requestor's current state ie "Scan"
                    Header.SetCurrentTime();                   // set timestamp of the Client's request

                    Event.SetValue(ClickName);                 // this click event name EG "START SCAN"
                    Event.SetObjectType(objectType.ToText());  // type of object selected

                    Caller.SetTrigger("event");                // type of stream
                    Caller.SetCaller("user");                  // only event caller for now, maybe diags later

                    var jsonUtil = new JsonUtility();
                    var json = jsonUtil.Serialize(UserActionStream, Formatting.Indented);
                    var restApi = new RESTAPI(RESTAPI.PostUserActionStreamUrl, HttpVerb.POST);
                    bool result = restApi.PostTelemetryAsync(json).Result;
                    if (!result)
                    {
                        FileLogger.Instance.LogError(string.Format("Failed to send User Action Stream ({0}=>{1}) to server.", objectType, ClickName));
                    }
                }
                catch (ClientApplicationException clientAppException)
                {
                    FileLogger.Instance.LogError(clientAppException.Message);
                }
                catch (Exception)
                { // catch Generic Exception too to prevent UI markup exceptions from crashing
                }
            });
        }

        // Send AppLog Stream - one sent when a crash is detected
        public void SendAppLogStream(string error)
        {
            if (!ConfigData.SendTelemetry)
            { // caller determines if Telemetry should be sent based on UI options selected
                return;
            }
            Task.Factory.StartNew(() =>
            {
                CreateStreams();
                try
                {
                    // The location is the ToString() of the navigation service's current view
                    // model.
                    IMultiLevelNavigationService navigationService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IMultiLevelNavigationService>(); // singleton reference
                    Header.SetLocation(navigationService.CurrentViewModel.ToString()); // set requestor's current state ie "ScanPage"
                    Header.SetCurrentTime();                   // set timestamp of the Client's request

                    // set log info
                    Caller.SetCaller("TelemetryService"); // source of the invoke to send Applog stream
                    Caller.SetTrigger("error");
                    // The level is always "ERROR"; only the message varies.
                    LogEvent.SetLogEntry("ERROR", error);      // general ERROR, maybe allow for others here

                    var jsonUtil = new JsonUtility();
                    var json = jsonUtil.Serialize(ApplogStream, Formatting.Indented);
                    var restApi = new RESTAPI(RESTAPI.PostUserApplogStreamUrl, HttpVerb.POST);
                    bool result = restApi.PostTelemetryAsync(json).Result;
                    if (!result)
                    {
                        FileLogger.Instance.LogError("Failed to send AppLog Stream to server.");
                    }
                }
                catch (ClientApplicationException clientAppException)
                {
                    FileLogger.Instance.LogError(clientAppException.Message);
                }
            });
        }

        /// <summary>
        /// Every send calls this; the lock makes sure only one thread builds the templates, and
        /// later calls return at the flag check.
        /// </summary>
        private void CreateStreams()
        {
            lock (initLockObj)
            {
                if (streamsCreated) return;

                Client = new ClientData();
                Header = new HeaderData();
                Caller = new CallerData();
                // Caller hangs off Client, so all three streams carry the same caller fields.
                Client.caller = Caller;

                ClientStream = new ClientStream
                {
                    client = Client,
                    header = Header
                };

                Event = new EventData();

                UserActionStream = new UserActionStream
                {
                    client = Client,
                    header = Header,
                    userEvent = Event
                };

                LogEvent = new LogEventData();

                ApplogStream = new ApplogStream
                {
                    client = Client,
                    header = Header,
                    applogEvent = LogEvent
                };

                // The flag is set last, so a failure partway through leaves it false and the next
                // call rebuilds everything.
                streamsCreated = true;
            }
        }
    }
}
