using System;
using System.Data;
using System.ComponentModel;
using System.Data.SqlClient;	//访问SQLServer数据库接口
using Microsoft.Win32;			//访问注册表接口

using LsComServer;

namespace LsDataAccess
{
	/// <summary>
	/// 接口:IDataAccess
	/// LsHr数据库访问边界类
	/// 镜像M_access.pas
	/// </summary>
	/// 
	public class TDataAccess:Component
	{
        //{{{-------------------------数据连接相关------------------------}}}
        private readonly string ERROR_INFORMATION = "LsDataAccess.";
        static public int MaxOnlineUsers = 0;
        /// <summary>
        /// Shared by every instance; once filled, the connection string is reused for the life of
        /// the process.
        /// </summary>
        static public string GlobalCon = "";

        private SqlTransaction tstPublic;
        private Exception FException;
        private SqlConnection conPublic;
        private SqlCommand comPublic;
        public string GetConnectString()
        {
            string sConstr = "";
            // The COM helper is asked for the connection string only while the cache is blank or
            // whitespace; after that it is not called again.
            if (System.String.Equals(GlobalCon.Trim(), ""))
            {
                LsComSvrClass LsComServer = new LsComSvrClass();
                sConstr = LsComServer.GetConnectStr();
                GlobalCon = sConstr;
            }
            else
            {
                sConstr = GlobalCon;
            }

            return sConstr;
        }

        public TDataAccess(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
            // Only the connection object is built here; the connection opens lazily on first use.
            conPublic = new SqlConnection(GetConnectString());   //获得数据库连接的共有连接

            comPublic = new SqlCommand();
            comPublic.Connection = conPublic;
        }
        public string Method1()
        {
            LsComServer.LsComSvrClass LsContr = new LsComServer.LsComSvrClass();
            return LsContr.Method1();
        }
        public string Method2()
        {
            LsComServer.LsComSvrClass LsContr = new LsComServer.LsComSvrClass();
            return LsContr.Method2();
        }
        public int Method4(string strReg)
        {
            LsComServer.LsComSvrClass LsContr = new LsComServer.LsComSvrClass();
            return LsContr.Method4(strReg);
        }

        public TDataAccess()
		{
			InitializeComponent();
            conPublic = new SqlConnection(GetConnectString());   //获得数据库连接的共有连接
			comPublic = new SqlCommand();
			comPublic.Connection = conPublic;
			FException=null;
		}

		/// <summary>
		/// Skips the COM lookup and the shared cache entirely.
		/// </summary>
		public TDataAccess(string ConnectString)
		{
			InitializeComponent();
			conPublic = new SqlConnection(ConnectString);
			comPublic = new SqlCommand();
			comPublic.Connection = conPublic;
			FException=null;
		}

        /// <summary>
        /// 属性:LastException 上一次执行操作出现的异常
        /// </summary>
        public Exception LastException
        {
            // Holds only the most recent failure; it is not cleared when a later call succeeds.
            get
            {
                return FException;
            }
        }

        /// <summary>
        /// 开始新Transcation
        /// 过程:BeginTransaction
        /// 镜像:
        ///	Function BeginTrans : Boolean;
        ///		Function BeginTrans(IsoLationLevel : IsolationLevel) : Integer;
        ///	Function BeginTrans(TransactionName : String) : Integer;
        ///	Function BeginTrans(IsoLationLevel : IsolationLevel, TransactionName : String) : Integer;
        /// </summary>
        /// 
        public void BeginTransaction()
        {
            if (conPublic.State == ConnectionState.Closed)
                conPublic.Open();
            // The transaction is attached to the shared command, so later text-based calls on this
            // instance run inside it.
            tstPublic = conPublic.BeginTransaction();
            comPublic.Transaction = tstPublic;
        }
        public void BeginTransaction(IsolationLevel iso)
        {
            if (conPublic.State == ConnectionState.Closed)
                conPublic.Open();
            tstPublic = conPublic.BeginTransaction(iso);
            comPublic.Transaction = tstPublic;
        }
        public void BeginTransaction(string transactionName)
        {
            if (conPublic.State == ConnectionState.Closed)
                conPublic.Open();
            tstPublic = conPublic.BeginTransaction(transactionName);
            comPublic.Transaction = tstPublic;
        }
        public void BeginTransaction(IsolationLevel iso, string transactionName)
        {
            if (conPublic.State == ConnectionState.Closed)
                conPublic.Open();
            tstPublic = conPublic.BeginTransaction(iso, transactionName);
            comPublic.Transaction = tstPublic;
        }
		
		/// <summary>
		/// teminate the transcation
		/// 函数:Commit
		/// 镜像:Function CommitTrans : Boolean;
		/// </summary>
		/// <returns></returns>
		public bool Commit()
		{
			// Returns false without touching LastException when no transaction was ever begun.
			if( tstPublic!=null )
			{
				try
				{
					tstPublic.Commit();
					return true;
				}
				catch(Exception E)
				{
					FException = E;
					return false;
				}
			}
			else return false;
		}
		
		/// <summary>
		/// teminate the transcation
		/// 函数:RollBack
		/// 镜像:Function RollbackTrans : Boolean; 
		/// </summary>
		/// <returns></returns>
		public bool RollBack()
		{
			if( tstPublic!=null )
			{
				try
				{
					tstPublic.Rollback();
					return true;
				}
				catch(Exception E)
				{
					FException = E;
					return false;
				}
			}
			else return false;
		}
		
		/// <summary>
		/// 打开数据库连接
		/// 函数:Open
		/// 镜像:Function Open : Boolean;
		/// </summary>
		/// <returns></returns>
		public void Open()
		{
			if (conPublic.State== ConnectionState.Closed )
				conPublic.Open();	//数据库连接关闭时打开
		}
		
		/// <summary>
		/// 关闭数据库连接
		/// 过程:Close
		/// 镜像:Close
		/// </summary>  
		/// 
		public void Close()
		{
			if (conPublic.State!= ConnectionState.Closed )
				conPublic.Close();	//数据库连接打开时关闭
		}
		
		/// <summary>
		/// 改变数据库
		/// 函数:ChangeDatabse
		/// 镜像:Function ChangeDatabase(Database: string) : Boolean;
		/// </summary>
		/// <param name="Database"></param>
		/// <returns></returns>
		/// 
		public bool ChangeDatabase(string database)
		{
			if (conPublic.State== ConnectionState.Closed )
				conPublic.Open();
			try
			{
				conPublic.ChangeDatabase(database);
				return true;
			}
			catch(Exception e)
			{
				FException = e;
				return false;
			}
		}
		
		/// <summary>
		/// 执行SQL语句而不返回结果
		/// 函数:ExecuteNonQuery
		/// 镜像:
		/// 	procedure ExecuteNonQuery(aCommandText 	: string); overload;
		///		function  ExecuteNonQuery(aSqlCommand	: SqlCommand): boolean; overload;
		/// </summary>
		/// <param name="aCommandText"></param>
		/// <returns></returns>
		public bool ExecuteNonQuery(string aCommandText)
		{
			// Records whether this call opened the connection, so that it closes it only in that
			// case and leaves a connection the caller opened, or one holding a transaction, open.
			bool blConstart = (conPublic.State == ConnectionState.Closed);
			if (blConstart)	//数据库连接关闭时打开
				conPublic.Open();
			comPublic.CommandText = aCommandText;
			// Allows up to 300 seconds per statement instead of the default.
			comPublic.CommandTimeout = 300;


            try
            {
                comPublic.ExecuteNonQuery();
                return true;
            }
            catch (Exception E)
            {
                FException = E;
                return false;
            }
            finally
            {
                if (blConstart)
                    conPublic.Close();	//数据库连接关打开时关闭
            }
		}
		
		/// <summary>
		/// overload Execute non query methods
		/// </summary>
		/// <param name="aSqlCommand"></param>
		/// <returns></returns>
		public bool ExecuteNonQuery(SqlCommand aSqlCommand)
		{
			bool blConstart = (conPublic.State == ConnectionState.Closed);
			if (blConstart)	//数据库连接关闭时打开
				conPublic.Open();
			// The passed command gets this connection and the open transaction.
			aSqlCommand.Connection = conPublic;
			aSqlCommand.Transaction = tstPublic;
			
			try
			{
				aSqlCommand.ExecuteNonQuery();
				return true;
			}
			catch(Exception E)
			{
				FException = E;
				return false;
			}
			finally
			{
				if (blConstart)
					conPublic.Close();	//数据库连接关打开时关闭
				}
		}

		/// <summary>
		/// 执行SQL语句
		/// 函数:ExecuteScalar
		/// 镜像:
		/// 	function  ExecuteScalar(aCommandText: string)	: object; overload;
		///		function  ExecuteScalar(aSqlCommand : SqlCommand): object; overload;
		/// </summary>
		/// <param name="aCommandText"></param>
		/// <returns></returns>
		//
		public object ExecuteScalar(string aCommandText)
		{
			bool blConstart = (conPublic.State == ConnectionState.Closed);
			if (blConstart)	//数据库连接关闭时打开
				conPublic.Open();
			comPublic.CommandTimeout = 300;
			comPublic.CommandText = aCommandText;
			try
			{
				// Returns null both on failure and when the query yields no rows; check
				// LastException to tell the two apart.
				return comPublic.ExecuteScalar();
			}
			catch(Exception E)
			{
				FException = E;
				return null;
			}
			finally
			{
				if (blConstart)
					conPublic.Close();	//数据库连接关打开时关闭
			}
		}
        public DataSet ExecuteWithQuery(string aCommandText)
        {
            //执行SQL语句用SqlDataAdapter查询执行SQL语句，将结果集填入DataSet中
            bool blConstart;
            SqlDataAdapter SqlDtadp;
            DataSet ds;

            blConstart = (conPublic.State == ConnectionState.Closed);

            if (blConstart)	//数据库连接关闭时打开
                conPublic.Open();

            try
            {
                // The adapter is given the open transaction.
                SqlDtadp = new SqlDataAdapter(aCommandText, conPublic);
                SqlDtadp.SelectCommand.Transaction = tstPublic;
                ds = new DataSet();
                SqlDtadp.Fill(ds);
                return ds;
            }
            catch (Exception E)
            {
                FException = E;
                return null;
            }
            finally
            {
                if (blConstart)
                    conPublic.Close();	//数据库连接关打开时关闭
            }
        }
        public bool ExeModifyAdministratorPW(string strPassWord)
        {	//使用com组件中的方法将修改后的密码加密，再用调用属于此类的Common类中的ExecuteNonQuery()方法执行sql语句保存次加密后的字符串
            LsComServer.LsComSvrClass LsContr = new LsComServer.LsComSvrClass();   //具有对密码的加密的类
            // Uses a fresh instance with its own connection, so this update runs outside any
            // transaction on the current instance; false and LastException on failure.
            TDataAccess DA = new TDataAccess();   //具有更新的方法的类
            string sSql = "";

            sSql = "update ySysParams set ParamValue= @ParamValue where ParamName ='PassWordOfAdmin'";   //调用修改的sql的格式
            SqlCommand sqlCom = new SqlCommand(sSql);
            // A null result from encryption is stored as an empty string.
            sqlCom.Parameters.AddWithValue("@ParamValue", LsContr.EncryptStr(strPassWord) ?? "");
            if (DA.ExecuteNonQuery(sqlCom))    //调用此类中的方法
                return true;
            FException = DA.LastException;
            return false;
        }
        /// <summary>
        /// 执行SQL语句返回DataReader
        /// 函数:ExecuteReader
        /// 镜像:function ExecuteReader(aCommandText : string) : SqlDataReader
        /// </summary>
        /// <param name="aCommandText"></param>
        /// <returns></returns>
        //
        public SqlDataReader ExecuteReader(string aCommandText)
        {
            bool blConstart;
            SqlCommand Sqlcom;

            // Unlike the other methods, this one does not close a connection it opened, because
            // the returned reader needs it open; the caller must close the reader and then call
            // Close. Only when the query fails is that connection closed here.
            blConstart = (conPublic.State == ConnectionState.Closed);

            if (blConstart)	//数据库连接关闭时打开
                conPublic.Open();

            try
            {
                Sqlcom = new SqlCommand(aCommandText, conPublic);
                // Picks up the open transaction so the query can run on a connection that
                // currently holds one.
                if (tstPublic != null)
                    Sqlcom.Transaction = tstPublic;
                return Sqlcom.ExecuteReader();
            }
            catch (Exception E)
            {
                FException = E;
                if (blConstart)
                    conPublic.Close();	//数据库连接关打开时关闭
                return null;
            }
        }
        private void InitializeComponent()
		{
		}
	}
}
