/*
 * Turns one field attribute on a response property into a reader that cuts a fixed-length slice
 * from the response text and converts it to the property's type. The create method validates the
 * getter and builds the instance. The constructor chooses the converter once: first one named on
 * the attribute, then one declared on the property type, then a default chosen by type code. The
 * defaults include decimals scaled by a power of ten and arrays of equal items. The interceptor
 * then assigns offset, and GetValue runs on each uncached read.
 */
using System;
using System.Linq;
using System.Reflection;
using Brivato.Internal.BLToolkit.Common;
using Brivato.Internal.BLToolkit.Reflection;

namespace Brivato.EKKR.DynamicProxy
{
    class property_getter : Iproperty_getter
    {
        PropertyInfo property;
        /// <summary>
        /// This is null for unused placeholders; Unused is derived from it, and the interceptor
        /// drops such getters.
        /// </summary>
        public readonly System.Reflection.MethodInfo method;
        FieldAttribute attr;
        readonly Func<string, object> get_value_func;

        public int order { get { return attr.Number; } }
        /// <summary>
        /// Set by the interceptor's layout pass; it is zero until then.
        /// </summary>
        public int offset { get; internal set; }
        public int length { get { return attr.Length; } }
        public Type type { get { return method.ReturnType; } }

        public int fields { get { return attr.Fields; } }

        private property_getter(PropertyInfo prop, MethodInfo get_method, FieldAttribute attr)
        {
            this.property = prop;
            this.method = get_method;
            this.attr = attr;
            // Placeholders skip converter selection, so their property types need not be
            // convertible.
            if (get_method != null)
            {
                var custom_converter = get_custom_converter_type(property, attr);

                if (custom_converter != null && !typeof(ICustomConverter).IsAssignableFrom(custom_converter))
                    throw new ArgumentException("Тип {0} должен реализовать интерфейс ICustomConverter".FormatWith(custom_converter.Name));

                if (custom_converter == null)
                    get_value_func = default_converter(type, this.attr, this.property);
                else
                    get_value_func = property_getter.custom_converter(custom_converter, type);

            }
        }

        /// <summary>
        /// A converter named on the attribute wins over one declared by an attribute on the
        /// property's type.
        /// </summary>
        private Type get_custom_converter_type(PropertyInfo pi, FieldAttribute attr)
        {
            if (attr.CustomConverter != null)
                return attr.CustomConverter;

            else
            {
                var ca = property.PropertyType.GetAttribute<CustomConverterAttribute>(true);
                if (ca != null)
                    return ca.Type;
            }
            return null;
        }

        /// <summary>
        /// Splits the field into Fields equal items of ItemLength characters, each converted with
        /// the element type's default converter.
        /// </summary>
        static Func<string, object> array_converter(Type arraytype, FieldsAttribute attr, PropertyInfo property)
        {
            if (arraytype.GetArrayRank() != 1) throw new NotSupportedException();
            var etype = arraytype.GetElementType();
            var converter = default_converter(etype, attr, property);

            return s =>
            {
                // With Fields 3 and ItemLength 2, "AABBCC" gives the items "AA", "BB" and "CC". A
                // shorter slice makes Substring throw.
                var ret = Array.CreateInstance(etype, attr.Fields);
                for (int i = 0; i < attr.Fields; i++)
                {
                    var value = s.Substring(i * attr.ItemLength, attr.ItemLength);
                    var converted_value = converter(value);
                    ret.SetValue(converted_value, i);
                }
                return ret;
            };
        }

        static Func<string, object> custom_converter(Type cctype, Type propertyType)
        {
            var instance = (ICustomConverter)Activator.CreateInstance(cctype);
            // When the converter's ResultType equals the property type, its result is returned as
            // is; otherwise it passes through ConvertTo<object>.From.
            if (instance.ResultType == propertyType)
                return s => instance.Convert(s);
            else
                return s => ConvertTo<object>.From(instance.Convert(s));
        }

        static Func<string, object> default_converter(Type type, FieldAttribute attr, PropertyInfo propertyInfo)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                    if(attr.Trim)
                        return s => s.Trim(' ', '\u00A0', '\0');
                    return s => s;

                case TypeCode.Char:
                    // The first character is taken; an empty slice makes First throw
                    // InvalidOperationException.
                    return s => s.First();

                case TypeCode.Boolean:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    // Integer and bool fields cannot carry a decimal exponent; a nonzero one is
                    // rejected when the getter is built.
                    if (attr.Exponent != 0)
                        throw new InvalidOperationException();

                    return s => Brivato.Internal.BLToolkit.Common.Convert.ChangeTypeFromString(s, type);

                case TypeCode.Decimal:
                    // With exponent 2, d is 0.01, so "12345" reads as 123.45. The exponent must
                    // fall in the range Power10 covers.
                    var d = 1.00M / Power10.Get(attr.Exponent);

                    return s => ConvertTo<decimal>.From(s) * d;

                case TypeCode.Object:

                    // Object types try a type-level converter attribute first, then
                    // single-dimension arrays under a FieldsAttribute. Anything else falls through
                    // to the throw.
                    var cca = type.GetAttribute<CustomConverterAttribute>();
                    if (cca != null)
                        return custom_converter(cca.Type, type);

                    if(type.IsArray && attr is FieldsAttribute)
                        return array_converter(type, (FieldsAttribute)attr, propertyInfo);

                    break;
            }

            throw new NotImplementedException("Тип {0} не поддерживается ({1}.{2})".FormatWith(type.FullName, propertyInfo.DeclaringType.Name, propertyInfo.Name));
        }

        public object GetValue(string response, int data_offset)
        {
            // With data_offset 4, offset 10 and length 10, the text needs at least 24 characters;
            // otherwise the field is reported missing.
            if(response.Length < (data_offset + this.offset + this.length))
                throw new InvalidOperationException("Поле '{0}' отсутствует в ответе".FormatWith(property.Name));

            var packed = response.Substring(data_offset + this.offset, this.length);

            return get_value_func(packed);
        }

        internal static property_getter create(PropertyInfo prop, FieldAttribute fa)
        {
            var get_method = prop.GetGetMethod(true);

            if (get_method == null)
                throw new NotSupportedException("Свойство {0}.{1} должно иметь getter".FormatWith(prop.DeclaringType.Name, prop.Name));

            // The proxy can only override virtual or abstract getters.
            if (!get_method.IsVirtual)
                throw new NotSupportedException("Свойство {0}.{1} должно быть виртуальным или абстрактным".FormatWith(prop.DeclaringType.Name, prop.Name));

            // A placeholder keeps its attribute, so its width counts in the layout, but it gets a
            // null method and no converter.
            if (fa is UnusedFieldAttribute)
                return new property_getter(prop, null, fa);
            else
                return new property_getter(prop, get_method, fa);
        }


        public bool Unused { get { return method == null; } }
    }
}
