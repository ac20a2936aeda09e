/*
 * Drives a payment terminal over a serial link as a polled state machine. Run is the worker loop,
 * while the public methods, called from another thread, only change or read the shared state. A
 * caller opens the link, fills request fields with SetValue, starts an operation with Auth, then
 * polls GetResult or GetState and reads reply fields with GetValue. The worker goes through a DC4
 * handshake, a ready reply, and a request with its reply. Before a sale is sent it saves the
 * session number to a file, so an unanswered sale can be reversed right after a timeout or the
 * next time Run starts. Close requests termination and closes the link.
 */
#region Using Directives

using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;


#endregion

namespace Brivato.Internal.KKM
{
    /// <summary>
    /// Caller and worker share these fields. x_state, x_iPosThreadState and the link reference are
    /// guarded by x_cs. x_iOperationStatus, dwTimerStart_3 and the two OperationData objects are
    /// read and written without a lock.
    /// </summary>
    internal class PosThread
    {
        protected bool x_bClose;

        /// <summary>
        /// Chooses which branch of Run handles busy states: true runs the FR_* reversal states,
        /// false the sale states. Run sets it from the session file at start, a timed-out sale
        /// reply sets it, and any reversal reply clears it.
        /// </summary>
        protected bool x_bForcedReversal;

        protected System.IO.FileStream x_filestream;

        /// <summary>
        /// Result of the current operation. It is BUSY while one runs, then HOSTAPPROVE,
        /// HOSTDECLINE or HOSTERROR. GetResult reports it and puts it back to BUSY once the state
        /// is COMPLETE.
        /// </summary>
        protected STATUS x_iOperationStatus;
        protected short x_iPort;
        /// <summary>
        /// Worker lifecycle: UNDEFINED until Run starts, WORKING while Run loops,
        /// REQUESTFORTERMINATE after TerminateProcess, TERMINATED once Run leaves. Auth refuses
        /// work unless it is WORKING.
        /// </summary>
        protected POSTHREAD_STATE x_iPosThreadState;

        protected bool x_isLogging;

        /// <summary>
        /// Guards x_state, x_iPosThreadState and the link reference. __getState may log while
        /// holding it, so x_csLog is taken after x_cs. Add2Log never takes x_cs, so the two locks
        /// are always acquired in that order.
        /// </summary>
        protected object x_cs = new object();

        /// <summary>
        /// Serialises calls into x_log so lines from the caller and the worker thread do not
        /// interleave.
        /// </summary>
        protected object x_csLog = new object();

        /// <summary>
        /// All three limits are in milliseconds. x_dwTimeout1 bounds DC4 retries, and x_dwTimeout2
        /// bounds each wait for a reply. x_dwTimeout3 bounds the whole operation, measured from
        /// dwTimerStart_3. The constructor replaces the defaults of the last two.
        /// </summary>
        protected long x_dwTimeout1 = 5000L;
        protected long x_dwTimeout2 = 120000L;
        public long x_dwTimeout3 = 10000L;
        /// <summary>
        /// Start of the x_dwTimeout3 window; SetDateTimeStart resets it. Example with x_dwTimeout3
        /// = 10000: if Run sees a busy state 10.001 s after Auth, the guard fires and the worker
        /// ends.
        /// </summary>
        protected DateTime dwTimerStart_3 = DateTime.Now;

        /// <summary>
        /// Session number to be reversed. It is read from the session file at start, or taken from
        /// the ready reply when a sale reply times out; empty means nothing to reverse. The
        /// reversal request sends it as SessionNo_Orig.
        /// </summary>
        public string FileSession = "";

        /// <summary>
        /// Backing field for the x_llp property, which wraps each read and write in x_cs.
        /// </summary>
        protected PosLlp X_llp;         // LLP
        protected Log x_log;

        /// <summary>
        /// Fields parsed from the latest terminal packet. ParsePacket resets and refills it, and
        /// GetValue reads it.
        /// </summary>
        public OperationData x_operData_FromPos;
        /// <summary>
        /// Fields of the next request. SetValue fills it and CreatePacket serialises it. Open
        /// replaces it and the reversal path resets it, which drops values set before either.
        /// </summary>
        public OperationData x_operData_IntoPos;

        /// <summary>
        /// Holds a STATE value cast to long. Only __getState and __setState touch it, both under
        /// x_cs.
        /// </summary>
        protected long x_state;             // Состояние

        // File to store/read ForcedReversal sessionNo
        private readonly static string x_lpstrPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "verifone_sessionNo.sno");

        protected System.IO.StreamReader x_streamreader;

        protected System.IO.StreamWriter x_streamwriter;

        public PosThread(short iPort, bool bLogging, long lTimeout2, long lTimeout3)
        {
            // x_log must exist before the __setState call below, because that call logs. Run is
            // not started here. Until it runs, x_iPosThreadState stays UNDEFINED and Auth returns
            // 1. lTimeout2 and lTimeout3 are compared against TotalMilliseconds in Run, so they
            // are milliseconds.
            x_isLogging = bLogging;
            x_iPosThreadState = POSTHREAD_STATE.POSTHREAD_STATE_UNDEFINED;
            x_log = new Log();

            if (x_isLogging)
            {
                x_log.init();
            }

            __setState(STATE.STATE_FR_IDLE);
            x_dwTimeout2 = lTimeout2;
            x_dwTimeout3 = lTimeout3;
            x_iPort = iPort;
            x_iOperationStatus = STATUS.STATUS_BUSY;
            x_operData_FromPos = new OperationData();
            x_operData_IntoPos = new OperationData();
            // Assigned through the property, so the reference is stored under x_cs.
            x_llp = new PosLlp(x_iPort);
        }

        // Получить текущее состояние
        private STATE __getState(bool bLog)
        {
            // Run and the blocking GetResult pass false, so their 50 ms polls write no log lines;
            // the other callers pass true. The log calls run inside x_cs, which is why x_csLog
            // must never be held while waiting for x_cs.
            lock (x_cs)
            {
                if (bLog)
                {
                    Add2Log("in posThread.__getState()");
                }

                STATE res = (STATE)x_state;

                if (bLog)
                {
                    Add2Log("out posThread.__getState()");
                }

                return res;
            }
        }

        // Проверить, запрошено ли завершение потока
        private bool __isTerminated()
        {
            // Only REQUESTFORTERMINATE counts. Run tests this before each poll and after each
            // step, so a request is noticed only once the current step ends. That step may include
            // a wait bounded by x_dwTimeout2 or x_dwTimeout3.
            lock (x_cs)
                return x_iPosThreadState == POSTHREAD_STATE.POSTHREAD_STATE_REQUESTFORTERMINATE;
        }

        // Установить состояние потока
        private void __setPosThreadState(POSTHREAD_STATE state)
        {
            // The log calls sit outside the lock, so x_cs is held only for the assignment.
            Add2Log(string.Format("in posThread.__setPosThreadState({0})", state));
            lock (x_cs)
                x_iPosThreadState = state;
            Add2Log("out posThread.__setPosThreadState()");
        }

        // Установить текущее состояние
        private void __setState(STATE state)
        {
            Add2Log(string.Format("in posThread.__setState({0})", state));
            // The enum is stored as long in x_state and cast back in __getState.
            lock (x_cs)
                x_state = (long)state;
            Add2Log("out posThread.__setState()");
        }

        // Записать сообщение в лог
        public void Add2Log(string lpstrMes)
        {
            // x_isLogging is fixed in the constructor. With logging off, every call only takes and
            // releases x_csLog.
            lock (x_csLog)
            {
                if (x_isLogging)
                {
                    x_log.log(lpstrMes);
                }
            }
        }

        // Передать запрос на авторизацию
        public short Auth()
        {
            // Auth only marks the request; the worker picks up DC4_PREAUTH on its next 50 ms poll.
            // CreatePacket reads the request fields in AUTH, so SetValue calls must come before
            // the worker gets there. A return of 0 means accepted, not approved; the outcome comes
            // from GetResult.
            Add2Log("in posThread.Auth()");
            // Without a running worker nothing would take up the request, so it is refused.
            if (GetPosThreadState() != (int)POSTHREAD_STATE.POSTHREAD_STATE_WORKING) return 1;
            // Status and the x_dwTimeout3 window are reset before the state changes, so the worker
            // never sees the new state paired with the previous result or an expired window.
            x_iOperationStatus = STATUS.STATUS_BUSY;
            SetDateTimeStart();
            __setState(STATE.STATE_DC4_PREAUTH);
            Add2Log("out posThread.Auth()");
            return 0;
        }

        // Закрывает COM-Порт
        public short Close()
        {
            // Logs under the name Stop. TerminateProcess only sets a flag, so two calls have the
            // same effect as one. Close returns without waiting for Run to notice the request, and
            // closes the link right away.
            Add2Log("in posThread.Stop()");
            // The state is read here only so that it is logged.
            __getState(true);
            TerminateProcess();
            TerminateProcess();
            // Open sets the same state. GetState reports it as NOTREADY.
            __setState(STATE.STATE_FR_IDLE);
            x_llp.Close();
            x_iOperationStatus = STATUS.STATUS_BUSY;
            Add2Log("out posThread.Stop()");
            return 0;
        }

        // Сформировать запрос к процессингу
        public string CreatePacket()
        {
            // Fields are written in the dictionary's enumeration order and empty values are
            // skipped. A field becomes TAG=VALUE, except that the TAG Receipt becomes
            // TAG:MAX_LEN=VALUE. Fields are joined by the FS control character 0x1C. The separator
            // test uses the index of the last parameter, not the last field written. Example: A=1
            // followed by an empty last field B yields A=1 and a trailing 0x1C. If every value is
            // empty, the result is an empty string.
            string strData = string.Empty;

            // for all parameters
            for (int iInd = 0; iInd < x_operData_IntoPos.parameters.Count; iInd++)
            {
                // if data of parameter is not empty
                if (x_operData_IntoPos.parameters.ElementAt(iInd).Value.VALUE != string.Empty)
                {
                    // MAX_LEN comes from the parameter definition, not from the length of the
                    // value being sent.
                    if (x_operData_IntoPos.parameters.ElementAt(iInd).Value.TAG != "Receipt")
                    {
                        strData = strData +

                                   string.Format("{0}={1}", x_operData_IntoPos.parameters.ElementAt(iInd).Value.TAG,
                                                 x_operData_IntoPos.parameters.ElementAt(iInd).Value.VALUE);
                        if (iInd != (x_operData_IntoPos.parameters.Count - 1))
                        {
                            strData += "\x1c";
                        }
                    }
                    else
                    {
                        strData = strData +

                                   string.Format("{0}:{1}={2}", x_operData_IntoPos.parameters.ElementAt(iInd).Value.TAG,
                                                 x_operData_IntoPos.parameters.ElementAt(iInd).Value.MAX_LEN,
                                                 x_operData_IntoPos.parameters.ElementAt(iInd).Value.VALUE);
                        if (iInd != (x_operData_IntoPos.parameters.Count - 1))
                        {
                            strData += "\x1c";
                        }
                    }
                }
            }

            return strData;            
        }

        public void Dispose()
        {
            // Releases only the link; it does not request termination of Run.
            x_llp.Dispose();
        }

        // Узнать состояние потока
        public int GetPosThreadState()
        {
            // Returned as int, so callers compare it with (int)POSTHREAD_STATE values, as Auth
            // does.
            lock (x_cs)
                return (int)x_iPosThreadState;
        }

        // Получить результат
        public short GetResult(ref long piRes)
        {
            // Non-blocking: it reports the current status at once, which is BUSY while an
            // operation runs. The result is consumed only when the state is COMPLETE: status goes
            // back to BUSY and the state to FR_IDLE, so a second call returns BUSY. Always returns
            // 0; the outcome is in piRes.
            Add2Log("in posThread.GetResult()");
            // The state is read first: the worker sets the final status before COMPLETE.
            STATE state = __getState(true);
            STATUS res = x_iOperationStatus;

            if (state == STATE.STATE_COMPLETE)
            {
                x_iOperationStatus = STATUS.STATUS_BUSY;
                __setState(STATE.STATE_FR_IDLE);                
            }

            // The STATUS value is cast to int and widened to the long out parameter.
            piRes = (int)res;
            Add2Log(string.Format("out posThread.GetResult(), result={0}", res));
            return 0;
        }

        // Получить состояние и результат работы обработчика порта
        public short GetResult(ref long piRes, ref int piState)
        {
            // Blocks, polling every 50 ms, until the state is STOP, NOTREADY, IDLE, COMPLETE or
            // FR_IDLE, where the worker has nothing in progress. This method has no timeout. It
            // returns only when the worker, through its own limits, or the caller moves the state
            // to one of those values.
            for (;;)
            {
                Thread.Sleep(50);
                STATE state = __getState(false);
                switch (state)
                {
                    case STATE.STATE_STOP:
                        {
                            piRes = (int)x_iOperationStatus;
                            // piState is read a second time instead of reusing state, so a change
                            // made between the two reads shows up here.
                            piState = (int)__getState(false);
                            return 0;
                        }
                    case STATE.STATE_NOTREADY:
                        {
                            piRes = (int)x_iOperationStatus;
                            piState = (int)__getState(false);
                            return 0;
                        }
                    case STATE.STATE_IDLE:
                        {
                            piRes = (int)x_iOperationStatus;
                            piState = (int)__getState(false);
                            return 0;
                        }                    
                    // COMPLETE is consumed as in the other overload: status goes back to BUSY and
                    // the state to FR_IDLE. The other four states are left as they are, so STOP
                    // stays until Auth or Open sets a new state.
                    case STATE.STATE_COMPLETE:
                        {
                            piRes = (int)x_iOperationStatus;
                            piState = (int)__getState(false);
                            x_iOperationStatus = STATUS.STATUS_BUSY;
                            __setState(STATE.STATE_FR_IDLE);
                            return 0;
                        }
                    case STATE.STATE_FR_IDLE:
                        {
                            piRes = (int)x_iOperationStatus;
                            piState = (int)__getState(false);
                            return 0;
                        }
                }
            }
        }

        // Получить состояние работы обработчика порта
        public STATE GetState()
        {
            Add2Log("in posThread.GetState()");
            STATE res = __getState(true);

            // Every state declared at or after STATE_FR_IDLE in the enum is reported as NOTREADY,
            // FR_IDLE included. The mapping therefore depends on the enum's declaration order.
            if (res >= STATE.STATE_FR_IDLE)
            {
                res = STATE.STATE_NOTREADY;
            }

            Add2Log(string.Format("out posThread.GetState(), state={0}", res));
            return res;
        }

        // Получить значение определенного поля
        public string GetValue(string strKey)
        {
            // Reads from the last parsed packet. An unknown key, or any other exception from the
            // lookup, yields an empty string. That result cannot be told apart from a known field
            // that came back empty.
            Add2Log(string.Format("in posThread.GetValue({0})", strKey));

            try
            {
                return x_operData_FromPos.parameters[strKey].VALUE;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Открыть соединение
        public short Open()
        {
            // The state and a fresh request object are set before the link opens, so values given
            // to SetValue before Open are dropped. The return value is whatever the link's Open
            // returns.
            short ret = (short)POSCTRL_ERROR.ERROR_SUCCESS;
            Add2Log("in posThread.Open()");
            __setState(STATE.STATE_FR_IDLE);
            x_operData_IntoPos = new OperationData();
            ret = x_llp.Open();
            Add2Log(string.Format("out posThread.Open(), ret={0}", ret));
            return ret;
        }

        // Расшифровывает строковый массив процессинга в структуру для дальнейшего использования
        protected short ParsePacket(byte[] pBuf)
        {
            // RCPT_LENGTH_MASK pulls the receipt length n out of an RCPT:n= header. PACKET_MASK
            // can then take exactly n characters of receipt text, which may contain 0x1C or = and
            // so cannot be delimited like the other fields.
            const string RCPT_LENGTH_MASK = "RCPT:(?<Receipt_Length>\\d{1,5})=";
            // Matches the whole packet: one field, then any number of fields each preceded by
            // 0x1C. A field is a numeric or named tag, =, and a value whose characters and length
            // the tag fixes. Tags not listed fall to the Unknown group. The *Receipt_Length* token
            // is replaced with a number before the pattern is compiled.
            const string PACKET_MASK = @"^(?<Data>(00=(?<SessionNo>\d{1,6}))|(01=(?<PAN>\d{0,20}))|(02=(?<CardHolder>[^\e=]{0,30}))|(03=(?<OPER>[\?HBVDSCcRAPFfLQqKNEr]{1}))|(04=(?<CARD_NAME>[^\e=]{0,30}))|(05=(?<AMOUNT>\d{0,12}))|(06=(?<RCODE>[^\e=]{0,3}))|(07=(?<ACODE>\d{0,9}))|(10=(?<FLAG>[01]{1}))|(15=(?<NEW_AMOUNT>\d{0,15}))|(17=(?<CHEQUE_NO>\d{0,6}))|(18=(?<SessionNo_Orig>\d{0,6}))|(43=(?<RRN>\d{0,12}))|(49=(?<KKM_TermName>[^\e=]{0,8}))|(50=(?<Term_Id>[^\e=]{0,8}))|(51=(?<Merch_Id>[^\e=]{0,15}))|(52=(?<Currency>\d{0,3}))|(53=(?<Currency_Name>[^\e=]{0,23}))|(54=(?<Sursh_Amt>\d{0,12}))|(55=(?<CountDown_AMT>\d{0,12}))|(56=(?<Bonus_AMT>\d{0,12}))|(57=(?<AUTH_AMT>\d{0,12}))|(58=(?<RRN_2>[^\e=]{0,12}))|(59=(?<DATE_TIME_TRANS>\d{14}))|(60=(?<EXP_DATE>\d{4}))|(61=(?<CHEQUE_CNT>\d{0,1}))|(62=(?<KKM_VER>[^\e=]{0,20}))|(63=(?<KKM_INFO>[^\e=]{0,80}))|(64=(?<TIME_WAIT_RESULT_OPER>\d{0,5}))|(65=(?<TERM_SERIAL_NO>[^\e=]{0,20}))|(BLV01=(?<PIN_ENTRY>[OFN]{1}))|(BLV02=(?<USED_CARD>[YFN]{1}))|(BLV03=(?<SIG_CHECK>[YN]{1}))|(BLV04=(?<TERM_TOTAL>[^\e=]{0,600}))|(BLV05=(?<APP_ID>[^\e=]{0,20}))|(BLV06=(?<APP_LABEL>[^\e=]{0,20}))|(BLV07=(?<APP_CRYPTOGRAM>[^\e=]{0,20}))|(PRN1=(?<PRN1>[^\e=]{0,150}))|(PRN2=(?<PRN2>[^\e=]{0,150}))|(PRN3=(?<PRN3>[^\e=]{0,150}))|(PRN4=(?<PRN4>[^\e=]{0,150}))|(PRN5=(?<PRN5>[^\e=]{0,150}))|(SRVS=(?<SRVS>[^\e=]{0,150}))|(SRVSRSP=(?<SRVSRSP>[^\e=]{0,150}))|((RCPT:(?<Receipt_Length>\d{1,5})=(?<Receipt>[\s\S]{*Receipt_Length*}))|([^\s=]+=(?<Unknown>[^\.=]*))))(\x1C(?<Data>(00=(?<SessionNo>\d{1,6}))|(01=(?<PAN>\d{0,20}))|(02=(?<CardHolder>[^\e=]{0,30}))|(03=(?<OPER>[\?HBVDSCcRAPFfLQqKNEr]{1}))|(04=(?<CARD_NAME>[^\e=]{0,30}))|(05=(?<AMOUNT>\d{0,12}))|(06=(?<RCODE>[^\e=]{0,3}))|(07=(?<ACODE>\d{0,9}))|(10=(?<FLAG>[01]{1}))|(15=(?<NEW_AMOUNT>\d{0,15}))|(17=(?<CHEQUE_NO>\d{0,6}))|(18=(?<SessionNo_Orig>\d{0,6}))|(43=(?<RRN>\d{0,12}))|(49=(?<KKM_TermName>[^\e=]{0,8}))|(50=(?<Term_Id>[^\e=]{0,8}))|(51=(?<Merch_Id>[^\e=]{0,15}))|(52=(?<Currency>\d{0,3}))|(53=(?<Currency_Name>[^\e=]{0,23}))|(54=(?<Sursh_Amt>\d{0,12}))|(55=(?<CountDown_AMT>\d{0,12}))|(56=(?<Bonus_AMT>\d{0,12}))|(57=(?<AUTH_AMT>\d{0,12}))|(58=(?<RRN_2>[^\e=]{0,12}))|(59=(?<DATE_TIME_TRANS>\d{14}))|(60=(?<EXP_DATE>\d{4}))|(61=(?<CHEQUE_CNT>\d{0,1}))|(62=(?<KKM_VER>[^\e=]{0,20}))|(63=(?<KKM_INFO>[^\e=]{0,80}))|(64=(?<TIME_WAIT_RESULT_OPER>\d{0,5}))|(65=(?<TERM_SERIAL_NO>[^\e=]{0,20}))|(BLV01=(?<PIN_ENTRY>[OFN]{1}))|(BLV02=(?<USED_CARD>[YFN]{1}))|(BLV03=(?<SIG_CHECK>[YN]{1}))|(BLV04=(?<TERM_TOTAL>[^\e=]{0,600}))|(BLV05=(?<APP_ID>[^\e=]{0,20}))|(BLV06=(?<APP_LABEL>[^\e=]{0,20}))|(BLV07=(?<APP_CRYPTOGRAM>[^\e=]{0,20}))|(PRN1=(?<PRN1>[^\e=]{0,150}))|(PRN2=(?<PRN2>[^\e=]{0,150}))|(PRN3=(?<PRN3>[^\e=]{0,150}))|(PRN4=(?<PRN4>[^\e=]{0,150}))|(PRN5=(?<PRN5>[^\e=]{0,150}))|(SRVS=(?<SRVS>[^\e=]{0,150}))|(SRVSRSP=(?<SRVSRSP>[^\e=]{0,150}))|((RCPT:(?<Receipt_Length>\d{1,5})=(?<Receipt>[\s\S]{*Receipt_Length*}))|([^\s=]+=(?<Unknown>[^\.=]*))))){0,}$";
            int iRecLength = 0;
            // Replies are decoded with code page 1251, while CreatePacket encodes requests as
            // ASCII.
            string strData = System.Text.Encoding.GetEncoding(1251).GetString(pBuf);
            // The reply fields are reset before matching. A packet that does not match keeps
            // whatever reset() gave them, and the method still returns ERROR_SUCCESS. The callers'
            // checks on OPER and RCODE then decide what happens.
            x_operData_FromPos.reset();
            Add2Log(string.Format("in posThread.ParsePacket({0})", strData));
            
            Regex lrxTemplateRcptLength = new Regex(RCPT_LENGTH_MASK);
            // Without an RCPT header the length stays 0, so the receipt alternative matches only
            // an empty receipt. Example: RCPT:12= gives 12, and the Receipt group takes the next
            // 12 characters. Only the first header counts, and five digits at most always fit in
            // int.
            if (lrxTemplateRcptLength.IsMatch(strData))
            {
                iRecLength = int.Parse(lrxTemplateRcptLength.Match(strData).Groups["Receipt_Length"].Value);
            }


            // Compiled on every call, because the receipt length is part of the pattern.
            Regex lrxTemplate = new Regex(PACKET_MASK.Replace("*Receipt_Length*", iRecLength.ToString()));

            // A group that captures more than once, such as a repeated tag, returns its last
            // capture through Value. A group that never captured returns an empty string.
            if (lrxTemplate.IsMatch(strData))
            {
                // for all parameters
                for (int iInd = 0; iInd < x_operData_FromPos.parameters.Count; iInd++)
                {
                    // Each parameter is filled from the group named after its key. Keys must
                    // therefore equal group names in PACKET_MASK, such as SessionNo, OPER or
                    // RCODE, and a key with no such group gets an empty string. Match runs again
                    // for each key, giving the same result each time.
                    x_operData_FromPos.parameters[x_operData_FromPos.parameters.ElementAt(iInd).Key].VALUE =
                        lrxTemplate.Match(strData).Groups[x_operData_FromPos.parameters.ElementAt(iInd).Key].Value;                   
                }
            }
            Add2Log(string.Format("out posThread.ParsePacket({0})", strData));
            return (short)POSCTRL_ERROR.ERROR_SUCCESS;
        }

        // Read sessionNo from the file
        protected string readFileSessionNo()
        {
            try
            {
                // A missing or unreadable file yields an empty string, which Run treats as no
                // pending reversal.
                return System.IO.File.ReadAllText(x_lpstrPath);
            }
            catch
            {
                return "";
            }
        }

        // Обновить параметры в OperationData
        public short ResetOperData()
        {
            // Replaces the request and reply objects only while the state is FR_IDLE, as after
            // Open, Close or a consumed COMPLETE. In any other state it does nothing and still
            // returns 0.
            if (__getState(true) == STATE.STATE_FR_IDLE)
            {
                x_operData_FromPos = new OperationData();
                x_operData_IntoPos = new OperationData();
            }
            return 0;
        }

        // Функция, реализующая поток для обработки порта
        public void Run()
        {
            // Loops on the calling thread until termination is requested or the x_dwTimeout3 guard
            // fires. Each pass sleeps 50 ms, reads the state and performs at most one step of the
            // current operation.
            Add2Log("start posThread.Run()");
            __setPosThreadState(POSTHREAD_STATE.POSTHREAD_STATE_WORKING);

            // A non-empty file holds a session saved in PREAUTH and never cleared by a reply. The
            // thread then starts a reversal on its own, without Auth: EOT is sent first, then
            // FR_DC4_PREAUTH begins the handshake. This reversal's x_dwTimeout3 window counts from
            // the last SetDateTimeStart call or from construction.
            FileSession = readFileSessionNo();
            x_bForcedReversal = FileSession != string.Empty;
            if (x_bForcedReversal)
            {
                __setState(STATE.STATE_FR_DC4_PREAUTH);
                x_llp.TransmitEOT();
            }
            else
            {
                __setState(STATE.STATE_IDLE);
            }

            while (!__isTerminated())
            {
                Thread.Sleep(50);

                STATE state = __getState(false);
                switch (state)
                {
                    // Resting states: IDLE and FR_IDLE wait for Auth, COMPLETE waits for
                    // GetResult, and STOP is left only when the caller sets a new state.
                    case STATE.STATE_IDLE: break;

                    case STATE.STATE_FR_IDLE: break;

                    case STATE.STATE_COMPLETE: break;

                    case STATE.STATE_STOP:
                        break;
                    default:
                        {
                            short res;
                            DateTime timerStart;

                            if (x_bForcedReversal)
                            {
                                //--------------------------------------------
                                // Forced Reversal
                                //--------------------------------------------
                                if (DateTime.Now.Subtract(dwTimerStart_3).TotalMilliseconds > x_dwTimeout3)
                                {
                                    // The guard is checked on every busy poll, so it also covers
                                    // time spent between steps. When it fires, it sets STOP and
                                    // TERMINATED and leaves Run. Auth then returns 1 until Run is
                                    // started again.
                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                    __setState(STATE.STATE_STOP);
                                    __setPosThreadState(POSTHREAD_STATE.POSTHREAD_STATE_TERMINATED);
                                    return;
                                }
                                switch (state)
                                {
                                    case STATE.STATE_FR_AUTH:
                                        {
                                            string str;
                                            byte[] array;

                                            Add2Log("posThread.Run(), state=AUTH");

                                            // Read again, with logging, in case the caller changed
                                            // the state after this poll read it.
                                            if (__getState(true) == STATE.STATE_FR_AUTH)
                                            {
                                                // FR_PREAUTH built this request: OPER r, the
                                                // terminal's new SessionNo, and the saved session as
                                                // SessionNo_Orig.
                                                str = CreatePacket();

                                                array = System.Text.Encoding.ASCII.GetBytes(str);

                                                if (x_llp.Transmit(array, str.Length + 1) != (int)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    // A failed send ends the reversal with STOP. The
                                                    // session file is kept, so the next start of Run
                                                    // tries again.
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_STOP);
                                                    break;
                                                }

                                                res = (short)POSCTRL_ERROR.ERROR_SUCCESS;
                                                timerStart = DateTime.Now;

                                                do
                                                {
                                                    DateTime now = DateTime.Now;
                                                    // Two limits apply: x_dwTimeout3 from the start of
                                                    // the reversal and x_dwTimeout2 from the send.
                                                    // Example with the defaults: if the request goes out
                                                    // 9 s into a 10 s window, the wait ends after 1 s,
                                                    // not 120 s.
                                                    if (now.Subtract(dwTimerStart_3).TotalMilliseconds > x_dwTimeout3 ||
                                                        now.Subtract(timerStart).TotalMilliseconds > x_dwTimeout2)
                                                    {
                                                        x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                        __setState(STATE.STATE_STOP);
                                                        break;
                                                    }

                                                    // Receive results other than success and EOT keep
                                                    // the loop polling until a limit is reached.
                                                    res = x_llp.Receive();
                                                    if (res == (int)POSCTRL_ERROR.ERROR_SUCCESS)
                                                    {
                                                        if (ParsePacket(x_llp.GetPacket()) == (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                        {
                                                            // The reversal counts as approved only when RCODE is
                                                            // OK, and only then is the session file cleared. An
                                                            // empty RCODE or any other code leaves the file as
                                                            // it is.
                                                            if (x_operData_FromPos.parameters["RCODE"].VALUE.Length == 0)
                                                            {
                                                                x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                            }
                                                            else if (x_operData_FromPos.parameters["RCODE"].VALUE == "OK")
                                                            {
                                                                x_iOperationStatus = STATUS.STATUS_HOSTAPPROVE;
                                                                writeFileSessionNo("");
                                                                FileSession = "";
                                                            }
                                                            else
                                                            {
                                                                x_iOperationStatus = STATUS.STATUS_HOSTDECLINE;
                                                            }

                                                            // Any answer ends the reversal in this run, so the next
                                                            // Auth runs as a sale; the file keeps an unreversed
                                                            // session until that sale saves its own.
                                                            x_bForcedReversal = false;
                                                            x_llp.TransmitACK();
                                                            __setState(STATE.STATE_IDLE);
                                                        }

                                                        // Any successful receive ends the wait, whether or
                                                        // not parsing succeeds.
                                                        break;
                                                    }
                                                } while (res != (int)POSCTRL_ERROR.ERROR_EOT);

                                                // A timeout break leaves res at an earlier value
                                                // that is not EOT, so this branch runs only when the
                                                // terminal answers EOT.
                                                if (res == (int)POSCTRL_ERROR.ERROR_EOT)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_STOP);
                                                }

                                                Add2Log("posThread.Run(), end of state=FR_AUTH");
                                            }
                                            break;
                                        }
                                    case STATE.STATE_FR_DC4_PREAUTH:
                                        {
                                            Add2Log("posThread.Run(), state=DC4_FR_PREAUTH");
                                            res = (short)POSCTRL_ERROR.ERROR_SUCCESS;
                                            res = x_llp.Reset();
                                            bool bDone = false;

                                            timerStart = DateTime.Now;
                                            do
                                            {
                                                // x_dwTimeout1 (5000 ms by default) limits how long
                                                // DC4 is retried while the terminal answers EOT. On
                                                // timeout EOT is sent and the state is left
                                                // unchanged.
                                                if (DateTime.Now.Subtract(timerStart).TotalMilliseconds >
                                                    x_dwTimeout1)
                                                {
                                                    res = x_llp.TransmitEOT();
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    bDone = true;
                                                    break;
                                                }

                                                // DC4 is retried as long as the terminal answers
                                                // EOT. Success moves on to waiting for the ready
                                                // reply. Any other result leaves the loop with bDone
                                                // false.
                                                res = x_llp.TransmitDC4();
                                                if (res == (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_BUSY;
                                                    __setState(STATE.STATE_FR_PREAUTH);
                                                    bDone = true;
                                                    break;
                                                }
                                            } while (res == (short)POSCTRL_ERROR.ERROR_EOT);
                                            // Reached on a result other than success or EOT: EOT
                                            // is sent and HOSTERROR is set, with the state
                                            // unchanged. The next poll therefore starts the DC4
                                            // exchange again, until the x_dwTimeout3 guard ends
                                            // the worker.
                                            if (!bDone)
                                            {
                                                res = x_llp.TransmitEOT();
                                                x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                            }
                                            Add2Log("posThread.Run(), end of state=DC4_FR_PREAUTH");
                                            break;
                                        }
                                    case STATE.STATE_FR_PREAUTH:
                                        {
                                            Add2Log("posThread.Run(), state=FR_PREAUTH");
                                            res = (short)POSCTRL_ERROR.ERROR_SUCCESS;
                                            bool bTimeout = false;

                                            // Waits for the terminal's first packet after DC4. If
                                            // a limit is reached, STOP is set and nothing is
                                            // parsed.
                                            timerStart = DateTime.Now;
                                            do
                                            {
                                                DateTime now = DateTime.Now;
                                                if (now.Subtract(dwTimerStart_3).TotalMilliseconds > x_dwTimeout3 ||
                                                    now.Subtract(timerStart).TotalMilliseconds > x_dwTimeout2)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_STOP);
                                                    bTimeout = true;
                                                    break;
                                                }

                                                res = x_llp.Receive();
                                            } while (res != (short)POSCTRL_ERROR.ERROR_SUCCESS);
                                            //--------------------------------------------
                                            if (!bTimeout)
                                            {
                                                if (ParsePacket(x_llp.GetPacket()) == (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    // OPER "?" marks the terminal's ready reply.
                                                    // Anything else stops the reversal with a host error,
                                                    // and no reversal request is sent.
                                                    if (x_operData_FromPos.parameters["OPER"].VALUE != "?")
                                                    {
                                                        x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                        __setState(STATE.STATE_STOP);
                                                        x_llp.TransmitACK();
                                                        break;
                                                    }

                                                    x_operData_IntoPos.reset();
                                                    // The reversal pairs the session number from this
                                                    // ready reply with the saved one in SessionNo_Orig.
                                                    x_operData_IntoPos.parameters["SessionNo"].VALUE =
                                                        x_operData_FromPos.parameters["SessionNo"].VALUE;
                                                    x_operData_IntoPos.parameters["SessionNo_Orig"].VALUE = FileSession;
                                                    x_operData_IntoPos.parameters["OPER"].VALUE = "r";

                                                    // ACK confirms the ready reply. The request goes out
                                                    // when the next poll runs FR_AUTH.
                                                    x_llp.TransmitACK();
                                                    x_iOperationStatus = STATUS.STATUS_BUSY;
                                                    __setState(STATE.STATE_FR_AUTH);
                                                }
                                                else
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                }
                                            }

                                            Add2Log("posThread.Run(), end of state=FR_PREAUTH");
                                            break;
                                        }

                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                //--------------------------------------------
                                // Main Transaction
                                //--------------------------------------------
                                if (DateTime.Now.Subtract(dwTimerStart_3).TotalMilliseconds > x_dwTimeout3)
                                {
                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                    __setState(STATE.STATE_STOP);
                                    __setPosThreadState(POSTHREAD_STATE.POSTHREAD_STATE_TERMINATED);
                                    return;
                                }
                                switch (state)
                                {
                                    case STATE.STATE_COMPLETE:
                                        break;

                                    case STATE.STATE_DC4_PREAUTH:
                                        {
                                            // Same DC4 handshake as FR_DC4_PREAUTH, but success
                                            // leads to PREAUTH. A failure leaves the state at
                                            // DC4_PREAUTH for the next poll.
                                            Add2Log("posThread.Run(), state=DC4_PREAUTH");
                                            res = (short)POSCTRL_ERROR.ERROR_SUCCESS;

                                            res = x_llp.Reset();
                                            bool bDone = false;

                                            timerStart = DateTime.Now;
                                            do
                                            {
                                                if (DateTime.Now.Subtract(timerStart).TotalMilliseconds >
                                                    x_dwTimeout1)
                                                {
                                                    res = x_llp.TransmitEOT();
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    bDone = true;
                                                    break;
                                                }

                                                res = x_llp.TransmitDC4();
                                                if (res == (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_BUSY;
                                                    __setState(STATE.STATE_PREAUTH);
                                                    bDone = true;
                                                    break;
                                                }
                                            } while (res == (short)POSCTRL_ERROR.ERROR_EOT);
                                            if (!bDone)
                                            {
                                                res = x_llp.TransmitEOT();
                                                x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                            }
                                            Add2Log("posThread.Run(), end of state=DC4_PREAUTH");
                                            break;
                                        }
                                    case STATE.STATE_PREAUTH:
                                        {
                                            Add2Log("posThread.Run(), state=PREAUTH");
                                            res = (short)POSCTRL_ERROR.ERROR_SUCCESS;
                                            bool bTimeout = false;

                                            // Unlike the reversal path, errors here return to IDLE
                                            // rather than STOP, so a new Auth can start at once.
                                            timerStart = DateTime.Now;
                                            do
                                            {
                                                DateTime now = DateTime.Now;
                                                if (now.Subtract(dwTimerStart_3).TotalMilliseconds > x_dwTimeout3 ||
                                                    now.Subtract(timerStart).TotalMilliseconds > x_dwTimeout2)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_IDLE);
                                                    bTimeout = true;
                                                    break;
                                                }

                                                res = x_llp.Receive();
                                            } while (res != (short)POSCTRL_ERROR.ERROR_SUCCESS);

                                            if (!bTimeout)
                                            {
                                                if (ParsePacket(x_llp.GetPacket()) == (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    // A non-"?" OPER, an empty one included, ends the
                                                    // operation with an error; the sale request is not
                                                    // sent and no session is saved.
                                                    if (x_operData_FromPos.parameters["OPER"].VALUE != "?")
                                                    {
                                                        x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                        __setState(STATE.STATE_IDLE);
                                                        x_llp.TransmitACK();
                                                        break;
                                                    }

                                                    // The request reuses the terminal's session number;
                                                    // the caller does not set SessionNo.
                                                    x_operData_IntoPos.parameters["SessionNo"].VALUE =
                                                        x_operData_FromPos.parameters["SessionNo"].VALUE;

                                                    // The session is saved before the ACK and before the
                                                    // request is sent. If the process stops after this
                                                    // point, the next start of Run reverses it. Example:
                                                    // a ready reply with SessionNo 42 writes 42, and a
                                                    // final approve or decline reply later writes an
                                                    // empty string.
                                                    writeFileSessionNo(x_operData_IntoPos.parameters["SessionNo"].VALUE);

                                                    x_llp.TransmitACK();
                                                }
                                                else
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_IDLE);
                                                    break;
                                                }


                                                x_iOperationStatus = STATUS.STATUS_BUSY;
                                                __setState(STATE.STATE_AUTH);
                                            }
                                            Add2Log("posThread.Run(), end of state=PREAUTH");
                                            break;
                                        }
                                    case STATE.STATE_AUTH:
                                        {
                                            Add2Log("posThread.Run(), state=AUTH");

                                            // Read again, with logging, in case the caller changed
                                            // the state after this poll read it.
                                            if (__getState(true) == STATE.STATE_AUTH)
                                            {
                                                string str = CreatePacket();

                                                byte[] array = System.Text.Encoding.ASCII.GetBytes(str);

                                                res = x_llp.Transmit(array, str.Length + 1);

                                                // Right after the send, an OPER outside the set
                                                // HDSRPcfBVFCA clears the saved session, so only
                                                // these operations keep it for a reversal.
                                                // string.Contains tests for a substring, so an empty
                                                // OPER counts as inside the set and keeps the file.
                                                if (!"HDSRPcfBVFCA".Contains(x_operData_IntoPos.parameters["OPER"].VALUE))
                                                    writeFileSessionNo("");

                                                // A failed send returns to IDLE and skips the wait.
                                                // The link is not closed on this path.
                                                if (res != (int)POSCTRL_ERROR.ERROR_SUCCESS)
                                                {
                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                    __setState(STATE.STATE_IDLE);
                                                }
                                                else
                                                {
                                                    timerStart = DateTime.Now;

                                                    do
                                                    {
                                                        DateTime now = DateTime.Now;
                                                        if (now.Subtract(dwTimerStart_3).TotalMilliseconds >
                                                            x_dwTimeout3 ||
                                                            now.Subtract(timerStart).TotalMilliseconds > x_dwTimeout2)
                                                        {
                                                            // A timeout after sending switches the thread to the
                                                            // reversal path right away, using the session number
                                                            // from the ready reply. The file still holds that
                                                            // session in case the process stops too. The reversal
                                                            // gets its own guard time, as it does at start.
                                                            x_bForcedReversal = true;
                                                            FileSession =
                                                                x_operData_FromPos.parameters["SessionNo"].VALUE;
                                                            x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                            SetDateTimeStart();
                                                            __setState(STATE.STATE_FR_DC4_PREAUTH);
                                                            break;
                                                        }

                                                        res = x_llp.Receive();
                                                        if (res == (int)POSCTRL_ERROR.ERROR_SUCCESS)
                                                        {
                                                            if (
                                                                ParsePacket(x_llp.GetPacket()) ==
                                                                (short)POSCTRL_ERROR.ERROR_SUCCESS)
                                                            {
                                                                // An empty RCODE is a host error and keeps the
                                                                // session file. Any non-empty code is a final answer
                                                                // and clears the file.
                                                                if (x_operData_FromPos.parameters["RCODE"].VALUE
                                                                    .Length == 0)
                                                                {
                                                                    x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                                }
                                                                else
                                                                {
                                                                    // These codes count as approval; every other
                                                                    // non-empty code is a decline. Example: RCODE 00
                                                                    // gives HOSTAPPROVE, and 05 gives HOSTDECLINE.
                                                                    if (x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "000" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "OFF" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "00" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "08" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "11" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "Y1" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "Y2" ||
                                                                        x_operData_FromPos.parameters["RCODE"].VALUE ==
                                                                        "Y3")
                                                                    {
                                                                        x_iOperationStatus = STATUS.STATUS_HOSTAPPROVE;
                                                                    }
                                                                    else
                                                                    {
                                                                        x_iOperationStatus = STATUS.STATUS_HOSTDECLINE;
                                                                    }

                                                                    writeFileSessionNo(string.Empty);
                                                                }

                                                                x_llp.TransmitACK();
                                                                // COMPLETE holds the result until GetResult consumes
                                                                // it. GetState meanwhile reports it according to the
                                                                // enum order check.
                                                                __setState(STATE.STATE_COMPLETE);
                                                            }
                                                            else
                                                            {
                                                                __setState(STATE.STATE_IDLE);
                                                            }

                                                            break;
                                                        }
                                                    } while (res != (int)POSCTRL_ERROR.ERROR_EOT);

                                                    // Only a terminal EOT reaches here. The session file
                                                    // stays, so a later start of Run reverses it, unless
                                                    // the next sale's PREAUTH overwrites it first.
                                                    if (res == (int)POSCTRL_ERROR.ERROR_EOT)
                                                    {
                                                        x_iOperationStatus = STATUS.STATUS_HOSTERROR;
                                                        __setState(STATE.STATE_IDLE);
                                                    }

                                                    Add2Log("posThread.Run(), end of state=AUTH");

                                                    // The link is closed after every sale attempt that
                                                    // was sent, whatever the result; before a reversal only
                                                    // EOT is sent, and the link stays open for it.
                                                    res = x_bForcedReversal ? x_llp.TransmitEOT() : x_llp.Close();
                                                }
                                            }

                                            break;
                                        }
                                    default:
                                        break;
                                }
                            }
                            //--------------------------------------------

                            break;
                        }
                }

                if (__isTerminated())
                {
                    break;
                }
            }

            // Reached after a termination request. The guard paths set TERMINATED themselves and
            // return before this point.
            __setPosThreadState(POSTHREAD_STATE.POSTHREAD_STATE_TERMINATED);
        }

        // Установить время начала отправки запроса
        public void SetDateTimeStart()
        {
            // Public, so the caller can restart the x_dwTimeout3 window. Auth and the switch to a
            // reversal call it as well.
            dwTimerStart_3 = DateTime.Now;
        }

        // Установить значение определенного поля
        public void SetValue(string strKey, string strValue)
        {
            // Writes into the request that CreatePacket serialises. An unknown key is ignored
            // without notice, so a misspelt key leaves the field out of the packet.
            Add2Log(string.Format("in posThread.SetValue({0},{1})", strKey, strValue));

            try
            {
                x_operData_IntoPos.parameters[strKey].VALUE = strValue;
            }
            catch
            {
                // ignored
            }
        }

        // Завершает поток для обработки порта
        public void TerminateProcess()
        {
            // Only sets the flag under x_cs. Run notices it between steps and sets TERMINATED on
            // its way out. If Run is started again, it overwrites the flag with WORKING.
            Add2Log("in posThread.TerminateProcess()");
            lock (x_cs)
                x_iPosThreadState = POSTHREAD_STATE.POSTHREAD_STATE_REQUESTFORTERMINATE;
            Add2Log("out posThread.TerminateProcess()");
        }

        // Writes current SessinNo to a file
        protected void writeFileSessionNo(string sessionNo)
        {
            // Writing an empty string clears the pending session. Failures are swallowed, so a
            // failed write leaves whatever the file held, and Run acts on that at its next start.
            try
            {
                System.IO.File.WriteAllText(x_lpstrPath, sessionNo);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Every use of the link goes through this property, so each access briefly takes x_cs. The
        /// lock covers only fetching the reference, not the call made on the link.
        /// </summary>
        protected PosLlp x_llp
        {
            get { lock (this.x_cs) return this.X_llp; }
            set { lock (this.x_cs) this.X_llp = value; }
        }
    }
}
