// Stand-in for SQL Server: the TDS 7.4 protocol as far as System.Data.SqlClient needs it
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC, MARS over SMP, connection reset).
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds a stream of TDS tokens.</summary>
sealed class TokenWriter : IResults
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream _m = new();
    readonly BinaryWriter _w;
    public bool InProc;

    public TokenWriter() { _w = new BinaryWriter(_m, Encoding.Unicode); }
    public byte[] ToArray() => _m.ToArray();

    void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { _w.Write((ushort)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var n = Encoding.Unicode.GetBytes(newValue);
        var o = Encoding.Unicode.GetBytes(oldValue);
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + n.Length + o.Length));
        _w.Write(type);
        _w.Write((byte)newValue.Length); _w.Write(n);
        _w.Write((byte)oldValue.Length); _w.Write(o);
    }

    public void LoginReply(string db, int packetSize)
    {
        EnvChange(1, db, "master");
        _w.Write((byte)0xE3); _w.Write((ushort)8); _w.Write((byte)7); _w.Write((byte)5); _w.Write(Collation); _w.Write((byte)0);
        var prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        _w.Write((byte)0xAD);
        _w.Write((ushort)(1 + 4 + 1 + prog.Length + 4));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        _w.Write((byte)(prog.Length / 2)); _w.Write(prog);
        _w.Write(new byte[] { 16, 0, 0, 0 });
        EnvChange(4, packetSize.ToString(), packetSize.ToString());
        Done(0, 0, 0xFD);
    }

    public void Done(ushort status, long count, byte token = 0xFD, ushort command = 0xC1)
    {
        _w.Write(token); _w.Write(status); _w.Write(command); _w.Write(count);
    }

    public void Error(int number, string message)
    {
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        // Every error goes out with state 1, severity class 16 and line number 1, whatever its
        // number. SQL Server sends the state, severity and line that belong to each error.
        b.Write(number); b.Write((byte)1); b.Write((byte)16);
        b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
        b.Write((byte)Engine.ServerName.Length); b.Write(Encoding.Unicode.GetBytes(Engine.ServerName));
        b.Write((byte)0); b.Write(1);
        _w.Write((byte)0xAA); _w.Write((ushort)body.Length); _w.Write(body.ToArray());
    }

    void TypeInfo(SqlType t)
    {
        switch (t.Kind)
        {
            case SqlKind.Int: _w.Write((byte)0x26); _w.Write((byte)4); break;
            case SqlKind.SmallInt: _w.Write((byte)0x26); _w.Write((byte)2); break;
            // Decimals are always described with precision 38, and every kind other than int,
            // smallint, decimal and datetime is described as nvarchar of 8000 bytes with one fixed
            // collation, whatever the column was declared as. SQL Server describes each column by
            // its declared type.
            case SqlKind.Decimal: _w.Write((byte)0x6C); _w.Write((byte)17); _w.Write((byte)38); _w.Write((byte)t.Scale); break;
            case SqlKind.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
            default: _w.Write((byte)0xE7); _w.Write((ushort)8000); _w.Write(Collation); break;
        }
    }

    void Value(SqlType t, object v)
    {
        if (v == null)
        {
            if (t.Kind == SqlKind.String) _w.Write((ushort)0xFFFF); else _w.Write((byte)0);
            return;
        }
        switch (t.Kind)
        {
            case SqlKind.Int: _w.Write((byte)4); _w.Write((int)v); break;
            case SqlKind.SmallInt: _w.Write((byte)2); _w.Write((short)v); break;
            case SqlKind.Decimal:
                var m = (decimal)v;
                var mantissa = new byte[16];
                new System.Numerics.BigInteger(decimal.Round(Math.Abs(m) * (decimal)Math.Pow(10, t.Scale))).ToByteArray().CopyTo(mantissa, 0);
                _w.Write((byte)17); _w.Write(m < 0 ? (byte)0 : (byte)1); _w.Write(mantissa);
                break;
            case SqlKind.DateTime:
                var d = (DateTime)v;
                var baseDate = new DateTime(1900, 1, 1);
                _w.Write((byte)8);
                _w.Write((int)(d.Date - baseDate).TotalDays);
                _w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                var bytes = Encoding.Unicode.GetBytes((string)v);
                _w.Write((ushort)bytes.Length); _w.Write(bytes);
                break;
        }
    }

    public void Rows(ResultSet r)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)r.Columns.Count);
        foreach (var (name, type) in r.Columns)
        {
            _w.Write(0); _w.Write((ushort)(0x01 | 0x08));
            TypeInfo(type);
            BVarChar(name);
        }
        foreach (var row in r.Rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) Value(r.Columns[i].Type, row[i]);
        }
        Done(0x11, r.Rows.Count, InProc ? (byte)0xFF : (byte)0xFD);
    }

    public void Done(long count) => Done(0x11, count, InProc ? (byte)0xFF : (byte)0xFD, 0xC5);

    public void DatabaseChanged(string newDb, string oldDb) => EnvChange(1, newDb, oldDb);

    public void ReturnStatus(int status) { _w.Write((byte)0x79); _w.Write(status); }

    public void ReturnValue(ushort ordinal, string name, SqlType type, object value)
    {
        _w.Write((byte)0xAC); _w.Write(ordinal); BVarChar(name); _w.Write((byte)1); _w.Write(0); _w.Write((ushort)0);
        TypeInfo(type); Value(type, value);
    }
}

/// <summary>One client connection: plain TDS until LOGIN7, then SMP sessions when MARS is on.</summary>
sealed class TdsConnection
{
    sealed class Session
    {
        public readonly MemoryStream Request = new();
        public byte RequestType;
        public bool Reset;
        public uint SendSeq, RecvSeq, ClientWindow = 4;
        public readonly Queue<byte[]> Pending = new();
    }

    readonly NetworkStream _s;
    readonly string _dir;
    readonly Dictionary<ushort, Session> _sessions = new();
    Engine _engine;
    int _packetSize = 4096;
    bool _mars;

    public TdsConnection(TcpClient client, string dir) { _s = client.GetStream(); _dir = dir; }

    void ReadExact(byte[] b, int n)
    {
        int got = 0;
        while (got < n)
        {
            int r = _s.Read(b, got, n - got);
            if (r == 0) throw new EndOfStreamException();
            got += r;
        }
    }

    (byte Type, byte Status, byte[] Data) ReadTdsPacket(byte[] header = null)
    {
        var h = header ?? new byte[8];
        if (header == null) ReadExact(h, 8);
        int len = (h[2] << 8) | h[3];
        var data = new byte[len - 8];
        ReadExact(data, data.Length);
        return (h[0], h[1], data);
    }

    (byte Type, byte[] Data) ReadMessage()
    {
        var m = new MemoryStream();
        while (true)
        {
            var (type, status, data) = ReadTdsPacket();
            m.Write(data);
            if ((status & 1) != 0) return (type, m.ToArray());
        }
    }

    IEnumerable<byte[]> Packets(byte type, byte[] payload)
    {
        int max = _packetSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(off + n >= payload.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
            Array.Copy(payload, off, p, 8, n);
            off += n;
            yield return p;
        } while (off < payload.Length);
    }

    void SendPlain(byte type, byte[] payload)
    {
        foreach (var p in Packets(type, payload)) _s.Write(p);
    }

    byte[] Smp(byte flags, ushort sid, Session s, byte[] data)
    {
        var p = new byte[16 + (data?.Length ?? 0)];
        p[0] = 0x53; p[1] = flags;
        BitConverter.GetBytes(sid).CopyTo(p, 2);
        BitConverter.GetBytes((uint)p.Length).CopyTo(p, 4);
        BitConverter.GetBytes(flags == 0x08 ? ++s.SendSeq : s.SendSeq).CopyTo(p, 8);
        BitConverter.GetBytes(s.RecvSeq + 4).CopyTo(p, 12);
        data?.CopyTo(p, 16);
        return p;
    }

    void Flush(ushort sid, Session s)
    {
        while (s.Pending.Count > 0 && s.SendSeq < s.ClientWindow) _s.Write(Smp(0x08, sid, s, s.Pending.Dequeue()));
    }

    public void Run()
    {
        try
        {
            var (type, _) = ReadMessage();
            if (type != 0x12) return;
            SendPlain(4, PreloginReply());
            var (ltype, login) = ReadMessage();
            if (ltype != 0x10) return;
            var w = new TokenWriter();
            if (!Login(login, w)) { SendPlain(4, w.ToArray()); return; }
            SendPlain(4, w.ToArray());
            var first = new byte[1];
            while (true)
            {
                ReadExact(first, 1);
                if (first[0] == 0x53) { _mars = true; ReadSmp(); }
                else
                {
                    var h = new byte[8];
                    h[0] = first[0];
                    var tail = new byte[7];
                    ReadExact(tail, 7);
                    tail.CopyTo(h, 1);
                    var (t, status, data) = ReadTdsPacket(h);
                    if (!_sessions.TryGetValue(0xFFFF, out var s)) _sessions[0xFFFF] = s = new Session();
                    Receive(0xFFFF, s, t, status, data);
                }
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally { _engine?.Dispose(); _s.Dispose(); }
    }

    void ReadSmp()
    {
        var h = new byte[15];
        ReadExact(h, 15);
        byte flags = h[0];
        ushort sid = BitConverter.ToUInt16(h, 1);
        uint len = BitConverter.ToUInt32(h, 3), seq = BitConverter.ToUInt32(h, 7), window = BitConverter.ToUInt32(h, 11);
        var data = new byte[len - 16];
        ReadExact(data, data.Length);
        if ((flags & 0x01) != 0) { _sessions[sid] = new Session { ClientWindow = window }; return; }
        if (!_sessions.TryGetValue(sid, out var s)) return;
        if ((flags & 0x04) != 0) { _sessions.Remove(sid); return; }
        s.ClientWindow = window;
        if ((flags & 0x08) != 0)
        {
            s.RecvSeq = seq;
            var th = data.AsSpan(0, 8).ToArray();
            bool eom = (th[1] & 1) != 0;
            Receive(sid, s, th[0], th[1], data.AsSpan(8).ToArray());
            if (!eom) _s.Write(Smp(0x02, sid, s, null));
        }
        Flush(sid, s);
    }

    void Receive(ushort sid, Session s, byte type, byte status, byte[] data)
    {
        // Both reset flags, 0x08 and 0x10, lead to the same full engine reset. SQL Server keeps
        // the open transaction when the reset is sent with 0x10, the flag that skips the
        // transaction.
        if (s.Request.Length == 0) { s.RequestType = type; s.Reset = (status & 0x18) != 0; }
        s.Request.Write(data);
        if ((status & 1) == 0) return;
        var request = s.Request.ToArray();
        s.Request.SetLength(0);
        if (s.Reset) _engine.Reset();
        var reply = Handle(s.RequestType, request);
        foreach (var p in Packets(4, reply))
        {
            if (_mars) s.Pending.Enqueue(p);
            else _s.Write(p);
        }
        if (_mars) Flush(sid, s);
    }

    static byte[] PreloginReply()
    {
        var m = new MemoryStream();
        byte[][] values = { new byte[] { 16, 0, 0x10, 0x3F, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 1 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            m.WriteByte((byte)i); m.WriteByte((byte)(offset >> 8)); m.WriteByte((byte)offset);
            m.WriteByte(0); m.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        m.WriteByte(0xFF);
        foreach (var v in values) m.Write(v);
        return m.ToArray();
    }

    bool Login(byte[] d, TokenWriter w)
    {
        // Only the packet size and the database field are taken from LOGIN7. The user name and
        // password are never checked, whereas SQL Server authenticates every login.
        _packetSize = Math.Max(512, BitConverter.ToInt32(d, 8));
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        var db = Field(68);
        try
        {
            _engine = new Engine(_dir, db);
        }
        catch (TsqlException ex)
        {
            w.Error(4060, $"Cannot open database \"{db}\" requested by the login. The login failed. {ex.Message}");
            w.Done(2, 0);
            return false;
        }
        w.LoginReply(_engine.CurrentDb, _packetSize);
        return true;
    }

    byte[] Handle(byte type, byte[] req)
    {
        var w = new TokenWriter();
        _engine.Out = w;
        try
        {
            if (type == 6) { w.Done(0x20, 0); return w.ToArray(); }
            int pos = BitConverter.ToInt32(req, 0);
            // Only SQL batches and RPC requests run. Any other message type, such as a transaction
            // manager request, gets a bare DONE and is otherwise ignored, where SQL Server would
            // act on it.
            if (type == 1)
            {
                _engine.ExecuteBatch(Encoding.Unicode.GetString(req, pos, req.Length - pos), new Scope());
                w.Done(0, 0);
            }
            else if (type == 3) Rpc(req, pos, w);
            else w.Done(0, 0);
        }
        catch (Exception ex)
        {
            w.Error(ex is TsqlException t ? t.Number : 50000, ex is TsqlException ? ex.Message : ex.GetBaseException().Message);
            w.Done(2, 0);
        }
        return w.ToArray();
    }

    void Rpc(byte[] r, int pos, TokenWriter w)
    {
        string proc;
        ushort nameLen = BitConverter.ToUInt16(r, pos);
        pos += 2;
        if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(r, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(r, pos); pos += 2; }
        else { proc = Encoding.Unicode.GetString(r, pos, nameLen * 2); pos += nameLen * 2; }
        pos += 2;
        var pars = new List<(string Name, bool Output, SqlType Type, object Value)>();
        while (pos < r.Length)
        {
            int n = r[pos++];
            string name = Encoding.Unicode.GetString(r, pos, n * 2);
            pos += n * 2;
            byte flags = r[pos++];
            var (type, value) = ReadParam(r, ref pos);
            if ((flags & 2) != 0 && proc == "sp_executesql")
                throw new TsqlException(8178, $"The parameterized query '({pars[1].Value})' expects the parameter '{name}', which was not supplied.");
            pars.Add((name, (flags & 1) != 0, type, value));
        }
        if (proc == "sp_executesql")
        {
            var scope = new Scope();
            foreach (var p in pars.Skip(2)) scope.Vars[p.Name] = (p.Type, SqlType.ToSqlite(p.Value) is DBNull ? null : SqlType.ToSqlite(p.Value));
            _engine.ExecuteBatch((string)pars[0].Value, scope);
            w.Done(0, 0, 0xFE);
            return;
        }
        w.InProc = true;
        var result = _engine.CallProcedure(proc, pars.Select(p => ((string)(p.Name == "" ? null : p.Name), p.Value)).ToList());
        w.InProc = false;
        // The return status is always 0, whatever the procedure did. SQL Server sends the value
        // given by the procedure's RETURN statement.
        w.ReturnStatus(0);
        ushort ordinal = 0;
        foreach (var p in pars)
        {
            if (p.Output && result.TryGetValue(p.Name, out var v))
            {
                var type = v.Type ?? p.Type ?? SqlType.String;
                w.ReturnValue(ordinal, p.Name, type, type.Convert(v.Value));
            }
            ordinal++;
        }
        w.Done(0, 0, 0xFE);
    }

    static (SqlType, object) ReadParam(byte[] r, ref int pos)
    {
        byte t = r[pos++];
        // Only INTN, DATETIMEN, DECIMALN and NVARCHAR parameters are read. Any other type byte is
        // refused with an error, where SQL Server accepts every TDS parameter type.
        switch (t)
        {
            case 0x26: case 0x6F:
            {
                pos++;
                int len = r[pos++];
                if (len == 0) return (t == 0x6F ? SqlType.DateTime : SqlType.Int, null);
                var span = r.AsSpan(pos, len);
                pos += len;
                if (t == 0x26) return (SqlType.Int, BitConverter.ToInt32(span));
                return (SqlType.DateTime, new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(span)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(span.Slice(4)) / 0.3)));
            }
            case 0x6C:
            {
                pos++;
                pos++;
                int scale = r[pos++];
                int len = r[pos++];
                if (len == 0) return (new SqlType(SqlKind.Decimal, scale), null);
                bool positive = r[pos] == 1;
                var mant = new byte[16];
                Array.Copy(r, pos + 1, mant, 0, len - 1);
                pos += len;
                var value = new decimal(BitConverter.ToInt32(mant, 0), BitConverter.ToInt32(mant, 4), BitConverter.ToInt32(mant, 8), !positive, (byte)scale);
                return (new SqlType(SqlKind.Decimal, scale), value);
            }
            case 0xE7:
            {
                ushort max = BitConverter.ToUInt16(r, pos);
                pos += 2 + 5;
                if (max == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(r, pos);
                    pos += 8;
                    if (total == ulong.MaxValue) return (SqlType.String, null);
                    var m = new MemoryStream();
                    while (true)
                    {
                        int chunk = BitConverter.ToInt32(r, pos);
                        pos += 4;
                        if (chunk == 0) break;
                        m.Write(r, pos, chunk);
                        pos += chunk;
                    }
                    return (SqlType.String, Encoding.Unicode.GetString(m.ToArray()));
                }
                ushort l = BitConverter.ToUInt16(r, pos);
                pos += 2;
                if (l == 0xFFFF) return (SqlType.String, null);
                var s = Encoding.Unicode.GetString(r, pos, l);
                pos += l;
                return (SqlType.String, s);
            }
            default:
                throw new TsqlException(8016, $"The parameter type 0x{t:X2} is not supported.");
        }
    }
}
