using System.Windows.Controls;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for RepairProductView.xaml
    /// </summary>
    public partial class RepairProductView : UserControl
    {
        public RepairProductView()
        {
            // Builds the logo canvases and the repair button declared in the markup; the control
            // shows nothing before this runs.
            this.InitializeComponent();
        }
    }
}
