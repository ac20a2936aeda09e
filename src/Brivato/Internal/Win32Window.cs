using System;
using System.Windows.Forms;

namespace Brivato.Internal
{
    // Класс для оборачивания любого хендла формы для того чтобы иметь возможность открыть диалоговое окно модально
    class Win32Window : IWin32Window
    {
        public Win32Window(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// Явное преобразование IntPtr в Win32Window
        /// </summary>
        /// <param name="hwnd">Если = 0 то возвращается null</param>
        /// <returns></returns>
        public static explicit operator Win32Window(IntPtr hwnd)
        {
            // A zero handle becomes null, so the result can be passed straight as a dialog owner.
            // ShowDialog(null) then opens without an owner.
            if (hwnd != IntPtr.Zero)
                return new Win32Window(hwnd);
            else
                return null;
        }

        public IntPtr Handle { get; private set; }
    }
}
