/*
 * Writes an XML connection file holding a server, catalog, user name and password, and reads it
 * back into OLE DB or SqlClient-style connection strings. CreateConnectionFile stores the server
 * as plain text and passes each of the other three values through rj.Encrypto twice; the readers
 * undo this with two rj.Decrypto calls. getConnectionEx and getShortConnectString fill the private
 * fields as they read, so Account, Database, Password and Server hold values only after one of
 * them has run. GetSqlConnection and TestConnect build on getConnectionEx, and the parameterless
 * overloads read Data\Connection.cdt under the constructor's path.
 */
using System;
using System.IO;
using System.Xml;

namespace CardReader
{
	public class CConnection
	{
		/// <summary>
		/// With the parameterless constructor this stays empty, so the default file path becomes
		/// the bare "\Data\Connection.cdt".
		/// </summary>
		private string m_Path = "";
		RijndaelCrypto rj = new RijndaelCrypto();

		/// <summary>
		/// Empty until a reader fills them, and never cleared, so a later failed read can leave
		/// values from an earlier file.
		/// </summary>
		private string m_Account = "";
		private string m_Database = "";
		private string m_Password = "";
		private string m_Server = "";

		public CConnection( string appPath)
		{
			m_Path = appPath;
		}

		public CConnection()
		{
		}

		public string Account
		{
			get { return m_Account; }
		}
		public string Database
		{
			get { return m_Database; }
		}
		public string Password
		{
			get { return m_Password; }
		}
		public string Server
		{
			get { return m_Server; }
		}

		public string CreateConnectionFile(string sFilePath, string sServer, string sUser,
			string sPwd, string sDB)
		{
			try
			{
				XmlDocument oXml = new XmlDocument();
				// Each element holds an empty CDATA section, which gives it a text() child that
				// SelectSingleNode can find and whose Value can be set.
				oXml.LoadXml("<Database><Connection><Server><![CDATA[]]></Server><Catalog><![CDATA[]]></Catalog><UserName><![CDATA[]]></UserName><Password><![CDATA[]]></Password></Connection></Database>");
				XmlNode oNode = oXml.SelectSingleNode("Database/Connection/Server/text()");
				oNode.Value = sServer;
				oNode = oXml.SelectSingleNode("Database/Connection/Catalog/text()");
				// Encoded twice, so the readers must decode twice in the same way.
				oNode.Value = rj.Encrypto(rj.Encrypto(sDB));
				oNode = oXml.SelectSingleNode("Database/Connection/UserName/text()");
				oNode.Value = rj.Encrypto(rj.Encrypto(sUser));
				oNode = oXml.SelectSingleNode("Database/Connection/Password/text()");
				oNode.Value = rj.Encrypto(rj.Encrypto(sPwd));
				oXml.Save(sFilePath);

				// An empty string signals success; on failure the caller gets the exception
				// message instead.
				return "";
			}
			catch(Exception e)
			{
				return e.Message;
			}
		}

		/// <summary>
		/// Returns -1 when no connection string can be built, 0 when the connection opens, and the
		/// OleDbException error code otherwise; other exception types propagate.
		/// </summary>
		public int TestConnect()
		{
			string sCnnString = getConnection();

			System.Data.OleDb.OleDbConnection Conn = new System.Data.OleDb.OleDbConnection();

			if(sCnnString.Length == 0)
				return -1;

			try
			{
				Conn.ConnectionString = sCnnString;				
				Conn.Open();
				Conn.Close();
				Conn.Dispose();
				return 0;
			}
			catch(System.Data.OleDb.OleDbException odbe)
			{
				return odbe.ErrorCode;
			}
		}

		public string getConnection()
		{
			string sFileName = m_Path + @"\Data\Connection.cdt";
			return getConnectionEx(sFileName);
		}

		public string GenConnectString(string sServer, string sName, string sPwd, string sDB)
		{
			// The array order sPwd, sName, sDB, sServer lines up with the placeholders #1 to #4.
			string sCNN = "Provider=SQLOLEDB.1;Password=#1;Persist Security Info=True;User ID=#2;Initial Catalog=#3;Data Source=#4";
			sCNN = cStr.ParamStr(sCNN, new string[4]{sPwd, sName, sDB, sServer});
			return sCNN;
		}

		public string GenConnectString(string sFile)
		{			
			return getConnectionEx(sFile);
		}

		public string getShortConnectString(string sServer, string sUser, string sPwd)
		{
			string sCNN = "Provider=SQLOLEDB.1;Password=#1;Persist Security Info=True;User ID=#2;Data Source=#3";
			sCNN = cStr.ParamStr(sCNN, new string[3]{sPwd, sUser, sServer});
			return sCNN;
		}

		/// <summary>
		/// Reads like getConnectionEx but skips Catalog, so m_Database is left untouched. Example:
		/// password p, user u, server s gives "Provider=SQLOLEDB.1;Password=p;Persist Security
		/// Info=True;User ID=u;Data Source=s".
		/// </summary>
		public string getShortConnectString(string sFileName)
		{
			string result = "";

			if(!File.Exists(sFileName))
				return "";

			XmlDocument doc = new XmlDocument();
			// With no resolver, external references in the file are not fetched while loading.
			doc.XmlResolver = null;
			try
			{
				doc.Load(sFileName);
				XmlNode node = doc.SelectSingleNode("Database/Connection/Password/text()");
				result = "Provider=SQLOLEDB.1;";
				// The password is optional: a missing node adds nothing, and an empty one adds
				// only Persist Security Info.
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Password = rj.Decrypto(rj.Decrypto(node.Value));
						result += "Password=" + m_Password + ";Persist Security Info=True;";
					}
					else
					{
						result += "Persist Security Info=true;";
					}
				}

				node = doc.SelectSingleNode("Database/Connection/UserName/text()");
				
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Account = rj.Decrypto(rj.Decrypto(node.Value));
						result += "User ID=" + m_Account + ";";
					}
					else
						return "";
				}
				else
					return "";

				node = doc.SelectSingleNode("Database/Connection/Server/text()");
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Server = node.Value;
						result += "Data Source=" + m_Server;
					}
					else
						return "";
				}
				else
					return "";

			}
			catch(Exception)
			{
				return "";
			}
			return result;
		}

		public string GetSqlConnection(string sFileName)
		{
			// The OLE DB string itself isn't used; reading it fills the fields read below. A file
			// that is missing, can't be read or lacks a field gives "", as getConnectionEx does.
			if (getConnectionEx(sFileName) == "")
				return "";
			// Built from the fields that getConnectionEx has just set, not from its return value.
			return "Data Source="+m_Server+";Initial Catalog="+m_Database+";User ID="+m_Account+" ;Password="+m_Password;
		}

		public string GetSqlConnection()
		{
			string sFileName = m_Path + @"\Data\Connection.cdt";
			return GetSqlConnection(sFileName);
		}

		/// <summary>
		/// Reads Password, UserName, Catalog and Server in that order. The password is optional,
		/// but a missing or empty user, catalog or server returns "".
		/// </summary>
		public string getConnectionEx(string sFileName)
		{
			string result = "";

			if(!File.Exists(sFileName))
				return "";

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.Load(sFileName);
				XmlNode node = doc.SelectSingleNode("Database/Connection/Password/text()");
				result = "Provider=SQLOLEDB.1;";
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Password = rj.Decrypto(rj.Decrypto(node.Value));
						result += "Password=" + m_Password + ";Persist Security Info=True;";
					}
					else
					{
						result += "Persist Security Info=true;";
					}
				}

				node = doc.SelectSingleNode("Database/Connection/UserName/text()");
				
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Account = rj.Decrypto(rj.Decrypto(node.Value));
						result += "User ID=" + m_Account + ";";
					}
					else
						return "";
				}
				else
					return "";

				node = doc.SelectSingleNode("Database/Connection/Catalog/text()");
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						m_Database = rj.Decrypto(rj.Decrypto(node.Value));
						result += "Initial Catalog=" + m_Database + ";";
					}
					else
						return "";
				}
				else
					return "";

				node = doc.SelectSingleNode("Database/Connection/Server/text()");
				if(node != null)
				{
					if(node.Value.Length > 0)
					{
						// The server was stored as plain text, so it is not decoded.
						m_Server = node.Value;
						result += "Data Source=" + m_Server;
					}
					else
						return "";
				}
				else
					return "";

			}
			catch(Exception)
			{
				// Any load or decode failure gives "", even if some fields were already updated.
				return "";
			}
			return result;
		}
	}
}
