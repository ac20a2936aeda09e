using System.IO.Ports;
using Brivato.EKKR.Data;
using Brivato.EKKR.DynamicProxy;

namespace Brivato.EKKR.Internal {
    /// <summary>Считывает значение из порта и ниже</summary>
    internal interface IGetValue<T> {
        /// <summary>
        /// Выполняет команду и на основе ответа возвращает значение типа T 
        /// </summary>
        T GetValue();
    }

    /// <summary>
    /// Variants that take one or two command parameters.
    /// </summary>
    internal interface IGetValue<Tp1, Tr> {
        /// <summary>
        /// Выполняет команду с указанным <paramref name="p1"/> и возвращает результат в виде значения типа <typeparamref name="Tr"/>
        /// </summary>
        Tr GetValue(Tp1 p1);
    }

    internal interface IGetValue<Tp1, Tp2, Tr> {
        /// <summary>
        /// Выполняет команду с указанными <paramref name="p1"/> и <paramref name="p2"/> и возвращает результат в виде значения типа <typeparamref name="Tr"/>
        /// </summary>
        Tr GetValue(Tp1 p1, Tp2 p2);
    }
}
