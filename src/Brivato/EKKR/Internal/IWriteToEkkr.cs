namespace Brivato.EKKR.Internal {
    /// <summary>Предоставляет возможность записать значение <typeparamref name="T"/> в ОЗУ ЭККР</summary>
    internal interface IWriteToEkkr<T> {
        /// <summary>
        /// Writes value to the device's memory.
        /// </summary>
        void Write(T value);
    }
}
