using System;
using System.Reflection;
using NLog;

namespace Brivato.Internal.Validation
{
    /// <summary>
    /// Базовый класс атрибутов для проверки корректности значения параметра метода
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    internal abstract class ValidationAttribute : System.Attribute
    {
        /// <summary>
        /// Проверяет значение параметра (без учёта наследуемого ParameterInfo), если предоставлена дополнительная информация, достаточно переопределить только этот метод.
        /// </summary>
        public abstract bool IsValid(object value);

        /// <summary> Проверяет значение параметра с учётом наследуемого ParameterInfo, если в переопределении не требуется эта информация, то достаточно переопределить только <see cref="IsValid(object)"/> </summary>
        public virtual void Validate(MethodInfo method, ParameterInfo parameter, object value)
        {
            bool valid;
            try
            {
                // The two-argument overload is called so KnownEnumValue receives the parameter;
                // other validators fall through to IsValid(object).
                valid = this.IsValid(value, parameter);
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Внутреняя ошибка при проверке параметра {0} (Value={1}, Method={2}, Validator={3}): {4}",
                    parameter.Name, fmt_value(value), method.Name, this.GetType().Name, ex);

                // A validator that throws counts as a failed check, so the caller still gets an
                // ArgumentException.
                valid = false;
            }

            if (!valid)
                throw new System.ArgumentException("Недопустимое значение параметра при вызове метода " + method.Name + " (" + parameter.Name + "=" + nice(value) + ")");
        }

        private static string nice(object value)
        {
            if (value == null) return "null";
            if (value is string) return '"' + value.ToString() + '"';

            return value.ToString();
        }

        private static string fmt_value(object value)
        {
            if (value == null) return null;
            if (value is DBNull) return "null(DBNull)";
            // Reference comparison against the single Type.Missing instance.
            if (value == Type.Missing) return "null(type.missing)";

            return string.Format("{0}({1})", value, value.GetType().Name);
        }

        /// <summary>
        /// Проверяет значение параметра, предоставляя дополнительную информацию ([KnownEnumValue])
        /// </summary>
        public virtual bool IsValid(object value, ParameterInfo parameter)
        {
            return this.IsValid(value);
        }

        /// <summary>
        /// Внутреняя функция. Проверка параметров метода, если параметр не квалифицируется, то генерирует исключение
        /// </summary>
        public static void ValidateParameters(MethodInfo intercepted_method, MethodInfo proxied_method, object[] p, bool warn_on_missing_params)
        {
            var stub = proxied_method as StubMethodInfo;
            // Stub methods carry no parameters worth checking and are skipped.
            if (stub != null) return;

            var cm_params = proxied_method.GetParameters();
            var m_params = intercepted_method.GetParameters();

            // A length mismatch is only logged and validation continues over the shared prefix;
            // warn_on_missing_params suppresses the warning when the proxied method has more
            // parameters than the intercepted one.
            if (p.Length != cm_params.Length || cm_params.Length != m_params.Length || p.Length != m_params.Length)
            {
                if (warn_on_missing_params || cm_params.Length <= m_params.Length)
                    logger.Warn("Внутренняя ошибка валидации параметров: Length={0}/{1}/{2} (игнорируется)", p.Length, cm_params.Length, m_params.Length);
            }

            // For example lengths 3/2/4 give 2, so only the first two arguments are checked.
            int count = System.Math.Min(p.Length, System.Math.Min(m_params.Length, cm_params.Length));
            for (int i = 0; i < count; i++)
            {
                // Attributes are read from the proxied method, but the intercepted method's
                // parameter goes into messages and enum lookups; GetCustomAttribute throws if
                // several validators mark one parameter.
                var va = (ValidationAttribute)Attribute.GetCustomAttribute(cm_params[i], typeof(ValidationAttribute));
                if (va != null) va.Validate(intercepted_method, m_params[i], p[i]);
            }
        }

        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
