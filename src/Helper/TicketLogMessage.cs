/*
 * Fills the ending page for the ticket flow. Each outcome sets the heading and text of the shared
 * EndingMessage and then navigates to the ending page. Upload success and upload failure both say
 * the ticket was created, and they differ only in the log instructions. A failed grab of the log
 * file shows the success page. When the ticket cannot be created, the page points the user to a
 * web form through a link.
 */
using seltevan.Model;
using seltevan.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Linq;
using System.Text;

namespace seltevan.Helper
{
    public class TicketLogMessage : LogMessageBase
    {
        public override void UploadSuccessMessage()
        {
            Msg.Heading = "Your ticket has been created successfully.";

            StringBuilder msg = new StringBuilder();
            msg.Append("Thank you for submitting your support request.");
            // A line feed and a carriage return are appended between paragraphs to split the
            // message text.
            msg.Append('\n'); msg.Append('\r');
            msg.Append("Please check your email for a confirmation email. If you have additional comments or information, ");
            msg.Append("you can contact us by replying to that email.");
            msg.Append('\n'); msg.Append('\r');
            msg.Append("A support agent will get back to you shortly to address your request.");

            Msg.Message = msg.ToString();

            NavigateToEndingPage();
        }

        public override void UploadFailureMessage()
        {
            // The heading still reports success because the ticket exists; only the log upload
            // failed, so the text tells the user to attach the desktop zip to the confirmation
            // email.
            Msg.Heading = "Your ticket has been created successfully.";

            StringBuilder msg = new StringBuilder();
            msg.Append("Thank you for submitting your support request.");
            msg.Append('\n'); msg.Append('\r');
            msg.Append("Unfortunately, we were unable to upload your troubleshooting logs, so we have placed them on your desktop. ");
            msg.Append("Please attach the seltania-grab-results.zip on your desktop to the ticket confirmation email that you received."); 
            msg.Append('\n'); msg.Append('\r');
            msg.Append("A support agent will get back to you shortly to address your request.");

            Msg.Message = msg.ToString();
            NavigateToEndingPage();
        }


        public override void CancelMessage()
        {
            Msg.Heading = "Log collection cancelled";
            Msg.Message = "Log collection process was cancelled. No information was attached to your existing ticket.";

            NavigateToEndingPage();
        }

        /// <summary>
        /// Sets the same heading and text as a successful upload and navigates once through that
        /// method.
        /// </summary>
        public override void GrabFileFailureMessage()
        {
            //Replaced by UploadSuccessMessage
            UploadSuccessMessage();
        }

        public void TicketCreationFailureMessage()
        {
            // Inform user that the ticketing system is down
            StringBuilder msg = new StringBuilder();
            // The heading is set before the body is built, and Message is assigned only once the
            // StringBuilder text is complete.
            Msg.Heading = "There was a problem creating your ticket.";
            msg.Append("We apologize for the inconvenience. Please click the link below to create a ticket using our online web form. ");
            msg.Append("Once you submit your ticket, check your email for a confirmation email.");
            msg.Append('\n'); msg.Append('\r');
            msg.Append("If you have additional comments or information, you can contact us by replying to that email. ");
            msg.Append("A Draberia Support agent will get back to you shortly to address your request.");
            Msg.Message = msg.ToString();
            // Only this method sets Link and LinkText. Msg is created once per instance, so these
            // values stay on the message if another method later runs on the same object.
            Msg.Link = "https://support.vendor.example/community/consumer/pages/contact-us";
            Msg.LinkText = "Click here to create a ticket.";

            NavigateToEndingPage();
        }
    }
}
