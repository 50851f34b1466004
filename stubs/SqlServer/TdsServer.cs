// SQL Server stand-in: a small TDS server on 127.0.0.1 that runs the SQL it is sent on an SQLite
// file, with only the part of the protocol that System.Data.SqlClient uses for DataFactory's jobs.
// "CREATE PROCEDURE name @p type, ... AS body" keeps body in the table __procs of that file; an RPC
// by name runs it with the RPC's parameters bound by name. Start: SqlServer PORT FILE.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly string file;

        public TdsServer(int port, string file)
        {
            this.file = file;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                new SqliteCommand("CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY, body TEXT)", db).ExecuteNonQuery();
                NetworkStream stream = client.GetStream();
                var header = new byte[8];
                try
                {
                    while (true)
                    {
                        var message = new MemoryStream();
                        do
                        {
                            stream.ReadExactly(header);
                            var body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            message.Write(body);
                        } while ((header[1] & 0x01) == 0); // EOM
                        var reply = new BinaryWriter(new MemoryStream());
                        if (header[0] == 0x12)
                            reply.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 }); // PRELOGIN: ENCRYPTION = not supported
                        else if (header[0] == 0x10)
                            Login(reply);
                        else
                            Execute(db, new BinaryReader(new MemoryStream(message.ToArray())), header[0] == 0x03, reply);
                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client closed the connection
                }
            }
        }

        private static void Send(Stream stream, byte[] reply)
        {
            byte id = 1;
            for (int offset = 0, size; offset < reply.Length; offset += size)
            {
                size = Math.Min(4096 - 8, reply.Length - offset);
                byte status = (byte)(offset + size == reply.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                stream.Write(reply, offset, size);
            }
        }

        /// <summary>
        /// Any login succeeds here without its message being read, while SQL Server checks the user
        /// and password and refuses a wrong one.
        /// </summary>
        private static void Login(BinaryWriter w)
        {
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: collation
            w.Write(Collation);
            w.Write((byte)0);
            w.Write(new byte[] { 0xAD, 16, 0, 1, 0x74, 0x00, 0x00, 0x04 }); // LOGINACK: TDS 7.4
            BVarChar(w, "TDS");
            w.Write(new byte[] { 1, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        private static void Execute(SqliteConnection db, BinaryReader r, bool rpc, BinaryWriter w)
        {
            byte last = (byte)(rpc ? 0xFE : 0xFD);
            try
            {
                r.BaseStream.Position = r.ReadUInt32(); // skip ALL_HEADERS
                var command = new SqliteCommand("", db);
                if (rpc)
                    ReadRpc(db, r, command);
                else
                    command.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
                Match create = Regex.Match(command.CommandText, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.]+).*?\bAS\b\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Only the text after AS is stored, and a second procedure of the same name
                // silently replaces the first, whereas SQL Server compiles the procedure and
                // refuses a name already in use. The declared parameters are dropped, so a call
                // binds whatever named parameters it sends.
                if (create.Success)
                    new SqliteCommand("INSERT OR REPLACE INTO __procs VALUES (@name, @body)", db) { Parameters = { new SqliteParameter("@name", create.Groups[1].Value), new SqliteParameter("@body", create.Groups[2].Value) } }.ExecuteNonQuery();
                else
                    Run(command, (byte)(rpc ? 0xFF : 0xFD), w);
                Done(w, last, 0, 0, 0);
            }
            catch (Exception e)
            {
                // Every failure goes back under one fixed number with SQLite's message, whereas
                // SQL Server gives each error its own number and class.
                w.BaseStream.SetLength(0); // only the error goes back
                w.Write((byte)0xAA); // ERROR: number 50000, state 1, class 16
                w.Write((ushort)(14 + 2 * e.Message.Length));
                w.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write(new byte[6]); // no server or procedure name, line 0
                Done(w, last, 0x02, 0, 0);
            }
        }

        private static void ReadRpc(SqliteConnection db, BinaryReader r, SqliteCommand command)
        {
            ushort length = r.ReadUInt16();
            string name = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(2 * length));
            r.ReadBytes(name == null ? 4 : 2); // the procedure id (10 is sp_executesql), option flags
            var positional = new List<object>(); // sp_executesql: the statement, then its declarations
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte(); // status
                object value = ReadValue(r);
                if (parameter == "")
                    positional.Add(value);
                else
                    command.Parameters.AddWithValue(parameter, value);
            }
            command.CommandText = name == null ? (string)positional[0]
                : new SqliteCommand("SELECT body FROM __procs WHERE name = @name", db) { Parameters = { new SqliteParameter("@name", name) } }.ExecuteScalar() as string
                ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26) // INTN
            {
                r.ReadByte();
                byte size = r.ReadByte();
                return size == 0 ? DBNull.Value : (object)(size == 1 ? r.ReadByte() : size == 2 ? r.ReadInt16() : size == 4 ? r.ReadInt32() : r.ReadInt64());
            }
            bool plp = r.ReadUInt16() == 0xFFFF; // NVARCHAR: max length, collation
            r.ReadBytes(5);
            if (!plp)
            {
                int size = r.ReadUInt16();
                return size == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(size));
            }
            if (r.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static void Run(SqliteCommand command, byte done, BinaryWriter w)
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (bool more = reader.FieldCount > 0; more; more = reader.NextResult())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        rows.Add(new object[reader.FieldCount]);
                        reader.GetValues(rows[rows.Count - 1]);
                    }
                    // A column's type is that of its first non-NULL value: INTN 8, FLTN 8 or NVARCHAR(max).
                    var types = new byte[reader.FieldCount];
                    w.Write((byte)0x81); // COLMETADATA
                    w.Write((ushort)types.Length);
                    for (int c = 0; c < types.Length; c++)
                    {
                        object first = rows.Find(row => !(row[c] is DBNull))?[c];
                        // A column with no rows or only NULLs goes out as NVARCHAR(max) here,
                        // while SQL Server describes each column by its declared type, whatever
                        // the values.
                        types[c] = (byte)(first is long ? 0x26 : first is double ? 0x6D : 0xE7);
                        w.Write(0u); // user type
                        w.Write((ushort)0x0001); // nullable
                        w.Write(types[c]);
                        w.Write(types[c] == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[] { 8 });
                        if (types[c] == 0xE7)
                            w.Write(Collation);
                        BVarChar(w, reader.GetName(c));
                    }
                    foreach (object[] row in rows)
                    {
                        w.Write((byte)0xD1); // ROW
                        for (int c = 0; c < types.Length; c++)
                            WriteValue(w, types[c], row[c]);
                    }
                    Done(w, done, 0x11, 0xC1, rows.Count); // MORE | COUNT, SELECT
                }
                if (reader.RecordsAffected >= 0)
                    Done(w, done, 0x11, 0, reader.RecordsAffected);
            }
        }

        private static void WriteValue(BinaryWriter w, byte type, object value)
        {
            if (type != 0xE7)
            {
                w.Write((byte)(value is DBNull ? 0 : 8));
                if (!(value is DBNull))
                    w.Write(type == 0x26 ? Convert.ToInt64(value) : BitConverter.DoubleToInt64Bits(Convert.ToDouble(value)));
                return;
            }
            if (value is DBNull)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            w.Write((long)text.Length); // PLP: the total, one chunk, the terminator
            if (text.Length > 0)
            {
                w.Write(text.Length);
                w.Write(text);
            }
            w.Write(0);
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
