// Stand-in for Microsoft SQL Server (the Orchestrator job database and the robot log database):
// speaks just enough TDS for System.Data.SqlClient and runs every SQL batch on one SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace TormeRix.Stubs
{
    public class SqlServerStandIn
    {
        const int PacketSize = 4096;
        readonly string connectionString;
        readonly TcpListener listener;

        public SqlServerStandIn(string databaseFile, int port = 1433)
        {
            connectionString = "Data Source=" + databaseFile;
            CreateTables(databaseFile);
            // Binds to loopback only, whereas SQL Server listens on whatever addresses it is
            // configured for.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        // Creates the tables in schema.sql where they are missing.
        public static void CreateTables(string databaseFile)
        {
            using var reader = new StreamReader(typeof(SqlServerStandIn).Assembly.GetManifestResourceStream("schema.sql"));
            using var connection = new SqliteConnection("Data Source=" + databaseFile);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = reader.ReadToEnd();
            command.ExecuteNonQuery();
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        // Only pre-login, login and batch messages are answered. Any other
                        // request, such as the RPC requests SqlClient sends for parameterized
                        // commands, gets a bare DONE token where SQL Server would run it.
                        byte[] reply = type switch
                        {
                            0x12 => PreLoginReply(),
                            0x10 => LoginReply(),
                            0x01 => BatchReply(message),
                            _ => Tokens(w => Done(w, 0, 0)),
                        };
                        WriteMessage(stream, reply);
                    }
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException)
                {
                    // The client closed the connection.
                }
            }
        }

        // A message runs over packets until one has the end-of-message status bit.
        static (byte type, byte[] message) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < message.Length; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length >= message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
            }
        }

        // VERSION and ENCRYPTION = not supported, so the client goes on without TLS.
        static byte[] PreLoginReply() =>
            new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };

        /// <summary>
        /// Accepts any login unchecked and always names the database master, whereas SQL Server
        /// checks credentials and switches to the requested catalog.
        /// </summary>
        static byte[] LoginReply() => Tokens(w =>
        {
            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "master"); BVarChar(t, ""); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(w, 0, 0);
        });

        // The batch text, UTF-16LE, follows ALL_HEADERS, whose first DWORD is its total length.
        byte[] BatchReply(byte[] message)
        {
            int headersLength = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            return Tokens(w =>
            {
                try
                {
                    // A fresh SQLite connection per batch keeps no session state between batches,
                    // unlike a SQL Server session. The batch text also runs as SQLite SQL, not
                    // T-SQL.
                    using var connection = new SqliteConnection(connectionString);
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = sql;
                    using var reader = command.ExecuteReader();
                    var results = new List<(string[] names, List<object[]> rows)>();
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            rows.Add(values);
                        }
                        results.Add((Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows));
                    } while (reader.NextResult());
                    if (results.Count == 0) Done(w, 0x10, Math.Max(0, reader.RecordsAffected));
                    for (int i = 0; i < results.Count; i++)
                    {
                        WriteResult(w, results[i].names, results[i].rows);
                        Done(w, i < results.Count - 1 ? 0x11 : 0x10, results[i].rows.Count);
                    }
                }
                catch (SqliteException e)
                {
                    // Every failure becomes error 50000 with severity 16 and SQLite's message, not
                    // the number and text SQL Server would give.
                    Token(w, 0xAA, t =>
                    {
                        t.Write(50000); t.Write((byte)1); t.Write((byte)16);
                        t.Write((ushort)e.Message.Length); t.Write(Encoding.Unicode.GetBytes(e.Message));
                        BVarChar(t, "stand-in"); BVarChar(t, ""); t.Write(1);
                    });
                    Done(w, 0x02, 0);
                }
            });
        }

        // A column whose values are all integers goes as INTN(8), every other one as NVARCHAR(4000).
        static void WriteResult(BinaryWriter w, string[] names, List<object[]> rows)
        {
            // Column types come from the values alone, unlike SQL Server, which sends the declared
            // types. So dates reach the client as strings, and an empty or all-NULL column arrives
            // as bigint.
            var integer = names.Select((_, i) => rows.All(r => r[i] is long || r[i] is DBNull)).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (integer[i]) w.Write(new byte[] { 0x26, 8 });
                else w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(w, names[i]);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (integer[i] && row[i] is long value) { w.Write((byte)8); w.Write(value); }
                    else if (integer[i]) w.Write((byte)0);
                    else if (row[i] is DBNull) w.Write((ushort)0xFFFF);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            write(new BinaryWriter(buffer));
            return buffer.ToArray();
        }

        // A token whose USHORT length precedes its body.
        static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
        {
            var bytes = Tokens(body);
            w.Write(type);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static void Done(BinaryWriter w, int status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0xC1);
            w.Write(rowCount);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
