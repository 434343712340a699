using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LsComServer;
using LsDataAccess;
using Xunit;

namespace LsDataAccess.Tests
{
	// Every job of TDataAccess, on the SQL Server stand-in, started once on a free loopback
	// port with fresh databases; the tests of this class run one after another.
	public class TDataAccessTests
	{
		private static readonly string CONSTR;

		static TDataAccessTests()
		{
			TcpListener lsnFree = new TcpListener(IPAddress.Loopback, 0);
			lsnFree.Start();
			int iPort = ((IPEndPoint)lsnFree.LocalEndpoint).Port;
			lsnFree.Stop();
			foreach (string sFile in Directory.GetFiles(".", "*.db"))
				File.Delete(sFile);
			new Thread(() => SqlServer.Main(new[] { iPort.ToString() })) { IsBackground = true }.Start();
			// Polls every 50 ms until a connection succeeds, since the server thread may not be
			// listening yet.
			for (bool blUp = false; !blUp; )
			{
				try { new TcpClient("127.0.0.1", iPort).Dispose(); blUp = true; }
				catch (SocketException) { Thread.Sleep(50); }
			}
			CONSTR = "Data Source=127.0.0.1," + iPort + ";Initial Catalog=lsdata;User ID=sa;Password=any";
			// The schema is applied once for all tests; an assertion failing here makes every test
			// of the class fail.
			Assert.True(new TDataAccess(CONSTR).ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ySysParams.sql"))));
		}

		private static SqlCommand InsertParam(string sName)
		{
			SqlCommand sqlCom = new SqlCommand("insert into ySysParams (ParamName, ParamValue) values (@ParamName, @ParamValue)");
			sqlCom.Parameters.AddWithValue("@ParamName", sName);
			sqlCom.Parameters.AddWithValue("@ParamValue", DBNull.Value);
			return sqlCom;
		}

		/// <summary>
		/// A fresh TDataAccess each time, so the count is read apart from any transaction a test
		/// holds open on its own instance.
		/// </summary>
		private static object CountParams()
		{
			return new TDataAccess(CONSTR).ExecuteScalar("select count(*) from ySysParams");
		}

		[Fact]
		public void ConnectStringComesFromTheComHelperOnce()
		{
			// With GlobalCon empty, the constructor fetches the string from the COM helper and
			// keeps it there; the second part shows that a later change of the variable is not
			// seen.
			TDataAccess.GlobalCon = "";
			Environment.SetEnvironmentVariable("LSCOMSERVER_CONNECTSTR", CONSTR);
			Container cntDesigner = new Container();
			TDataAccess DA = new TDataAccess(cntDesigner);
			Assert.Same(DA, cntDesigner.Components[0]);
			Assert.Equal(CONSTR, TDataAccess.GlobalCon);

			Environment.SetEnvironmentVariable("LSCOMSERVER_CONNECTSTR", "Data Source=nowhere");
			DA = new TDataAccess();
			Assert.Equal(CONSTR, DA.GetConnectString());
			DA.Open();
			Assert.True(DA.ExecuteNonQuery("select 1"));
			DA.Close();
		}

		[Fact]
		public void GivenConnectStringNeedsNoSetting()
		{
			Environment.SetEnvironmentVariable("LSCOMSERVER_CONNECTSTR", null);
			TDataAccess DA = new TDataAccess(CONSTR);
			DA.Open();
			Assert.True(DA.ExecuteNonQuery("select 1"));
			DA.Close();
		}

		[Fact]
		public void ExecuteNonQuery()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			Assert.True(DA.ExecuteNonQuery("create table NonQuery (Id integer)"));
			long lBefore = (long)CountParams();
			Assert.True(DA.ExecuteNonQuery(InsertParam("NonQuery")));
			Assert.Equal(lBefore + 1, CountParams());

			Assert.False(DA.ExecuteNonQuery("insert into NoSuchTable values (1)"));
			SqlException eBad = Assert.IsType<SqlException>(DA.LastException);
			Assert.True(DA.ExecuteNonQuery("select 1"));
			Assert.Same(eBad, DA.LastException);	// never cleared

			// a temp table lives as long as the connection: the call closes what it opened
			Assert.True(DA.ExecuteNonQuery("create temp table NonQueryTemp (Id integer)"));
			Assert.Null(DA.ExecuteScalar("select count(*) from NonQueryTemp"));
			DA.Open();
			Assert.True(DA.ExecuteNonQuery("create temp table NonQueryTemp (Id integer)"));
			// After Open, both statements share one connection until Close, so the temp table is
			// still there and its count is 0.
			Assert.Equal(0L, DA.ExecuteScalar("select count(*) from NonQueryTemp"));
			DA.Close();
		}

		[Fact]
		public void ExecuteScalar()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			// the tests' own rows sort before PassWordOfAdmin
			Assert.Equal("PassWordOfAdmin", DA.ExecuteScalar("select ParamName from ySysParams order by ParamName desc"));
			// No row gives null without an error; a failing query also gives null, but it sets
			// LastException.
			Assert.Null(DA.ExecuteScalar("select ParamName from ySysParams where 1 = 0"));
			Assert.Null(DA.LastException);
			Assert.Null(DA.ExecuteScalar("select nothing from NoSuchTable"));
			Assert.IsType<SqlException>(DA.LastException);
		}

		[Fact]
		public void ExecuteWithQuery()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			DataSet ds = DA.ExecuteWithQuery("select ParamName, ParamValue from ySysParams");
			Assert.Contains(ds.Tables[0].Select(), drRow => (string)drRow["ParamName"] == "PassWordOfAdmin");
			Assert.Null(DA.ExecuteWithQuery("select nothing from NoSuchTable"));
			Assert.IsType<SqlException>(DA.LastException);
		}

		[Fact]
		public void ExecuteReaderKeepsTheConnectionOpenUntilClose()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			SqlDataReader rdr = DA.ExecuteReader("select ParamName from ySysParams");
			Assert.True(rdr.Read());
			Assert.False(rdr.IsClosed);
			DA.Close();
			Assert.True(rdr.IsClosed);
		}

		[Fact]
		public void LaterCallsRunInsideTheTransaction()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			Assert.False(DA.Commit());
			Assert.False(DA.RollBack());

			long lBefore = (long)CountParams();
			DA.BeginTransaction();
			Assert.True(DA.ExecuteNonQuery(InsertParam("Aborted")));
			// The count goes through DA itself and sees the uncommitted row; CountParams, on its
			// own connection after RollBack, sees it gone.
			Assert.Equal(lBefore + 1, DA.ExecuteWithQuery("select ParamName from ySysParams").Tables[0].Rows.Count);
			Assert.True(DA.RollBack());
			Assert.Equal(lBefore, CountParams());

			DA.BeginTransaction(IsolationLevel.Serializable);
			Assert.True(DA.ExecuteNonQuery(InsertParam("Committed")));
			Assert.True(DA.Commit());
			Assert.Equal(lBefore + 1, CountParams());

			DA.BeginTransaction("Named");
			Assert.True(DA.ExecuteNonQuery("create table Named (Id integer)"));
			Assert.True(DA.RollBack());
			// RollBack also undid the create table, so the count on Named fails and gives null.
			Assert.Null(DA.ExecuteScalar("select count(*) from Named"));
			DA.BeginTransaction(IsolationLevel.ReadCommitted, "Named");
			Assert.True(DA.Commit());
			DA.Close();
		}

		[Fact]
		public void ChangeDatabase()
		{
			TDataAccess DA = new TDataAccess(CONSTR);
			Assert.True(DA.ChangeDatabase("lsother"));
			Assert.Null(DA.ExecuteScalar("select count(*) from ySysParams"));
			Assert.IsType<SqlException>(DA.LastException);
			// An empty name gives false with an ArgumentException rather than a SqlException.
			Assert.False(DA.ChangeDatabase(""));
			Assert.IsType<ArgumentException>(DA.LastException);
			DA.Close();
		}

		[Fact]
		public void AdministratorPasswordIsStoredEncrypted()
		{
			TDataAccess.GlobalCon = "";
			Environment.SetEnvironmentVariable("LSCOMSERVER_CONNECTSTR", CONSTR);
			Assert.True(new TDataAccess(CONSTR).ExeModifyAdministratorPW("secret"));
			DataTable dtParams = new TDataAccess(CONSTR).ExecuteWithQuery("select ParamName, ParamValue from ySysParams").Tables[0];
			object oStored = dtParams.Select("ParamName = 'PassWordOfAdmin'")[0]["ParamValue"];
			Assert.Equal(new LsComSvrClass().EncryptStr("secret"), oStored);
			Assert.NotEqual("secret", oStored);

			// a database without the table: the failure reaches the caller
			TDataAccess.GlobalCon = CONSTR.Replace("lsdata", "lsnone");
			TDataAccess DA = new TDataAccess(CONSTR);
			Assert.False(DA.ExeModifyAdministratorPW("secret"));
			Assert.IsType<SqlException>(DA.LastException);
		}

		[Fact]
		public void LicenceCallIsRefused()
		{
			Assert.Equal(0, new TDataAccess(CONSTR).Method4("any key"));
		}
	}
}
