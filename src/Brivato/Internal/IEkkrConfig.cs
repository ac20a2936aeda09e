namespace Brivato.Internal
{
	/// <summary>
	/// The register settings a receipt needs while it builds its lines.
	/// </summary>
	internal interface IEkkrConfig
	{
		EKKR.Data.РежимАртикульнойТаблицы РежимАртикульнойТаблицы { get; }
		taxes_config Taxes { get; }
	}
}
