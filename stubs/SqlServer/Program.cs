// Stand-in for SQL Server, which can't be had on these machines: a small TDS 7.4 front that speaks
// as much of the protocol as System.Data.SqlClient uses for SqlHelper's calls and hands the SQL on
// to PostgreSQL through Npgsql. The SQL is PostgreSQL's, not T-SQL.
// Settings (environment): TDS_ADDRESS, TDS_PORT (127.0.0.1, 1433) where it listens, and PG_HOST,
// PG_PORT (127.0.0.1, 5432) of the PostgreSQL server. The login's user, password and database are
// PostgreSQL's.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

static string Setting(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

var listener = new TcpListener(IPAddress.Parse(Setting("TDS_ADDRESS", "127.0.0.1")), int.Parse(Setting("TDS_PORT", "1433")));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, Setting("PG_HOST", "127.0.0.1"), int.Parse(Setting("PG_PORT", "5432"))).Run()) { IsBackground = true }.Start();
}

/// <summary>
/// One client connection: its TDS messages in, its PostgreSQL connection and transaction.
/// </summary>
class TdsSession(TcpClient client, string pgHost, int pgPort)
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort More = 0x01, Error = 0x02, Count = 0x10;
    static readonly Encoding Ucs2 = Encoding.Unicode;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    // Column types by the .NET type that Npgsql reads: TDS type and its length (for DATETIME2N the scale).
    static readonly Dictionary<Type, (byte Tds, byte Size)> Types = new()
    {
        [typeof(short)] = (0x26, 2), [typeof(int)] = (0x26, 4), [typeof(long)] = (0x26, 8), [typeof(bool)] = (0x68, 1),
        [typeof(float)] = (0x6D, 4), [typeof(double)] = (0x6D, 8), [typeof(decimal)] = (0x6A, 17), [typeof(DateTime)] = (0x2A, 7),
    };

    readonly NetworkStream net = client.GetStream();
    readonly MemoryStream output = new();
    BinaryWriter w;
    NpgsqlConnection pg;
    NpgsqlTransaction tran;
    long tranId;

    public void Run()
    {
        w = new BinaryWriter(output);
        try
        {
            for (byte[] m; (m = ReadMessage(out byte type)) != null; Send())
            {
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(m)) { Send(); return; } break;
                    case 0x01: Execute(Ucs2.GetString(m, BitConverter.ToInt32(m), m.Length - BitConverter.ToInt32(m)), [], Done); break;
                    case 0x03: Rpc(m); break;
                    case 0x0E: Transaction(m); break;
                    // An attention is answered at once with a DONE that acknowledges it, and
                    // nothing is cancelled. Each request here runs to its end before the next
                    // message is read, whereas SQL Server stops the request that is running.
                    case 0x06: WriteDone(Done, 0x20, 0, 0); break;
                }
            }
        }
        catch (IOException) { }
        finally
        {
            pg?.Dispose();
            client.Close();
        }
    }

    byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        byte[] header;
        do
        {
            header = ReadExact(8);
            if (header == null) { type = 0; return null; }
            message.Write(ReadExact((header[2] << 8 | header[3]) - 8));
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = net.Read(buffer, read, count - read)) == 0)
                return null;
        return buffer;
    }

    /// <summary>Sends what was written as one tabular-result message, in packets of 4096 bytes.</summary>
    void Send()
    {
        var data = output.ToArray();
        for (int at = 0, id = 1; at < data.Length; at += 4088, id++)
        {
            int len = Math.Min(4088, data.Length - at);
            net.Write([0x04, (byte)(at + len == data.Length ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, (byte)id, 0]);
            net.Write(data, at, len);
        }
        output.SetLength(0);
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT and MARS, then their data.
        w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
    }

    bool Login(byte[] m)
    {
        string Field(int at) => Ucs2.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        // The password travels with each byte's nibbles swapped and XORed with 0xA5.
        var password = m.Skip(BitConverter.ToUInt16(m, 44)).Take(BitConverter.ToUInt16(m, 46) * 2)
            .Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray();
        var csb = new NpgsqlConnectionStringBuilder { Host = pgHost, Port = pgPort, Username = Field(40), Password = Ucs2.GetString(password) };
        if (Field(68) != "")
            csb.Database = Field(68);
        try
        {
            pg = new NpgsqlConnection(csb.ConnectionString);
            pg.Open();
        }
        catch (Exception e)
        {
            WriteError(18456, 14, "Login failed for user '" + csb.Username + "'. " + e.Message);
            WriteDone(Done, Error, 0, 0);
            return false;
        }
        // The current database, a fixed collation and a packet size of 4096 are always reported,
        // whatever size the login asked for. SQL Server instead reports the packet size it agreed
        // with the client.
        Token(0xE3, t => { t.Write((byte)1); BVarChar(t, pg.Database); BVarChar(t, "master"); });
        Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
        Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
        WriteDone(Done, 0, 0, 0);
        return true;
    }

    /// <summary>
    /// sp_executesql runs its statement with its parameters; any other procedure calls the
    /// PostgreSQL function of its name with the parameters as named arguments, and the function's
    /// int result is the return status.
    /// </summary>
    void Rpc(byte[] m)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.ReadBytes(r.ReadInt32() - 4);
        ushort nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : null) : Ucs2.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var ps = new List<(string Name, object Value)>();
        int status = 0;
        try
        {
            while (r.BaseStream.Position < m.Length)
            {
                string name = Ucs2.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                ps.Add((name, ReadValue(r)));
            }
            if (proc == "sp_executesql")
                Execute((string)ps[0].Value, ps.Skip(2).ToList(), DoneInProc);
            else
            {
                using var cmd = new NpgsqlCommand("SELECT " + proc + "(" + string.Join(", ", ps.Select(p => p.Name.TrimStart('@') + " => " + p.Name)) + ")", pg, tran);
                ps.ForEach(p => cmd.Parameters.AddWithValue(p.Name, p.Value));
                var result = cmd.ExecuteScalar();
                status = result is DBNull or null ? 0 : Convert.ToInt32(result);
            }
        }
        catch (Exception e)
        {
            WriteError(e);
            WriteDone(DoneInProc, More | Error, 0, 0);
        }
        w.Write((byte)0x79);
        w.Write(status);
        WriteDone(DoneProc, 0, 0, 0);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26:
            case 0x68:
            case 0x6D:
                r.ReadByte();
                var b = r.ReadBytes(r.ReadByte());
                return b.Length == 0 ? DBNull.Value
                    : type == 0x68 ? b[0] != 0
                    : type == 0x6D ? (b.Length == 4 ? (object)BitConverter.ToSingle(b) : BitConverter.ToDouble(b))
                    : b.Length switch { 1 => (short)b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
            case 0x6A:
            case 0x6C:
                r.ReadBytes(2);
                byte scale = r.ReadByte(), length = r.ReadByte();
                if (length == 0)
                    return DBNull.Value;
                bool negative = r.ReadByte() == 0;
                var magnitude = new byte[16];
                r.Read(magnitude, 0, length - 1);
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
            case 0x6F:
                r.ReadByte();
                if (r.ReadByte() == 0)
                    return DBNull.Value;
                // Days since 1900-01-01, then the time of day in 1/300 seconds.
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
            case 0xE7:
                r.ReadBytes(7);
                ushort size = r.ReadUInt16();
                return size == 0xFFFF ? DBNull.Value : Ucs2.GetString(r.ReadBytes(size));
            default:
                throw new NotSupportedException("The SQL Server stand-in takes no parameter of TDS type 0x" + type.ToString("X2"));
        }
    }

    void Transaction(byte[] m)
    {
        // Only begin (5), commit (7) and rollback (8) act here. Any other transaction-manager
        // request gets a bare DONE and changes nothing, whereas SQL Server carries it out or
        // reports an error.
        int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m));
        try
        {
            if (request == 5)
            {
                tran = pg.BeginTransaction();
                Token(0xE3, t => { t.Write((byte)8); t.Write((byte)8); t.Write(++tranId); t.Write((byte)0); });
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) tran.Commit(); else tran.Rollback();
                tran.Dispose();
                tran = null;
                Token(0xE3, t => { t.Write((byte)(request == 7 ? 9 : 10)); t.Write((byte)0); t.Write((byte)8); t.Write(tranId); });
            }
            WriteDone(Done, 0, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(e);
            WriteDone(Done, Error, 0, 0);
        }
    }

    /// <summary>
    /// Runs the batch one statement at a time. Outside a transaction each statement commits on its
    /// own, as on SQL Server; the first error ends the batch.
    /// </summary>
    void Execute(string sql, List<(string Name, object Value)> ps, byte done)
    {
        var statements = Split(sql);
        for (int i = 0; i < statements.Count; i++)
        {
            ushort more = done == DoneInProc || i < statements.Count - 1 ? More : (ushort)0;
            try
            {
                using var cmd = new NpgsqlCommand(statements[i], pg, tran);
                ps.ForEach(p => cmd.Parameters.AddWithValue(p.Name, p.Value));
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount > 0)
                    WriteRows(reader, done, more);
                else
                    WriteDone(done, (ushort)(more | (reader.RecordsAffected < 0 ? 0 : Count)), 0, reader.RecordsAffected);
            }
            catch (Exception e)
            {
                WriteError(e);
                WriteDone(done, (ushort)(Error | (done == DoneInProc ? More : 0)), 0, 0);
                return;
            }
        }
        if (statements.Count == 0)
            WriteDone(done, done == DoneInProc ? More : (ushort)0, 0, 0);
    }

    // Quoted text, comments and dollar-quoted bodies, matched whole so that their semicolons stay; or a semicolon.
    static readonly Regex Lexeme = new(@"'[^']*'?|""[^""]*""?|--.*|/\*[\s\S]*?(\*/|$)|\$(?<tag>[A-Za-z_]\w*|)\$[\s\S]*?(\$\k<tag>\$|$)|;");

    /// <summary>Splits SQL at the semicolons that stand outside quotes, comments and dollar quotes.</summary>
    static List<string> Split(string sql)
    {
        var statements = new List<string>();
        int start = 0;
        void Add(int end)
        {
            if (sql.Substring(start, end - start).Trim() != "")
                statements.Add(sql.Substring(start, end - start));
            start = end + 1;
        }
        foreach (Match m in Lexeme.Matches(sql))
            if (m.Value == ";")
                Add(m.Index);
        Add(sql.Length);
        return statements;
    }

    void WriteRows(NpgsqlDataReader reader, byte done, ushort more)
    {
        int n = reader.FieldCount;
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[n];
            reader.GetValues(row);
            rows.Add(row);
        }
        // A numeric column's scale is the largest scale among its values.
        var scales = Enumerable.Range(0, n).Select(i => rows.Select(v => v[i] is decimal d ? d.Scale : 0).DefaultIfEmpty().Max()).ToArray();
        w.Write((byte)0x81);
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            if (Types.TryGetValue(reader.GetFieldType(i), out var type))
            {
                w.Write(type.Tds);
                w.Write(type.Size);
                // Numeric columns always claim precision 38 and the largest scale among the
                // returned values, with 0 for an empty result. SQL Server sends the column's
                // declared precision and scale instead.
                if (type.Tds == 0x6A)
                    w.Write(new byte[] { 38, (byte)scales[i] });
            }
            else
            {
                // Every .NET type missing from Types goes out as a Unicode text column holding
                // each value's invariant-culture string. Clients therefore read strings where SQL
                // Server would send the native type.
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            BVarChar(w, reader.GetName(i));
        }
        var fixedTypes = Enumerable.Range(0, n).Select(i => Types.ContainsKey(reader.GetFieldType(i))).ToArray();
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
                WriteValue(row[i], fixedTypes[i], scales[i]);
        }
        WriteDone(done, (ushort)(more | Count), 0xC1, rows.Count);
    }

    void WriteValue(object v, bool fixedType, int scale)
    {
        switch (v)
        {
            case DBNull when fixedType: w.Write((byte)0); break;
            case DBNull: w.Write((ushort)0xFFFF); break;
            case short s: w.Write((byte)2); w.Write(s); break;
            case int i: w.Write((byte)4); w.Write(i); break;
            case long l: w.Write((byte)8); w.Write(l); break;
            case bool b: w.Write((byte)1); w.Write(b); break;
            case float f: w.Write((byte)4); w.Write(f); break;
            case double d: w.Write((byte)8); w.Write(d); break;
            case decimal m:
                // Sign, then the value times 10^scale as a 16-byte unsigned integer.
                var bits = decimal.GetBits(m);
                var magnitude = ((new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0]) * BigInteger.Pow(10, scale - m.Scale);
                var bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, true);
                w.Write((byte)17);
                w.Write((byte)(m < 0 ? 0 : 1));
                w.Write(bytes);
                break;
            case DateTime t:
                // Time of day in 100 ns units (5 bytes), then days since 0001-01-01 (3 bytes).
                w.Write((byte)8);
                w.Write(BitConverter.GetBytes(t.TimeOfDay.Ticks), 0, 5);
                w.Write(BitConverter.GetBytes((int)(t.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                break;
            default:
                var text = Ucs2.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
                break;
        }
    }

    void WriteDone(byte token, ushort status, ushort command, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    /// <summary>
    /// Every failure is reported as number 50000, severity 16, with PostgreSQL's message text. SQL
    /// Server instead gives each error its own number and severity.
    /// </summary>
    void WriteError(Exception e) => WriteError(50000, 16, (e as PostgresException)?.MessageText ?? e.Message);

    void WriteError(int number, byte severity, string message) => Token(0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)message.Length);
        t.Write(Ucs2.GetBytes(message));
        BVarChar(t, "SqlServer stand-in");
        BVarChar(t, "");
        t.Write(0);
    });

    /// <summary>Writes a token whose body starts with its length in two bytes.</summary>
    void Token(byte token, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        w.Write(token);
        w.Write((ushort)ms.Length);
        w.Write(ms.ToArray());
    }

    static void BVarChar(BinaryWriter t, string s)
    {
        t.Write((byte)s.Length);
        t.Write(Ucs2.GetBytes(s));
    }
}
