/*
 * Provides a COM-visible class built on M301ManagerApplication. The parameterless constructor
 * allows COM activation, and the other constructor opens the device at once.
 */
using System;
using Brivato.Internal;
using System.Runtime.InteropServices;

namespace Brivato
{
    [ProgId("M304Manager.Application")]
    [Guid("D90F2252-91A4-4C47-9014-3A9CCB0C21F6")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class M304ManagerApplication : M301ManagerApplication
    {
        public M304ManagerApplication()
        {
        }

        public M304ManagerApplication(string portName, string cashierName = null, string ekkaPassword = null)
        {
            // These flags are set before Open, so they already govern how Open reports its errors.
            target.ShowErrorMessages = false;
            target.ThrowExceptionsOnError = true;
            target.Open(portName, cashierName, ekkaPassword);
        }
    }
}
