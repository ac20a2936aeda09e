/*
 * Eight tax letters numbered 1 to 8; default(Tax) names no member.
 */
namespace Brivato.EKKR.Data {
    internal enum Tax {
        А = 1,
        Б = 2,
        В = 3,
        Г = 4,
        Д = 5,
        Е = 6,
        Ж = 7,
        З = 8,
    }
}
