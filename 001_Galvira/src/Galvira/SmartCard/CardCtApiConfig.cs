using System;
using System.Xml;

namespace Galvira.SmartCard
{
	/// <summary>
	/// The driver configuration of a CT-API card terminal, read from the registry's
	/// <c>&lt;Configuration&gt;</c> element.
	/// </summary>
	public class CardCtApiConfig
	{
		private string m_sCtApiDll;
		private int m_nCtApiPort;
		private int m_nCtApiCTN = 1;
		private string m_sCtInitProcName;
		private string m_sCtDataProcName;
		private string m_sCtCloseProcName;

		public CardCtApiConfig()
		{
		}

		public CardCtApiConfig(string sCtApiDll, int nCtApiPort)
		{
			m_sCtApiDll = sCtApiDll;
			m_nCtApiPort = nCtApiPort;
		}

		/// <summary>The file name of the CT-API driver.</summary>
		public string CtApiDll
		{
			get { return m_sCtApiDll; }
		}

		/// <summary>The port number passed to CT_init.</summary>
		public int CtApiPort
		{
			get { return m_nCtApiPort; }
		}

		/// <summary>The logical card terminal number passed to CT_init.</summary>
		public int CtApiCTN
		{
			get { return m_nCtApiCTN; }
		}

		/// <summary>The entry point of CT_init, or null for the default.</summary>
		public string CtInitProcName
		{
			get { return m_sCtInitProcName; }
			set { m_sCtInitProcName = value; }
		}

		/// <summary>The entry point of CT_data, or null for the default.</summary>
		public string CtDataProcName
		{
			get { return m_sCtDataProcName; }
			set { m_sCtDataProcName = value; }
		}

		/// <summary>The entry point of CT_close, or null for the default.</summary>
		public string CtCloseProcName
		{
			get { return m_sCtCloseProcName; }
			set { m_sCtCloseProcName = value; }
		}

		/// <summary>
		/// Reads the configuration from a <c>&lt;Configuration&gt;</c> XML element with the
		/// child elements CtApiDll, CtApiPort, CtApiCTN, CtInitProcName, CtDataProcName and
		/// CtCloseProcName.
		/// </summary>
		public void Load(string sXml)
		{
			if (sXml == null)
				throw new ArgumentNullException();
			XmlDocument aDoc = new XmlDocument();
			aDoc.LoadXml(sXml);
			XmlElement aRoot = aDoc.DocumentElement;
			m_sCtApiDll = Read(aRoot, "CtApiDll", m_sCtApiDll);
			m_nCtApiPort = XmlConvert.ToInt32(Read(aRoot, "CtApiPort", XmlConvert.ToString(m_nCtApiPort)));
			m_nCtApiCTN = XmlConvert.ToInt32(Read(aRoot, "CtApiCTN", XmlConvert.ToString(m_nCtApiCTN)));
			m_sCtInitProcName = Read(aRoot, "CtInitProcName", m_sCtInitProcName);
			m_sCtDataProcName = Read(aRoot, "CtDataProcName", m_sCtDataProcName);
			m_sCtCloseProcName = Read(aRoot, "CtCloseProcName", m_sCtCloseProcName);
		}

		private static string Read(XmlElement aRoot, string sName, string sDefault)
		{
			XmlNode aNode = aRoot.SelectSingleNode(sName);
			return aNode == null ? sDefault : aNode.InnerText;
		}
	}
}
