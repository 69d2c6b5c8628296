// Stand-in for the Discord Social SDK (Discord.Sdk): an in-memory client whose presence updates succeed.
namespace Discord.Sdk
{
    public enum LoggingSeverity { Verbose = 1, Info = 2, Warning = 3, Error = 4, None = 5 }

    public enum ActivityTypes { Playing = 0, Streaming = 1, Listening = 2, Watching = 3, CustomStatus = 4, Competing = 5 }

    public class ClientResult
    {
        readonly string _error;
        internal ClientResult(string error) => _error = error;
        public bool Successful() => _error == null;
        public string Error() => _error ?? "";
    }

    public class ActivityAssets
    {
        public string LargeImage { get; private set; }
        public string LargeText { get; private set; }
        public void SetLargeImage(string value) => LargeImage = value;
        public void SetLargeText(string value) => LargeText = value;
    }

    public class ActivityButton
    {
        public string Label { get; private set; }
        public string Url { get; private set; }
        public void SetLabel(string value) => Label = value;
        public void SetUrl(string value) => Url = value;
    }

    public class Activity
    {
        public System.Collections.Generic.List<ActivityButton> Buttons { get; } = new();
        public ulong ApplicationId { get; private set; }
        public string Name { get; private set; }
        public string Details { get; private set; }
        public string State { get; private set; }
        public ActivityTypes Type { get; private set; }
        public ActivityAssets Assets { get; private set; }
        public void SetApplicationId(ulong value) => ApplicationId = value;
        public void SetName(string value) => Name = value;
        public void SetDetails(string value) => Details = value;
        public void SetState(string value) => State = value;
        public void SetType(ActivityTypes value) => Type = value;
        public void SetAssets(ActivityAssets value) => Assets = value;
        public void AddButton(ActivityButton value) => Buttons.Add(value);
    }

    public class Client
    {
        public enum Status { Disconnected = 0, Connecting = 1, Connected = 2, Ready = 3, Reconnecting = 4, Disconnecting = 5, HttpWait = 6 }
        public enum Error { None = 0, ConnectionFailed = 1, UnexpectedClose = 2, ConnectionCanceled = 3 }

        public delegate void LogCallback(string message, LoggingSeverity severity);
        public delegate void StatusChangedCallback(Status status, Error error, int errorDetail);
        public delegate void UpdateRichPresenceCallback(ClientResult result);

        public ulong ApplicationId { get; private set; }
        public Activity RichPresence { get; private set; }
        LogCallback _log;
        StatusChangedCallback _statusChanged;

        /// <summary>
        /// minSeverity is ignored, and the stored log callback is never called in this stub; the
        /// SDK sends it messages at or above that severity.
        /// </summary>
        public void AddLogCallback(LogCallback callback, LoggingSeverity minSeverity) => _log += callback;
        public void SetStatusChangedCallback(StatusChangedCallback callback) => _statusChanged = callback;
        public void SetApplicationId(ulong applicationId) => ApplicationId = applicationId;

        /// <summary>
        /// The activity is stored and success is reported at once, inside this call; the SDK sends
        /// it to Discord and reports the result later, which can be an error.
        /// </summary>
        public void UpdateRichPresence(Activity activity, UpdateRichPresenceCallback callback)
        {
            RichPresence = activity;
            callback?.Invoke(new ClientResult(null));
        }
    }
}
