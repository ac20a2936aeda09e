/*
 * Turns strings into typed values through the CustomConverter base, whose explicit
 * ICustomConverter.Convert boxes each result and whose ResultType reports the target type. The
 * converters handle hexadecimal numbers, a single digit-or-letter code, and a list of tax letters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brivato.EKKR
{
    /// <summary>Конвертер строки, в которой цифры представлены в Hex</summary>
    class FromHexTo<T> : CustomConverter<T>
    {
        static readonly System.Func<string, NumberStyles, T> parse;
        /// <summary>
        /// Looks up a public static Parse(string, NumberStyles) that returns T, once per T, so
        /// FromHexTo&lt;int&gt; works and parses "1F" as 31. A type without such a method throws
        /// here, which surfaces as TypeInitializationException on first use.
        /// </summary>
        static FromHexTo()
        {
            System.Reflection.MethodInfo p = typeof(T).GetMethod("Parse", new System.Type[] { typeof(string), typeof(NumberStyles) });
            if (p == null || !p.IsStatic || !p.IsPublic || p.ReturnType != typeof(T))
                throw new ArgumentException();
            parse = (System.Func<string, NumberStyles, T>)
                Delegate.CreateDelegate(typeof(System.Func<string, NumberStyles, T>), p);
        }

        protected override T Convert(string s)
        {
            return parse(s, System.Globalization.NumberStyles.HexNumber);
        }
    }
    class FuelNABC : CustomConverter<int>
    {
        protected override int Convert(string s)
        {
            // Only the first character is read: '7' gives 7, 'B' gives 11, anything else throws,
            // and an empty string fails on the index.
            char ch = s[0];
            if (char.IsDigit(ch))
                return s[0] - '0';
            if (ch >= 'A' && ch <= 'C')
                return ch - 'A' + 10;
            throw new ArgumentException();
        }
    }
    /// <summary>Конвертер строки с перечислением налогов в массив налогов</summary>
    class TaxConverter : CustomConverter<Brivato.EKKR.Data.Tax[]>
    {
        protected override Brivato.EKKR.Data.Tax[] Convert(string s)
        {
            // Only letters from А to З count, each mapped to its position, so "А, В" gives the
            // values 1 and 3 and drops the other characters.
            return s.Where(delegate(char c) { return c >= 'А' && c <= 'З'; })
                .Select(delegate(char c)
                {
                    return new { c, i = c - 'А' + 1 };
                })
                .Select(a => (Brivato.EKKR.Data.Tax)a.i)
                .ToArray();
        }
    }

    abstract class CustomConverter<TargetType> : Brivato.EKKR.ICustomConverter
    {
        public Type ResultType { get { return typeof(TargetType); } }

        object Brivato.EKKR.ICustomConverter.Convert(string s) { return Convert(s); }

        protected abstract TargetType Convert(string s);
    }
}
