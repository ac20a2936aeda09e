/*
 * Extensions for serial ports, TCP sockets, sequences and cancellable waits. SetKeepAliveOptions
 * spreads a total idle budget over one idle timeout plus the retransmission count, which is read
 * once from the Windows registry. Errors there are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace Brivato.EKKR
{
    enum SerialPortMode { Disable_DataReceived_Event }

    static class extension_methods
    {
        /// <summary>
        /// Disable_DataReceived_Event: the port raises no DataReceived, since its threshold is never reached.
        /// </summary>
        public static void TurboMode(this System.IO.Ports.SerialPort sp, SerialPortMode mode)
        {
            if (mode == SerialPortMode.Disable_DataReceived_Event)
                sp.ReceivedBytesThreshold = int.MaxValue;
        }

        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region keepalive options
        /// <summary>
        /// Falls back to 5 when the value is missing, or when the key is absent and GetValue
        /// returns null. The value is read once and then cached for the process.
        /// </summary>
        static readonly Lazy<int> _tcpMaxDataRetransmissions_win32 = new Lazy<int>(() =>
            (int)(Microsoft.Win32.Registry
                .GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "TcpMaxDataRetransmissions", 5) ?? 5));

        public static void SetKeepAliveOptions(this TcpClient client, TimeSpan total_idle_time, TimeSpan? inactivity_time = default(Nullable<TimeSpan>))
        {
            try
            {
                Socket socket = client.Client;

                int retransmits = _tcpMaxDataRetransmissions_win32.Value;
                int timeout;
                if (inactivity_time.HasValue)
                    timeout = (int)inactivity_time.Value.TotalMilliseconds;
                else
                    timeout = (int)(total_idle_time.TotalMilliseconds / (retransmits + 1));
                // With 60 s in total, 5 retransmits and no inactivity time, timeout = 60000 / 6 =
                // 10000 ms and interval = (60000 - 10000) / 5 = 10000 ms, so the probes end near
                // the 60 s budget.
                int interval = (int)((total_idle_time.TotalMilliseconds - timeout) / retransmits);

                // Three 32-bit integers in host byte order: keepalive on, the idle time before the
                // first probe, and the gap between probes.
                byte[] opt = new byte[12];
                opt[0] = 1;
                BitConverter.GetBytes(timeout).CopyTo(opt, 4);
                BitConverter.GetBytes(interval).CopyTo(opt, 8);
                socket.IOControl(IOControlCode.KeepAliveValues, opt, null);
            }
            catch (Exception ex)
            {
                logger.Error("socket.IOControl(KeepAliveValues): {0}, {1}", ex.GetType().Name, ex.Message);
            }
        }


        #endregion
        #region linq
        /// <summary>Генератор последовательности элементов из коллекции без первых,
        /// удовлетворяющих условию</summary>
        /// <typeparam name="T">Тип элементов последовательности</typeparam>
        /// <param name="seq">Коллекция</param>
        /// <param name="predicate">Критерий, определяющий, какие первые элементы игнорировать</param>
        /// <param name="onSkipping">Действие, которое будет вызвано для каждого проскоченного элемента</param>
        /// <returns>Генератор последовательности</returns>
        public static IEnumerable<T> SkipWhile<T>(this IEnumerable<T> seq, Func<T, bool> predicate, Action<T> onSkipping)
        {
            bool init = true;
            foreach (T item in seq)
            {
                // Once an item fails the predicate, init stays false and predicate is no longer
                // called. For 0, 0, 1, 0 with x == 0, onSkipping runs twice and 1, 0 are returned.
                // This happens during enumeration, again on each pass.
                if (init && predicate(item))
                {
                    onSkipping(item);
                    continue;
                }
                init = false;
                yield return item;
            }
        }
        #endregion
        #region control Thread.Sleep
        public static void Sleep(this CancellationToken ct, int ms)
        {
            // WaitOne returns true only if the token is cancelled before ms elapses, so a normal
            // timeout returns quietly, and -1 waits until cancellation.
            if (ct.WaitHandle.WaitOne(ms))
                throw new OperationCanceledException();
        }
        #endregion
    }
}
