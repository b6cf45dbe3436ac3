using System;
using System.Security.Cryptography;
using System.Text;

namespace CardReader
{
	/// <summary>
	/// Rijndael with the project's own key and IV; the cipher text is Base64, so it can sit in
	/// an XML text node. An empty text stays empty both ways, so CConnection's readers still see
	/// an empty user name or password as empty.
	/// </summary>
	public class RijndaelCrypto
	{
		private static readonly byte[] m_Key = Encoding.ASCII.GetBytes("Guard-Tour-Connection-File-Key-1");
		private static readonly byte[] m_IV = Encoding.ASCII.GetBytes("Guard-Tour-IV-01");

		public string Encrypto(string Source)
		{
			if (Source.Length == 0)
				return "";
			byte[] plain = Encoding.UTF8.GetBytes(Source);
			return Convert.ToBase64String(Transform(plain, true));
		}

		public string Decrypto(string Source)
		{
			if (Source.Length == 0)
				return "";
			return Encoding.UTF8.GetString(Transform(Convert.FromBase64String(Source), false));
		}

		private byte[] Transform(byte[] data, bool encrypt)
		{
			using (RijndaelManaged rm = new RijndaelManaged())
			using (ICryptoTransform t = encrypt ? rm.CreateEncryptor(m_Key, m_IV) : rm.CreateDecryptor(m_Key, m_IV))
			{
				return t.TransformFinalBlock(data, 0, data.Length);
			}
		}
	}
}
