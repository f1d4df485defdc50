/*
 * Fills the ending page for uploading logs to a ticket that already exists. Each of the four
 * outcomes sets a heading and text on the shared EndingMessage: success, upload failure,
 * cancellation and a failed grab of the log file. Each then navigates to the ending page. None of
 * them sets a link.
 */
using seltevan.Model;
using seltevan.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace seltevan.Helper
{
	public class UploadLogMessage : LogMessageBase
    {
        public override void UploadSuccessMessage()
        {
            Msg.Heading = "Logs have been uploaded successfully!";
            Msg.Message = "Draberia Support will review the logs you have submitted and reach out with further details regarding your ticket.";

            NavigateToEndingPage();
        }

        public override void UploadFailureMessage()
        {
            // If the upload fails, the text tells the user the zip was placed on the desktop so
            // that it can be attached by hand.
            Msg.Heading = "Failed to upload log files";
            Msg.Message = "We were unable to upload your log files so we have placed them on your desktop. Please attach the seltania-grab-results.zip file on your desktop to your reply to Draberia Support.";

            NavigateToEndingPage();
        }


        public override void CancelMessage()
        {
            Msg.Heading = "Log collection cancelled";
            Msg.Message = "Log collection process was cancelled. No information was attached to your existing ticket.";

            NavigateToEndingPage();
        }

        /// <summary>
        /// This covers the case where the compressed log file could not be collected at all, so
        /// nothing can be attached. The text therefore sends the user to the support team.
        /// </summary>
        public override void GrabFileFailureMessage()
        {
            Msg.Heading = "Failed to collect compressed log file";
            Msg.Message = "We were unable to collect seltania-grab-results.zip due to unknown reason. Please contact Draberia Support for futher assistance.";

            NavigateToEndingPage();
        }
    }
}
