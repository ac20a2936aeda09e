/*
 * Declares a data-format exception that carries a fixed Russian message.
 */
namespace Brivato.Internal
{
    class BadКСЕФDataException : EkkrDataException
    {
        public BadКСЕФDataException() : base("Недопустимый формат данных КЛЭФ")
        { }
    }
}
