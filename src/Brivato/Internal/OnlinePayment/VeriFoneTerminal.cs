/*
 * Drives a card terminal on a numbered COM port through a PosKKM device object for purchases,
 * refunds and voids. Each operation goes through call, which creates a new PosKKM under a lock,
 * configures and initializes it, and sets the operation code and key/value fields. It then starts
 * Auth, polls state in wait_while_busy and maps GetResult to a VFTransactionInfo or an exception.
 * The cts field links wait_while_busy to Cancel, which can run on another thread to abort a wait.
 * Open and Close only flip IsOpen, and no connection outlives a call.
 */
using System;
using NLog;

namespace Brivato.Internal.OnlinePayment
{
    internal class VeriFoneTerminal : IPaymentTerminal, IDisposable
    {
        internal static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Expects "COM" followed by a number: "COM3" gives Port 3, "COMx" makes int.Parse throw,
        /// and "com3" fails the prefix check.
        /// </summary>
        public VeriFoneTerminal(string portName)
        {
            if (portName == null) throw new ArgumentNullException("Не задан порт");
            if (!portName.StartsWith("COM")) throw new ArgumentException("Недопустимый порт: " + portName);

            this.Port = int.Parse(portName.Substring(3));
        }

        /// <summary>
        /// Only the config's Port is used; its Type and Bitrate are not read here.
        /// </summary>
        public VeriFoneTerminal(TerminalConfig pt)
            : this(pt.Port)
        {
        }

        public TransactionInfo Purchase(decimal amount)
        {
            Status = "Оплата...";


            // The amount is sent in hundredths, truncated: 12.345 becomes 1234.5 and then "1234".
            return call('S',
                "AMOUNT", ((long)(amount * 100M)).ToString("0"),
                "Currency", "980"
                );
        }

        /// <summary>
        /// wait_while_busy sets this so that Cancel, called from another thread, can reach the
        /// running wait; volatile makes the new value visible to that thread.
        /// </summary>
        volatile System.Threading.CancellationTokenSource cts;

        TransactionInfo call(char oper, params string[] kv_pairs)
        {
            // Arguments alternate key and value, so an odd count is rejected before any device
            // work.
            if (kv_pairs.Length % 2 == 1) throw new ArgumentException();

            const short Init_OK = 0;

            // Locking the instance keeps Purchase, Refund, Void and CheckConnection from using the
            // port at the same time.
            lock (this)
            {

                using (var kkm = new Brivato.Internal.KKM.PosKKM())
                {

                    // checked makes a Port above the short range throw OverflowException instead
                    // of wrapping.
                    kkm.Configure(
                        checked((short)this.Port),
                        false /*logging*/,
                        5000 /*reply timeout*/,
                        120000 /*operation timeout*/
                        );
                    // 45000 ms guard timer, replacing 120000 ms of the operation timeout.
                    kkm.SetGuardTimer(45000);
                    var init = kkm.InitBlock();
                    // Any nonzero InitBlock code stops the call here and is shown in the message.
                    if (init != Init_OK)
                        throw new InvalidOperationException("Ошибка подключения терминала: " + init);

                    kkm.wait_idle();

                    // Clears fields left from any earlier operation before OPER and the pairs are
                    // set.
                    kkm.ResetOperData();

                    logger.Debug("Verifone.OPER = '{0}'", oper);
                    kkm.SetValue("OPER", oper.ToString());

                    for (int x = 0; x < kv_pairs.Length; x += 2)
                    {
                        var key = kv_pairs[x];
                        var val = kv_pairs[x + 1];
                        logger.Debug("Verifone.{0} = {1}", key, val);
                        kkm.SetValue(key, val);
                    }

                    logger.Debug("Verifone.Auth()");
                    var auth = kkm.Auth();
                    // A nonzero Auth return is reported with its code; the wait happens only after
                    // a successful start.
                    if (auth != 0)
                        throw new InvalidOperationException("Ошибка при работы с терминалом: Auth=" + auth);

                    wait_while_busy(kkm);

                    var res = kkm.GetResult();
                    logger.Debug("Verifone.GetResult() = {0}", res);

                    // Only 3 counts as success; 0, 1 and 2 each map to their own message, and any
                    // other value maps to a generic one.
                    switch (res)
                    {
                        case 0:
                            throw new InvalidOperationException("Некорректный ответ от платёжного терминала");
                        case 1:
                            throw new InvalidOperationException("Ошибка выполнения операции на платёжном терминале");
                        case 2:
                            throw new InvalidOperationException("Хост авторизации отклонил операцию");
                        case 3:
                            return new VFTransactionInfo
                            {
                                AuthCode = kkm.GetValue("ACODE"),
                                RRN = kkm.GetValue("RRN"),
                                Receipt = kkm.GetValue("Receipt"),
                                Cheque_No = kkm.GetValue("CHEQUE_NO"),
                                SessionNo = kkm.GetValue("SessionNo"),
                                Amount = kkm.GetValue("AMOUNT")
                            };
                        default:
                            throw new InvalidOperationException("Неизвестный ответ платёжного терминала");
                    }
                }
            }
        }

        /// <summary>
        /// Polls GetState every 50 ms until it returns -2, -1, 0 or 4; any other value keeps the
        /// loop going.
        /// </summary>
        void wait_while_busy(KKM.PosKKM t)
        {
            var _cts = new System.Threading.CancellationTokenSource();
            cts = _cts;

            try
            {
                while (true)
                {
                    var state = t.GetState();
                    switch (state)
                    {
                        case -2:
                        case -1:
                        case 0:
                        case 4:
                            logger.Trace("wait_while_busy: GetState() = {0}", state);
                            return;
                        default:
                            logger.Trace("wait_while_busy: GetState() = {0}", state);
                            break;
                    }

                    // WaitOne both sleeps 50 ms and wakes early if Cancel fires; a cancel aborts
                    // the device operation and throws OperationCanceledException out through call.
                    var canceled = _cts.Token.WaitHandle.WaitOne(50);
                    if (canceled)
                    {
                        logger.Debug("PosKKM.Abort()");
                        t.Abort();
                        throw new OperationCanceledException();
                    }
                }
            }
            finally
            {
                _cts = null;
            }
        }

        public TransactionInfo Refund(decimal amount, string RRN)
        {
            Status = "Возврат...";
            var amntstr = ((long)(amount * 100M)).ToString("0");
            // The RRN pair is sent only when IsNullOrEmptyOrSpaces is false for it; otherwise the
            // refund carries amount and currency alone.
            if (RRN.IsNullOrEmptyOrSpaces())
                return call('R',
                    "AMOUNT", amntstr,
                    "Currency", "980");
            else
                return call('R',
                    "AMOUNT", amntstr,
                    "Currency", "980",
                    "RRN", RRN
                    );
        }

        public event Action<string> StatusChanged;

        string Status
        {
            set { StatusChanged.InvokeIfNotNull(value); }
        }

        /// <summary>
        /// orig must be a VFTransactionInfo, such as one returned by Purchase or Refund, or the
        /// cast throws; its stored Amount and Cheque_No strings are sent back as given.
        /// </summary>
        public TransactionInfo Void(TransactionInfo orig)
        {
            Status = "Отмена операции...";
            var t = (VFTransactionInfo)orig;
            return call('C',
                "AMOUNT", t.Amount,
                "CHEQUE_NO", t.Cheque_No
                );
        }

        /// <summary>
        /// Does nothing when no cancellation source has been set.
        /// </summary>
        public void Cancel()
        {
            logger.Debug("VerifoneTerminal.Cancel");
            var t = cts;
            if (t != null)
                t.Cancel();
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Only the flag changes; each operation opens the device itself.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
        }

        public int Port { get; private set; }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Runs the same configure, init and idle wait as call, then closes without starting an
        /// operation, so success means the terminal answered InitBlock.
        /// </summary>
        public void CheckConnection()
        {
            const short Init_OK = 0;

            lock (this)
            {
                using (var kkm = new Brivato.Internal.KKM.PosKKM())
                {
                    kkm.Configure(
                        checked((short)this.Port),
                        false /*logging*/,
                        5000 /*reply timeout*/,
                        120000 /*operation timeout*/
                        );
                    kkm.SetGuardTimer(45000);
                    var init = kkm.InitBlock();
                    if (init != Init_OK)
                        throw new InvalidOperationException("Ошибка подключения терминала: " + init);

                    kkm.wait_idle();
                    kkm.Close();
                }
            }
        }
    }
}
