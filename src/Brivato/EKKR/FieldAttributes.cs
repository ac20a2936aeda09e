using Brivato.EKKR.Data;

namespace Brivato.EKKR
{
	/// <summary>
	/// Marks the attributes that place a property in a device record.
	/// </summary>
	internal interface IFieldAttribute { }

	/// <summary>
	/// Number and Length locate a field in a device record. Exponent is the number of fractional
	/// digits, e.g. Exponent 2 turns "12345" into 123.45.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
	internal class FieldAttribute : System.Attribute, IFieldAttribute
	{
		public int Number { get; private set; }
		public int Length { get; private set; }
		public int Exponent { get; set; }

		/// <summary>
		/// Always 1 from the constructors; internal, so it cannot be set from an attribute on a
		/// property.
		/// </summary>
		internal int Fields { get; set; }

		public bool Trim { get; set; }

		/// <summary>
		/// Converts EKKR's data into target .Net type
		/// 
		/// Если указываеся этот параметр, то EKKR-данные сначала преобразуются
		/// с помощью Converter в нативные .Net типы, а потом уже из нативного,
		/// в целевой тип.
		/// 
		/// Тип Converter должен реализовать IFieldConverter (т.е. нативный .Net тип)
		/// и поддерживать .ctor(string), .ctor() или .ctor(T) - по признакам
		/// </summary>
		public System.Type CustomConverter { get; set; }

		public FieldAttribute(int number, int len = 1)
		{
			Number = number;
			Length = len;
			Fields = 1;
		}
		public FieldAttribute(int number, int len, int frac_digits)
			: this(number, len)
		{
			Exponent = frac_digits;
		}
	}

	/// <summary>
	/// AllowMultiple lets several unused slots be declared on one property to keep field numbering
	/// continuous.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = true)]
	internal class UnusedFieldAttribute : FieldAttribute
	{
		public UnusedFieldAttribute(int number, int length = 1)
			: base(number, length)
		{
		}
	}

	[System.AttributeUsage(System.AttributeTargets.Class
                          | System.AttributeTargets.Struct
                          | System.AttributeTargets.Enum
						  | System.AttributeTargets.Interface)]
	class CustomConverterAttribute : System.Attribute
	{
		/// <summary>
		/// Тип конвертера по умолчанию для преобразования EKKR-данных в нативные .Net типы
		/// 
		/// Тип должен реализовать IFieldConverter (т.е. нативный .Net тип)
		/// и поддерживать .ctor(string), .ctor() или .ctor(T) - по признакам
		/// 
		/// Если указать атрибут/параметр для FieldAttribute, то этот параметр будет проигнорирован
		/// </summary>
		public System.Type Type { get; private set; }
		public CustomConverterAttribute(System.Type type)
		{
			Type = type;
		}
	}

	/// <summary>
	/// Read by Serializer.GetEkkrCommand for GetValue&lt;T&gt;; a type without it cannot be fetched
	/// through GetValue&lt;T&gt;.
	/// </summary>
	class EkkrCommandAttribute : System.Attribute
	{
		/// <summary>
		/// Текст команды (запроса ЭККА)
		/// </summary>
		public string Command { get; private set; }
		/// <summary>
		/// Опции команды
		/// Может зависеть от параметров
		/// 
		/// Эта опция указывает, как преобразуется строка вида EKKR_COMMAND_2{0},
		/// если EKKR_COMMAND_2 реализовано как interface/abstract class.
		/// </summary>
		public EkkrCommandOptions Options { get; set; }

		public EkkrCommandAttribute(string cmd)
		{
			this.Command = cmd;
		}
	}
}
