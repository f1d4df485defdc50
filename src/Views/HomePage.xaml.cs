/*
 * Code-behind for the home page. It only loads the XAML, and all behaviour comes from the markup
 * and its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using DrabeRia.Libs;
using DrabeRia.JSON;
using Newtonsoft.Json;
using CommonServiceLocator;


namespace seltevan.Views
{
    /// <summary>
    /// Interaction logic for HomePage.xaml
    /// </summary>
    public partial class HomePage : Page
    {
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
