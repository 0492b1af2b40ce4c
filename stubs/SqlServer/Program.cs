// SQL Server stand-in for the back end's tests: the TDS side (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql, ATTENTION,
// transaction manager requests).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: SqlServer <port> <datafolder>"); Environment.Exit(2); }
            Session.Dir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Session.Dir);
            if (Session.Find("master") == null) File.Create(Path.Combine(Session.Dir, "master.db")).Dispose();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", data in " + Session.Dir);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Tds(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages, answers with token streams.</summary>
    class Tds
    {
        const byte Reply = 0x04;
        readonly TcpClient client;
        readonly Stream net;
        int packetSize = 4096;
        uint tdsVersion = 0x74000004;
        Session session;

        public Tds(TcpClient c) { client = c; net = c.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var data = ReadMessage(out byte type, out byte status);
                    if (data == null) break;
                    if ((status & 0x18) != 0 && session != null) lock (Session.Gate) session.Reset();
                    switch (type)
                    {
                        case 0x12: Send(PreLogin()); break;
                        case 0x10: Send(Login(data)); break;
                        case 0x01: Send(Batch(data)); break;
                        case 0x03: Send(Rpc(data)); break;
                        case 0x0E: Send(Transaction(data)); break;
                        case 0x06: var w = new Tokens(); w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); break;
                        default: var e = new Tokens(); e.Error(50000, "Request type " + type + " is not supported by the SQL Server stand-in.", 16); e.Done(0xFD, 0x02, 0, 0); Send(e.ToArray()); break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { client.Close(); session?.Dispose(); }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var msg = new MemoryStream();
            type = 0; status = 0;
            var head = new byte[8];
            while (true)
            {
                if (!ReadFull(head, 8)) return null;
                if (msg.Length == 0) { type = head[0]; status = head[1]; }
                int len = (head[2] << 8) | head[3];
                var body = new byte[len - 8];
                if (!ReadFull(body, body.Length)) return null;
                msg.Write(body, 0, body.Length);
                if ((head[1] & 0x01) != 0) return msg.ToArray();
            }
        }

        bool ReadFull(byte[] b, int n)
        {
            for (int got = 0; got < n;)
            {
                int k = net.Read(b, got, n - got);
                if (k <= 0) return false;
                got += k;
            }
            return true;
        }

        void Send(byte[] data)
        {
            int max = packetSize - 8, id = 1;
            for (int off = 0; ; off += max)
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var pk = new byte[n + 8];
                pk[0] = Reply; pk[1] = (byte)(last ? 1 : 0);
                pk[2] = (byte)((n + 8) >> 8); pk[3] = (byte)(n + 8);
                pk[6] = (byte)id++;
                Buffer.BlockCopy(data, off, pk, 8, n);
                net.Write(pk, 0, pk.Length);
                if (last) break;
            }
            net.Flush();
        }

        static byte[] PreLogin()
        {
            // options: VERSION(6) ENCRYPTION(1)=NOT_SUP INSTOPT(1) THREADID(4) MARS(1), then terminator
            var opts = new (byte id, byte[] val)[] {
                (0, new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
                (3, BitConverter.GetBytes(Environment.CurrentManagedThreadId)), (4, new byte[] { 0 }) };
            var ms = new MemoryStream();
            int off = opts.Length * 5 + 1;
            foreach (var (id, val) in opts) { ms.WriteByte(id); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)val.Length); off += val.Length; }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o.val);
            return ms.ToArray();
        }

        byte[] Login(byte[] d)
        {
            tdsVersion = BitConverter.ToUInt32(d, 4);
            int size = BitConverter.ToInt32(d, 8);
            string Str(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
            string db = Str(68);
            var w = new Tokens();
            string err;
            byte[] pw = d.Skip(BitConverter.ToUInt16(d, 44)).Take(BitConverter.ToUInt16(d, 46) * 2).Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray();
            lock (Session.Gate) { session = new Session { User = Str(40), Password = Encoding.Unicode.GetString(pw) }; err = session.Login(db); }
            if (err != null) { w.Error(4060, err, 11); w.Done(0xFD, 0x02, 0, 0); session = null; return w.ToArray(); }
            if (size >= 512 && size <= 32767) packetSize = size;
            w.EnvChange(1, session.Db, "master");
            w.EnvChangeBytes(7, Tokens.Collation);
            w.EnvChange(2, "us_english", "");
            w.EnvChange(4, packetSize.ToString(), "4096");
            var ack = new Tokens();
            ack.B(1); // interface T-SQL; the TDS version goes big-endian (74 00 00 04 for 7.4)
            ack.Buf.AddRange(BitConverter.GetBytes(tdsVersion).Reverse());
            ack.BVarchar("Microsoft SQL Server");
            ack.Buf.AddRange(new byte[] { 14, 0, 0x03, 0xE8 });
            w.B(0xAD); w.U16((ushort)ack.Buf.Count); w.Buf.AddRange(ack.Buf);
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        byte[] Batch(byte[] d)
        {
            int start = tdsVersion >= 0x72000000 ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS since TDS 7.2
            string sql = Encoding.Unicode.GetString(d, start, d.Length - start);
            List<Result> results;
            lock (Session.Gate) results = session.Run(sql, new Dictionary<string, object>());
            var w = new Tokens();
            for (int i = 0; i < results.Count; i++) w.Result(results[i], 0xFD, i < results.Count - 1);
            if (results.Count == 0) w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        // SqlConnection.BeginTransaction (5), SqlTransaction.Commit (7) and Rollback (8) on the session's SQLite connection;
        // the ENVCHANGE gives the transaction's descriptor (begin) or takes it back (commit, rollback)
        byte[] Transaction(byte[] d)
        {
            ushort request = BitConverter.ToUInt16(d, BitConverter.ToInt32(d, 0));
            lock (Session.Gate) session.Exec(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
            var w = new Tokens();
            w.B(0xE3); w.U16(11); w.B((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
            if (request != 5) w.B(0);
            w.B(8); w.I64(1);
            if (request == 5) w.B(0);
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        byte[] Rpc(byte[] d)
        {
            var r = new Reader(d) { Pos = BitConverter.ToInt32(d, 0) };
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "proc id") : r.Chars(nameLen);
            r.U16(); // option flags
            var args = new List<(string name, object value)>();
            var w = new Tokens();
            List<Result> results = new List<Result>();
            try
            {
                while (r.Pos < d.Length)
                {
                    string name = r.Chars(r.U8());
                    r.U8(); // status flags
                    args.Add((name.ToLowerInvariant(), r.Value()));
                }
            }
            catch (NotSupportedException e) { results.Add(new Result { Error = "SQL Server stand-in: " + e.Message }); proc = ""; }
            if (proc == "") { }
            else if (proc.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase)) lock (Session.Gate) session.Reset();
            else if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || args.Count == 0)
                results.Add(new Result { Error = "Could not find stored procedure '" + proc + "'.", ErrNo = 2812 });
            else
            {
                var prms = new Dictionary<string, object>();
                foreach (var a in args.Skip(2)) prms[a.name] = a.value;
                lock (Session.Gate) results = session.Run(Convert.ToString(args[0].value), prms);
            }
            foreach (var res in results) w.Result(res, 0xFF, true);
            w.B(0x79); w.I32(0);
            w.Done(0xFE, (ushort)(results.Any(x => x.Error != null) ? 0x02 : 0), 0xE0, 0);
            return w.ToArray();
        }
    }

    /// <summary>Reads RPC parameter TYPE_INFO and values.</summary>
    class Reader
    {
        readonly byte[] d;
        public int Pos;
        public Reader(byte[] data) { d = data; }
        public byte U8() => d[Pos++];
        public ushort U16() { var v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
        public int I32() { var v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
        public byte[] Bytes(int n) { var b = new byte[n]; Buffer.BlockCopy(d, Pos, b, 0, n); Pos += n; return b; }
        public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

        public object Value()
        {
            byte t = U8();
            int fixedLen = t switch { 0x30 => 1, 0x32 => 1, 0x34 => 2, 0x38 => 4, 0x7F => 8, 0x3A => 4, 0x3B => 4, 0x3C => 8, 0x3D => 8, 0x3E => 8, 0x7A => 4, 0x1F => 0, _ => -1 };
            if (fixedLen >= 0) return Decode(t, Bytes(fixedLen), 0);
            int scale = 0;
            switch (t)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: U8(); break;
                case 0x6A: case 0x6C: U8(); U8(); scale = U8(); break;
                case 0x28: break;
                case 0x29: case 0x2A: case 0x2B: scale = U8(); break;
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int max = U16();
                        if (t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF) Bytes(5);
                        if (max == 0xFFFF) return Decode(t, Plp(), 0);
                        int n = U16();
                        return n == 0xFFFF ? null : Decode(t, Bytes(n), 0);
                    }
                case 0x22: case 0x23: case 0x63:
                    {
                        I32();
                        if (t != 0x22) Bytes(5);
                        int n = I32();
                        return n == -1 ? null : Decode(t, Bytes(n), 0);
                    }
                default: throw new NotSupportedException("parameter type 0x" + t.ToString("X2"));
            }
            int len = U8();
            return len == 0 ? null : Decode(t, Bytes(len), scale);
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(d, Pos); Pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
            return ms.ToArray();
        }

        static object Decode(byte t, byte[] b, int scale)
        {
            if (b == null) return null;
            switch (t)
            {
                case 0x1F: return null;
                case 0x30: case 0x32: case 0x68: return (long)b[0];
                case 0x34: case 0x38: case 0x7F: case 0x26:
                    return b.Length switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b, 0), 4 => (long)BitConverter.ToInt32(b, 0), _ => BitConverter.ToInt64(b, 0) };
                case 0x3B: case 0x3E: case 0x6D: return b.Length == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    return b.Length == 4 ? BitConverter.ToInt32(b, 0) / 10000.0 : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0;
                case 0x3A: case 0x3D: case 0x6F:
                    return Sql.Fmt(b.Length == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)));
                case 0x28: return Sql.Fmt(new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16));
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long units = 0;
                        for (int i = tl - 1; i >= 0; i--) units = units << 8 | b[i];
                        var time = TimeSpan.FromTicks((long)(units * Math.Pow(10, 7 - scale)));
                        if (t == 0x29) return time.ToString();
                        return Sql.Fmt(new DateTime(1, 1, 1).AddDays(b[tl] | b[tl + 1] << 8 | b[tl + 2] << 16) + time);
                    }
                case 0x24: return new Guid(b).ToString();
                case 0x6A: case 0x6C:
                    {
                        var mag = new System.Numerics.BigInteger(b.Skip(1).Concat(new byte[] { 0 }).ToArray());
                        return (double)mag / Math.Pow(10, scale) * (b[0] == 1 ? 1 : -1);
                    }
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(b);
                case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(b);
                default: return b;
            }
        }
    }

    /// <summary>Builds a TDS token stream.</summary>
    class Tokens
    {
        public readonly List<byte> Buf = new List<byte>();
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public byte[] ToArray() => Buf.ToArray();
        public void B(byte b) => Buf.Add(b);
        public void U16(ushort v) => Buf.AddRange(BitConverter.GetBytes(v));
        public void I32(int v) => Buf.AddRange(BitConverter.GetBytes(v));
        public void I64(long v) => Buf.AddRange(BitConverter.GetBytes(v));
        public void BVarchar(string s) { B((byte)s.Length); Buf.AddRange(Encoding.Unicode.GetBytes(s)); }
        public void UsVarchar(string s) { U16((ushort)s.Length); Buf.AddRange(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, ushort status, ushort cmd, long count) { B(token); U16(status); U16(cmd); I64(count); }

        public void EnvChange(byte type, string now, string before)
        {
            var t = new Tokens(); t.B(type); t.BVarchar(now); t.BVarchar(before);
            B(0xE3); U16((ushort)t.Buf.Count); Buf.AddRange(t.Buf);
        }

        public void EnvChangeBytes(byte type, byte[] now)
        {
            B(0xE3); U16((ushort)(3 + now.Length)); B(type); B((byte)now.Length); Buf.AddRange(now); B(0);
        }

        public void Error(int number, string msg, byte cls)
        {
            if (msg.Length > 4000) msg = msg.Substring(0, 4000);
            var t = new Tokens();
            t.I32(number); t.B(1); t.B(cls); t.UsVarchar(msg); t.BVarchar("SqlServerStandIn"); t.BVarchar(""); t.I32(1);
            B(0xAA); U16((ushort)t.Buf.Count); Buf.AddRange(t.Buf);
        }

        /// <summary>One statement's answer: error, result set, or count; closed by DONE/DONEINPROC.</summary>
        public void Result(Result r, byte done, bool more)
        {
            ushort m = (ushort)(more ? 1 : 0);
            if (r.Error != null) { Error(r.ErrNo, r.Error, 16); Done(done, (ushort)(m | 0x02), 0, 0); return; }
            if (r.Names == null) { Done(done, (ushort)(m | (r.Cmd != 0 ? 0x10 : 0)), (ushort)r.Cmd, Math.Max(0, r.Count)); return; }
            int n = r.Names.Length;
            var kinds = new Kind[n];
            var big = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int c = i;
                kinds[i] = Types.Decide(r.Decl[i], r.Rows.Select(row => row[c]));
                big[i] = r.Rows.Any(row => Types.Size(kinds[c], row[c]) > 8000);
            }
            B(0x81); U16((ushort)n);
            for (int i = 0; i < n; i++)
            {
                I32(0); U16(0x0001 | 0x0008);
                switch (kinds[i])
                {
                    case Kind.Int4: B(0x26); B(4); break;
                    case Kind.Int8: B(0x26); B(8); break;
                    case Kind.Flt: B(0x6D); B(8); break;
                    case Kind.Bit: B(0x68); B(1); break;
                    case Kind.Dt: B(0x6F); B(8); break;
                    case Kind.Guid: B(0x24); B(16); break;
                    case Kind.Bin: B(0xA5); U16((ushort)(big[i] ? 0xFFFF : 8000)); break;
                    default: B(0xE7); U16((ushort)(big[i] ? 0xFFFF : 8000)); Buf.AddRange(Collation); break;
                }
                BVarchar(r.Names[i]);
            }
            foreach (var row in r.Rows)
            {
                B(0xD1);
                for (int i = 0; i < n; i++) Value(kinds[i], big[i], row[i]);
            }
            Done(done, (ushort)(m | 0x10), 0xC1, r.Rows.Count);
        }

        void Value(Kind k, bool plp, object v)
        {
            if (v == null)
            {
                if (k == Kind.Str || k == Kind.Bin) { if (plp) I64(-1); else U16(0xFFFF); } else B(0);
                return;
            }
            switch (k)
            {
                case Kind.Int4: B(4); I32((int)Convert.ToInt64(v)); return;
                case Kind.Int8: B(8); I64(Convert.ToInt64(v)); return;
                case Kind.Flt: B(8); Buf.AddRange(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); return;
                case Kind.Bit: B(1); B((byte)(Types.ToBit(v) ? 1 : 0)); return;
                case Kind.Dt:
                    {
                        var dt = Sql.ParseDt(v).Value;
                        var day = dt.Date;
                        B(8); I32((int)(day - new DateTime(1900, 1, 1)).TotalDays);
                        I32((int)Math.Round((dt - day).TotalMilliseconds * 0.3));
                        return;
                    }
                case Kind.Guid: B(16); Buf.AddRange(Guid.Parse(v.ToString()).ToByteArray()); return;
            }
            byte[] b = k == Kind.Bin ? (byte[])v : Encoding.Unicode.GetBytes(Types.Text(v));
            if (!plp) { U16((ushort)b.Length); Buf.AddRange(b); return; }
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Buf.AddRange(b); }
            I32(0);
        }
    }

    enum Kind { Str, Int4, Int8, Flt, Bit, Dt, Guid, Bin }

    /// <summary>Column types of a result set, from the declared type (PRAGMA-style decltype) and the values.</summary>
    static class Types
    {
        public static string Text(object v) => v switch
        {
            byte[] b => Encoding.UTF8.GetString(b),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };

        public static int Size(Kind k, object v) => v == null ? 0 : k == Kind.Bin ? ((byte[])v).Length : k == Kind.Str ? Text(v).Length * 2 : 0;

        public static bool ToBit(object v) => v is string s ? s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" : Convert.ToDouble(v) != 0;

        public static Kind Decide(string decl, IEnumerable<object> values)
        {
            var vals = values.Where(v => v != null).ToList();
            bool All(Func<object, bool> f) => vals.All(f);
            bool isLong(object v) => v is long;
            bool isNum(object v) => v is long || v is double;
            Kind Check(Kind k, Func<object, bool> f) => All(f) ? k : All(v => v is byte[]) && vals.Count > 0 ? Kind.Bin : Kind.Str;
            string t = (decl ?? "").Trim();
            if (t == "" || t == "INTEGER" || t == "REAL" || t == "TEXT" || t == "BLOB" || t == "NUMERIC" || t == "NUM" || t == "INT")
            {
                if (vals.Count == 0) return Kind.Str;
                if (All(isLong)) return All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? Kind.Int4 : Kind.Int8;
                if (All(isNum)) return Kind.Flt;
                if (All(v => v is byte[])) return Kind.Bin;
                if (All(v => v is string s && Sql.IsFmt(s))) return Kind.Dt;
                return Kind.Str;
            }
            t = t.ToLowerInvariant();
            int p = t.IndexOf('(');
            if (p >= 0) t = t.Substring(0, p).Trim();
            switch (t)
            {
                case "int": case "smallint": case "tinyint": return Check(All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? Kind.Int4 : Kind.Int8, isLong);
                case "bigint": return Check(Kind.Int8, isLong);
                case "bit": return Check(Kind.Bit, v => isNum(v) || v is string s && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0" || s == "1"));
                case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney": return Check(Kind.Flt, isNum);
                case "datetime": case "smalldatetime": case "date": case "datetime2": return Check(Kind.Dt, v => Sql.ParseDt(v) != null);
                case "uniqueidentifier": return Check(Kind.Guid, v => v is string s && Guid.TryParse(s, out _));
                case "image": case "varbinary": case "binary": case "timestamp": return Check(Kind.Bin, v => v is byte[]);
                default: return Kind.Str;
            }
        }
    }
}
