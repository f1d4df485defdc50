/*
 * Code-behind for the ticket submission page. It only loads its XAML and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRia.Libs;
using seltevan.Model;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for SubmitPage.xaml
    /// </summary>
    public partial class SubmitTicketPage : Page
    {
        public SubmitTicketPage()
        {
            InitializeComponent();
        }
    }
}
