using GalaSoft.MvvmLight.Messaging;

namespace seltevan.Helpers
{
    #region ViewModel to View Messages

    /// <summary>
    /// Empty marker messages; the type alone tells the view which child-window action to take.
    /// </summary>
    public class ShowDialogMessage : MessageBase {}
    public class HideDialogMessage : MessageBase { }
    public class CloseDialogMessage : MessageBase { }

    #endregion

    #region Child Window Arguments
    /// <summary>
    /// Arguments to show a confirmation message in ChildWindow
    /// </summary>
    public class ShowDialogArgs
    {
        /// <summary>
        /// Immutable payload sent through the Messenger to ask the view to show a confirmation
        /// dialog.
        /// </summary>
        public ShowDialogArgs(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// Arguments to show a progress bar in ChildWindow
    /// </summary>
    public class ShowProgressBarArgs
    {
        /// <summary>
        /// MaxRange is the count of steps that UpdateProgressBar adds one each; for example 100
        /// steps fill the bar after 100 calls.
        /// </summary>
        public ShowProgressBarArgs(int maxRange, string message)
        {
            MaxRange = maxRange;
            Message = message;
        }

        public int MaxRange { get; private set; }
        public string Message { get; private set; }
    }
    #endregion
}
