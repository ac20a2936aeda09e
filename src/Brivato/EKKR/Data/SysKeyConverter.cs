/*
 * Maps a field's first character to SysKey, accepting either the control character or its
 * printable form for each state, such as '\x0002' or '2'. Any other character yields Неизвестно,
 * and an empty field throws on s[0].
 */
using System;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Data
{
    class SysKeyConverter : CustomConverter<SysKey>
    {
        protected override SysKey Convert(string s)
        {
            switch(s[0])
            {
                case '\x0000':
                case '0': return SysKey.Отключён;
                case '\x0001':
                case '1': return SysKey.Работа;
                case '\x0002':
                case '2': return SysKey.X;
                case '\x0004':
                case '4': return SysKey.Z;
                case '\x0008':
                case '8': return SysKey.Программирование;

                case '\x000F':
                case '?': return SysKey.Не_задано;
            }
            return SysKey.Неизвестно;
        }
    }
}
