/*
 * Code-behind for the new ticket control; it only loads its XAML.
 */
using DrabeRia.Libs;
using System.Windows.Controls;

namespace seltevan.Views
{
    public partial class NewTicketView : UserControl
    {
        public NewTicketView()
        {
            InitializeComponent();
        }
    }
}
