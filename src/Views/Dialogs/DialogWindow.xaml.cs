/*
 * Code-behind for a dialog window that is owned by the window passed to its constructor.
 */
using System.Windows;

namespace seltevan.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow(Window owner)
        {
            InitializeComponent();
            // Setting Owner ties this dialog to the given window, so it stays in front of it.
            this.Owner = owner;
        }        
    }
}
