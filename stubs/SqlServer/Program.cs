// Stand-in for SQL Server: listens on 127.0.0.1 (port 1433 unless --port says otherwise), speaks
// the part of TDS 7.4 that System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL
// batches and sp_executesql RPC calls) and runs each statement unchanged on a SQLite database file.
// Usage: SqlServer --db FILE [--schema Schema.sql] [--extra Data.sql] [--port N]; the schema, then
// the extra statements (example data), are applied to a new file.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Reads the options, creates and fills the SQLite file on first use, then serves each TCP
// connection on its own thread. Each connection handles PRELOGIN, LOGIN7, batch, RPC and attention
// messages one at a time and replies with the result tokens for what SQLite returned.
string db = null, schema = null, extra = null;
int port = 1433;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--db") db = args[i + 1];
    else if (args[i] == "--schema") schema = args[i + 1];
    else if (args[i] == "--extra") extra = args[i + 1];
    else if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
if (db == null) { Console.Error.WriteLine("usage: SqlServer --db FILE [--schema FILE] [--extra FILE] [--port N]"); return 2; }
bool isNew = !File.Exists(db);
string connectionString = new SqliteConnectionStringBuilder { DataSource = db }.ToString();
if (isNew && schema != null)
{
    using SqliteConnection connection = Tds.Open(connectionString);
    using SqliteCommand command = connection.CreateCommand();
    // SQL Server runs the schema as T-SQL. Here the text goes to SQLite, and only "INT
    // IDENTITY(1,1) PRIMARY KEY" is rewritten to SQLite's form. Any other T-SQL-only syntax in the
    // schema or extra file fails.
    command.CommandText = Regex.Replace(File.ReadAllText(schema), @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
    command.ExecuteNonQuery();
    if (extra != null)
    {
        command.CommandText = File.ReadAllText(extra);
        command.ExecuteNonQuery();
    }
}
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("listening on 127.0.0.1:" + port + ", database " + db);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Tds(client, connectionString).Serve()) { IsBackground = true }.Start();
}

class Tds
{
    const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly object Gate = new object();

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string connectionString;
    int packetSize = 4096;
    SqliteConnection connection;

    public Tds(TcpClient client, string connectionString)
    {
        this.client = client;
        this.connectionString = connectionString;
        stream = client.GetStream();
    }

    public static SqliteConnection Open(string connectionString)
    {
        SqliteConnection connection = new SqliteConnection(connectionString);
        connection.Open();
        connection.CreateFunction("LEN", (string text) => text?.TrimEnd(' ').Length);
        return connection;
    }

    public void Serve()
    {
        try
        {
            using (client)
            using (connection = Open(connectionString))
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null) return;
                    if (type == PreLogin) Send(PreLoginReply());
                    else if (type == Login7) Send(LoginReply(message));
                    else if (type == Batch) Send(Execute(Encoding.Unicode.GetString(message.AsSpan(Headers(message))), new List<(string, object)>(), false));
                    else if (type == Rpc) Send(ExecuteRpc(message));
                    else if (type == Attention) Send(new Writer().Done(0xFD, DoneAttention, 0).ToArray());
                    else throw new InvalidDataException("unsupported packet type " + type);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is SocketException)
        {
            if (e is InvalidDataException) Console.Error.WriteLine(e.Message);
        }
    }

    // One message: the packets up to the one whose status has the end-of-message bit.
    byte[] ReadMessage(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) return null;
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) return null;
            message.Write(body);
            if ((header[1] & 0x01) != 0) return message.ToArray();
        }
    }

    bool ReadExactly(byte[] buffer) => stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == buffer.Length;

    // A reply split into packets no larger than the negotiated size.
    void Send(byte[] data)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int size = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + size == data.Length;
            byte[] packet = new byte[size + 8];
            packet[0] = Reply;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, size);
            stream.Write(packet);
            offset += size;
        } while (offset < data.Length);
    }

    static byte[] PreLoginReply()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off): 4 options of 5 bytes and a terminator.
        byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        MemoryStream reply = new MemoryStream();
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        reply.WriteByte(0xFF);
        foreach (byte[] value in values) reply.Write(value);
        return reply.ToArray();
    }

    byte[] LoginReply(byte[] login)
    {
        int requested = BitConverter.ToInt32(login, 8);
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        Writer w = new Writer();
        w.EnvChange(1, Writer.BVarChar(database), Writer.BVarChar("master"));
        w.EnvChange(7, Writer.BVarByte(Collation), Writer.BVarByte(new byte[0]));
        w.EnvChange(4, Writer.BVarChar(requested.ToString()), Writer.BVarChar(packetSize.ToString()));
        Writer ack = new Writer();
        ack.Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).Bytes(Writer.BVarChar("SqlServer stand-in")).Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        w.Byte(0xAD).UShort(ack.Length).Bytes(ack.ToArray());
        w.Done(0xFD, 0, 0);
        byte[] reply = w.ToArray();
        packetSize = requested;
        return reply;
    }

    // Requests of TDS 7.2 and later begin with ALL_HEADERS, whose first DWORD is its length.
    static int Headers(byte[] message) => BitConverter.ToInt32(message, 0);

    byte[] ExecuteRpc(byte[] message)
    {
        Reader r = new Reader(message, Headers(message));
        ushort nameLength = r.UShort();
        if (nameLength == 0xFFFF)
        {
            ushort procId = r.UShort();
            // SQL Server runs any stored procedure by RPC. This stub accepts only sp_executesql,
            // called by name or by procedure id 10, and rejects everything else, which closes the
            // connection.
            if (procId != 10) throw new InvalidDataException("unsupported procedure id " + procId);
        }
        else if (r.Text(nameLength).ToLowerInvariant() != "sp_executesql")
            throw new InvalidDataException("only sp_executesql is supported");
        r.UShort();
        List<(string, object)> values = new List<(string, object)>();
        while (r.More)
        {
            string name = r.Text(r.Byte());
            r.Byte();
            values.Add((name, r.Value()));
        }
        // The statement, the declaration text, then the named values.
        return Execute((string)values[0].Item2, values.Skip(2).ToList(), true);
    }

    byte[] Execute(string sql, List<(string Name, object Value)> parameters, bool rpc)
    {
        Writer w = new Writer();
        ushort final = 0;
        // All statements from all connections run one at a time under this lock on separate SQLite
        // connections, whereas SQL Server runs sessions concurrently with its own locking.
        lock (Gate)
        {
            try
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (var p in parameters)
                    command.Parameters.AddWithValue(p.Name, p.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : p.Value ?? DBNull.Value);
                using SqliteDataReader reader = command.ExecuteReader();
                bool results = false;
                do
                {
                    if (reader.FieldCount == 0) continue;
                    results = true;
                    w.Done(rpc ? (byte)0xFF : (byte)0xFD, DoneMore | DoneCount, WriteResult(w, reader));
                } while (reader.NextResult());
                if (!results && reader.RecordsAffected >= 0)
                    w.Done(rpc ? (byte)0xFF : (byte)0xFD, DoneMore | DoneCount, reader.RecordsAffected);
            }
            catch (SqliteException e)
            {
                // Error numbers here are 50000 plus the SQLite error code, sent with severity 16
                // and state 1, not the numbers SQL Server would report for the same failure.
                w.Error(e.SqliteErrorCode, e.Message);
                final = DoneError;
            }
        }
        if (rpc) w.Byte(0x79).Int(0).Done(0xFE, final, 0);
        else w.Done(0xFD, final, 0);
        return w.ToArray();
    }

    enum Column { Int, Bit, DateTime, NVarChar }

    // COLMETADATA and ROW tokens: BIT columns as bit, integer columns as int, DATETIME columns as
    // datetime, everything else as nvarchar. Returns the number of rows.
    static int WriteResult(Writer w, SqliteDataReader reader)
    {
        int count = reader.FieldCount;
        string[] declared = new string[count];
        for (int i = 0; i < count; i++)
        {
            try { declared[i] = reader.GetDataTypeName(i).ToUpperInvariant(); } catch (Exception) { declared[i] = ""; }
        }
        List<object[]> rows = new List<object[]>();
        while (reader.Read())
        {
            object[] row = new object[count];
            reader.GetValues(row);
            rows.Add(row);
        }
        Column[] kinds = new Column[count];
        for (int i = 0; i < count; i++)
        {
            string decl = declared[i];
            if (decl.Contains("BIT")) kinds[i] = Column.Bit;
            else if (decl.Contains("DATETIME")) kinds[i] = Column.DateTime;
            else if (decl.Contains("INT") || (!decl.Contains("CHAR") && !decl.Contains("TEXT") && rows.All(row => row[i] is long || row[i] is DBNull) && rows.Any(row => row[i] is long)))
                kinds[i] = Column.Int;
            else kinds[i] = Column.NVarChar;
        }
        w.Byte(0x81).UShort(count);
        for (int i = 0; i < count; i++)
        {
            w.Int(0).UShort(0x0001);
            if (kinds[i] == Column.Int) w.Byte(0x26).Byte(4);
            else if (kinds[i] == Column.Bit) w.Byte(0x68).Byte(1);
            else if (kinds[i] == Column.DateTime) w.Byte(0x6F).Byte(8);
            else w.Byte(0xE7).UShort(0xFFFF).Bytes(Collation);
            w.Bytes(Writer.BVarChar(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            w.Byte(0xD1);
            for (int i = 0; i < count; i++)
            {
                object value = row[i] is DBNull ? null : row[i];
                switch (kinds[i])
                {
                    case Column.Int:
                        long number;
                        if (value == null || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number)) w.Byte(0);
                        else w.Byte(4).Int((int)number);
                        break;
                    case Column.Bit:
                        if (value == null) w.Byte(0);
                        else w.Byte(1).Byte((byte)(value is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToInt64(value) != 0 ? 1 : 0));
                        break;
                    case Column.DateTime:
                        DateTime date;
                        if (value == null || !DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) w.Byte(0);
                        else w.Byte(8).DateTime(date);
                        break;
                    default:
                        w.Plp(value == null ? null : value is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(value, CultureInfo.InvariantCulture));
                        break;
                }
            }
        }
        return rows.Count;
    }

    class Reader
    {
        readonly byte[] data;
        int position;

        public Reader(byte[] data, int position) { this.data = data; this.position = position; }
        public bool More => position < data.Length;
        public byte Byte() => data[position++];
        public ushort UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public int Int() { position += 4; return BitConverter.ToInt32(data, position - 4); }
        public byte[] Bytes(int count) { position += count; return data.AsSpan(position - count, count).ToArray(); }
        public string Text(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        // TYPE_INFO and value of one RPC parameter: nvarchar (also PLP), ntext, int, bit, datetime.
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0xE7:
                    ushort max = UShort();
                    Bytes(5);
                    if (max != 0xFFFF)
                    {
                        ushort length = UShort();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(length));
                    }
                    ulong total = BitConverter.ToUInt64(Bytes(8));
                    if (total == ulong.MaxValue) return null;
                    MemoryStream text = new MemoryStream();
                    for (int chunk = Int(); chunk != 0; chunk = Int()) text.Write(Bytes(chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x63:
                    Int();
                    Bytes(5);
                    int size = Int();
                    return size == -1 ? null : Encoding.Unicode.GetString(Bytes(size));
                case 0x26:
                    Byte();
                    byte intLength = Byte();
                    return intLength switch { 0 => null, 1 => (long)Byte(), 2 => (long)BitConverter.ToInt16(Bytes(2)), 4 => (long)Int(), _ => BitConverter.ToInt64(Bytes(8)) };
                case 0x68:
                    Byte();
                    return Byte() == 0 ? null : (object)(Byte() != 0);
                case 0x6F:
                    Byte();
                    if (Byte() == 0) return null;
                    int days = Int();
                    uint ticks = (uint)Int();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                default:
                    throw new InvalidDataException("unsupported parameter type 0x" + type.ToString("X2"));
            }
        }
    }

    class Writer
    {
        readonly MemoryStream data = new MemoryStream();

        public int Length => (int)data.Length;
        public byte[] ToArray() => data.ToArray();
        public Writer Byte(byte value) { data.WriteByte(value); return this; }
        public Writer Bytes(byte[] value) { data.Write(value); return this; }
        public Writer UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public Writer Int(int value) => Bytes(BitConverter.GetBytes(value));
        public static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        public static byte[] BVarByte(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

        public Writer EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
            Byte(0xE3).UShort(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);

        public Writer Done(byte token, ushort status, long rows) => Byte(token).UShort(status).UShort(0).Bytes(BitConverter.GetBytes(rows));

        public Writer DateTime(DateTime date)
        {
            int days = (date.Date - new DateTime(1900, 1, 1)).Days;
            long ticks = (long)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3);
            return Int(days).Int((int)Math.Min(ticks, 300L * 86400 - 1));
        }

        // nvarchar(max) value: total length, one chunk, terminator; or the PLP null.
        public Writer Plp(string text)
        {
            if (text == null) return Bytes(BitConverter.GetBytes(ulong.MaxValue));
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            Bytes(BitConverter.GetBytes((ulong)bytes.Length));
            if (bytes.Length > 0) Int(bytes.Length).Bytes(bytes);
            return Int(0);
        }

        public Writer Error(int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = BVarChar("SqlServer stand-in");
            Byte(0xAA).UShort(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4);
            return Int(50000 + number).Byte(1).Byte(16).UShort(message.Length).Bytes(text).Bytes(server).Byte(0).Int(1);
        }
    }
}
