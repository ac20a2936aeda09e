/*
 * Turns objects into XML by writing their public properties marked with XmlAttribute as XML
 * attributes. The element path comes from XmlPath on the type or from names the caller passes.
 * internal_serializer<T> builds an XDocument: create_nested_xml makes the element chain and
 * get_attributes fills it. serialize_xd then renders the document as an unindented string after a
 * version-only declaration. Properties are read from the static type T, not from the runtime type.
 */
namespace Brivato.Internal.XML
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    internal static class xserializer
    {
        private class internal_serializer<T>
        {
            /// <summary>
            /// ToXD(T) dereferences this, so serializing a single object requires T to carry
            /// XmlPath.
            /// </summary>
            private readonly XmlPathAttribute xml_path = typeof(T).GetAttribute<XmlPathAttribute>();

            public System.Collections.Generic.IEnumerable<System.Xml.Linq.XAttribute> get_attributes(T obj)
            {
                // The name is XmlAttribute.AttributeName, or the property name when that is empty
                // or whitespace. IFormattable values with a Format attribute use its format under
                // the invariant culture, and null becomes "". For example, decimal 12.5 with
                // Format "0.00" gives "12.50". The query is lazy, so property values are read when
                // the result is enumerated.
                return typeof(T).GetProperties()
                    .Select(p => new { p, xa = p.GetAttribute<System.Xml.Serialization.XmlAttributeAttribute>() })
                    .Where(a => a.xa != null)
                    .Select(a => new { a, empty_attribute_name = string.IsNullOrEmpty(a.xa.AttributeName) || a.xa.AttributeName.Trim() == "" })
                    .Select(a => new { a, attribute_name = a.empty_attribute_name ? a.a.p.Name : a.a.xa.AttributeName })
                    .Select(a => new { a, current_value = a.a.a.p.GetValue(obj, null) })
                    .Select(a => new { a, fa = a.a.a.a.p.GetAttribute<FormatAttribute>() })
                    .Select(a => new { a, fv = a.fa != null && a.a.current_value is System.IFormattable ? ((System.IFormattable)a.a.current_value).ToString(a.fa.Format, System.Globalization.CultureInfo.InvariantCulture) : a.a.current_value ?? ("") })
                    .Select(a => new System.Xml.Linq.XAttribute(a.a.a.a.attribute_name, a.fv));
            }

            internal System.Xml.Linq.XDocument ToXD(T obj)
            {
                // XmlPath("Req","Item") gives <Req><Item .../></Req>, with the attributes on Item.
                // Without an item name they go on Req.
                if (this.xml_path.itemName != null)
                    return this.ToXD(obj, this.xml_path.rootName, this.xml_path.itemName);

                return this.ToXD(obj, this.xml_path.rootName);
            }

            private System.Xml.Linq.XDocument ToXD(T obj, params string[] tree)
            {
                System.Xml.Linq.XElement xroot = create_nested_xml(tree);
                var xelements = this.get_attributes(obj);
                xroot.Add(xelements);

                // The chain is rooted in an XDocument, so Document is never null here.
                return xroot.Document;
            }

            private static System.Xml.Linq.XElement create_nested_xml(params string[] tree)
            {
                // With no names the loop would leave root as the XDocument, and the final cast
                // would fail.
                if (tree.Length == 0)
                    throw new System.InvalidOperationException();

                System.Xml.Linq.XContainer root = new System.Xml.Linq.XDocument();
                for (int i = 0; i < tree.Length; i++)
                {
                    System.Xml.Linq.XElement x = new System.Xml.Linq.XElement(tree[i]);
                    root.Add(x);
                    root = x;
                }

                return (XElement)root;
            }

            internal System.Xml.Linq.XDocument ToXD(System.Collections.Generic.IEnumerable<T> items, params string[] tree)
            {
                // The last name becomes the per-item element. Passing ("Root","Row") yields
                // <Root><Row/><Row/></Root>. A single name leaves t empty, so create_nested_xml
                // throws.
                string[] t = tree.Take(tree.Length - 1).ToArray();
                string item = tree.Last();

                System.Xml.Linq.XElement xroot = create_nested_xml(t);
                foreach (var obj in items)
                    xroot.Add(new System.Xml.Linq.XElement(item, get_attributes(obj)));

                return xroot.Document;
            }
        }

        /// <summary>
        /// The writer omits its own declaration because serialize_xd writes one itself.
        /// </summary>
        private static readonly System.Xml.XmlWriterSettings xws = new System.Xml.XmlWriterSettings { Indent = false, OmitXmlDeclaration = true };
        public static string ToString<T>(T obj)
        {
            return serialize_xd(get_serializer<T>().ToXD(obj));
        }

        public static string ToXmlString(this IToXML obj)
        {
            return serialize_xd(obj.ToXML());
        }

        private static string serialize_xd(XDocument xd)
        {
            using (System.IO.StringWriter text = new System.IO.StringWriter())
            {
                // Writing this manually avoids the encoding attribute that XmlWriter would add for
                // a StringWriter.
                text.Write(@"<?xml version=""1.0""?>");
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(text, xws))
                {
                    xd.WriteTo(writer);
                    // Flushing before reading the StringWriter ensures that buffered output is
                    // included.
                    writer.Flush();
                    return text.ToString();
                }
            }
        }

        private static internal_serializer<T> get_serializer<T>()
        {
            // A new instance per call repeats the XmlPath lookup each time.
            return new internal_serializer<T>();
        }

        public static XDocument ToXD<T>(T obj) where T : class
        {
            return get_serializer<T>().ToXD(obj);
        }

        internal static string ToString<T>(System.Collections.Generic.IEnumerable<T> items, params string[] tree_struct)
        {
            return serialize_xd(get_serializer<T>().ToXD(items, tree_struct));
        }

        /// <summary>
        /// Uses the static type T, so properties that exist only on a derived runtime type are
        /// skipped.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<System.Xml.Linq.XAttribute> get_attributes<T>(this T obj)
        {
            return get_serializer<T>().get_attributes(obj);
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface)]
    internal class XmlPathAttribute : System.Attribute
    {
        public readonly string rootName;
        public readonly string itemName;
        /// <summary>
        /// A null item means the attributes go directly on the root element.
        /// </summary>
        public XmlPathAttribute(string root, string item = null)
        {
            this.rootName = root;
            this.itemName = item;
        }
    }
}
