/*
 * Exercises DataOperate through the SQLite-backed OleDb classes and through a TDS server for
 * SqlClient, which the static constructor starts once on port 14330 for the whole test class. The
 * Access and key tests delete their files first, so every run starts from the same empty database.
 * The SQL Server test reaches that server with "localhost,14330" and drops its table first, for
 * the same reason.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using Xunit;

namespace oraback
{
    public class DataOperateTests
    {
        private DataOperate D = new DataOperate();

        /// <summary>
        /// The half-second pause gives the listener time to start before any test connects to it.
        /// </summary>
        static DataOperateTests()
        {
            new Thread(() => SqlServer.Program.Main(new[] { "14330" })) { IsBackground = true }.Start();
            Thread.Sleep(500);
        }

        [Fact]
        public void GetControlValue()
        {
            // Null gives an empty string, while an object of a kind GetControlValue does not
            // handle gives DBNull.
            Assert.Equal("", D.GetControlValue(null));
            Assert.Equal(DBNull.Value, D.GetControlValue(new object()));
        }

        [Fact]
        public void AccessRunProcGetDataSetAndUpdataToDataSet()
        {
            File.Delete("access.db");
            D.RunProc(D.GetConnection("access.db"), "create table t (id integer primary key, name text)");
            D.RunProc(D.GetConnection("access.db"), "insert into t values (1, 'li'), (2, 'wang')");
            DataSet Ds = new DataSet();
            D.GetDataSet(D.GetConnection("access.db"), "select * from t order by id", Ds, "t");
            // SQLite returns integer columns as long, hence 2L rather than 2.
            Assert.Equal(new object[] { 2L, "wang" }, Ds.Tables["t"].Rows[1].ItemArray);

            Ds.Tables["t"].Rows[0]["name"] = "zhao";
            Ds.Tables["t"].Rows.Add(3, "sun");
            var Conn = D.GetConnection("access.db");
            D.updataToDataSet(Conn, "select * from t", Ds, "t");
            // updataToDataSet leaves the connection it was given closed once the save is done.
            Assert.Equal(ConnectionState.Closed, Conn.State);
            // A second save with no new changes must not insert sun again, which the concatenation
            // below checks.
            D.updataToDataSet(D.GetConnection("access.db"), "select * from t", Ds, "t");
            Ds = new DataSet();
            D.GetDataSet(D.GetConnection("access.db"), "select group_concat(name) from t", Ds, "t");
            Assert.Equal("zhao,wang,sun", Ds.Tables["t"].Rows[0][0]);
        }

        [Fact]
        public void RunProcThrowsTheSqlText()
        {
            // RunProc replaces the database's error with an Exception whose message is the failing
            // SQL text.
            Exception Er = Assert.Throws<Exception>(() => D.RunProc(D.GetConnection("access.db"), "drop table none"));
            Assert.Equal("drop table none", Er.Message);
        }

        [Fact]
        public void SqlOldbConnectionIsOpen()
        {
            Assert.Equal(ConnectionState.Open, D.SqlOldbConnection("sa", "", "localhost").State);
        }

        [Fact]
        public void GetPkeyMaxCountsEachName()
        {
            File.Delete("dl");
            // The script builds the counter table in dl, which GetPkeyMax then uses without being
            // given a connection.
            D.RunProc(D.GetConnection("dl"), File.ReadAllText("t_bzgl_xh.sql"));
            // Each name counts on its own from 1, padded with zeros to ten digits: a gives 1, then
            // 2, and b starts again at 1.
            Assert.Equal("0000000001", D.GetPkeyMax("a"));
            Assert.Equal("0000000002", D.GetPkeyMax("a"));
            Assert.Equal("0000000001", D.GetPkeyMax("b"));
        }

        [Fact]
        public void SqlServerGetDataSetAndUpdataToDataSet()
        {
            SqlConnection Conn = D.GetSqlConnection("sa", "", "localhost,14330");
            // Dropping the table first lets every run start from the same two rows.
            new SqlCommand("drop table if exists t; create table t (id integer primary key, name text, size integer)", Conn).ExecuteNonQuery();
            new SqlCommand("insert into t values (1, 'office', 3), (2, 'shop', null)", Conn).ExecuteNonQuery();
            DataSet Ds = new DataSet();
            D.GetDataSet(Conn, "select * from t order by id", Ds, "t");
            // Integers arrive as long because the server sends each of them as an 8-byte INTN.
            Assert.Equal(new object[] { 1L, "office", 3L }, Ds.Tables["t"].Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, Ds.Tables["t"].Rows[1]["size"]);

            Ds.Tables["t"].Rows[0]["name"] = "hall";
            // An update, a delete and an insert, so one save needs all three commands from the
            // builder.
            Ds.Tables["t"].Rows[1].Delete();
            Ds.Tables["t"].Rows.Add(3, "store", 7);
            D.updataToDataSet(Conn, "select * from t", Ds, "t");
            D.updataToDataSet(Conn, "select * from t", Ds, "t");
            Ds = new DataSet();
            D.GetDataSet(Conn, "select group_concat(name || size) from t", Ds, "t");
            // The shop row is deleted, leaving hall with size 3 and the new store with size 7.
            Assert.Equal("hall3,store7", Ds.Tables["t"].Rows[0][0]);
            // The server's error token surfaces through SqlClient as a SqlException.
            Assert.Throws<SqlException>(() => D.GetDataSet(Conn, "select * from none", new DataSet(), "t"));
        }
    }
}
