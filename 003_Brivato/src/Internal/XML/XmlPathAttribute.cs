using System;

namespace Brivato.Internal.XML
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    internal class XmlPathAttribute : Attribute
    {
        /// <summary>
        /// itemName may be null, and then attributes go directly on the root element.
        /// </summary>
        public readonly string rootName, itemName;

        public XmlPathAttribute(string root, string item = null)
        {
            rootName = root;
            itemName = item;
        }
    }
}
