// Stand-in for SQL Server: one client connection, speaking TDS 7.4 as written in the MS-TDS specification
// (PRELOGIN without encryption, LOGIN7 with SQL authentication, SQL batches and RPC sp_executesql),
// and answering with COLMETADATA/ROW/DONE and ERROR tokens computed by SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsSession
    {
        #region Member Variables

        private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06, PacketLogin7 = 0x10, PacketPrelogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _dataDir;
        private int _packetSize = 4096;
        private bool _resetRequested;
        private SqliteConnection _database;

        #endregion

        #region Constructors

        public TdsSession(TcpClient client, string dataDir)
        {
            _client = client;
            _stream = client.GetStream();
            _dataDir = dataDir;
        }

        #endregion

        #region Message Loop

        /// <summary>
        /// Reads the client's messages and answers each one until the client goes away
        /// </summary>
        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    if (type == PacketPrelogin) SendMessage(PreloginReply());
                    else if (type == PacketLogin7) { if (!Login(message)) break; }
                    else if (type == PacketSqlBatch) SendMessage(Batch(message));
                    else if (type == PacketRpc) SendMessage(Rpc(message));
                    else if (type == PacketAttention) SendMessage(Done(0xFD, DoneAttention, 0));
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException)) Console.Error.WriteLine("SQL Server stand-in: " + ex.Message);
            }
            finally
            {
                if (_database != null) _database.Dispose();
                _client.Close();
            }
        }

        /// <summary>
        /// Reads the packets of one message (up to the one whose status says end of message)
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header, first)) return null;
                type = header[0];
                if (first) _resetRequested = (header[1] & 0x08) != 0;
                first = false;
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                ReadExactly(body, false);
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, bool endAllowed)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    if (endAllowed && read == 0) return false;
                    throw new IOException("connection closed");
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply message split over packets of the negotiated size
        /// </summary>
        private void SendMessage(byte[] payload)
        {
            int chunk = _packetSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset < payload.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                var packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        #endregion

        #region Login

        /// <summary>
        /// PRELOGIN reply: VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
        /// </summary>
        private static byte[] PreloginReply()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                11, 0, 0x0C, 0x38, 0, 0,
                0x02,
                0x00,
                0x00
            };
        }

        /// <summary>
        /// LOGIN7: any user and password; the Initial Catalog picks the database (none = master)
        /// </summary>
        private bool Login(byte[] login)
        {
            int requestedSize = BitConverter.ToInt32(login, 8);
            bool featureExt = (login[27] & 0x10) != 0;
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            bool master = database.Length == 0 || database.Equals("master", StringComparison.OrdinalIgnoreCase);
            if (master) database = "master";

            var w = new BinaryWriter(new MemoryStream());
            string file = Path.Combine(_dataDir, database + ".db");
            if (!master && !File.Exists(file))
            {
                WriteError(w, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                WriteDone(w, 0xFD, DoneError, 0);
                SendMessage(ToArray(w));
                return false;
            }

            // master is a fresh in-memory SQLite database for each connection, so anything created
            // in it is gone when the session closes, unlike SQL Server's master, which persists.
            _database = new SqliteConnection(master ? "Data Source=:memory:" : "Data Source=" + file + ";Mode=ReadWrite;Pooling=False");
            _database.Open();
            Catalog.Prepare(_database, _dataDir);

            WriteEnvChange(w, 1, database, "master");
            // The collation is only announced. Comparisons follow SQLite, whose default for text
            // is case-sensitive, while SQL_Latin1_General_CP1_CI_AS on SQL Server ignores case.
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(_collation); w.Write((byte)0);
            WriteEnvChange(w, 4, requestedSize.ToString(CultureInfo.InvariantCulture), _packetSize.ToString(CultureInfo.InvariantCulture));

            string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, name);
            w.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            if (featureExt) { w.Write((byte)0xAE); w.Write((byte)0xFF); }
            WriteDone(w, 0xFD, 0, 0);
            SendMessage(ToArray(w));
            _packetSize = requestedSize;
            return true;
        }

        #endregion

        #region Requests

        /// <summary>
        /// SQL batch: ALL_HEADERS, then the text of the batch
        /// </summary>
        private byte[] Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            return Execute(sql, new Dictionary<string, object>(), false);
        }

        /// <summary>
        /// RPC: only sp_executesql (ProcID 10, or by name) with NVARCHAR parameters
        /// </summary>
        private byte[] Rpc(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                proc = BitConverter.ToUInt16(message, pos) == 10 ? "sp_executesql" : "?";
                pos += 2;
            }
            else
            {
                proc = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags

            var values = new List<KeyValuePair<string, object>>();
            try
            {
                while (pos < message.Length && message[pos] != 0xFF && message[pos] != 0x80)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    if ((message[pos + 1 + message[pos] * 2] & 0x02) != 0) // fDefaultValue: sp_executesql's parameters have none
                        throw new InvalidOperationException("The parameterized query expects the parameter '" + name + "', which was not supplied.");
                    pos += 1 + message[pos] * 2 + 1; // name, status flags
                    byte type = message[pos++];
                    if (type != 0xE7 && type != 0xEF)
                        throw new NotSupportedException("The SQL Server stand-in takes only NVARCHAR parameters.");
                    ushort maxLength = BitConverter.ToUInt16(message, pos);
                    pos += 2 + 5; // max length, collation
                    values.Add(new KeyValuePair<string, object>(name, maxLength == 0xFFFF ? ReadPlp(message, ref pos) : ReadUShortString(message, ref pos)));
                }
                if (proc.ToLowerInvariant() != "sp_executesql" || values.Count == 0)
                    throw new NotSupportedException("The SQL Server stand-in runs only sp_executesql.");
            }
            catch (Exception ex)
            {
                var w = new BinaryWriter(new MemoryStream());
                WriteError(w, 50000, 16, ex.Message);
                WriteDone(w, 0xFE, DoneError, 0);
                return ToArray(w);
            }

            var parameters = new Dictionary<string, object>();
            // values[0] is the statement and values[1] the parameter declaration string, which is
            // skipped, so declared types and sizes are neither checked nor applied as SQL Server
            // would. Every value reaches SQLite as a string or DBNull.
            for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value ?? DBNull.Value;
            return Execute((string)values[0].Value, parameters, true);
        }

        private static object ReadUShortString(byte[] message, ref int pos)
        {
            ushort length = BitConverter.ToUInt16(message, pos);
            pos += 2;
            if (length == 0xFFFF) return null;
            string value = Encoding.Unicode.GetString(message, pos, length);
            pos += length;
            return value;
        }

        private static object ReadPlp(byte[] message, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(message, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            var bytes = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(message, pos)) != 0)
            {
                bytes.Write(message, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Runs the T-SQL on SQLite and writes its results, or SQLite's error, as a token stream
        /// </summary>
        private byte[] Execute(string tsql, Dictionary<string, object> parameters, bool inProc)
        {
            var w = new BinaryWriter(new MemoryStream());
            // RESETCONNECTION is acknowledged, but the SQLite connection and its temporary tables
            // are kept. SQL Server would clear that session state.
            if (_resetRequested) WriteEnvChange(w, 18, string.Empty, string.Empty); // RESETCONNECTION acknowledged
            byte done = inProc ? (byte)0xFF : (byte)0xFD;
            try
            {
                var results = new List<ResultSet>();
                int affected;
                string sql = Catalog.Translate(tsql);
                if (Catalog.ReadsSys(sql)) Catalog.Refresh(_database, _dataDir);
                using (SqliteCommand command = _database.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (KeyValuePair<string, object> p in parameters) command.Parameters.AddWithValue(p.Key, p.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0) results.Add(ResultSet.Read(reader));
                        }
                        while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
                // Tokens are gathered apart from w, so when a later statement fails, the reply
                // holds only the error. Result sets of earlier statements are dropped even though
                // those statements have run and their changes stay, whereas SQL Server sends the
                // earlier results before the error. Statements that return no rows get no DONE
                // token of their own, and only one DONE with the total count is sent when no
                // statement returns rows.
                var tokens = new BinaryWriter(new MemoryStream());
                for (int i = 0; i < results.Count; i++)
                {
                    results[i].Write(tokens);
                    WriteDone(tokens, done, (ushort)(DoneCount | (i < results.Count - 1 ? DoneMore : 0)), results[i].Rows.Count);
                }
                if (results.Count == 0) WriteDone(tokens, done, DoneCount, Math.Max(affected, 0));
                w.Write(ToArray(tokens));
            }
            catch (Exception ex)
            {
                // Error numbers are 50000 plus SQLite's error code and the text is SQLite's, not
                // SQL Server's numbers and messages (such as 208 for a missing table).
                WriteError(w, ex is SqliteException ? 50000 + ((SqliteException)ex).SqliteErrorCode : 50000, 16, ex.Message);
                WriteDone(w, done, DoneError, 0);
            }
            if (inProc)
            {
                w.Write((byte)0x79); w.Write(0);
                WriteDone(w, 0xFE, 0, 0);
            }
            return ToArray(w);
        }

        #endregion

        #region Token Writers

        private static byte[] Done(byte token, ushort status, long count)
        {
            var w = new BinaryWriter(new MemoryStream());
            WriteDone(w, token, status, count);
            return ToArray(w);
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(count);
        }

        private static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            string server = "SqlServerStandIn";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            w.Write(type);
            WriteBVarChar(w, newValue);
            WriteBVarChar(w, oldValue);
        }

        public static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        public static void WriteCollation(BinaryWriter w)
        {
            w.Write(_collation);
        }

        private static byte[] ToArray(BinaryWriter w)
        {
            w.Flush();
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        #endregion
    }
}
