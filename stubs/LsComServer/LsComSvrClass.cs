// Stand-in for the COM server LsComServer, which can't be had and has no COM here: only the
// members that LsDataAccess calls, in the form it calls them.
using System;
using System.Security.Cryptography;
using System.Text;

namespace LsComServer
{
	public class LsComSvrClass
	{
		/// <summary>
		/// The connection string from the setting LSCOMSERVER_CONNECTSTR; empty when it is unset.
		/// </summary>
		public string GetConnectStr()
		{
			return Environment.GetEnvironmentVariable("LSCOMSERVER_CONNECTSTR") ?? "";
		}

		/// <summary>
		/// One-way encryption: Base64 of the SHA-256 of the UTF-16 bytes; null for null.
		/// </summary>
		public string EncryptStr(string strSource)
		{
			if (strSource == null)
				return null;
			return Convert.ToBase64String(SHA256.HashData(Encoding.Unicode.GetBytes(strSource)));
		}

		// The licence calls: the stand-in holds no licence and always refuses.
		public string Method1()
		{
			return "";
		}
		public string Method2()
		{
			return "";
		}
		public int Method4(string strReg)
		{
			return 0;
		}
	}
}
