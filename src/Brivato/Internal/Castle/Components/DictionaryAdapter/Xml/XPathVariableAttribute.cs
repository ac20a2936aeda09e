/*
 * Base attribute whose subclasses act as XSLT context variables by supplying the name, result type
 * and evaluation, while IsLocal and IsParam are always reported false.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Brivato.Internal.Castle.Components.DictionaryAdapter.Xml {
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Interface, AllowMultiple=true)]
	abstract class XPathVariableAttribute: Attribute, IXsltContextVariable {
		public abstract XmlName Name { get; }

		#region IXsltContextVariable members

		public abstract XPathResultType VariableType { get; }

		public abstract object Evaluate(XsltContext context);

		bool IXsltContextVariable.IsLocal {
			get { return false; }
		}

		bool IXsltContextVariable.IsParam {
			get { return false; }
		}

		#endregion
	}
}
