/*
 * Fills the ending page for a flow that gathers logs but cannot create a ticket automatically.
 * Success and the ticket-only case both send the user to the support site through a link to create
 * a ticket by hand. A failed grab of the log file shows no page at all.
 */
using seltevan.Model;
using seltevan.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Linq;

namespace seltevan.Helper
{
    public class XPLogMessage : LogMessageBase
    {
        public override void UploadSuccessMessage()
        {
            Msg.Heading = "Logs created successfully";
            Msg.Message = "We were able to gather logs from your device, but cannot create a ticket for you automatically. "+
                "Please use the link at the bottom of the page to create a ticket, and attach the seltania-grab-results.zip file from your desktop.";
            // Link and LinkText are set on the shared message, so the ending page shows a way to
            // create the ticket by hand.
            Msg.Link = "https://support.vendor.example/community/consumer/pages/contact-us";
            Msg.LinkText = "Click here to create a ticket.";

            NavigateToEndingPage();
        }

        public override void UploadFailureMessage()
        {
            Msg.Heading = "Failed to upload log files";
            Msg.Message = "We were unable to upload your log files so we have placed them on your desktop. Please attach the seltania-grab-results.zip file on your desktop to your reply to Draberia Support.";

            NavigateToEndingPage();
        }


        public override void CancelMessage()
        {
            Msg.Heading = "Log collection cancelled";
            // Unlike the ticket flows, this cancellation text says nothing was gathered, because
            // no ticket exists here.
            Msg.Message = "Log collection process was cancelled. No information was gathered from your machine.";

            NavigateToEndingPage();
        }
        /// <summary>
        /// The body is empty, so a failed grab does not navigate and the current page stays on
        /// screen.
        /// </summary>
        public override void GrabFileFailureMessage()
        {
            //Don't show grab file message
        }

        public  void TicketOnlyMessage()
        {
            // Used when no log text is needed, only a pointer to the support site, so the text
            // says nothing about a zip file.
            Msg.Heading = "Unable to create support ticket";
            Msg.Message = "We are unable to automatically create a ticket for this issue. "+ 
                "Please use the link to below to go to our support website and fill in the details there. "+ 
                "A Draberia Support agent will get back to you shortly to address your request.";
            Msg.Link = "https://support.vendor.example/community/consumer/pages/contact-us";
            Msg.LinkText = "Click here to create a ticket.";

            NavigateToEndingPage();
        }
    }
}
