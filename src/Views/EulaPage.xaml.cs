/*
 * Code-behind for the EULA page. Its only logic opens a clicked hyperlink's target through
 * Process.Start and logs a warning when that fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using DrabeRia.Libs;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for EulaPage.xaml
    /// </summary>
    public partial class EulaPage : Page
    {
        public EulaPage()
        {
            InitializeComponent();
        }

        private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            try
            {
                Hyperlink hyperlink = (Hyperlink)sender;
                // Process.Start with a URL string hands it to the shell, which opens the default
                // handler. A link without NavigateUri throws here and falls into the catch.
                Process.Start(hyperlink.NavigateUri.ToString());
                // Handled is set only after a successful launch, so a failed launch leaves the
                // event unhandled.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogWarning(String.Format("Fail to open hyperlink: {0}", ex.Message));
            }
        }
    }
}
