using System.Windows;
using System.Windows.Controls;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for FaqPage.xaml
    /// </summary>
    public partial class FaqPage : Page
    {
        public FaqPage( )
        {
            // This builds HelpList from the markup. The page has no other setup here.
            InitializeComponent();            
        }  
    }

}
