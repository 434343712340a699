// Stand-in for SQL Server: speaks the part of TDS that System.Data.SqlClient uses here, on
// 127.0.0.1 only, and hands the SQL to SQLite, the database NAME being the file NAME.db in the
// folder that it runs in. No TLS, no sign-in. Start: dotnet run --project stubs/SqlServer -- PORT
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public class SqlServer
{
	static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	static readonly Encoding UNI = Encoding.Unicode;
	const string NAME = "SqlServer";

	private Stream nsClient;
	private SqliteConnection conDb;
	private string sLoginDb, sDb;
	private long lTranId;

	public static void Main(string[] args)
	{
		TcpListener lsnServer = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		lsnServer.Start();
		while (true)
		{
			TcpClient cliSession = lsnServer.AcceptTcpClient();
			new Thread(() => new SqlServer { nsClient = cliSession.GetStream() }.Serve()) { IsBackground = true }.Start();
		}
	}

	private void Serve()
	{
		try
		{
			while (true)
			{
				MemoryStream msIn = new MemoryStream();
				byte[] abHead = new byte[8];
				byte bType = 0, bStatus = 0;
				do
				{
					nsClient.ReadExactly(abHead);
					if (msIn.Length == 0) { bType = abHead[0]; bStatus = abHead[1]; }
					byte[] abBody = new byte[(abHead[2] << 8 | abHead[3]) - 8];
					nsClient.ReadExactly(abBody);
					msIn.Write(abBody);
				} while ((abHead[1] & 1) == 0);
				byte[] abMsg = msIn.ToArray();

				MemoryStream msOut = new MemoryStream();
				BinaryWriter w = new BinaryWriter(msOut);
				if ((bStatus & 0x08) != 0)	// reset connection: a new SQLite connection drops any open transaction
					UseDb(sLoginDb);
				int iAt = (bType == 0x12 || bType == 0x10) ? 0 : BitConverter.ToInt32(abMsg, 0);	// after ALL_HEADERS
				switch (bType)
				{
					case 0x12:	// PRELOGIN: VERSION and ENCRYPTION 02, not supported
						w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
						break;
					case 0x10:	// LOGIN7: user and password are not checked
						sLoginDb = UNI.GetString(abMsg, BitConverter.ToUInt16(abMsg, 68), BitConverter.ToUInt16(abMsg, 70) * 2);
						// A database name with no file gets a new, empty one here, whereas SQL
						// Server refuses a login to a database that does not exist.
						UseDb(sLoginDb = (sLoginDb == "") ? "master" : sLoginDb);
						Env(w, 7, COLLATION, new byte[0], 1);
						w.Write((byte)0xAD); w.Write((short)(10 + 2 * NAME.Length));
						w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(w, NAME); w.Write(new byte[] { 16, 0, 0, 0 });
						Done(w, 0, 0);
						break;
					case 0x01:	// SQL batch
						string sSql = UNI.GetString(abMsg, iAt, abMsg.Length - iAt);
						Match mUse = Regex.Match(sSql, @"^\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
						if (mUse.Success)
						{
							string sOld = sDb;
							// A USE of an unknown name also creates an empty database here, where
							// SQL Server reports an error and keeps the current database.
							UseDb(mUse.Groups[1].Value);
							Env(w, 1, UNI.GetBytes(sDb), UNI.GetBytes(sOld), 2);
							Done(w, 0, 0);
						}
						else
						{
							SqliteCommand cmdBatch = conDb.CreateCommand();
							cmdBatch.CommandText = sSql;
							Exec(w, cmdBatch);
						}
						break;
					case 0x03:	// RPC sp_executesql: the statement, its declaration, then the values
						Exec(w, ReadRpc(new BinaryReader(new MemoryStream(abMsg, iAt + 6, abMsg.Length - iAt - 6))));
						break;
					case 0x0E:	// transaction manager: 05 begin, 07 commit, 08 rollback
						int iReq = BitConverter.ToUInt16(abMsg, iAt);
						try
						{
							SqliteCommand cmdTran = conDb.CreateCommand();
							// The isolation level and transaction name sent with a begin request
							// are not read, whereas SQL Server applies them.
							cmdTran.CommandText = (iReq == 5) ? "BEGIN" : (iReq == 7) ? "COMMIT" : "ROLLBACK";
							cmdTran.ExecuteNonQuery();
							byte[] abTran = BitConverter.GetBytes((iReq == 5) ? ++lTranId : lTranId);
							if (iReq == 5)
								Env(w, 8, abTran, new byte[0], 1);
							else
								Env(w, (byte)((iReq == 7) ? 9 : 10), new byte[0], abTran, 1);
							Done(w, 0, 0);
						}
						catch (Exception e)
						{
							Error(w, e.Message);
						}
						break;
				}

				// the reply in packets of at most 4096 bytes, the last with status 01
				byte[] abOut = msOut.ToArray();
				for (int iOff = 0, iId = 1; iOff < abOut.Length; iOff += 4088, iId++)
				{
					int iLen = Math.Min(4088, abOut.Length - iOff);
					nsClient.Write(new byte[] { 4, (byte)((iOff + iLen == abOut.Length) ? 1 : 0), (byte)((iLen + 8) >> 8), (byte)(iLen + 8), 0, 0, (byte)iId, 0 });
					nsClient.Write(abOut, iOff, iLen);
				}
			}
		}
		catch (Exception)
		{
			// the client has gone
		}
		finally
		{
			conDb?.Dispose();
			nsClient.Dispose();
		}
	}

	private void UseDb(string sName)
	{
		SqliteConnection conNew = new SqliteConnection("Data Source=" + sName + ".db;Pooling=False");
		conNew.Open();
		conDb?.Dispose();
		conDb = conNew;
		sDb = sName;
	}

	private SqliteCommand ReadRpc(BinaryReader r)
	{
		SqliteCommand cmdRpc = conDb.CreateCommand();
		for (int iParam = 0; r.BaseStream.Position < r.BaseStream.Length; iParam++)
		{
			string sName = UNI.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();	// status
			object oValue;
			if (r.ReadByte() == 0x26)	// INTN
			{
				r.ReadByte();
				oValue = r.ReadByte() switch { 0 => DBNull.Value, 1 => (object)r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
			}
			else if (r.ReadUInt16() == 0xFFFF)	// NVARCHAR(max), in chunks
			{
				r.ReadBytes(5);
				MemoryStream msValue = new MemoryStream();
				bool blNull = r.ReadInt64() == -1;
				for (int iChunk; !blNull && (iChunk = r.ReadInt32()) != 0; )
					msValue.Write(r.ReadBytes(iChunk));
				oValue = blNull ? DBNull.Value : UNI.GetString(msValue.ToArray());
			}
			else	// NVARCHAR
			{
				r.ReadBytes(5);
				int iLen = r.ReadUInt16();
				oValue = (iLen == 0xFFFF) ? DBNull.Value : UNI.GetString(r.ReadBytes(iLen));
			}
			if (iParam == 0)
				cmdRpc.CommandText = (string)oValue;
			else if (iParam > 1)
				cmdRpc.Parameters.AddWithValue(sName, oValue);
		}
		return cmdRpc;
	}

	// Each result set as COLMETADATA, ROWs and DONE; a column's type is that of its first value
	// that is not NULL: integer INTN 8, real FLTN 8, else NVARCHAR.
	private static void Exec(BinaryWriter w, SqliteCommand cmd)
	{
		try
		{
			using (SqliteDataReader rdr = cmd.ExecuteReader())
			{
				do
				{
					int iCols = rdr.FieldCount;
					if (iCols == 0)
						continue;
					var lstRows = new System.Collections.Generic.List<object[]>();
					while (rdr.Read())
					{
						object[] aoRow = new object[iCols];
						rdr.GetValues(aoRow);
						lstRows.Add(aoRow);
					}
					byte[] abTypes = new byte[iCols];
					w.Write((byte)0x81); w.Write((short)iCols);
					for (int i = 0; i < iCols; i++)
					{
						object oFirst = lstRows.Find(aoRow => aoRow[i] != DBNull.Value)?[i];
						// SQL Server reports each column's declared type; here a column that is
						// NULL in every row goes out as NVARCHAR.
						abTypes[i] = (oFirst is long) ? (byte)0x26 : (oFirst is double) ? (byte)0x6D : (byte)0xE7;
						w.Write(0); w.Write((short)9); w.Write(abTypes[i]);
						if (abTypes[i] == 0xE7) { w.Write((short)8000); w.Write(COLLATION); }
						else w.Write((byte)8);
						BVarChar(w, rdr.GetName(i));
					}
					foreach (object[] aoRow in lstRows)
					{
						w.Write((byte)0xD1);
						for (int i = 0; i < iCols; i++)
						{
							bool blNull = aoRow[i] == DBNull.Value;
							if (abTypes[i] == 0xE7)
							{
								byte[] abText = blNull ? new byte[0] : UNI.GetBytes(Convert.ToString(aoRow[i]));
								w.Write((ushort)(blNull ? 0xFFFF : abText.Length)); w.Write(abText);
							}
							else
							{
								w.Write((byte)(blNull ? 0 : 8));
								if (!blNull && abTypes[i] == 0x26) w.Write(Convert.ToInt64(aoRow[i]));
								else if (!blNull) w.Write(Convert.ToDouble(aoRow[i]));
							}
						}
					}
					Done(w, 0x11, lstRows.Count);
				} while (rdr.NextResult());
				Done(w, (rdr.RecordsAffected < 0) ? 0 : 0x10, Math.Max(rdr.RecordsAffected, 0));
			}
		}
		catch (Exception e)
		{
			Error(w, e.Message);
		}
	}

	// ERROR of class 16 and a DONE with its error bit
	private static void Error(BinaryWriter w, string sMessage)
	{
		w.Write((byte)0xAA); w.Write((short)(14 + 2 * sMessage.Length + 2 * NAME.Length));
		// Every failure goes out as error 50000, state 1, where SQL Server gives each error its
		// own number.
		w.Write(50000); w.Write((byte)1); w.Write((byte)16);
		w.Write((short)sMessage.Length); w.Write(UNI.GetBytes(sMessage));
		BVarChar(w, NAME); w.Write((byte)0); w.Write(0);
		Done(w, 2, 0);
	}

	private static void Env(BinaryWriter w, byte bType, byte[] abNew, byte[] abOld, int iUnit)
	{
		w.Write((byte)0xE3); w.Write((short)(3 + abNew.Length + abOld.Length)); w.Write(bType);
		w.Write((byte)(abNew.Length / iUnit)); w.Write(abNew);
		w.Write((byte)(abOld.Length / iUnit)); w.Write(abOld);
	}

	private static void Done(BinaryWriter w, int iStatus, long lRows)
	{
		w.Write((byte)0xFD); w.Write((short)iStatus); w.Write((short)0); w.Write(lRows);
	}

	private static void BVarChar(BinaryWriter w, string s)
	{
		w.Write((byte)s.Length); w.Write(UNI.GetBytes(s));
	}
}
