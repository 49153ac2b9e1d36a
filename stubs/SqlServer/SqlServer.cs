// Replacement for Microsoft SQL Server, which the chart, the panel, the search and the start part read through
// System.Data.SqlClient: SQL Server can't be had here. It listens on 127.0.0.1 and speaks the part of TDS 7.4
// that SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches, attention) and hands every batch to
// SQLite. The login's database (default master) is the file <database>.db in the data folder, made from
// <database>.sql there when it does not exist yet. Every column comes back as NVARCHAR; SQLite's errors come
// back as SQL Server errors, so that SqlException carries their text.
// Usage: dotnet SqlServer.dll PORT DATA_FOLDER
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        // TDS packet types
        const byte SqlBatch = 1, TabularResult = 4, Attention = 6, Login7 = 16, PreLogin = 18;
        // DONE status bits
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const int PacketSize = 4096;

        static string _dataFolder;
        static readonly object _creating = new object();

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet SqlServer.dll PORT DATA_FOLDER");
                Environment.Exit(2);
            }
            _dataFolder = Path.GetFullPath(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}, databases in {1}", args[0], _dataFolder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    // Each message is answered before the next one is read, so an attention can
                    // only arrive after its batch has finished and is just acknowledged; SQL
                    // Server stops the batch that is still running.
                    while ((message = Receive(stream, out type)) != null)
                    {
                        // RPC requests and transaction manager requests get the error in the last
                        // branch instead of being run. SqlClient sends RPC for commands with
                        // parameters or of stored-procedure type, and transaction manager requests
                        // for BeginTransaction.
                        if (type == PreLogin) Send(stream, PreLoginReply());
                        else if (type == Login7) Send(stream, Login(message, ref db));
                        else if (type == SqlBatch) Send(stream, Batch(db, message));
                        else if (type == Attention) Send(stream, Tokens(w => Done(w, DoneAttention, 0)));
                        else Send(stream, Tokens(w => { Error(w, 0, "Only SQL batches are served"); Done(w, DoneError, 0); }));
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                if (db != null) db.Dispose();
            }
        }

        /// <summary>Reads one message (its packets up to the one marked end of message); null when the client has gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8) return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
                if ((header[1] & 1) == 1) return message.ToArray();
            }
        }

        /// <summary>Writes a reply as tabular result packets.</summary>
        static void Send(Stream stream, byte[] reply)
        {
            byte id = 1;
            int at = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - at);
                bool last = at + length == reply.Length;
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(reply, at, length);
                at += length;
            } while (at < reply.Length);
            stream.Flush();
        }

        static byte[] PreLoginReply()
        {
            // options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off); then their data
            byte[][] data = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream reply = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (byte option = 0; option < data.Length; option++)
            {
                reply.Write(new byte[] { option, (byte)(offset >> 8), (byte)offset, 0, (byte)data[option].Length });
                offset += data[option].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] d in data) reply.Write(d);
            return reply.ToArray();
        }

        static byte[] Login(byte[] login, ref SqliteConnection db)
        {
            // the database name's offset and length (in characters) stand at byte 68 of LOGIN7
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            if (database.Length == 0) database = "master";
            try
            {
                db = Open(Path.GetFileName(database));
            }
            catch (SqliteException e)
            {
                return Tokens(w => { Error(w, e.SqliteErrorCode, e.Message); Done(w, DoneError, 0); });
            }
            return Tokens(w =>
            {
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
                Token(w, 0xAD, t =>
                {
                    t.Write((byte)1);                        // interface: T-SQL
                    t.Write(new byte[] { 0x74, 0, 0, 4 });   // TDS 7.4
                    BVarChar(t, "SqlServer over SQLite");
                    t.Write(new byte[] { 11, 0, 0, 0 });     // program version
                });
                Done(w, 0, 0);
            });
        }

        static SqliteConnection Open(string database)
        {
            string file = Path.Combine(_dataFolder, database + ".db");
            string script = Path.Combine(_dataFolder, database + ".sql");
            lock (_creating)
            {
                bool created = !File.Exists(file);
                // Opening a database with no file creates an empty one, so a login to an unknown
                // database succeeds here and gets an empty database, while SQL Server refuses such
                // a login.
                SqliteConnection db = new SqliteConnection("Data Source=" + file);
                db.Open();
                if (created && File.Exists(script))
                {
                    try
                    {
                        using (SqliteCommand command = new SqliteCommand(File.ReadAllText(script), db)) command.ExecuteNonQuery();
                    }
                    catch
                    {
                        db.Dispose();
                        SqliteConnection.ClearAllPools();
                        File.Delete(file);
                        throw;
                    }
                }
                return db;
            }
        }

        /// <summary>Runs a SQL batch on SQLite: each result set as COLMETADATA, ROWs and DONE.</summary>
        static byte[] Batch(SqliteConnection db, byte[] batch)
        {
            int headers = BitConverter.ToInt32(batch, 0);   // ALL_HEADERS, counting its own length
            // The batch text reaches SQLite unchanged, so T-SQL that SQLite does not understand
            // comes back as an error rather than being run.
            string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
            return Tokens(w =>
            {
                try
                {
                    using (SqliteCommand command = new SqliteCommand(sql, db))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0) continue;
                            ColumnMetadata(w, reader);
                            long rows = 0;
                            for (; reader.Read(); rows++) Row(w, reader);
                            Done(w, DoneMore | DoneCount, rows);
                        } while (reader.NextResult());
                        int changed = reader.RecordsAffected;
                        Done(w, changed < 0 ? (ushort)0 : DoneCount, Math.Max(changed, 0));
                    }
                }
                catch (SqliteException e)
                {
                    Error(w, e.SqliteErrorCode, e.Message);
                    Done(w, DoneError, 0);
                }
            });
        }

        static void ColumnMetadata(BinaryWriter w, SqliteDataReader reader)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0);                 // user type
                w.Write((ushort)1);         // flags: nullable
                w.Write((byte)0xE7);        // NVARCHAR
                w.Write((ushort)0xFFFF);    // (MAX): each value sent as chunks
                w.Write(Collation);
                BVarChar(w, reader.GetName(i));
            }
        }

        static void Row(BinaryWriter w, SqliteDataReader reader)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                {
                    w.Write(ulong.MaxValue);
                    continue;
                }
                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                w.Write((long)value.Length);
                if (value.Length > 0)
                {
                    w.Write(value.Length);
                    w.Write(value);
                }
                w.Write(0);                 // last chunk
            }
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        static void Error(BinaryWriter w, int number, string message)
        {
            Token(w, 0xAA, t =>
            {
                // The number is SQLite's result code, so SqlException.Number holds that code
                // rather than a SQL Server error number.
                t.Write(number);
                t.Write((byte)1);           // state
                t.Write((byte)16);          // class: an error the user can correct
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "127.0.0.1");
                BVarChar(t, "");
                t.Write(1);                 // line
            });
        }

        /// <summary>A token whose body starts with its length.</summary>
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            byte[] bytes = Tokens(body);
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream bytes = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(bytes)) write(w);
            return bytes.ToArray();
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
