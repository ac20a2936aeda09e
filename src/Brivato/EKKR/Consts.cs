/*
 * Holds a single shared constant: the maximum line length, 43.
 */
namespace Brivato.EKKR {
    internal static class Consts {
        public const int MaxLineLength = 43;
    }
}
