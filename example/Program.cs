using System;
using System.Data;
using System.IO;

namespace oraback
{
    class Program
    {
        static void Main()
        {
            DataOperate D = new DataOperate();
            // Fresh files, so that every run prints the same.
            foreach (string Name in new[] { "example.mdb", "dl", "bsreport" }) File.Delete(Name);

            // An Access file: a table made and read, a row changed and saved, and the rows read again.
            D.RunProc(D.GetConnection("example.mdb"), "create table t_user (id integer primary key, name text)");
            D.RunProc(D.GetConnection("example.mdb"), "insert into t_user values (1, 'li')");
            DataSet Ds = new DataSet();
            D.GetDataSet(D.GetConnection("example.mdb"), "select * from t_user", Ds, "t_user");
            Ds.Tables[0].Rows[0]["name"] = "zhao";
            D.updataToDataSet(D.GetConnection("example.mdb"), "select * from t_user", Ds, "t_user");
            Ds = new DataSet();
            D.GetDataSet(D.GetConnection("example.mdb"), "select * from t_user", Ds, "t_user");
            Print(Ds);

            // Two keys of one name from the counter table in "dl".
            D.RunProc(D.GetConnection("dl"), File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "t_bzgl_xh.sql"));
            Console.WriteLine(D.GetPkeyMax("order") + " " + D.GetPkeyMax("order"));

            // SQL Server at localhost: a table made over SQLOLEDB and read over SqlClient.
            D.RunProc(D.SqlOldbConnection("sa", "", "localhost"), "create table t_dept (id integer, name text); insert into t_dept values (1, 'office')");
            Ds = new DataSet();
            D.GetDataSet(D.GetSqlConnection("sa", "", "localhost"), "select * from t_dept", Ds, "t_dept");
            Print(Ds);
        }

        static void Print(DataSet Ds)
        {
            foreach (DataRow Row in Ds.Tables[0].Rows) Console.WriteLine(string.Join(" ", Row.ItemArray));
        }
    }
}
