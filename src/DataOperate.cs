/*
 * Wraps ADO.NET access to an Oracle database through OLE DB, to an Access file through Jet, and to
 * a SQL Server bsreport catalog through both OLE DB and SqlClient. Callers first open a connection
 * with one of the connection methods. They then pass it to methods that fill a DataSet, push
 * DataSet changes back through command builders, or run one statement. The OLE DB updataToDataSet
 * and RunProc close and dispose the connection they receive, so it can't be reused after them.
 * GetPkeyMax hands out zero-padded sequence numbers kept in a counter table.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace oraback
{
    class DataOperate
    {
        /// <summary>
        /// Conn, Da and Cmd hold the latest connection, adapter and command this instance created;
        /// each GetConnection, GetDataAdapter or GetCmd call replaces them, so a shared instance
        /// keeps only the last one.
        /// </summary>
        private OleDbConnection Conn = null;
        private OleDbDataAdapter Da = null;
        private OleDbCommand Cmd = null;

        public OleDbConnection GetConnection(string User, string Pwd, string Server)
        {
            string constr = "Provider=MSDAORA.1;User ID=" + User + ";Data Source=" + Server + ";password=" + Pwd;
            Conn = new OleDbConnection(constr);
            // The connection is opened before it is returned, so an open failure surfaces here as
            // an exception.
            Conn.Open();

            return Conn;
        }

        public OleDbCommand GetCmd(string SQL, OleDbConnection Conn)
        {
            Cmd = new OleDbCommand(SQL, Conn);
            return Cmd;
        }

        public OleDbDataAdapter GetDataAdapter(string SQL, OleDbConnection Conn)
        {
            Da = new OleDbDataAdapter(SQL, Conn);
            return Da;
        }

        public void GetDataSet(OleDbConnection Conn, string SQL, DataSet Ds, string TableName)
        {
            // Fill opens a closed connection and closes it again afterwards, leaving an already
            // open one open; rows go into Ds under TableName, which is created if missing.
            OleDbDataAdapter Da = new OleDbDataAdapter(SQL, Conn);
            try
            {
                Da.Fill(Ds, TableName);
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        /// <summary>
        /// Freshdataset
        /// </summary>
        public void updataToDataSet(OleDbConnection Conn, String SQL, DataSet Ds, string table)
        {
            Da = GetDataAdapter(SQL, Conn);
            // The command builder derives the UPDATE, DELETE and INSERT statements from the SELECT
            // in SQL, which needs the selected table to expose a primary key or unique column;
            // rows are then written according to their RowState.
            OleDbCommandBuilder objCmdBuilder = new OleDbCommandBuilder(Da);

            Da.UpdateCommand = objCmdBuilder.GetUpdateCommand();
            Da.DeleteCommand = objCmdBuilder.GetDeleteCommand();
            Da.InsertCommand = objCmdBuilder.GetInsertCommand();

            Da.Update(Ds, table);

            // The adapter is disposed and the connection closed and disposed, so the caller's Conn
            // can't be used again.
            Da.Dispose();
            Conn.Close();
            Dispose(Conn);
        }

        public void Dispose(OleDbConnection Conn)
        {
            if (Conn != null)
            {
                Conn.Close();
                Conn.Dispose();
            }
            // Every call forces a full garbage collection, even when Conn is null.
            GC.Collect();
        }

        public void RunProc(OleDbConnection Conn, string SQL)
        {
            Cmd = GetCmd(SQL, Conn);
            try
            {
                Cmd.ExecuteNonQuery();
            }
            catch (Exception er)
            {
                // The original error is kept as the inner exception of one whose message is the SQL text.
                Dispose(Conn);
                throw new Exception(SQL, er);
            }
            // The connection is disposed on success as well, so each RunProc call needs a fresh
            // connection.
            Dispose(Conn);
        }

        public void GetGridViewValue1(System.Windows.Forms.DataGridView DG, DataSet DS)
        {

        }

        public object GetControlValue(object webControl)
        {
            if (webControl == null) return "";
            object values = System.DBNull.Value;
            if (Convert.ToString(values).Length == 0)
            {
                values = System.DBNull.Value;
            }
            return values;
        }

        public string GetPkeyMax(string pkey)
        {
            Int64 Max_Id = 1;
            OleDbConnection Conn;
            OleDbCommand Cmd;
            OleDbDataReader DR;

            // Opens its own connection rather than using Conn; the counter row keyed by pkey is
            // read, incremented and written back on it.
            Conn = GetConnection("bzweb", "PASSWORD_PLACEHOLDER", "dl");
            string SQL = "select * from t_bzgl_xh where p_xh_name=?";
            Cmd = new OleDbCommand(SQL, Conn);
            Cmd.Parameters.AddWithValue("?", pkey);
            DR = Cmd.ExecuteReader();
            // With an existing row, C_XH_VALUE 41 becomes 42 and is stored; with no row, a new row
            // starts the counter at 1 and Max_Id stays 1.
            if (DR.Read())
            {
                Max_Id = Convert.ToInt64(DR["C_XH_VALUE"].ToString());
                Max_Id++;
                DR.Close();
                SQL = "update t_bzgl_xh set C_XH_VALUE=" + Max_Id.ToString() + " where p_xh_name=?";
                Cmd = new OleDbCommand(SQL, Conn);
                Cmd.Parameters.AddWithValue("?", pkey);
                Cmd.ExecuteNonQuery();
            }
            else
            {
                DR.Close();
                SQL = "insert into t_bzgl_xh VALUES (?,1,' ')";
                Cmd = new OleDbCommand(SQL, Conn);
                Cmd.Parameters.AddWithValue("?", pkey);
                Cmd.ExecuteNonQuery();
            }
            Dispose(Conn);
            Cmd.Dispose();
            string pk = "0000000000";
            // Pads to ten characters: for 42, Substring(1, 8) gives eight zeros, making
            // "0000000042"; a value of eleven or more digits makes the length negative and
            // Substring throws.
            pk = pk.Substring(1, 10 - Max_Id.ToString().Length) + Max_Id.ToString();
            return pk;
        }

        /// <summary>
        /// Access
        /// </summary>
        public OleDbConnection GetConnection(String source)
        {
            // Jet 4.0 provider, opening the Access database file at the path in source.
            String conoldb = "Provider=Microsoft.Jet.OleDb.4.0;";
            conoldb += "Data Source=" + source;
            Conn = new OleDbConnection(conoldb);
            Conn.Open();
            return Conn;
        }

        /// <summary>
        /// SQLSERVER
        /// </summary>
        public OleDbConnection SqlOldbConnection(String user, String pwd, String source)
        {
            String conoldb = "Provider=SQLOLEDB;server=" + source + ";database=bsreport;UID=" + user + ";PassWord=" + pwd;
            OleDbConnection oldb = new OleDbConnection(conoldb);
            try
            {
                // An open failure is caught here, so the returned connection may still be closed
                // and callers must check its State.
                oldb.Open();
            }
            catch (Exception)
            {
            }
            return oldb;
        }

        /// <summary>
        /// SQLSERVER
        /// </summary>
        public System.Data.SqlClient.SqlConnection GetSqlConnection(String user, String pwd, String source)
        {
            // Targets the bsreport catalog with a 30-second connect timeout; the connection is
            // opened before it is returned.
            String consqldb = "user id=" + user + ";password=" + pwd + ";";
            consqldb += "initial catalog=bsreport;Server=" + source + ";";
            consqldb += "Connect Timeout=30";
            System.Data.SqlClient.SqlConnection sqldb = new System.Data.SqlClient.SqlConnection(consqldb);
            sqldb.Open();
            return sqldb;
        }

        public void GetDataSet(System.Data.SqlClient.SqlConnection conn, string sql, DataSet Ds, string table)
        {
            // The original state is saved so the method closes only a connection it opened itself:
            // a caller's open connection stays open, and a closed one is closed again after Fill.
            System.Data.ConnectionState State = conn.State;
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
            }
            SqlDataAdapter da = new SqlDataAdapter(sql, conn);
            da.Fill(Ds, table);
            if (State != System.Data.ConnectionState.Open)
                conn.Close();

        }

        /// <summary>
        /// Freshdataset
        /// </summary>
        public void updataToDataSet(System.Data.SqlClient.SqlConnection Conn, String SQL, DataSet Ds, string table)
        {
            SqlDataAdapter Da = new SqlDataAdapter(SQL, Conn);
            SqlCommandBuilder objCmdBuilder = new SqlCommandBuilder(Da);

            Da.UpdateCommand = objCmdBuilder.GetUpdateCommand();
            Da.DeleteCommand = objCmdBuilder.GetDeleteCommand();
            Da.InsertCommand = objCmdBuilder.GetInsertCommand();

            // Same command-builder update as the OLE DB overload, but Conn is only closed, not
            // disposed, so it can be reopened.
            Da.Update(Ds, table);

            Da.Dispose();
            Conn.Close();
        }
    }


}
