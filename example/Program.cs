// Example: runs each job of LsDataAccess once against the two stand-ins and prints what came back.
// The connection string comes from the COM helper, that is from LSCOMSERVER_CONNECTSTR.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using LsDataAccess;

// With TDataAccess built without arguments, the connection string comes from the COM helper, so
// LSCOMSERVER_CONNECTSTR must be set before this line.
TDataAccess DA = new TDataAccess();
Console.WriteLine("connection string: " + DA.GetConnectString());
// The schema script is read from the build output folder and sent as one batch through the string
// overload, which reports success as a bool.
Console.WriteLine("schema applied: " + DA.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ySysParams.sql"))) + " (false once it is there)");

// Deleting the Example row first lets the insert below succeed again on each run.
SqlCommand sqlDelete = new SqlCommand("delete from ySysParams where ParamName = @ParamName");
sqlDelete.Parameters.AddWithValue("@ParamName", "Example");
Console.WriteLine("statement: " + DA.ExecuteNonQuery(sqlDelete));

// Statements issued after BeginTransaction run inside it until Commit; Commit and RollBack give
// false when no transaction is open, as the tests check.
DA.BeginTransaction();
SqlCommand sqlInsert = new SqlCommand("insert into ySysParams (ParamName, ParamValue) values (@ParamName, @ParamValue)");
sqlInsert.Parameters.AddWithValue("@ParamName", "Example");
sqlInsert.Parameters.AddWithValue("@ParamValue", "written in a transaction");
Console.WriteLine("transaction: insert " + DA.ExecuteNonQuery(sqlInsert) + ", commit " + DA.Commit());
DA.Close();

Console.WriteLine("administrator password changed: " + DA.ExeModifyAdministratorPW("secret"));
Console.WriteLine("value: " + DA.ExecuteScalar("select count(*) from ySysParams") + " parameters");
foreach (DataRow drParam in DA.ExecuteWithQuery("select ParamName, ParamValue from ySysParams").Tables[0].Rows)
	Console.WriteLine("DataSet: " + drParam["ParamName"] + " = " + drParam["ParamValue"]);
// The reader keeps the connection open, so its rows must be read before DA.Close, which also
// closes the reader.
SqlDataReader rdrParams = DA.ExecuteReader("select ParamName from ySysParams");
while (rdrParams.Read())
	Console.WriteLine("reader: " + rdrParams.GetString(0));
rdrParams.Close();
DA.Close();

Console.WriteLine("change database: " + DA.ChangeDatabase("exampleother"));
// The other database has no ySysParams, so the count gives null and the error stays in
// LastException.
Console.WriteLine("ySysParams there: " + (DA.ExecuteScalar("select count(*) from ySysParams") != null) + " (" + DA.LastException?.Message + ")");
DA.Close();

Console.WriteLine("licence: Method4 gives " + DA.Method4("any key"));
LogRecord.LogFile("example ran");
Console.WriteLine("logged at " + LogRecord.GetNowDate() + " " + LogRecord.GetNowTime());
