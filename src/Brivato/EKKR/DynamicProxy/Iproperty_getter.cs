using Brivato.EKKR.Internal;
using Brivato.EKKR.Data;

namespace Brivato.EKKR.DynamicProxy {
    /// <summary>
    /// Это просто интерфейс, чтобы айтемы, генерируемые динамически в этом классе, имели один общий тип
    /// </summary>
    internal interface Iproperty_getter {
        /// <summary>
        /// data_offset is where the fields start within the raw response.
        /// </summary>
        object GetValue(string response, int data_offset);
    }
}
