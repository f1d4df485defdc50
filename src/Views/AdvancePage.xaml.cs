/*
 * Code-behind for the advanced page; it only loads the XAML-defined content in its constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for AdvancePage.xaml
    /// </summary>
    public partial class AdvancePage : Page
    {
        public AdvancePage()
        {
            InitializeComponent();                          
        }   
    }
}
