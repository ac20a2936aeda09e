/*
 * Exposes fiscal register operations to a host, each taking the DeviceID string that Open returns
 * and forwarding to that device's connection in the pool. A session runs Open, then OpenCheck,
 * then fiscal or non-fiscal lines, then CloseCheck or CancelCheck, and Close at the end. The
 * text_documents set is shared state between OpenCheck, CloseCheck and CancelCheck: it records
 * which devices have a text document open, so closing picks the matching device call. DeviceTest
 * opens a separate connection of its own. Disposing FR disposes the pool.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NLog;

namespace Brivato.Internal
{
    [AddinName("FR")]
    class FR: IDisposable
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public FR() { }

        /// <summary>
        /// Holds the device connections handed out by Open, keyed by DeviceID. Every per-device
        /// method looks up the caller's DeviceID here.
        /// </summary>
        private readonly ConnectionPool devices = new ConnectionPool();
        /// <summary>
        /// Holds the IDs of devices whose current document is a non-fiscal text document. OpenCheck
        /// adds to it, CancelCheck and the cancel step of OpenCheck remove from it, and CloseCheck
        /// both reads it and removes from it.
        /// </summary>
        private readonly HashSet<string> text_documents = new HashSet<string>();

        #region пример
        /// <summary>
        /// Sample methods that show a plain return value, an out parameter and a ref parameter.
        /// </summary>
        [AddinMethod]
        public int Разделить(int делимое, int делитель)
        {
            // Integer division truncates toward zero: 7 and 2 give 3, -7 and 2 give -3. A zero
            // divisor throws DivideByZeroException.
            return делимое / делитель;
        }

        [AddinMethod]
        public void Сложить(int a, int b, out int result)
        {
            result = a + b;
        }

        [AddinMethod]
        public int УвеличитьЗначениеНа(ref int a, int b)
        {
            // Because a is passed by ref, the caller's variable also gets the sum: a = 5 and b = 3
            // leave a at 8 and return 8.
            a += b;
            return a;
        }
        #endregion

        [AddinMethod("GetVersion", "ПолучитьНомерВерсии")]
        public string GetVersion()
        {
            // Reports the version of the assembly that contains FR, in major.minor.build.revision
            // form.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Article mode 2 is required; if switching fails with both SOFTNREP and SOFTPROTOC in the
        /// message, a readable configuration error replaces it.
        /// </summary>
        [AddinMethod("Open", "Подключить", ReturnsTrueOnSuccess = true)]
        public void Open(string connectionString, out string DeviceID)
        {
            try
            {
                // The device comes back set to throw on errors, so a failed mode switch arrives
                // here as an exception and not as a status code.
                var device = open(connectionString);
                if (device.ArticleMode != 2)
                    try
                    {
                        device.SetArticleMode(2);
                    }
                    catch (EkkrOperationErrorException x)
                    {
                        // The connection is not yet in the pool, so it is closed here before the
                        // exception leaves. Without this step nothing else would release it.
                        device.Close();
                        if (x.ContainsMessage("SOFTNREP") && x.ContainsMessage("SOFTPROTOC"))
                            throw new InvalidOperationException("Конфигурация ЭККА не соответствует требованиям. Для работы требуется режим '2' артикульной таблицы");
                        throw;
                    }
                // The device is added to the pool only after the mode check, so a failed open
                // leaves nothing registered.
                DeviceID = devices.Add(device);
            }
            catch (Exception)
            {
                // Covers failures from open itself as well as from the mode switch. The host sees
                // a null DeviceID before the exception propagates.
                DeviceID = null;
                throw;
            }
        }

        /// <summary>
        /// Parses the connection string into port, operator name and password, then opens the
        /// device. Errors are set to throw, and error messages are set to the Never value. Both
        /// Open and DeviceTest use this method.
        /// </summary>
        private static M304ManagerApplication open(string connectionString)
        {
            var cs = new ConnectionString(connectionString);
            var device = new M304ManagerApplication()
            {
                ThrowExceptionsOnError = true,
                ShowErrorMessages = Msgs.Never,
            };
            device.Open(cs.Port, cs.OperatorName, cs.Password);
            return device;
        }

        [AddinMethod("Close", "Отключить", ReturnsTrueOnSuccess = true)]
        public void Close(string DeviceID)
        {
            devices.CloseAndRemove(DeviceID);
        }

        [AddinMethod("PrintXReport", "НапечататьОтчетБезГашения", ReturnsTrueOnSuccess = true)]
        public void PrintXReport(string DeviceID)
        {
            devices[DeviceID].XReport();
        }

        [AddinMethod("PrintZReport", "НапечататьОтчетСГашением", ReturnsTrueOnSuccess = true)]
        public void PrintZReport(string DeviceID)
        {
            devices[DeviceID].ZReport();
        }

        [AddinMethod("CashInOutcome", "НапечататьЧекВнесенияВыемки", ReturnsTrueOnSuccess = true)]
        public void CashInOutcome(string DeviceID, double Amount)
        {
            // The sign picks deposit or withdrawal, so zero has no meaning. Amounts are rounded to
            // kopecks, halves away from zero: 19.99 gives 1999.
            if (Amount == 0)
                throw new ArgumentException("Сумма не может быть нулевой");
            // The double is cast to decimal before multiplying, so 19.99 gives exactly 1999 and
            // not a double product that can fall just below it. Amounts above 21474836.47 make the
            // cast to int throw OverflowException.
            var kopecks = (int)Decimal.Round(100 * (decimal)Math.Abs(Amount), MidpointRounding.AwayFromZero);
            // Only the sign picks the direction: -50.5 withdraws 5050 kopecks, and 50.5 deposits
            // 5050.
            if (Amount > 0)
                devices[DeviceID].MoveCash(cashMove.Внесение, kopecks, null);
            else
                devices[DeviceID].MoveCash(cashMove.Выемка, kopecks, null);
        }

        [AddinMethod("OpenCheck", "ОткрытьЧек", ReturnsTrueOnSuccess = true)]
        public void OpenCheck(
            string DeviceID,
            bool IsFiscalCheck,
            bool IsReturnCheck,
            bool CancelOpenedCheck,
            out int CheckNumber,
            out int SessionNumber)
        {
            // The device is looked up once, and the same connection is used for the cancel, the
            // open and the number reads below.
            var device = devices[DeviceID];
            // отменяем открытый ранее чек
            if (CancelOpenedCheck)
            {
                // Aborts whatever check is open and drops any text-document mark. Without that
                // step, a later CloseCheck could close the new document the wrong way.
                device.AbortCheck();
                text_documents.Remove(DeviceID);
            }
            // There are three outcomes. A fiscal sale check, a fiscal return check, or a text
            // document. IsReturnCheck is ignored for text documents.
            if (IsFiscalCheck)
            {
                if (!IsReturnCheck)
                    device.OpenCheck(null);
                else
                    device.OpenReturnCheck(null);
            }
            else
            {
                device.OpenTextDocument();
                // Recorded so that CloseCheck closes this document with CloseTextDocument and not
                // with a payment close.
                text_documents.Add(DeviceID);
            }

            // Fiscal receipts report the next check number, text documents the next document
            // number.
            CheckNumber = IsFiscalCheck ? device.NextCheckNumber : device.NextDocumentNumber;
            // The session number is always read from NextZNumber, whatever kind of document was
            // opened.
            SessionNumber = device.NextZNumber;
        }

        [AddinMethod("PrintFiscalString", "НапечататьФискСтроку", ReturnsTrueOnSuccess = true)]
        public void PrintFiscalString(
            string DeviceID,
            string Name,
            double Quantity,
            double Price,
            double Sum,
            int Department = 0,
            double НДС = 20)
        {
            // Quantity is not rounded. A quantity of 2 takes the indivisible path below, and 0.5
            // takes the auto path.
            var Qty = (decimal)Quantity;
            // Price, sum and the НДС rate are rounded to two places, halves away from zero: 2.345
            // gives 2.35.
            var RoundedPrice = Decimal.Round((decimal)Price, 2, MidpointRounding.AwayFromZero);
            var RoundedSum = Decimal.Round((decimal)Sum, 2, MidpointRounding.AwayFromZero);
            var Vat = (decimal)НДС;
            // The НДС rate defaults to 20 and is rounded like price and sum. The rounded rate is
            // passed to FiscalLine as the tax argument.
            var Tax = Decimal.Round(Vat, 2, MidpointRounding.AwayFromZero);

            // Whole quantities are sent as indivisible; fractional ones let the device choose.
            if (Qty % 1 == 0)
                devices[DeviceID].FiscalLine(Name, Qty, RoundedPrice, RoundedSum, Tax, null, null, FiscalLineOptions.Indivisible);
            else
                devices[DeviceID].FiscalLine(Name, Qty, RoundedPrice, RoundedSum, Tax, null, null, FiscalLineOptions.Auto);
        }

        [AddinMethod("CloseCheck", "ЗакрытьЧек", ReturnsTrueOnSuccess = true)]
        public void CloseCheck(
            string DeviceID,
            double Cash = 0,
            double PayByCard = 0,
            double PayByCredit = 0)
        {
            // The payment amounts are used only for fiscal checks. A text document is closed
            // without them.
            var device = devices[DeviceID];
            // A text document opened by OpenCheck is closed as one.
            if (text_documents.Contains(DeviceID))
            {
                device.CloseTextDocument(0);
                text_documents.Remove(DeviceID);
            }
            else
                device.CloseCheck((decimal)Cash, (decimal)PayByCard, (decimal)PayByCredit, 0, null);
        }

        [AddinMethod("CancelCheck", "ОтменитьЧек", ReturnsTrueOnSuccess = true)]
        public void CancelCheck(string DeviceID)
        {
            // Aborts the device document first, then clears the mark, so the next CloseCheck
            // treats a new document as fiscal unless OpenCheck marks it again.
            devices[DeviceID].AbortCheck();
            text_documents.Remove(DeviceID);
        }

        #region печать
        [AddinMethod("PrintNonFiscalString", "НапечататьНефискСтроку", ReturnsTrueOnSuccess = true)]
        public void PrintNonFiscalString(string DeviceID, string TextString)
        {
            devices[DeviceID].FreeTextLine(TextString, false, false);
        }

        [AddinMethod("OpenCashDrawer", "ОткрытьДенежныйЯщик", ReturnsTrueOnSuccess = true)]
        public void OpenCashDrawer(string DeviceID)
        {
            devices[DeviceID].OpenCashBox();
        }
        #endregion

        [AddinMethod("DeviceTest", "ТестУстройства")]
        public bool DeviceTest(string ConnectionString, out string AdditionalDescription)
        {
            // Unlike the methods marked ReturnsTrueOnSuccess, this one reports failure through its
            // return value and AdditionalDescription instead of throwing. Any exception becomes
            // false plus its message, including one from a malformed connection string.
            try
            {
                string PrinterSerialNumber;
                // Opens a connection of its own outside the pool and disposes it after reading the
                // serial number.
                using (var device = open(ConnectionString))
                    PrinterSerialNumber = device.GetPrinterSerialNumber();
                AdditionalDescription = "Тест пройден, з/н: " + PrinterSerialNumber;
                return true;
            }
            catch (Exception E)
            {
                AdditionalDescription = E.Message;
                return false;
            }
        }

        [AddinMethod("GetLineLength", "ПолучитьШиринуСтроки", ReturnsTrueOnSuccess = true)]
        public void GetLineLength(string DeviceID, out int LineLength)
        {
            // The width is a constant. DeviceID is not looked up, so this works even for an ID
            // that is not open.
            LineLength = EKKR.Consts.MaxLineLength;
        }

        [AddinMethod("PrintPReportDate", "НапечататьПериодическийОтчетПоДатам", ReturnsTrueOnSuccess = true)]
        public void PrintPReportDate(string DeviceID, DateTime DateBegin, DateTime DateEnd, bool IsShort)
        {
            // The device flag means full report, so it is the inverse of IsShort.
            devices[DeviceID].PeriodicalFiscalReportDateEx(DateBegin, DateEnd, !IsShort);
        }

        [AddinMethod("PrintPReportNumber", "НапечататьПериодическийОтчетПоНомерам", ReturnsTrueOnSuccess = true)]
        public void PrintPReportNumber(string DeviceID, int NumberBegin, int NumberEnd, bool IsShort)
        {
            // Inverts IsShort into the full-report flag, as the report by dates does.
            devices[DeviceID].PeriodicalFiscalReportEx(NumberBegin, NumberEnd, !IsShort);
        }

        [AddinMethod("PrintNullReceipt", "НапечататьНулевойЧек", ReturnsTrueOnSuccess = true)]
        public void PrintNullReceipt(string DeviceID)
        {
            devices[DeviceID].NullCheck();
        }

        [AddinMethod("PrintSoldReport", "НапечататьОтчетОПроданныхТоварах", ReturnsTrueOnSuccess = true)]
        public void PrintSoldReport(string DeviceID)
        {
            devices[DeviceID].ArticleReport();
        }

        /// <summary>
        /// Disposing closes every pooled device connection.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Writes a trace line to the console before closing the pooled connections.
            Console.WriteLine("{0}.Dispose()", GetType());
            devices.Dispose();
        }

    }

    /// <summary>
    /// Values of ShowErrorMessages.
    /// </summary>
    static class Msgs
    {
        /// <summary>
        /// Value passed as ShowErrorMessages when a device is opened.
        /// </summary>
        public const int Never = 0;
    }

    /// <summary>
    /// Directions of MoveCash.
    /// </summary>
    static class cashMove
    {
        /// <summary>
        /// CashInOutcome passes Внесение for positive amounts and Выемка for negative ones.
        /// </summary>
        public const int Внесение = 0;
        public const int Выемка = 1;
    }
}
