/*
 * Code-behind for the repair progress control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace seltevan.Views
{
    public partial class SystemRepairProgressView : UserControl
    {
        public SystemRepairProgressView()
        {
            InitializeComponent();
        }
    }
}
