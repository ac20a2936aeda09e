/*
 * Names three document kinds; None is zero, the default value.
 */
namespace Brivato.EKKR.Data {
    internal enum EkkrDocumentType {
        None = 0,
        Check = 1,
        ServiceDocument = 2,
    }
}
