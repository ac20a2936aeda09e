namespace Brivato.Internal.Validation
{
    using System;

    /// <summary>
    /// Проверяет значение параметра, предполагая, что его можно привести к типу ENUM. * см. SupportedTypes
    /// </summary>
    internal class KnownEnumValueAttribute : ValidationAttribute
    {
        /// <remarks> Следует использовать только через <see cref="ValidationAttribute.ValidateParameters"/>, т.к. требуется дополнительный контекст (ParameterInfo), см. <see cref="IsValid(object, System.Reflection.ParameterInfo)"/> и <see cref="ValidationAttribute.Validate"/> </remarks>
        public override bool IsValid(object value) { throw new System.NotSupportedException(); }

        /// <summary>
        /// Membership is tested against the declared values of the parameter type, so a combination
        /// of flags that is not itself declared fails.
        /// </summary>
        public override bool IsValid(object value, System.Reflection.ParameterInfo parameter)
        {
            return Array.IndexOf(Enum.GetValues(parameter.ParameterType), value) >= 0;
        }
    }
}
