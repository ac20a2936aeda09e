using System.Collections.Generic;

namespace Brivato.EKKR.Internal {
    /// <summary>Предоставляет возможность преобразовать экземпляр типа <typeparamref name="T"/> в команду(ы) для ЭККР</summary>
    internal interface IGenerateEkkrCommands<T> {
        ///<summary> Генерирует команды для ЭККР, необходимых чтобы записать значение <paramref name="value"/> в память ЭККР</summary>
        IEnumerable<string> GenerateEkkrCommands(T value);
    }
}
