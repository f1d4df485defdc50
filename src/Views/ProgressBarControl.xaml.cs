/*
 * Code-behind for the progress bar control. It only loads its XAML, and its display is driven
 * through bindings.
 */
using System.Windows;
using System.Windows.Controls;
using seltevan.ViewModel;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for ProgressBarControl.xaml
    /// </summary>
    public partial class ProgressBarControl : UserControl
    {
        public ProgressBarControl()
        {
            InitializeComponent();
        }
    }
}
