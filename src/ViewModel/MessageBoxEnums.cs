/*
 * Gives view models their own message box enums: OK, OKCancel or YesNo buttons; None, Information,
 * Question or Error images; and None, OK, Cancel, Yes or No results. Each is a subset of the WPF
 * MessageBox choices.
 */
using GalaSoft.MvvmLight;
using CommonServiceLocator;
using System.Windows;
using DrabeRia.Libs;
using seltevan.Views;
using DrabeRia.JSON;

namespace seltevan.ViewModel
{
    public enum MessageBoxButtonVM
    {
        OK,
        OKCancel,
        YesNo,
    }

    public enum MessageBoxImageVM
    {
        None,
        Information,
        Question,
        Error,
    }

    public enum MessageBoxResultVM
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
    }
}
