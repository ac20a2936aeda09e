/*
 * Parameter check that accepts null and any boxed numeric value of zero or more, and rejects every
 * other type. The value's TypeCode picks the exact type to unbox to, so each cast matches the
 * boxed type and cannot throw.
 */
namespace Brivato.Internal.Validation
{
    using System;

    /// <summary>
    /// Требует, чтобы проверяемый параметр был не меньше нуля (0). * см. SupportedTypes
    /// </summary>
    internal class NonNegativeAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // Null passes here, whereas PositiveAttribute rejects it.
            if (value == null) return true;

            switch (Convert.GetTypeCode(value))
            {
                case TypeCode.Byte: return ((byte)value) >= 0;
                case TypeCode.Decimal: return ((decimal)value) >= 0;
                // NaN fails, because NaN >= 0 is false.
                case TypeCode.Double: return ((double)value) >= 0;
                case TypeCode.Int16: return ((short)value) >= 0;
                case TypeCode.Int32: return ((int)value) >= 0;
                case TypeCode.Int64: return ((long)value) >= 0;
                case TypeCode.SByte: return ((sbyte)value) >= 0;
                case TypeCode.Single: return ((float)value) >= 0;
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                // Unsigned types can never be negative, so any such value passes.
                case TypeCode.UInt64: return true;
                default:
                    // Boolean, Char, String, DateTime and other non-numeric values fail.
                    return false;
            }
        }
    }
}
