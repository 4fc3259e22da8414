/*
 * Abstract base for flowsheet objects. Its virtual hooks reset, draw with a Pfsenv, report a world
 * extent, load from a StreamReader and write XAML, SVG or aspfd output; here they are empty or
 * return false. Helpers build XML attributes and text elements.
 */
using System.IO;
using System.Windows;
using System.Xml;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using MetadataSDK;
using MetadataSDK.pfslib;
using pfsicon;

namespace pfslib
{
    public abstract class Pfsobj
	{
		protected const float TERMINAL_DELTA=(float)0.2;

		PointF m_center;
		internal Rectangle m_region = Rectangle.Empty;
        public ObjectTypeEnum m_class = ObjectTypeEnum.Base;
		private bool m_bHighlighted = false;
        protected XmlNode m_node = null;

        public Pfsobj()
        {
        }
		internal virtual void Reset()
		{
		}
		internal virtual void Draw(Graphics g, Pfsenv env)
		{
		}
		/// <summary>
		/// The default false means no extent is supplied, and the ref values are left untouched.
		/// </summary>
		internal virtual bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb)
		{
			return false;
		}
		public virtual void LoadBkp(System.IO.StreamReader sr, Flowsheet flowsheet)
		{
		}
		internal virtual void GenXaml(Pfsenv env, StreamWriter writer,bool bStandAlone)
		{
		}
        internal virtual void GenSvg(Pfsenv env, StreamWriter writer, Dictionary<string,string> mcomposition)
        {
        }
        internal virtual void GenMainSvg(Pfsenv env, StreamWriter writer)
        {

        }
		internal virtual void Genaspfd(XmlDocument aspfd,XmlElement currentFlowSheet, Pfsenv env, ref Dictionary<string,string> mcomposition)
		{
		}

		/// <summary>
		/// Appends to m_node, which starts null, so a subclass must assign it before calling this
		/// overload.
		/// </summary>
		protected void AddAttribute(XmlDocument doc,string name,string val)
		{
			XmlAttribute attr = doc.CreateAttribute(name);
			attr.Value =  val;
			m_node.Attributes.Append(attr);
		}
		protected void AddAttribute(XmlDocument doc,XmlNode node,string name,string val)
		{
			XmlAttribute attr = doc.CreateAttribute(name);
			attr.Value = val;
			node.Attributes.Append(attr);
		}
		/// <summary>
		/// The element is created in namespace ns with a single text child but is not attached; the
		/// caller must append it.
		/// </summary>
		protected XmlNode CreateTextNode(XmlDocument doc,string ns,string name,string text)
		{
			XmlNode node = doc.CreateElement(name,ns);
			node.AppendChild(doc.CreateTextNode(text));
			return node;
		}
    }
}
