/*
 * Lists printer models, with Unknown at zero and the rest numbered upward in order, so T3plus is
 * 4. Description attributes give display text for Unknown and the plus variants.
 */
using System.ComponentModel;

namespace Brivato.EKKR {
    /// <summary>
    /// Принтеры, модели которых эмулируют ЭККР
    /// </summary>
    public enum Model {
        [Description("Неизвестная модель")]
        Unknown = 0,
        T1,
        T2,
        T3,
        [Description("T3+")]
        T3plus,
        T4,
        T5,
        [Description("T5+")]
        T5plus,
        T6,
        T7,
        T8,
        [Description("T8+")]
        T8plus,
        T9,
        T10,
        [Description("T10+")]
        T10plus,
        T11,
        T12,
    }
}
