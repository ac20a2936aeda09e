/*
 * Attributes that describe where data sits in a response string. FieldsAttribute covers a run of
 * equal-length numbered items as one block. TailAttribute supplies a getter that returns
 * everything from a fixed offset to the end.
 */
using System;

namespace Brivato.EKKR
{
    class FieldsAttribute : FieldAttribute
    {
        /// <summary>Индекс первого элемента</summary>
        public readonly int FirstNumber;
        /// <summary>Индекс последнего элемента</summary>
        public readonly int LastNumber;
        /// <summary>Длина элемента (в байтах)</summary>
        public readonly int ItemLength;

        /// <summary>
        /// Items 3 to 5 with an item length of 2 give a base length of 6 and a Fields value of 3.
        /// </summary>
        public FieldsAttribute(int firstNumber, int lastNumber, int itemLength)
            : base(firstNumber, itemLength * (lastNumber - firstNumber + 1))
        {
            Fields = lastNumber - firstNumber + 1;
            FirstNumber = firstNumber;
            LastNumber = lastNumber;
            ItemLength = itemLength;
        }

        public FieldsAttribute(int firstNumber, int lastNumber, int itemLength, int fracDigits)
            : base(firstNumber, itemLength * (lastNumber - firstNumber + 1), fracDigits)
        {
            Fields = lastNumber - firstNumber + 1;
            FirstNumber = firstNumber;
            LastNumber = lastNumber;
            ItemLength = itemLength;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
    class TailAttribute : System.Attribute, IFieldAttribute
    {
        /// <summary>
        /// Each call makes a new getter bound to one offset. The response and its data offset
        /// arrive later, with each GetValue call.
        /// </summary>
        internal static Brivato.EKKR.DynamicProxy.Iproperty_getter CreateStringGetter(int offset) { return new string_getter(offset); }

        class string_getter : Brivato.EKKR.DynamicProxy.Iproperty_getter
        {
            readonly int offset;
            public string_getter(int offset)
            {
                this.offset = offset;
            }

            object Brivato.EKKR.DynamicProxy.Iproperty_getter.GetValue(string response, int data_offset)
            {
                // With offset 10 and data_offset 2, a 12-character response yields an empty string
                // and an 11-character response yields null.
                if (response.Length < offset + data_offset)
                    return null;
                return response.Substring(offset + data_offset);
            }
        }
    }
}
