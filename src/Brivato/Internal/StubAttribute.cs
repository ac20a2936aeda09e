using System;

namespace Brivato.Internal
{
    /// <summary>
    /// Атрибут метода-заглушки.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal class StubAttribute : Attribute
    {
    }
}
