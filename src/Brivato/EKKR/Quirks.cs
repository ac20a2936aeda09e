namespace Brivato.EKKR
{
    /// <summary>Дополнительные настройки ЭККР, позволяющие обходить ошибки в прошивках</summary>
    sealed class Quirks
    {
        /// <summary>1-ый стоп-бит в подключении</summary>
        public bool OneStopBit { get; set; }
    }
}
