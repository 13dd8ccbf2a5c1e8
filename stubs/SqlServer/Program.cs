// Stand-in for Microsoft SQL Server: a TDS 7.4 listener on a localhost port, for SqlClient in the tests and the example.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT [script.sql ...]");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            foreach (var file in args.Skip(1))
                foreach (var batch in Regex.Split(File.ReadAllText(file), @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    try { lock (Db.Lock) Db.Run(batch, new Ctx()); }
                    catch (SqlEx e) { Console.Error.WriteLine(file + ": " + e.Message); return 1; }
            Console.WriteLine("SQL stand-in listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(new Conn(client).Serve) { IsBackground = true }.Start();
            }
        }
    }

    // Reads the payload of a client message (little-endian, UCS-2 strings).
    class Rd
    {
        readonly byte[] b;
        public int P;
        public Rd(byte[] b, int p) { this.b = b; P = p; }
        public bool More => P < b.Length;
        public int Peek => b[P];
        public int U8() => b[P++];
        public int U16() { P += 2; return BitConverter.ToUInt16(b, P - 2); }
        public int I32() { P += 4; return BitConverter.ToInt32(b, P - 4); }
        public long I64() { P += 8; return BitConverter.ToInt64(b, P - 8); }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, P, r, 0, n); P += n; return r; }
        public string Str(int bytes) => Encoding.Unicode.GetString(Bytes(bytes));
        public string BVar() => Str(U8() * 2);

        // TYPE_INFO of a parameter or TVP column: INTN, GUID, NVARCHAR/NCHAR (max as PLP) or TVP.
        public Col TypeInfo()
        {
            int t = U8();
            if (t == 0x24 || t == 0x26) { U8(); return new Col("", t == 0x24 ? "uniqueidentifier" : "int", 0); }
            if (t == 0xE7 || t == 0xEF) { int max = U16(); P += 5; return new Col("", "nvarchar", max == 0xFFFF ? -1 : max / 2); }
            if (t == 0xF3) return new Col("", "table", 0);
            throw new SqlEx(8009, "The SQL stand-in does not support parameter data type 0x" + t.ToString("X2") + ".");
        }

        public object Value(Col c)
        {
            if (c.Type == "table") return Tvp();
            if (c.Type != "nvarchar")
            {
                int n = U8();
                if (n == 0) return null;
                if (c.Type == "uniqueidentifier") return new Guid(Bytes(16));
                return checked((int)(n == 1 ? U8() : n == 2 ? (short)U16() : n == 4 ? I32() : I64()));
            }
            if (c.Len >= 0) { int n = U16(); return n == 0xFFFF ? null : Str(n); }
            if (I64() == -1) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) != 0;) ms.Write(Bytes(n), 0, n);
            return Encoding.Unicode.GetString(ms.ToArray());
        }

        // Table-valued parameter: type name, column metadata (names are sent empty), optional tokens, rows.
        Table Tvp()
        {
            BVar(); BVar(); BVar();
            var tb = new Table();
            int n = U16();
            if (n != 0xFFFF)
                for (int k = 0; k < n; k++) { P += 6; var c = TypeInfo(); c.Name = BVar(); tb.Cols.Add(c); }
            for (int tok; (tok = U8()) != 0;) P += U16() * (tok == 0x10 ? 3 : 2);
            while (U8() == 1) tb.Rows.Add(tb.Cols.Select(Value).ToArray());
            return tb;
        }
    }

    // One client connection: TDS messages in, token streams out.
    class Conn
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        // PRELOGIN reply: VERSION 11.0, ENCRYPTION not supported, INSTOPT ok, MARS off.
        static readonly byte[] PreLogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 };
        readonly TcpClient client;
        readonly Stream s;
        int packetSize = 4096;
        bool noCount;

        public Conn(TcpClient c) { client = c; s = c.GetStream(); }

        public void Serve()
        {
            try
            {
                for (byte[] m; (m = Read(out int type)) != null;)
                {
                    var o = new MemoryStream();
                    var w = new BinaryWriter(o);
                    if (type == 0x12) w.Write(PreLogin);
                    else if (type == 0x10) Login(m, w);
                    else if (type == 0x06) Done(w, 0xFD, 0x20, 0, 0); // attention: acknowledge
                    else if (type == 0x01 || type == 0x03) Request(type, m, w);
                    else break;
                    Send(o.ToArray());
                }
            }
            catch (IOException) { }
            finally { client.Close(); }
        }

        byte[] Read(out int type)
        {
            var ms = new MemoryStream();
            var h = new byte[8];
            type = 0;
            while (true)
            {
                if (!Fill(h)) return null;
                type = h[0];
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(body)) return null;
                ms.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0) return ms.ToArray();
            }
        }

        bool Fill(byte[] b)
        {
            for (int o = 0, k; o < b.Length; o += k)
                if ((k = s.Read(b, o, b.Length - o)) <= 0) return false;
            return true;
        }

        void Send(byte[] data)
        {
            int o = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - o);
                var pkt = new byte[n + 8];
                pkt[0] = 4;
                pkt[1] = (byte)(o + n == data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8);
                pkt[3] = (byte)(n + 8);
                pkt[5] = 51;
                Buffer.BlockCopy(data, o, pkt, 8, n);
                s.Write(pkt, 0, pkt.Length);
                o += n;
            } while (o < data.Length);
        }

        /// <summary>
        /// Only the packet size and the database name are read here. The user name and password are
        /// never checked and any database name is echoed back, so every login succeeds. SQL Server
        /// authenticates the login and refuses bad credentials or a database it cannot open.
        /// </summary>
        void Login(byte[] m, BinaryWriter w)
        {
            int ps = BitConverter.ToInt32(m, 8), dbOff = BitConverter.ToUInt16(m, 68), dbLen = BitConverter.ToUInt16(m, 70);
            packetSize = ps >= 512 && ps <= 32767 ? ps : 4096;
            EnvChange(w, 1, dbLen > 0 ? Encoding.Unicode.GetString(m, dbOff, dbLen * 2) : "master", "master");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            EnvChange(w, 4, packetSize.ToString(), packetSize.ToString());
            const string prog = "SQL stand-in";
            w.Write((byte)0xAD); w.Write((ushort)(10 + prog.Length * 2));
            w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVar(w, prog); w.Write(new byte[] { 11, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        void Request(int type, byte[] m, BinaryWriter w)
        {
            var r = new Rd(m, BitConverter.ToInt32(m, 0)); // skip ALL_HEADERS
            var c = new Ctx { NoCount = noCount };
            lock (Db.Lock)
            {
                if (type == 1) Exec(w, c, null, () => Db.Run(Encoding.Unicode.GetString(m, r.P, m.Length - r.P), c));
                else
                    while (Exec(w, c, r, () =>
                    {
                        int len = r.U16();
                        string name = len == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "(procedure id)") : r.Str(len * 2);
                        r.U16(); // option flags
                        var args = new List<KeyValuePair<string, object>>();
                        while (r.More && r.Peek < 0x80)
                        {
                            string pn = r.BVar();
                            r.U8(); // status flags
                            args.Add(new KeyValuePair<string, object>(pn, r.Value(r.TypeInfo())));
                        }
                        Db.Call(name, args, c);
                    })) r.U8(); // batch separator between RPCs
            }
            noCount = c.NoCount;
        }

        // Runs one batch or RPC and writes its results; returns true when another RPC follows.
        static bool Exec(BinaryWriter w, Ctx c, Rd rpc, Action run)
        {
            SqlEx err = null;
            try { run(); }
            catch (Exception e) { err = e as SqlEx ?? new SqlEx(50000, e.Message); }
            bool proc = rpc != null, next = proc && err == null && rpc.More;
            for (int k = 0; k < c.Out.Count; k++)
            {
                var res = c.Out[k];
                if (res.Cols != null) Rows(w, res);
                bool more = proc || err != null || k < c.Out.Count - 1;
                Done(w, proc ? 0xFF : 0xFD, (more ? 1 : 0) | (res.Count >= 0 ? 0x10 : 0), res.Cmd, res.Count);
            }
            if (err != null) Error(w, err);
            if (proc && err == null) { w.Write((byte)0x79); w.Write(0); }
            if (proc || err != null || c.Out.Count == 0) Done(w, proc ? 0xFE : 0xFD, (next ? 1 : 0) | (err != null ? 2 : 0), 0, 0);
            c.Out.Clear();
            return next;
        }

        static bool Plp(Col c) => c.Len < 0 || c.Len > 4000;

        static void Rows(BinaryWriter w, Result r)
        {
            w.Write((byte)0x81); w.Write((ushort)r.Cols.Count);
            foreach (var col in r.Cols)
            {
                w.Write(0); w.Write((ushort)1); // user type; flags: nullable
                if (col.Type == "uniqueidentifier") { w.Write((byte)0x24); w.Write((byte)16); }
                else if (col.Type == "int") { w.Write((byte)0x26); w.Write((byte)4); }
                else { w.Write((byte)0xE7); w.Write((ushort)(Plp(col) ? 0xFFFF : col.Len * 2)); w.Write(Collation); }
                BVar(w, col.Name);
            }
            foreach (var row in r.Rows)
            {
                w.Write((byte)0xD1);
                for (int k = 0; k < row.Length; k++)
                {
                    object v = row[k];
                    var col = r.Cols[k];
                    if (col.Type == "uniqueidentifier") { w.Write((byte)(v == null ? 0 : 16)); if (v != null) w.Write(((Guid)v).ToByteArray()); }
                    else if (col.Type == "int") { w.Write((byte)(v == null ? 0 : 4)); if (v != null) w.Write((int)v); }
                    else
                    {
                        var b = v == null ? null : Encoding.Unicode.GetBytes((string)v);
                        if (!Plp(col)) w.Write((ushort)(b == null ? 0xFFFF : b.Length));
                        else if (b == null) w.Write(ulong.MaxValue);
                        else { w.Write((ulong)b.Length); if (b.Length > 0) w.Write(b.Length); }
                        if (b != null) w.Write(b);
                        if (b != null && Plp(col)) w.Write(0);
                    }
                }
            }
        }

        static void Done(BinaryWriter w, int token, int status, int cmd, long count)
        {
            w.Write((byte)token); w.Write((ushort)status); w.Write((ushort)cmd); w.Write(Math.Max(count, 0));
        }

        static void Error(BinaryWriter w, SqlEx e)
        {
            const string srv = "localhost";
            string msg = e.Message.Length > 4000 ? e.Message.Substring(0, 4000) : e.Message;
            w.Write((byte)0xAA); w.Write((ushort)(14 + msg.Length * 2 + srv.Length * 2));
            w.Write(e.Number); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg));
            BVar(w, srv); BVar(w, ""); w.Write(1);
        }

        static void EnvChange(BinaryWriter w, byte type, string now, string old)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + (now.Length + old.Length) * 2)); w.Write(type);
            BVar(w, now); BVar(w, old);
        }

        static void BVar(BinaryWriter w, string v) { w.Write((byte)v.Length); w.Write(Encoding.Unicode.GetBytes(v)); }
    }
}
