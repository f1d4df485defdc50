/*
 * Code-behind for the end page; it opens clicked hyperlinks externally instead of navigating
 * inside the app.
 */
using System.Windows;
using System.Windows.Controls;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for EndPage.xaml
    /// </summary>
    public partial class EndPage : Page
    {
        public EndPage()
        {
            InitializeComponent();   
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Starts the link's absolute URI as a process, so the system's default handler opens
            // it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled keeps the hosting navigator from also following the link.
            e.Handled = true;
        }
    }
}
