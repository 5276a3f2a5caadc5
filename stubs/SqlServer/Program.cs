// Stand-in for SQL Server, which does not run here: a small TDS 7.4 server on 127.0.0.1 that hands
// every statement to SQLite (Microsoft.Data.Sqlite) on one database file. It carries what the
// libraries' calls make the client send: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC
// sp_executesql with parameters, begin/commit/rollback, and results as COLMETADATA/ROW/DONE or an
// ERROR token.
//
// Usage: SqlServer PORT DBFILE [SCHEMA.sql [DATA.sql ...]]   (with SQL files, DBFILE is made anew from them)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dbFile = Path.GetFullPath(args[1]);
            if (args.Length > 2)
            {
                File.Delete(dbFile);
                using (var cnn = Open(dbFile))
                    for (int i = 2; i < args.Length; i++)
                        using (var cmd = cnn.CreateCommand())
                        {
                            cmd.CommandText = File.ReadAllText(args[i]);
                            cmd.ExecuteNonQuery();
                        }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + dbFile);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, dbFile).Run()) { IsBackground = true }.Start();
            }
        }

        public static SqliteConnection Open(string dbFile)
        {
            var cnn = new SqliteConnection("Data Source=" + dbFile + ";Default Timeout=30");
            cnn.Open();
            using (var cmd = cnn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL";
                cmd.ExecuteNonQuery();
            }
            return cnn;
        }
    }

    /// <summary>One client connection: its packets, its SQLite connection and transaction.</summary>
    internal class Session
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransMgr = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long transactionCount;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string dbFile;
        private SqliteConnection db;
        private SqliteTransaction tran;
        private long tranId;
        private const int PacketSize = 4096;

        public Session(TcpClient client, string dbFile)
        {
            this.client = client;
            stream = client.GetStream();
            this.dbFile = dbFile;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] msg;
                while ((msg = ReadMessage(out type, out status)) != null)
                {
                    if ((status & 0x08) != 0) EndTransaction(false);   // reset connection
                    var w = new TdsWriter();
                    try
                    {
                        int start = type == PreLogin || type == Login7 ? 0 : SkipHeaders(msg);
                        switch (type)
                        {
                            case PreLogin: WritePreLogin(w); break;
                            case Login7: WriteLogin(w); break;
                            case SqlBatch: Execute(w, Encoding.Unicode.GetString(msg, start, msg.Length - start), null); break;
                            case Rpc: DoRpc(w, new TdsReader(msg, start)); break;
                            case TransMgr: DoTransaction(w, new TdsReader(msg, start)); break;
                            case Attention: w.Done(0x0020, 0, 0); break;
                            default: throw new NotSupportedException("TDS packet type " + type);
                        }
                    }
                    catch (Exception ex) when (!(ex is IOException || ex is SocketException))
                    {
                        w = new TdsWriter();
                        w.Error(ex.Message);
                    }
                    Send(w.ToArray());
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                EndTransaction(false);
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out byte status)
        {
            var msg = new MemoryStream();
            type = status = 0;
            byte[] head = new byte[8];
            do
            {
                if (!ReadFull(head, 8)) return null;
                type = head[0];
                status = head[1];
                int length = (head[2] << 8) | head[3];
                byte[] body = new byte[length - 8];
                if (!ReadFull(body, body.Length)) return null;
                msg.Write(body, 0, body.Length);
            } while ((status & 0x01) == 0);
            return msg.ToArray();
        }

        private bool ReadFull(byte[] buffer, int count)
        {
            for (int got = 0, n; got < count; got += n)
                if ((n = stream.Read(buffer, got, count - got)) <= 0) return false;
            return true;
        }

        private void Send(byte[] payload)
        {
            int max = PacketSize - 8, offset = 0, id = 1;
            do
            {
                int n = Math.Min(max, payload.Length - offset);
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n >= payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = (byte)id++;
                Array.Copy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
        }

        /// <summary>ALL_HEADERS starts with its own total length.</summary>
        private static int SkipHeaders(byte[] msg)
        {
            return msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;
        }

        private static void WritePreLogin(TdsWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS; data after the option table.
            byte[][] data = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            // The client's PRELOGIN is never read and encryption is always declined here, unlike
            // SQL Server, which negotiates encryption with the client.
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Byte(tokens[i]);
                w.UShortBE(offset);
                w.UShortBE(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] d in data) w.Bytes(d);
        }

        private void WriteLogin(TdsWriter w)
        {
            // Any login is accepted because the LOGIN7 body is not read, so user and password go
            // unchecked. SQL Server rejects a wrong login with an error.
            db = Program.Open(dbFile);
            w.EnvChange(1, TdsWriter.BVarChar("door"), TdsWriter.BVarChar("master"));
            w.EnvChange(7, TdsWriter.BVarByte(Collation), new byte[] { 0 });
            // The packet size is fixed at 4096 whatever the client asks for, whereas SQL Server
            // takes the size the client requests.
            w.EnvChange(4, TdsWriter.BVarChar(PacketSize.ToString()), TdsWriter.BVarChar("4096"));
            var ack = new TdsWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Bytes(TdsWriter.BVarChar("SQLite TDS stand-in"));
            ack.Bytes(new byte[] { 11, 0, 0, 0 });
            w.Byte(0xAD);
            w.UShort(ack.Length);
            w.Bytes(ack.ToArray());
            w.Done(0, 0, 0);
        }

        private void DoTransaction(TdsWriter w, TdsReader r)
        {
            int request = r.UShort();
            if (request == 5)
            {
                EndTransaction(false);
                tran = db.BeginTransaction();
                tranId = Interlocked.Increment(ref transactionCount);
                w.EnvChange(8, TdsWriter.BVarByte(BitConverter.GetBytes(tranId)), new byte[] { 0 });
            }
            else if (request == 7 || request == 8)
            {
                long id = tranId;
                EndTransaction(request == 7);
                w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, TdsWriter.BVarByte(BitConverter.GetBytes(id)));
            }
            w.Done(0, 0, 0);
        }

        private void EndTransaction(bool commit)
        {
            if (tran == null) return;
            try
            {
                if (commit) tran.Commit(); else tran.Rollback();
            }
            finally
            {
                tran.Dispose();
                tran = null;
            }
        }

        /// <summary>RPC sp_executesql: @stmt, @params, then the statement's own parameters.</summary>
        private void DoRpc(TdsWriter w, TdsReader r)
        {
            int nameLength = r.UShort();
            if (nameLength == 0xFFFF) r.UShort(); else r.Skip(nameLength * 2);
            r.UShort();
            string sql = null;
            var parameters = new List<SqliteParameter>();
            for (int i = 0; !r.AtEnd; i++)
            {
                string name = r.BVarChar();
                r.Byte();
                object value = r.TypedValue();
                if (i == 0) sql = (string)value;
                else if (i > 1) parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            }
            Execute(w, sql, parameters);
        }

        private void Execute(TdsWriter w, string sql, List<SqliteParameter> parameters)
        {
            using (var cmd = db.CreateCommand())
            {
                // The text goes to SQLite as it is, so T-SQL that SQLite's dialect lacks fails
                // here where SQL Server would run it.
                cmd.CommandText = sql;
                cmd.Transaction = tran;
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) WriteResult(w, reader);
                    } while (reader.NextResult());
                    int affected = reader.RecordsAffected;
                    w.Done(affected >= 0 ? 0x0010 : 0, 0, affected >= 0 ? affected : 0);
                }
            }
        }

        private static void WriteResult(TdsWriter w, SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            string[] types = new string[reader.FieldCount];
            while (reader.Read())
            {
                if (rows.Count == 0)
                    for (int i = 0; i < types.Length; i++) types[i] = reader.GetDataTypeName(i);
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            if (rows.Count == 0)
                for (int i = 0; i < types.Length; i++) types[i] = reader.GetDataTypeName(i);

            // Declared int: INTN(4); other integers: INTN(8); datetime: DATETIMN(8); else nvarchar(max).
            char[] kinds = new char[types.Length];
            w.Byte(0x81);
            w.UShort(types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                string t = (types[i] ?? "").ToLowerInvariant();
                // Every column is reported as int, bigint, datetime or nvarchar(max), chosen from
                // SQLite's declared type name, whereas SQL Server reports each column's own type,
                // length and precision.
                kinds[i] = t == "int" ? 'i' : t.Contains("int") ? 'l' : t.Contains("date") || t.Contains("time") ? 'd' : 's';
                w.Bytes(new byte[] { 0, 0, 0, 0, 0x09, 0x00 });
                switch (kinds[i])
                {
                    case 'i': w.Bytes(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Bytes(new byte[] { 0x26, 8 }); break;
                    case 'd': w.Bytes(new byte[] { 0x6F, 8 }); break;
                    default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); break;
                }
                w.Bytes(TdsWriter.BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < row.Length; i++) w.Value(kinds[i], row[i]);
            }
            w.Done(0x0011, 0xC1, rows.Count);
        }
    }

    internal class TdsWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public int Length { get { return (int)ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(byte b) { ms.WriteByte(b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void UShortBE(int v) { Byte((byte)(v >> 8)); Byte((byte)v); }

        public static byte[] BVarChar(string s)
        {
            byte[] text = Encoding.Unicode.GetBytes(s);
            byte[] b = new byte[text.Length + 1];
            b[0] = (byte)s.Length;
            text.CopyTo(b, 1);
            return b;
        }

        public static byte[] BVarByte(byte[] data)
        {
            byte[] b = new byte[data.Length + 1];
            b[0] = (byte)data.Length;
            data.CopyTo(b, 1);
            return b;
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        public void Done(int status, int curCmd, long rows)
        {
            Byte(0xFD);
            UShort(status);
            UShort(curCmd);
            Bytes(BitConverter.GetBytes(rows));
        }

        public void Error(string message)
        {
            var e = new TdsWriter();
            // Every error goes out as number 50000 with state 1 and severity 16, carrying SQLite's
            // message, whereas SQL Server sends each error's own number and severity.
            e.Bytes(BitConverter.GetBytes(50000));
            e.Byte(1);
            e.Byte(16);
            e.UShort(message.Length);
            e.Bytes(Encoding.Unicode.GetBytes(message));
            e.Bytes(BVarChar("sqlite"));
            e.Byte(0);
            e.Bytes(BitConverter.GetBytes(1));
            Byte(0xAA);
            UShort(e.Length);
            Bytes(e.ToArray());
            Done(0x0002, 0, 0);
        }

        public void Value(char kind, object v)
        {
            if (v == null || v is DBNull)
            {
                if (kind == 's') Bytes(BitConverter.GetBytes(ulong.MaxValue)); else Byte(0);
                return;
            }
            switch (kind)
            {
                case 'i': Byte(4); Bytes(BitConverter.GetBytes(Convert.ToInt32(v, CultureInfo.InvariantCulture))); break;
                case 'l': Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v, CultureInfo.InvariantCulture))); break;
                case 'd':
                    DateTime t = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                    Byte(8);
                    Bytes(BitConverter.GetBytes((t.Date - new DateTime(1900, 1, 1)).Days));
                    Bytes(BitConverter.GetBytes((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                default:
                    string s = v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    byte[] text = Encoding.Unicode.GetBytes(s);
                    Bytes(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0)
                    {
                        Bytes(BitConverter.GetBytes(text.Length));
                        Bytes(text);
                    }
                    Bytes(BitConverter.GetBytes(0));
                    break;
            }
        }
    }

    internal class TdsReader
    {
        private readonly byte[] b;
        private int p;

        public TdsReader(byte[] buffer, int offset) { b = buffer; p = offset; }

        public bool AtEnd { get { return p >= b.Length; } }
        public byte Byte() { return b[p++]; }
        public int UShort() { p += 2; return BitConverter.ToUInt16(b, p - 2); }
        public int Int() { p += 4; return BitConverter.ToInt32(b, p - 4); }
        public void Skip(int n) { p += n; }
        public byte[] Take(int n) { byte[] r = new byte[n]; Array.Copy(b, p, r, 0, n); p += n; return r; }
        public string BVarChar() { int n = Byte(); return Encoding.Unicode.GetString(Take(n * 2)); }

        /// <summary>A parameter's TYPE_INFO and value, as a value SQLite takes (null for NULL).</summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6A: case 0x6C:    // INTN BITN FLTN DATETIMN DECIMALN NUMERICN
                    Byte();
                    int scale = 0;
                    if (type == 0x6A || type == 0x6C) { Byte(); scale = Byte(); }
                    int n = Byte();
                    if (n == 0) return null;
                    byte[] v = Take(n);
                    if (type == 0x26 || type == 0x68) { long l = 0; for (int i = n - 1; i >= 0; i--) l = (l << 8) | v[i]; return n == 4 ? (int)l : n == 2 ? (short)l : l; }
                    if (type == 0x6D) return n == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                    if (type == 0x6F)
                    {
                        DateTime t = n == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3));
                        return t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    decimal d = 0;
                    for (int i = n - 1; i >= 1; i--) d = d * 256 + v[i];
                    for (int i = 0; i < scale; i++) d /= 10;
                    return (double)(v[0] == 1 ? d : -d);
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:    // (n)(var)char, varbinary
                    int max = UShort();
                    bool chars = type != 0xA5 && type != 0xAD;
                    if (chars) Skip(5);
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        p += 8;
                        if (BitConverter.ToUInt64(b, p - 8) == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        for (int chunk = Int(); chunk > 0; chunk = Int()) ms.Write(Take(chunk), 0, chunk);
                        data = ms.ToArray();
                    }
                    else
                    {
                        int len = UShort();
                        if (len == 0xFFFF) return null;
                        data = Take(len);
                    }
                    return Text(type, data);
                case 0x23: case 0x63: case 0x22:    // TEXT NTEXT IMAGE
                    Int();
                    if (type != 0x22) Skip(5);
                    int size = Int();
                    if (size < 0) return null;
                    return Text(type, Take(size));
                default:
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        private static object Text(byte type, byte[] data)
        {
            if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode.GetString(data);
            if (type == 0xA5 || type == 0xAD || type == 0x22) return data;
            return Encoding.Latin1.GetString(data);
        }
    }
}
