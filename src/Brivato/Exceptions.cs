/*
 * These are the exception types for the device protocol layer. EkkrException is the root. Link
 * failures (CRC, timeout, disconnected, lost) derive from EkkrConnectionException, and failed
 * commands derive from EkkrOperationErrorException. EkkrDataException stands apart for corrupted
 * data, and DebugException derives straight from Exception. Every type offers the serialization
 * constructor, and most also offer the usual empty, message and message-plus-inner forms.
 * EkkrOperationErrorException carries the request text and the response list, can build its
 * message from the error responses, and puts both in front of the base text in ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivato.EKKR;

namespace Brivato
{
    [Serializable]
    public class EkkrException : Exception
    {
        /// <summary>
        /// The setter is internal, so only this assembly can attach raw bytes. No constructor here
        /// sets them, so RawData stays null until code assigns it.
        /// </summary>
        public byte[] RawData { get; internal set; }
        public EkkrException() { }

        public EkkrException(string message) : base(message) { }

        public EkkrException(string message, Exception inner) : base(message, inner) { }

        protected EkkrException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

    [Serializable]
    public class EkkrConnectionException : EkkrException
    {
        /// <summary>
        /// No constructor fills this in. It stays null unless the caller assigns it after
        /// construction.
        /// </summary>
        public string EkkrCommand { get; set; }
        public EkkrConnectionException() : base("Ошибка связи с ЭККР") { }

        public EkkrConnectionException(string message) : base(message) { }

        /// <summary>
        /// A null message is swapped for the default link-error text here. The one-argument
        /// overload does not do this and passes null on unchanged.
        /// </summary>
        public EkkrConnectionException(string message, Exception inner) : base(message ?? "Ошибка связи с ЭККР", inner) { }

        protected EkkrConnectionException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class EkkrCrcException : EkkrConnectionException
    {
        /// <summary>
        /// This chains through this type's own one-argument constructor, so the default CRC text
        /// goes up the chain as an ordinary message.
        /// </summary>
        public EkkrCrcException() : this("Получен некорректный пакет, ошибка CRC") { }

        public EkkrCrcException(string message) : base(message) { }

        public EkkrCrcException(string message, Exception inner) : base(message, inner) { }

        protected EkkrCrcException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class EkkrOperationTimeoutException : EkkrConnectionException
    {
        public EkkrOperationTimeoutException() : base("Время ожидания завершения операции истекло") { }

        public EkkrOperationTimeoutException(string message) : base(message) { }

        public EkkrOperationTimeoutException(string message, Exception inner) : base(message, inner) { }

        protected EkkrOperationTimeoutException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// This overload uses a fixed timeout text and keeps the cause as InnerException. A call
        /// with a string argument binds to the message overload instead.
        /// </summary>
        public EkkrOperationTimeoutException(System.Exception inner)
            : base("Таймаут выполнения команды", inner) { }
    }

    [Serializable]
    public class EkkrDisconnectedException : EkkrConnectionException
    {
        /// <summary>
        /// This uses the same default text as EkkrConnectionLostException, so the two can be told
        /// apart only by their type.
        /// </summary>
        public EkkrDisconnectedException() : base("Нет связи с ЭККР") { }

        public EkkrDisconnectedException(string message) : base(message) { }

        public EkkrDisconnectedException(string message, Exception inner) : base(message, inner) { }

        protected EkkrDisconnectedException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class EkkrConnectionLostException : EkkrConnectionException
    {
        public EkkrConnectionLostException() : base("Нет связи с ЭККР") { }

        public EkkrConnectionLostException(string message) : base(message) { }

        public EkkrConnectionLostException(string message, Exception inner) : base(message, inner) { }

        protected EkkrConnectionLostException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class EkkrOperationErrorException : EkkrException
    {
        public EkkrOperationErrorException() { }

        public EkkrOperationErrorException(string message) : base(message) { }

        public EkkrOperationErrorException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Copies only Request and Response from the given exception. It is not kept as
        /// InnerException.
        /// </summary>
        public EkkrOperationErrorException(string message, EkkrOperationErrorException @base) : base(message) { Request = @base.Request; Response = @base.Response; }

        /// <summary>
        /// The message is used exactly as given. Unlike the (request, response) overload, no text
        /// is built from the response.
        /// </summary>
        public EkkrOperationErrorException(string message, string cmd, ResponseMessageList response) : base(message)
        {
            Request = cmd;
            Response = response;
        }

        /// <summary>
        /// FormatMessage is static and reads only its arguments, so it can run in the base call
        /// before Request and Response are assigned.
        /// </summary>
        public EkkrOperationErrorException(string request, ResponseMessageList response) : base(FormatMessage(request, response))
        {
            Request = request;
            Response = response;
        }
        /// <summary>
        /// Builds the message from the error responses. Errors other than SOFTPAPER come first and
        /// SOFTPAPER is listed last. Non-error responses are left out.
        /// </summary>
        private static string FormatMessage(string request, ResponseMessageList response)
        {
            // When there is neither a request nor a response, there is nothing to list, so a
            // generic operation-failure text is used.
            if (request == null && response == null)
                return "Ошибка при выполнении операции с ЭККР";

            IEnumerable<string> errs;
            if (response != null)
            {
                // ToString(false, true) gives each error's description without its code. For
                // example, responses of READY, an error E and SOFTPAPER produce the description of
                // E followed by that of SOFTPAPER, and READY is skipped.
                errs = from r in response where r.IsError && r.Text != "SOFTPAPER" select r.ToString(false, true);
                IEnumerable<string> warns = from r in response where r.IsError && r.Text == "SOFTPAPER" select r.ToString(false, true);
                IEnumerable<string> merged = errs.Concat(warns);
                string messages = merged.Join(", ");
                // Only the first 4 characters of the request, the command code, go into the
                // message. Requests shorter than 4 characters are shown without a code.
                if (request != null && request.Length >= 4)
                    return string.Format("Ошибка при обработке команды '{0}': {1}", request.Substring(0, 4), messages);
                // If the response list holds no errors, messages is empty and the text ends right
                // after the colon.
                return string.Format("Ошибка при обработке команды: {0}", messages);
            }
            // The response is null here, so only the command code, if there is one, can be named.
            if (request != null && request.Length >= 4)
                return string.Format("Ошибка при обработке команды '{0}'", request.Substring(0, 4));
            return "Ошибка при обработке команды";
        }

        protected EkkrOperationErrorException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        /// <summary>Команда, по которой возникла ошибка</summary>
        public string Request { get; private set; }
        /// <summary>Ответ на команду, по которой возникла ошибка</summary>
        public ResponseMessageList Response { get; private set; }

        public override string ToString()
        {
            // Request and Response are formatted directly. A null value prints as empty text, and
            // the base ToString adds the type, message and stack trace after a blank line.
            return string.Format("Запрос: {0}\r\nОтвет: {1}\r\n\r\n{2}",
                Request, Response, base.ToString());
        }

        /// <summary>
        /// Returns false when no response is attached.
        /// </summary>
        internal bool ContainsMessage(string msg)
        {
            return Response != null && Response.ContainsMessage(msg);
        }
    }

    [Serializable]
    public class EkkrOperationBadPasswordException : EkkrOperationErrorException
    {
        public EkkrOperationBadPasswordException() { }

        public EkkrOperationBadPasswordException(string message) : base(message) { }

        public EkkrOperationBadPasswordException(string message, Exception inner) : base(message, inner) { }

        protected EkkrOperationBadPasswordException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
    [Serializable]
    public class InvalidCurrencyException : EkkrOperationErrorException
    {
        /// <summary>
        /// The message is fixed and does not depend on the response, which is still kept in
        /// Response for inspection.
        /// </summary>
        public InvalidCurrencyException(string cmd, ResponseMessageList response)
            : base("Валюта не запрограммирована в РРО", cmd, response)
        { }

        protected InvalidCurrencyException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class EkkrDataException : EkkrException
    {
        /// <summary>
        /// The parameterless form gives a default text about corrupted device data. The other
        /// overloads take the caller's message.
        /// </summary>
        public EkkrDataException() : base("Данные ЭККР повреждены") { }

        public EkkrDataException(string message) : base(message) { }

        public EkkrDataException(string message, Exception inner) : base(message, inner) { }

        protected EkkrDataException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class DebugException : Exception
    {
        /// <summary>
        /// This type derives from Exception and not from EkkrException, so handlers that catch
        /// EkkrException do not catch it.
        /// </summary>
        public DebugException() { }

        public DebugException(string message) : base(message) { }

        public DebugException(string message, Exception inner) : base(message, inner) { }

        protected DebugException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
