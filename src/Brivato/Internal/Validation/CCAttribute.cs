using System;

namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Требует цифровой код валюты ISO 4217 (1..999). AllowNull допускает отсутствующее значение, Allow0 - код 0.
    /// </summary>
    internal class CCAttribute : ValidationAttribute
    {
        public bool AllowNull { get; set; }
        public bool Allow0 { get; set; }

        public override bool IsValid(object value)
        {
            if (value == null || value is System.DBNull || value is System.Reflection.Missing)
                return AllowNull;
            var code = System.Convert.ToInt32(value);
            return code == 0 ? Allow0 : code.Between(1, 999);
        }
    }
}
