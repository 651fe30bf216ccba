using System;
using System.Linq;
using System.Xml.Linq;

namespace Janus.Xml
{
    /// <summary>
    /// An element of a parsed XML document. Child names are matched without their namespace.
    /// </summary>
    class Element
    {
        private XElement _element;

        private Element(XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Parses a document and gives its root element.
        /// </summary>
        public static Element Parse(string xml)
        {
            return new Element(XDocument.Parse(xml).Root);
        }

        /// <summary>
        /// The first child element of that name; throws when there is none.
        /// </summary>
        public Element GetElement(string name)
        {
            XElement child = _element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            if (child == null)
                throw new ArgumentException("No element " + name + " in " + _element.Name.LocalName);
            return new Element(child);
        }

        public string GetValueAsString()
        {
            return _element.Value;
        }
    }
}
