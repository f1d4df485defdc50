/*
 * Behavior that clears WS_SYSMENU from a WPF window's style once the window loads, which removes
 * the title-bar system menu and close button. The style is read and written through user32
 * GetWindowLong and SetWindowLong at index GWL_STYLE.
 */
using System;
using System.Runtime.InteropServices;

namespace seltevan.Helper
{
    public class HideCloseButtonOnWindow : System.Windows.Interactivity.Behavior<System.Windows.Window>
    {
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
        }

        protected override void OnDetaching()
        {
            // A newly built delegate removes the earlier handler because delegates compare by
            // target and method.
            this.AssociatedObject.Loaded -= new System.Windows.RoutedEventHandler(this.OnLoaded);
            base.OnDetaching();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // By Loaded the window has an HWND, so Handle is non-zero here.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(AssociatedObject).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
    }
}
