using System.Windows;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for ChildWindowView.xaml
    /// </summary>
    public partial class ChildWindowView : Window
    {
        public ChildWindowView(Window owner)
        {
            InitializeComponent();
            // Setting Owner keeps this window above its owner and closes it together with the
            // owner.
            this.Owner = owner;
        }        
    }
}
