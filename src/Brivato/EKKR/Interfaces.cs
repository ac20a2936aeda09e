/*
 * Declares three small contracts: string-to-object conversion with its result type, a raw answer
 * string, and command text.
 */
using Brivato.EKKR.Internal;

namespace Brivato.EKKR {
    internal interface ICustomConverter {
        System.Type ResultType { get; }
        object Convert(string s);
    }

    public interface IEkkrAnswer {
        string EkkrAnswer { get; }
    }

    internal interface IToEkkrCommand {
        string ToEkkrCommand();
    }
}
