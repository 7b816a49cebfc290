// Stand-in for SQL Server: speaks what Mono's SqlClient needs of TDS 7.4 and runs each statement
// through Mono.Data.Sqlite on the SQLite file that the login names. No authentication, no TLS.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Listens on the loopback address only, so unlike SQL Server it takes no connections
            // from other machines.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            Listener.Start();
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                new Thread(() => Serve(Client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient Client)
        {
            Stream S = Client.GetStream();
            BinaryReader In = new BinaryReader(S);
            MemoryStream Body = new MemoryStream();
            SqliteConnection Db = null;
            byte[] Header;
            try
            {
                while ((Header = In.ReadBytes(8)).Length == 8)
                {
                    byte[] Part = In.ReadBytes((Header[2] << 8 | Header[3]) - 8);
                    Body.Write(Part, 0, Part.Length);
                    if ((Header[1] & 1) == 0) continue;
                    byte[] Message = Body.ToArray();
                    Body.SetLength(0);
                    MemoryStream Reply = new MemoryStream();
                    BinaryWriter W = new BinaryWriter(Reply, Encoding.Unicode);
                    try
                    {
                        // PRELOGIN: version 16.0, encryption not supported.
                        if (Header[0] == 0x12) W.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        else if (Header[0] == 0x10)
                        {
                            // LOGIN7: the database's offset and length; reply: a collation (NVARCHAR needs it), LOGINACK.
                            Db = new SqliteConnection("Data Source=" + Encoding.Unicode.GetString(Message, BitConverter.ToUInt16(Message, 68), 2 * BitConverter.ToUInt16(Message, 70)));
                            Db.Open();
                            W.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
                            Done(W, 0, 0);
                        }
                        else Run(Db, Header[0], Message, W);
                    }
                    catch (Exception Er)
                    {
                        Reply.SetLength(0);
                        // Every failure gets the same error number, state and class whatever its
                        // cause, unlike SQL Server, which reports each error with its own values.
                        Token(W, 0xAA, T =>
                        {
                            T.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 });
                            Chars(T, 1, Er.Message);
                            T.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                        });
                        Done(W, 2, 0);
                    }
                    // The reply, in packets of type 4 and at most 4,096 bytes.
                    byte[] Bytes = Reply.ToArray();
                    for (int At = 0; At < Bytes.Length; At += 4088)
                    {
                        int Length = Math.Min(4088, Bytes.Length - At);
                        S.Write(new byte[] { 4, (byte)(At + Length == Bytes.Length ? 1 : 0), (byte)(Length + 8 >> 8), (byte)(Length + 8), 0, 0, 1, 0 }, 0, 8);
                        S.Write(Bytes, At, Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            if (Db != null) Db.Dispose();
            Client.Close();
        }

        static void Run(SqliteConnection Db, byte Type, byte[] Message, BinaryWriter W)
        {
            // ALL_HEADERS first: its first 4 bytes are its length.
            int At = BitConverter.ToInt32(Message, 0);
            SqliteCommand Cmd = new SqliteCommand(Db);
            string SQL = Type == 1 ? Encoding.Unicode.GetString(Message, At, Message.Length - At) : null;
            // Anything other than a SQL batch or an sp_executesql call is answered with an error
            // token rather than run, unlike SQL Server, which serves other procedures and request
            // kinds.
            if (Type != 1 && (Type != 3 || BitConverter.ToInt32(Message, At) != 0xAFFFF)) throw new NotSupportedException("Message type " + Type);
            // sp_executesql: the statement, its declarations, then the values @p1, @p2... that it names.
            At += 6;
            for (int N = 0; Type == 3 && At < Message.Length; N++)
            {
                string Name = Encoding.Unicode.GetString(Message, At + 1, 2 * Message[At]);
                At += 2 + 2 * Message[At];
                byte Kind = Message[At];
                // Only INTN and NVARCHAR parameters are read; a parameter of any other type ends
                // the request with an error.
                int Length = Kind == 0x26 ? Message[At + 2] : Kind == 0xE7 ? BitConverter.ToUInt16(Message, At + 8) : throw new NotSupportedException("Parameter type " + Kind);
                At += Kind == 0x26 ? 3 : 10;
                object Value = DBNull.Value;
                if (Kind == 0xE7 && Length == 0xFFFF) Length = 0;
                else if (Kind == 0xE7) Value = Encoding.Unicode.GetString(Message, At, Length);
                else if (Length > 0) Value = Length == 8 ? BitConverter.ToInt64(Message, At) : Length == 4 ? BitConverter.ToInt32(Message, At) : Length == 2 ? BitConverter.ToInt16(Message, At) : Message[At];
                At += Length;
                if (N == 0) SQL = (string)Value;
                else if (N > 1) Cmd.Parameters.AddWithValue(Name, Value);
            }
            // The KeyInfo read of SqlCommandBuilder comes among SET statements that SQLite knows not.
            Cmd.CommandText = Regex.Replace(SQL, @"\s*SET (FMTONLY|NO_BROWSETABLE) \w+;", "");
            using (SqliteDataReader R = Cmd.ExecuteReader(CommandBehavior.KeyInfo))
            {
                if (R.FieldCount == 0)
                {
                    Done(W, 0x10, R.RecordsAffected);
                    return;
                }
                // Integers go as INTN, the rest as NVARCHAR; TABNAME and COLINFO give SqlCommandBuilder the key.
                DataRowCollection Columns = R.GetSchemaTable().Rows;
                List<string> Tables = new List<string>();
                MemoryStream Info = new MemoryStream();
                bool[] Integer = new bool[R.VisibleFieldCount];
                W.Write((byte)0x81);
                W.Write((ushort)Integer.Length);
                for (int i = 0; i < Integer.Length; i++)
                {
                    string Table = Columns[i]["BaseTableName"].ToString();
                    if (!Tables.Contains(Table)) Tables.Add(Table);
                    Info.Write(new byte[] { (byte)(i + 1), (byte)(Tables.IndexOf(Table) + 1), (byte)(true.Equals(Columns[i]["IsKey"]) ? 8 : 0) }, 0, 3);
                    Integer[i] = R.GetFieldType(i) == typeof(long) || R.GetFieldType(i) == typeof(int);
                    W.Write(0);
                    W.Write((ushort)9);
                    // SQL Server would send floats, dates and binary values with their own types;
                    // here each of them reaches the client as text.
                    W.Write(Integer[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    W.Write((byte)R.GetName(i).Length);
                    W.Write(R.GetName(i).ToCharArray());
                }
                Token(W, 0xA4, T => Tables.ForEach(Table =>
                {
                    T.Write((byte)1);
                    Chars(T, 1, Table);
                }));
                Token(W, 0xA5, T => T.Write(Info.ToArray()));
                long Rows = 0;
                for (; R.Read(); Rows++)
                {
                    W.Write((byte)0xD1);
                    for (int i = 0; i < Integer.Length; i++)
                    {
                        object Value = R.GetValue(i);
                        if (Value is DBNull) W.Write(Integer[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                        else if (Integer[i])
                        {
                            W.Write((byte)8);
                            W.Write(Convert.ToInt64(Value));
                        }
                        else Chars(W, 2, Convert.ToString(Value, CultureInfo.InvariantCulture));
                    }
                }
                Done(W, 0x10, Rows);
            }
        }

        static void Token(BinaryWriter W, byte Type, Action<BinaryWriter> Content)
        {
            MemoryStream M = new MemoryStream();
            Content(new BinaryWriter(M, Encoding.Unicode));
            W.Write(Type);
            W.Write((ushort)M.Length);
            W.Write(M.ToArray());
        }

        static void Chars(BinaryWriter W, int Size, string Text)
        {
            // Size 1: US_VARCHAR; 2: a NVARCHAR value.
            W.Write((ushort)(Size * Text.Length));
            W.Write(Text.ToCharArray());
        }

        static void Done(BinaryWriter W, int Status, long Count)
        {
            W.Write((byte)0xFD);
            W.Write((ushort)Status);
            W.Write((ushort)0);
            W.Write(Count);
        }
    }
}
