// Stand-in for the maker's libraries: the telemetry contract and stream messages (DrabeRia.Libs, DrabeRia.JSON, DrabeRia.JSON.Telemetry).
using System;
using System.Threading.Tasks;
using DrabeRia.Libs;

namespace DrabeRia.Libs
{
    public interface ITelemetryService
    {
        Task SendClientStream(TRIGGER_TYPE Trigger, string location);
        void SendUserActionStream(string ClickName, string location, OBJECT_TYPE objectType);
        void SendAppLogStream(string error);
    }

    public enum TRIGGER_TYPE
    {
        BATCH_UPLOAD,
        CLOSESUPPORT
    }

    /// <summary>Kind of the object a user action came from.</summary>
    public enum OBJECT_TYPE
    {
        NONE = 0,
        BUTTON = 1,
        Button = 2,
        CHECKBOX = 3,
        reboot_confirm_click = 4,
        Dropdown = 5,
        Link = 6,
        PAGE = 7,
        ERROR = 8,
        ALERT = 9,
        DIALOG_BUTTON = 10,
        reboot_confirm_error = 11,
        ERROR_DIALOG = 12,
        reinstall_confirm_error = 13,
        reinstall_cancel_click = 14,
        dialog = 15,
        prompt = 16,
        CONFIRM_DIALOG = 17,
        NETWORK_CONNECTION_DOWN = 18,
        REBOOT_REQUESTED = 19,
        DOWNLOAD_ACTION = 20,
        INSTALLATION_ERROR = 21
    }
}

namespace DrabeRia.JSON
{
    /// <summary>The text sent in telemetry for the enums: the member name in lower case.</summary>
    public static class TelemetryText
    {
        public static string ToText(this TRIGGER_TYPE trigger)
        {
            return trigger.ToString().ToLowerInvariant();
        }

        public static string ToText(this OBJECT_TYPE objectType)
        {
            return objectType.ToString().ToLowerInvariant();
        }
    }
}

namespace DrabeRia.JSON.Telemetry
{
    /// <summary>Who sends: the caller of the stream.</summary>
    public class ClientData
    {
        public CallerData caller;
    }

    public class HeaderData
    {
        public string location;
        public string timestamp;

        public void SetLocation(string value) { location = value; }
        public void SetCurrentTime() { timestamp = DateTime.UtcNow.ToString("o"); }
    }

    public class CallerData
    {
        public string trigger;
        public string caller;

        public void SetTrigger(string value) { trigger = value; }
        public void SetCaller(string value) { caller = value; }
    }

    public class EventData
    {
        public string value;
        public string object_type;

        public void SetValue(string text) { value = text; }
        public void SetObjectType(string text) { object_type = text; }
    }

    public class LogEventData
    {
        public string level;
        public string entry;

        public void SetLogEntry(string logLevel, string text)
        {
            level = logLevel;
            entry = text;
        }
    }

    public class ClientStream
    {
        public ClientData client;
        public HeaderData header;
    }

    public class UserActionStream : ClientStream
    {
        public EventData userEvent;
    }

    public class ApplogStream : ClientStream
    {
        public LogEventData applogEvent;
    }
}
