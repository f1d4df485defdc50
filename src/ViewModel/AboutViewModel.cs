/*
 * Offers a command that takes a URL string from the view and asks the operating system to start a
 * process for it.
 */
using System;
using System.Diagnostics;
using GalaSoft.MvvmLight.Command;
using seltevan.Helpers;
using DrabeRia.Libs;

namespace seltevan.ViewModel
{
    public class AboutViewModel : NavigableViewModel
    {     
        public AboutViewModel()
        {
            LaunchCommand = new RelayCommand<string>(ExecuteLaunchCommand);
        }

        public RelayCommand<string> LaunchCommand { get; private set; }

        private void ExecuteLaunchCommand(string url)
        {
            // Any exception from starting the process is caught and dropped, so a bad or
            // unopenable URL never reaches the view.
            try
            {
                Process.Start(new ProcessStartInfo(url));
            }
            catch (Exception)
            {
            }
        }
    }
}
