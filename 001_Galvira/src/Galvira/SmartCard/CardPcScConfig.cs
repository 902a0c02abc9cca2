using System;
using System.Xml;

namespace Galvira.SmartCard
{
	/// <summary>
	/// The driver configuration of a PC/SC card terminal, stored in the registry as one
	/// <c>&lt;Configuration&gt;</c> element.
	/// </summary>
	public class CardPcScConfig
	{
		private string m_sReaderName;

		/// <summary>
		/// If true the reader properties are read when the terminal starts, otherwise after the
		/// first connect.
		/// </summary>
		private bool m_fReadProperties = false;

		public CardPcScConfig()
		{
		}

		public CardPcScConfig(string sReaderName)
		{
			m_sReaderName = sReaderName;
		}

		/// <summary>The PC/SC name of the reader.</summary>
		public string ReaderName
		{
			get { return m_sReaderName; }
		}

		/// <summary>Whether the reader properties are read when the terminal starts.</summary>
		public bool ReadProperties
		{
			get { return m_fReadProperties; }
		}

		/// <summary>
		/// Returns the configuration as a <c>&lt;Configuration&gt;</c> XML element.
		/// </summary>
		public string Save()
		{
			XmlDocument aDoc = new XmlDocument();
			XmlElement aRoot = aDoc.CreateElement("Configuration");
			AddElement(aRoot, "ReaderName", m_sReaderName);
			AddElement(aRoot, "ReadProperties", XmlConvert.ToString(m_fReadProperties));
			return aRoot.OuterXml;
		}

		/// <summary>
		/// Reads the configuration from a <c>&lt;Configuration&gt;</c> XML element.
		/// </summary>
		public void Load(string sXml)
		{
			if (sXml == null)
				throw new ArgumentNullException();
			XmlDocument aDoc = new XmlDocument();
			aDoc.LoadXml(sXml);
			XmlNode aNode = aDoc.DocumentElement.SelectSingleNode("ReaderName");
			if (aNode != null)
				m_sReaderName = aNode.InnerText;
			aNode = aDoc.DocumentElement.SelectSingleNode("ReadProperties");
			if (aNode != null)
				m_fReadProperties = XmlConvert.ToBoolean(aNode.InnerText);
		}

		private static void AddElement(XmlElement aParent, string sName, string sValue)
		{
			if (sValue == null)
				return;
			XmlElement aElement = aParent.OwnerDocument.CreateElement(sName);
			aElement.InnerText = sValue;
			aParent.AppendChild(aElement);
		}
	}
}
