// Stand-in for Office's shared library (Microsoft.Office.Core): the ribbon interfaces the add-ins
// implement and call (IRibbonExtensibility, IRibbonUI, IRibbonControl), the task pane type, and
// a document's custom XML parts (CustomXMLParts, CustomXMLPart, CustomXMLNode) kept in the .docx.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
    }

    /// <summary>A task pane as Office's own type; the add-in's panes (Microsoft.Office.Tools.CustomTaskPane) are ones.</summary>
    public interface CustomTaskPane
    {
        bool Visible { get; set; }
        int Width { get; set; }
    }

    /// <summary>The custom XML parts of one document, or a selection of them (1-based, as in Office).</summary>
    public class CustomXMLParts : IEnumerable
    {
        internal readonly List<CustomXMLPart> Parts;
        private readonly CustomXMLParts owner;

        internal CustomXMLParts() { Parts = new List<CustomXMLPart>(); }
        private CustomXMLParts(CustomXMLParts owner, IEnumerable<CustomXMLPart> parts) { this.owner = owner; Parts = parts.ToList(); }

        public int Count { get { return Parts.Count; } }
        public CustomXMLPart this[object Index] { get { return Parts[Convert.ToInt32(Index) - 1]; } }
        public IEnumerator GetEnumerator() { return Parts.ToList().GetEnumerator(); }

        public CustomXMLPart Add(string XML)
        {
            var part = new CustomXMLPart(owner ?? this, XML);
            (owner ?? this).Parts.Add(part);
            return part;
        }

        public CustomXMLParts SelectByNamespace(string NamespaceURI)
        {
            return new CustomXMLParts(owner ?? this, Parts.Where(p => p.NamespaceURI == NamespaceURI));
        }
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts owner;
        internal readonly XmlDocument Xml = new XmlDocument();

        internal CustomXMLPart(CustomXMLParts owner, string xml)
        {
            this.owner = owner;
            Xml.LoadXml(xml);
        }

        public string XML { get { return Xml.OuterXml; } }
        public string NamespaceURI { get { return Xml.DocumentElement.NamespaceURI; } }

        public void Delete() { owner.Parts.Remove(this); }

        public CustomXMLNode SelectSingleNode(string XPath)
        {
            XmlNode node = Xml.SelectSingleNode(XPath);
            return node == null ? null : new CustomXMLNode(node);
        }
    }

    public class CustomXMLNode
    {
        private readonly XmlNode node;
        internal CustomXMLNode(XmlNode node) { this.node = node; }
        public string Text { get { return node.InnerText; } set { node.InnerText = value; } }
    }
}
