namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует, чтобы проверяемый параметр был больше нуля (0), или быть null. * см. SupportedTypes
    /// </summary>
    internal class PositiveOrNullAttribute : PositiveAttribute
    {
        public override bool IsValid(object value)
        {
            // Accepts null before the numeric check, which would otherwise reject it.
            if (value == null) return true;
            return base.IsValid(value);
        }
    }
}
