// Stand-in for System.Data.OleDb, which Mono does not implement: the members that DataOperate calls,
// handed on to Mono.Data.Sqlite. Users and passwords are not checked.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Unlike the library's OleDbConnection, this one keeps only the Data Source or database value
    /// and ignores every other setting.
    /// </summary>
    class OleDbConnection
    {
        internal SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            // The SQLite file: Oracle's service name or Access's file (Data Source), or SQLOLEDB's database.
            Sqlite = new SqliteConnection("Data Source=" + Regex.Match(connectionString, "(?:Data Source|database)=([^;]*)").Groups[1]);
        }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }

    class OleDbCommand
    {
        private SqliteCommand Sqlite;

        public OleDbCommand(string SQL, OleDbConnection Conn)
        {
            Sqlite = new SqliteCommand(SQL, Conn.Sqlite);
        }

        public SqliteParameterCollection Parameters
        {
            get { return Sqlite.Parameters; }
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Sqlite.ExecuteReader());
        }

        public int ExecuteNonQuery()
        {
            return Sqlite.ExecuteNonQuery();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }

    class OleDbDataReader
    {
        private SqliteDataReader Sqlite;

        internal OleDbDataReader(SqliteDataReader Reader)
        {
            Sqlite = Reader;
        }

        public bool Read()
        {
            return Sqlite.Read();
        }

        public object this[string name]
        {
            get { return Sqlite[name]; }
        }

        public void Close()
        {
            Sqlite.Close();
        }
    }

    // Fill, Update, Dispose and the commands are DbDataAdapter's own, run on SQLite's commands.
    class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter(string SQL, OleDbConnection Conn)
        {
            SelectCommand = new SqliteCommand(SQL, Conn.Sqlite);
        }
    }

    class OleDbCommandBuilder
    {
        private SqliteCommandBuilder Sqlite;

        /// <summary>
        /// Unlike the library's builder, which hooks into the adapter it is given so that Update
        /// makes its own commands, this one works on a new SqliteDataAdapter over the same select
        /// command, so Da gets no update, insert or delete commands unless they are assigned from
        /// the getters below.
        /// </summary>
        public OleDbCommandBuilder(OleDbDataAdapter Da)
        {
            Sqlite = new SqliteCommandBuilder(new SqliteDataAdapter((SqliteCommand)Da.SelectCommand));
        }

        /// <summary>
        /// Returns a SqliteCommand, where the library gives an OleDbCommand.
        /// </summary>
        public SqliteCommand GetUpdateCommand()
        {
            return Sqlite.GetUpdateCommand();
        }

        public SqliteCommand GetDeleteCommand()
        {
            return Sqlite.GetDeleteCommand();
        }

        public SqliteCommand GetInsertCommand()
        {
            return Sqlite.GetInsertCommand();
        }
    }
}
