/*
 * Code-behind for the query page. It only loads the XAML, and its content and data come from the
 * markup and the data context the Frame passes on.
 */
using System.Windows;
using System.Windows.Controls;
using CommonServiceLocator;
using DrabeRia.Libs;
using DrabeRia.JSON;
using Microsoft.Win32;
using seltevan.ViewModel;

namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for QueryPage.xaml
    /// </summary>
    public partial class QueryPage : Page
    {

        public QueryPage()
        {
            InitializeComponent();
        }
    }
}
