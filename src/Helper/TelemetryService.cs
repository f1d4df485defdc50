/*
 * Builds telemetry JSON and posts it to the server on background tasks. There are three kinds:
 * client stream, user action and application log. One set of static header, caller, client, event
 * and log-entry objects is wired into three stream wrappers. Each send method sets fields on those
 * shared objects and serializes its wrapper. It then posts the JSON through RESTAPI and logs a
 * failed post to the file logger. Every send method returns at once when ConfigData.SendTelemetry
 * is off. Only SendClientStream gives back a task the caller can wait on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommonServiceLocator;
using DrabeRia.JSON;

namespace seltevan.Helper
{
    public class TelemetryService : DrabeRia.Libs.ITelemetryService
    {
        /// <summary>
        /// Class Scope Variables 
        /// </summary>
        static DrabeRia.JSON.Telemetry.ClientData Client;
        /// <summary>
        /// These fields are static, so every instance shares them. Each constructor call replaces
        /// them. Values set by one send, such as the header location or the caller trigger, stay in
        /// place until the next send overwrites them.
        /// </summary>
        static DrabeRia.JSON.Telemetry.HeaderData Header;
        static DrabeRia.JSON.Telemetry.CallerData Caller;
        static DrabeRia.JSON.Telemetry.EventData Event;
        static DrabeRia.JSON.Telemetry.LogEventData LogEvent;
        static DrabeRia.JSON.Telemetry.ClientStream ClientStream;
        static DrabeRia.JSON.Telemetry.UserActionStream UserActionStream;
        static DrabeRia.JSON.Telemetry.ApplogStream ApplogStream;

        /// <summary>
        /// Constructor for TelemetryService
        /// </summary>
        public TelemetryService()
        {
            // Client and Header are shared by reference among all three streams. So setting Header
            // or Caller before serializing changes what any of the streams produces.
            Client = new DrabeRia.JSON.Telemetry.ClientData();
            Header = new DrabeRia.JSON.Telemetry.HeaderData();
            Caller = new DrabeRia.JSON.Telemetry.CallerData();
            // Caller reaches the JSON only through Client, so every stream carries the trigger and
            // caller values set last.
            Client.caller = Caller;
            ClientStream = new DrabeRia.JSON.Telemetry.ClientStream { client = Client, header = Header };

            Event = new DrabeRia.JSON.Telemetry.EventData();
            UserActionStream = new DrabeRia.JSON.Telemetry.UserActionStream { client = Client, header = Header, userEvent = Event };

            LogEvent = new DrabeRia.JSON.Telemetry.LogEventData();
            ApplogStream = new DrabeRia.JSON.Telemetry.ApplogStream { client = Client, header = Header, applogEvent = LogEvent };
        }

        /// <summary>
        /// Public Utility Methods
        /// </summary>
        public Task SendClientStream(DrabeRia.Libs.TRIGGER_TYPE Trigger, string location)
        {
            Task task;


            // With telemetry off the returned task is already complete.
            if (!DrabeRia.Libs.ConfigData.SendTelemetry)
                return Task.CompletedTask;

            task = null;
            // Unwrap gives back the inner task of the async lambda, which finishes when the post
            // completes.
            task = Task.Factory.StartNew(async () =>
            {
                try
                {
                    // The shared header and caller are filled in just before serializing, so the
                    // JSON carries this call's location, time and trigger.
                    Header.SetLocation(location);
                    Header.SetCurrentTime();
                    Caller.SetTrigger(Trigger.ToText());
                    Caller.SetCaller("SELTANIA-C");

                    // For a launch trigger the send waits until the network is available. The
                    // returned task therefore stays incomplete until a connection exists and the
                    // post has finished.
                    if (Trigger == DrabeRia.Libs.TRIGGER_TYPE.launch)
                    {
                        await DrabeRia.Libs.NetworkMonitor.WaitForNetworkAvailable();
                    }

                    var jsonUtil = new DrabeRia.Libs.JsonUtility();
                    string json = jsonUtil.Serialize(ClientStream, Newtonsoft.Json.Formatting.Indented);
                    var restApi = new DrabeRia.Libs.RESTAPI(DrabeRia.Libs.RESTAPI.PostClientStreamUrl, DrabeRia.Libs.HttpVerb.Post);
                    var postTask = restApi.PostTelemetryAsync(json);

                    // Reading Result blocks this worker thread until the post finishes; false
                    // means the server did not accept it, and that is only logged.
                    if (!postTask.Result)
                    {
                        DrabeRia.Libs.FileLogger.Instance.LogError(string.Format("Failed to send Client Stream ({0}) to server.", Trigger));
                    }
                }
                catch (DrabeRia.Libs.ClientApplicationException ex)
                {
                    // Only ClientApplicationException is caught here; it is logged and the task
                    // completes normally. Other exceptions leave the returned task faulted.
                    DrabeRia.Libs.FileLogger.Instance.LogError(ex.Message);
                    return;
                }
            }).Unwrap();
            return task;
        }

        /// <summary>
        /// Sends single User Action from Click Events
        /// </summary>
        /// <param name="ClickName"></param>
        public void SendUserActionStream(string ClickName, string location, DrabeRia.Libs.OBJECT_TYPE objectType)
        {
            // This is fire-and-forget: the caller gets no task, and a failed send shows only in
            // the file log.
            if (!DrabeRia.Libs.ConfigData.SendTelemetry)
                return;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    Header.SetLocation(location);
                    Header.SetCurrentTime();
                    Event.SetValue(ClickName);
                    Event.SetObjectType(objectType.ToText());

                    // User actions always report the trigger "event" and the caller "user". This
                    // replaces whatever the last send left in the shared Caller.
                    Caller.SetTrigger("event");
                    Caller.SetCaller("user");

                    var jsonUtil = new DrabeRia.Libs.JsonUtility();
                    string json = jsonUtil.Serialize(UserActionStream, Newtonsoft.Json.Formatting.Indented);
                    var restApi = new DrabeRia.Libs.RESTAPI(DrabeRia.Libs.RESTAPI.PostUserActionStreamUrl, DrabeRia.Libs.HttpVerb.Post);
                    var postTask = restApi.PostTelemetryAsync(json);

                    if (!postTask.Result)
                    {
                        DrabeRia.Libs.FileLogger.Instance.LogError(string.Format("Failed to send User Action Stream ({0}=>{1}) to server.", objectType, ClickName));
                    }
                }
                catch (DrabeRia.Libs.ClientApplicationException ex)
                {
                    DrabeRia.Libs.FileLogger.Instance.LogError(ex.Message);
                    return;
                }
            });
            return;
        }

        public void SendAppLogStream(string error)
        {
            if (!DrabeRia.Libs.ConfigData.SendTelemetry)
                return;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The location is the string form of the navigation service's current view
                    // model, so the log records the page that was showing when the error was
                    // reported.
                    Header.SetLocation(ServiceLocator.Current.GetInstance<ViewModelFirstNavigationService>().CurrentViewModel.ToString());
                    Header.SetCurrentTime();
                    Caller.SetCaller("TelemetryService");
                    Caller.SetTrigger("error");
                    // The entry is always logged at level "ERROR", with the given text as the
                    // message.
                    LogEvent.SetLogEntry("ERROR", error);

                    var jsonUtil = new DrabeRia.Libs.JsonUtility();
                    string json = jsonUtil.Serialize(ApplogStream, Newtonsoft.Json.Formatting.Indented);
                    var restApi = new DrabeRia.Libs.RESTAPI(DrabeRia.Libs.RESTAPI.PostUserApplogStreamUrl, DrabeRia.Libs.HttpVerb.Post);
                    var postTask = restApi.PostTelemetryAsync(json);

                    if (!postTask.Result)
                    {
                        DrabeRia.Libs.FileLogger.Instance.LogError("Failed to send AppLog Stream to server.");
                    }
                }
                catch (DrabeRia.Libs.ClientApplicationException ex)
                {
                    DrabeRia.Libs.FileLogger.Instance.LogError(ex.Message);
                    return;
                }
            });
            return;
        }
    }
}
