namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует, чтобы проверяемый параметр не был null. * см. SupportedTypes
    /// </summary>
    internal class NotNullAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // Only null fails; empty strings and default values pass.
            return value != null;
        }
    }
}
