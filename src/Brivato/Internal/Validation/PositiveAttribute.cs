/*
 * Parameter check that accepts only boxed numeric values strictly above zero. The value's TypeCode
 * selects the exact unboxing cast, and any non-numeric type is rejected.
 */
namespace Brivato.Internal.Validation
{
    using System;

    /// <summary>
    /// Требует, чтобы проверяемый параметр был больше нуля (0). * см. SupportedTypes
    /// </summary>
    internal class PositiveAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // For null, Convert.GetTypeCode returns TypeCode.Empty, which reaches default and
            // yields false.
            switch (Convert.GetTypeCode(value))
            {
                case TypeCode.Byte: return ((byte)value) > 0;
                case TypeCode.Decimal: return ((decimal)value) > 0;
                // The smallest positive double, double.Epsilon, passes, while NaN and 0.0 fail.
                case TypeCode.Double: return ((double)value) > 0;
                case TypeCode.Int16: return ((short)value) > 0;
                case TypeCode.Int32: return ((int)value) > 0;
                case TypeCode.Int64: return ((long)value) > 0;
                case TypeCode.SByte: return ((sbyte)value) > 0;
                case TypeCode.Single: return ((float)value) > 0;
                case TypeCode.UInt16: return ((ushort)value) > 0;
                case TypeCode.UInt32: return ((uint)value) > 0;
                case TypeCode.UInt64: return ((ulong)value) > 0;
                default:
                    // Strings, Boolean, Char and DateTime land here and are invalid even when they
                    // look numeric, so "5" fails.
                    return false;
            }
        }
    }
}
