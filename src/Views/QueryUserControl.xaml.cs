using System.Windows.Controls;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for QueryUserControl.xaml
    /// </summary>
    public partial class QueryUserControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML; no logic lives in the code-behind.
        /// </summary>
        public QueryUserControl()
        {
            InitializeComponent();
        }
    }
}
