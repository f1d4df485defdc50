/*
 * Code-behind for the log upload page. It only loads the XAML, and its behaviour lives in the
 * markup and the data context it receives from the main window's Frame.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using DrabeRia.Libs;
using DrabeRia.JSON;
using Newtonsoft.Json;
using seltevan.Properties;
using seltevan.Model;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for UploadLogPage.xaml
    /// </summary>
    public partial class UploadLogPage : Page
    {

        public UploadLogPage()
        {
            InitializeComponent();
        }
    }
}
