/*
 * Wraps a PosThread worker behind a COM dispatch interface, together with a parameter table and a
 * log file helper. A caller configures PosKKM; Init or InitBlock then calls pos.Open, records a
 * start time and runs pos.Run on its own thread. After that, GetState and GetResult are polled,
 * and values are read or written by parameter name. OperationData maps each parameter name to a
 * Param that carries a protocol tag, a maximum length and a text value. Most PosKKM methods report
 * failure as an integer code and turn any exception into 1.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;


namespace Brivato.Internal.KKM
{
    /// <summary>
    /// Keeps one log file open through a writer; init opens it and done releases it.
    /// </summary>
    internal class Log
    {
        protected object x_cs = new object();
        protected FileStream x_filestream;
        protected String x_lpstrPath;
        protected StreamWriter x_streamwriter;

        public void done()
        {
            if (x_streamwriter != null)
            {
                x_streamwriter.Flush();
                x_streamwriter.Close();
                // Closing the writer also closed the file stream under it.
                x_streamwriter = null;
                x_filestream = null;
            }
            // This branch runs only when a stream was opened with no writer around it, because
            // closing the writer above clears both fields.
            if (x_filestream != null)
            {
                x_filestream.Flush();
                x_filestream.Close();
            }
        }

        public Boolean init()
        {
            // Closes any earlier file, so calling init again does not leave the old stream open.
            done();
            String lpstrDate = System.DateTime.Now.ToString("ddMMyyyyhhmmss");
            // CodeBase is a URI, so this directory string keeps a scheme prefix; Substring(6)
            // below drops the first six characters of the finished path to remove it.
            x_lpstrPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // The name is poskkm209_ followed by digits for day, month, year, hour, minute and
            // second, so two inits in the same second produce the same name, and FileMode.Create
            // overwrites that file.
            x_filestream = new FileStream(String.Format("{0}\\poskkm209_{1}.log", x_lpstrPath, lpstrDate).Substring(6), FileMode.Create);

            x_streamwriter = new StreamWriter(x_filestream, Encoding.ASCII);
            log("Log started!");

            return true;
        }

        /// <summary>
        /// Accepts any message and returns true without using the writer that init opened.
        /// </summary>
        public Boolean log(String lpstrMess)
        {
            return true;
        }
    }
}


namespace Brivato.Internal.KKM
{
    /// <summary>
    /// Holds the exchange parameters keyed by name; each Param pairs a protocol tag with a maximum
    /// length, and every value starts empty.
    /// </summary>
    internal class OperationData
    {
        public System.Collections.Generic.Dictionary<string, Param> parameters;


        public OperationData()
        {
            Dictionary<string, Param> l_params = new System.Collections.Generic.Dictionary<string, Param>();
            // Dictionary.Add throws on a repeated key, so every name listed here must be distinct
            // or construction fails.
            l_params.Add("SessionNo", new Param("00", 6, ""));
            l_params.Add("PAN", new Param("01", 20, ""));
            l_params.Add("CardHolder", new Param("02", 30, ""));
            l_params.Add("OPER", new Param("03", 1, ""));
            l_params.Add("CARD_NAME", new Param("04", 30, ""));
            l_params.Add("AMOUNT", new Param("05", 12, ""));
            l_params.Add("RCODE", new Param("06", 3, ""));
            l_params.Add("ACODE", new Param("07", 9, ""));
            l_params.Add("FLAG", new Param("10", 1, ""));

            l_params.Add("NEW_AMOUNT", new Param("15", 15, ""));
            l_params.Add("CHEQUE_NO", new Param("17", 6, ""));
            l_params.Add("SessionNo_Orig", new Param("18", 6, ""));
            l_params.Add("RRN", new Param("43", 12, ""));
            l_params.Add("KKM_TermName", new Param("49", 8, ""));
            l_params.Add("Term_Id", new Param("50", 8, ""));
            l_params.Add("Merch_Id", new Param("51", 15, ""));
            l_params.Add("Currency", new Param("52", 3, ""));
            l_params.Add("Currency_Name", new Param("53", 23, ""));
            l_params.Add("Sursh_Amt", new Param("54", 12, ""));
            l_params.Add("CountDown_AMT", new Param("55", 12, ""));
            l_params.Add("Bonus_AMT", new Param("56", 12, ""));
            l_params.Add("AUTH_AMT", new Param("57", 12, ""));
            l_params.Add("RRN_2", new Param("58", 12, ""));
            l_params.Add("DATE_TIME_TRANS", new Param("59", 14, ""));
            l_params.Add("EXP_DATE", new Param("60", 4, ""));
            l_params.Add("CHEQUE_CNT", new Param("61", 1, ""));
            l_params.Add("KKM_VER", new Param("62", 20, ""));
            l_params.Add("KKM_INFO", new Param("63", 80, ""));
            l_params.Add("TIME_WAIT_RESULT_OPER", new Param("64", 5, ""));
            l_params.Add("TERM_SERIAL_NO", new Param("65", 20, ""));
            //Блоки
            l_params.Add("PIN_ENTRY", new Param("BLV01", 1, ""));
            l_params.Add("USED_CARD", new Param("BLV02", 1, ""));
            l_params.Add("SIG_CHECK", new Param("BLV03", 1, ""));
            l_params.Add("TERM_TOTAL", new Param("BLV04", 600, ""));
            l_params.Add("APP_ID", new Param("BLV05", 20, ""));
            l_params.Add("APP_LABEL", new Param("BLV06", 20, ""));
            l_params.Add("APP_CRYPTOGRAM", new Param("BLV07", 20, ""));
            l_params.Add("PRN1", new Param("PRN1", 150, ""));
            l_params.Add("PRN2", new Param("PRN2", 150, ""));
            l_params.Add("PRN3", new Param("PRN3", 150, ""));
            l_params.Add("PRN4", new Param("PRN4", 150, ""));
            l_params.Add("PRN5", new Param("PRN5", 150, ""));
            l_params.Add("RVS", new Param("SRVS", 150, ""));
            //Ответ сервера на команду реверсирования
            l_params.Add("SRVSRSP", new Param("SRVSRSP", 150, ""));

            //особый параметр для отрисовки чека ККМ в C# 
            l_params.Add("Receipt", new Param("Receipt", -1, ""));
            parameters = l_params;
        }


        /// <summary>
        /// Clears each value in place and keeps the tags and lengths. This works because Param is a
        /// class, so the object reached through ElementAt is the one stored in the dictionary.
        /// ElementAt walks the dictionary from its start on every call, so the loop does quadratic
        /// work in the number of entries.
        /// </summary>
        public void reset()
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                parameters.ElementAt(i).Value.VALUE = string.Empty;
            }
        }
    }
}


namespace Brivato.Internal.KKM
{
    /// <summary>
    /// TAG and MAX_LEN are fixed at construction while VALUE stays writable; nothing here checks
    /// VALUE against MAX_LEN.
    /// </summary>
    internal class Param
    {
        public readonly int MAX_LEN;
        public readonly string TAG;
        public string VALUE;
        public Param(string TAG, int MAX_LEN, string VALUE)
        {
            this.TAG = TAG;
            this.MAX_LEN = MAX_LEN;
            this.VALUE = VALUE;
        }
    }
}


namespace Brivato.Internal.KKM
{
    /// <summary>
    /// The Guid and the DispId numbers fix the COM identity and the dispatch slots that COM callers
    /// bind to, so changing them breaks existing clients.
    /// </summary>
    [Guid("BFCF6ABC-35ED-4A0F-A4DA-89AD98FE4F11")]
    internal class PosKKM : IDisposable
    {
        protected Thread thread;
        [DispId(12)]
        public int Abort()
        {
            try
            {
                pos.Close();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        [DispId(4)]
        public int Auth()
        {
            return pos.Auth();
        }

        [DispId(9)]
        public int Close()
        {
            try
            {
                pos.Close();
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        [DispId(2)]
        public void Configure(short port, bool logging, int timer2, int timer3)
        {
            // Closes the current worker and aborts its thread before a new PosThread with the
            // given settings replaces it. pos is not null here unless it was set to null from
            // outside, because the field initializer already creates one.
            if (pos != null) Dispose();
            pos = new PosThread(port, logging, timer2, timer3);
        }

        [DispId(11)]
        public void Dispose()
        {
            // The fields are not cleared, so a later Start still finds the old thread and aborts
            // it again.
            if (pos != null) pos.Close();
            if (thread != null) thread.Abort();
        }

        [DispId(6)]
        public int GetResult()
        {
            Int64 result = 0;
            // The 64-bit result is narrowed to int by the cast below.
            pos.GetResult(ref result);
            return (int)result;
        }

        [DispId(15)]
        public int GetResultBlock()
        {
            Int64 result = 0;
            int state = 0;
            // The state that it also reports is discarded; the caller gets only the result code.
            pos.GetResult(ref result, ref state);
            return (int)result;
        }

        [DispId(5)]
        public int GetState()
        {
            return (int)pos.GetState();
        }

        [DispId(7)]
        public String GetValue(String paramName)
        {
            return pos.GetValue(paramName);
        }

        [DispId(3)]
        public int Init()
        {
            // A nonzero code from Open is returned unchanged. Otherwise the start time is recorded
            // before the worker thread is launched, and Start's 0 or 1 is returned.
            int result = 0;
            result = pos.Open();

            if (result == 0)
            {
                pos.SetDateTimeStart();
                result = Start();
                return result;
            }
            return result;
        }

        [DispId(14)]
        public int InitBlock()
        {
            int result = 0;
            result = pos.Open();

            if (result == 0)
            {
                pos.SetDateTimeStart();
                result = Start();

                if (result != 0) return result;

                int state = 0;
                // Polls GetState with no pause until it reads 0. A state of -2 closes the worker
                // and returns -2, and any other state keeps the loop going.
                do
                {
                    state = GetState();
                    if (state == -2)
                    {
                        Close();
                        return state;
                    }
                } while (state != 0);
            }
            return result;
        }


        /// <summary>
        /// A default worker is created at construction so that the methods work before Configure is
        /// called; Configure replaces it.
        /// </summary>
        public PosThread pos = new PosThread(1, false, 120000L, 10000L);

        [DispId(10)]
        public int ResetOperData()
        {
            try
            {
                return pos.ResetOperData();
            }
            catch
            {
                return 1;
            }
        }

        [DispId(13)]
        public void SetGuardTimer(int Timer3)
        {
            // Changes only the third timeout of the current pos; a later Configure call builds a
            // new PosThread from its own timer3 and drops this value.
            pos.x_dwTimeout3 = Timer3;
        }

        [DispId(8)]
        public void SetValue(String paramName, String paramValue)
        {
            pos.SetValue(paramName, paramValue);
        }

        protected int Start()
        {
            try
            {
                // Only one worker thread is kept: any earlier one is aborted before pos.Run starts
                // on a new thread, and any exception along the way returns 1.
                if (thread != null) thread.Abort();
                thread = new Thread(new ThreadStart(pos.Run));
                thread.Start();
                return 0;
            }
            catch
            {
                return 1;
            }
        }
    }
}
