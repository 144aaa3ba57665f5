// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Xml, a node of an XML tree whose
// tags are kept as written ("reg:Registro"), as Chilkat does, read with System.Xml and written
// here. FindChild takes a path of tags separated by '|'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace Chilkat
{
    /// <summary>
    /// Parses text into a tree of these nodes, each holding its tag, its attributes in order, its
    /// child nodes and its joined text, and writes the tree back as tab-indented XML.
    /// </summary>
    public class Xml
    {
        private readonly List<KeyValuePair<string, string>> _attrs = new List<KeyValuePair<string, string>>();
        private readonly List<Xml> _children = new List<Xml>();

        public string Tag { get; set; } = "unnamed";
        public string Content { get; set; } = "";
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        public bool LoadXml(string xmlData)
        {
            try
            {
                var doc = new XmlDocument { PreserveWhitespace = false };
                doc.LoadXml(xmlData ?? "");
                _attrs.Clear();
                _children.Clear();
                Fill(this, doc.DocumentElement);
                LastMethodSuccess = true;
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return false;
            }
        }

        private static void Fill(Xml node, XmlElement el)
        {
            node.Tag = el.Name;
            foreach (XmlAttribute a in el.Attributes)
                node._attrs.Add(new KeyValuePair<string, string>(a.Name, a.Value));
            var text = new StringBuilder();
            foreach (XmlNode c in el.ChildNodes)
            {
                if (c is XmlElement ce)
                {
                    var child = new Xml();
                    Fill(child, ce);
                    node._children.Add(child);
                }
                else if (c is XmlText || c is XmlCDataSection)
                    text.Append(c.Value);
            }
            node.Content = text.ToString();
        }

        public bool AddAttribute(string name, string value)
        {
            _attrs.Add(new KeyValuePair<string, string>(name, value ?? ""));
            return LastMethodSuccess = true;
        }

        public Xml NewChild(string tagPath, string content)
        {
            // The whole tagPath becomes one tag here; Chilkat splits a '|' path and creates each
            // missing level.
            var child = new Xml { Tag = tagPath, Content = content ?? "" };
            _children.Add(child);
            LastMethodSuccess = true;
            return child;
        }

        public void NewChild2(string tagPath, string content)
        {
            NewChild(tagPath, content);
        }

        /// <summary>The first descendant along the '|'-separated tag path; null when missing.</summary>
        public Xml FindChild(string tagPath)
        {
            Xml node = this;
            foreach (string tag in tagPath.Split('|'))
            {
                // Each segment is compared to the tag as plain text, so Chilkat's indexed path
                // segments are not understood here.
                node = node._children.FirstOrDefault(c => c.Tag == tag);
                if (node == null)
                    break;
            }
            LastMethodSuccess = node != null;
            return node;
        }

        /// <summary>Content of the first child along the tag path; null when missing.</summary>
        public string GetChildContent(string tagPath)
        {
            return FindChild(tagPath)?.Content;
        }

        public string GetXml()
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
            Write(sb, 0);
            return sb.ToString();
        }

        private void Write(StringBuilder sb, int depth)
        {
            sb.Append(new string('\t', depth)).Append('<').Append(Tag);
            foreach (var a in _attrs)
                sb.Append(' ').Append(a.Key).Append("=\"").Append(SecurityElement.Escape(a.Value)).Append('"');
            if (_children.Count == 0)
            {
                if (string.IsNullOrEmpty(Content))
                    sb.Append(" />\r\n");
                else
                    sb.Append('>').Append(SecurityElement.Escape(Content)).Append("</").Append(Tag).Append(">\r\n");
                return;
            }
            sb.Append(">");
            if (!string.IsNullOrEmpty(Content))
                sb.Append(SecurityElement.Escape(Content));
            sb.Append("\r\n");
            foreach (var c in _children)
                c.Write(sb, depth + 1);
            sb.Append(new string('\t', depth)).Append("</").Append(Tag).Append(">\r\n");
        }

        public bool SaveXml(string path)
        {
            try
            {
                File.WriteAllText(path, GetXml(), new UTF8Encoding(false));
                LastMethodSuccess = true;
                return true;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return false;
            }
        }
    }
}
