using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Brivato.Internal.XML
{
	static class xserializer
	{
		private static readonly XmlWriterSettings xws = new XmlWriterSettings()
		{
			Indent = false,
			OmitXmlDeclaration = true,
		};

		private class internal_serializer<T>
		{
			public IEnumerable<XAttribute> get_attributes(T obj)
			{
				return from p
							 in typeof(T).GetProperties().Select(p => new { p, xa = p.GetAttribute<XmlAttributeAttribute>() })
							 where p.xa != null
							 let empty_attribute_name = string.IsNullOrEmpty(p.xa.AttributeName) || p.xa.AttributeName.Trim() == ""
							 let n = empty_attribute_name ? p.p.Name : p.xa.AttributeName
							 let v = p.p.GetValue(obj, null)
							 let f = p.p.GetAttribute<FormatAttribute>()
							 let df = (v is IFormattable) && f != null ? ((IFormattable)v).ToString(f.Format, CultureInfo.InvariantCulture) : (v ?? "")
							 select new XAttribute(n, df);
			}

            readonly XmlPathAttribute XPA = typeof(T).GetAttribute<XmlPathAttribute>();

            internal XDocument ToXD(T obj)
            {
				// The class needs an XmlPath attribute; without it XPA is null and this line
				// throws.
				if (XPA.itemName != null) return ToXD(obj, XPA.rootName, XPA.itemName);
				else return ToXD(obj, XPA.rootName);
            }

			private XDocument ToXD(T obj, params string[] tree)
			{
				var node = create_nested_xml(tree);
                var attr = get_attributes(obj);
                node.Add(attr);
				return node.Document;
			}

			private static XElement create_nested_xml(params string[] tree)
			{
				if (tree.Length == 0)
					throw new InvalidOperationException();

                // Each name nests inside the previous one, and the innermost element is returned
                // to receive the attributes.
                XContainer x = new XDocument();
                for (int i = 0; i < tree.Length; i++)
                {
					var el = new XElement(tree[i]);
					x.Add(el);
					x = el;
				}
				return (XElement)x;
			}

			internal XDocument ToXD(IEnumerable<T> items, params string[] tree)
			{
				// The last name is the element used for each item; the rest form the container
				// path, which must not be empty.
				var tree_var = tree.Take(tree.Length - 1).ToArray();
				var el_var = tree.Last();
				var n = create_nested_xml(tree_var);
				foreach (var item in items)
                {
					n.Add(new XElement(el_var, get_attributes(item)));
				}

				return n.Document;
			}
		}

		private static internal_serializer<T1> get_serializer<T1>()
		{
			return new internal_serializer<T1>();
		}

		public static string ToString<T1>(T1 obj)
		{
			return serialize_xd(get_serializer<T1>().ToXD(obj));
		}

		public static T ToXD<T>(T obj) where T : class
		{
			// This calls itself and never returns; it ends in stack overflow.
			return ToXD<T>(obj);
		}

        internal static string ToString<T1>(IEnumerable<T1> items, params string[] tree_struct)
		{
			return serialize_xd(get_serializer<T1>().ToXD(items, tree_struct));
		}

		static string serialize_xd(XDocument xd)
		{
			using (StringWriter sw = new StringWriter())
			{
				// The declaration is written by hand because the writer settings omit the one
				// XmlWriter would generate.
				sw.Write("<?xml version=\"1.0\"?>");
				using (var xtw = XmlWriter.Create(sw, xws))
				{
					xd.WriteTo(xtw);
					xtw.Flush();
					return sw.ToString();
				}
			}
		}

		#region IToXML

		public static string ToXmlString(this IToXML obj)
		{
			return serialize_xd(obj.ToXML());
		}

		#endregion

		internal static IEnumerable<XAttribute> get_attributes<T1>(T1 obj)
		{
			return get_serializer<T1>().get_attributes(obj);
		}
	}
}
