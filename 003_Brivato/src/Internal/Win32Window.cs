using System;
using System.Windows.Forms;

namespace Brivato.Internal
{
    internal class Win32Window : IWin32Window
    {
        public Win32Window(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; private set; }
        public static explicit operator Win32Window(IntPtr hwnd)
        {
            // A zero handle becomes null, which makes a dialog shown with it have no owner.
            return hwnd == IntPtr.Zero ? (Win32Window)null : new Win32Window(hwnd);
        }
    }
}
