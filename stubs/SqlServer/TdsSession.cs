// Part of the SQL Server stand-in: one client connection, spoken in TDS 7.4 (pre-login without
// encryption, LOGIN7, SQL batches, RPC calls and attention), with its own PostgreSQL session.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed record RpcParam(string Name, object? Value, NpgsqlDbType Type, bool Output, bool IsDefault);

public sealed class TdsSession
{
    private const byte TabularResult = 0x04;
    private readonly Stream _stream;
    private readonly Catalog _catalog;
    private readonly string _connectionString;
    private int _packetSize = 4096;
    private byte _packetId;
    private NpgsqlConnection? _pg;

    public TdsSession(Stream stream, Catalog catalog, string connectionString)
    {
        _stream = stream;
        _catalog = catalog;
        _connectionString = connectionString;
    }

    public async Task RunAsync()
    {
        try
        {
            while (await ReadMessageAsync() is { } message)
            {
                var tokens = new TokenWriter();
                switch (message.Type)
                {
                    case 0x12:
                        await SendAsync(PreloginReply());
                        continue;
                    case 0x10:
                        Login(message.Payload, tokens);
                        break;
                    case 0x01:
                        int start = SkipAllHeaders(message.Payload);
                        new Executor(_pg!, _catalog, tokens).RunBatch(
                            Encoding.Unicode.GetString(message.Payload, start, message.Payload.Length - start));
                        break;
                    case 0x03:
                        Rpc(message.Payload, tokens);
                        break;
                    case 0x06:
                        // Attention only gets a DONE with the attention bit, because the request
                        // before it has already been answered by the time it is read; SQL Server
                        // cancels the request that is still running.
                        tokens.Done(0xFD, 0x20, 0, 0);
                        break;
                    default:
                        // Other message types get a plain DONE, so nothing is begun, committed or
                        // rolled back. This includes the transaction manager requests that
                        // SqlClient sends for SqlTransaction, which SQL Server acts on.
                        tokens.Done(0xFD, 0, 0, 0);
                        break;
                }
                await SendAsync(tokens.ToArray());
            }
        }
        finally
        {
            _pg?.Dispose();
        }
    }

    private async Task<(byte Type, byte[] Payload)?> ReadMessageAsync()
    {
        using var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(header)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(body)) return null;
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await _stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    // Splits a reply into packets of the negotiated size; the last one carries end-of-message.
    private async Task SendAsync(byte[] payload)
    {
        int chunk = _packetSize - 8, offset = 0;
        do
        {
            int length = Math.Min(chunk, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            // Every packet carries the same SPID, 51, whereas SQL Server gives each connection its
            // own.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
            packet[6] = ++_packetId;
            Array.Copy(payload, offset, packet, 8, length);
            await _stream.WriteAsync(packet);
            offset += length;
        } while (offset < payload.Length);
        await _stream.FlushAsync();
    }

    // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
    private static byte[] PreloginReply()
    {
        var data = new byte[][] { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var reply = new List<byte>();
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            reply.Add((byte)i);
            reply.Add((byte)(offset >> 8));
            reply.Add((byte)offset);
            reply.Add(0);
            reply.Add((byte)data[i].Length);
            offset += data[i].Length;
        }
        reply.Add(0xFF);
        foreach (var d in data) reply.AddRange(d);
        return reply.ToArray();
    }

    /// <summary>
    /// The user name and password in LOGIN7 are never read, so any login succeeds, and every
    /// connection uses the one PostgreSQL database whatever database it names; SQL Server checks
    /// the credentials and switches to the named database.
    /// </summary>
    private void Login(byte[] login, TokenWriter tokens)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        if (requested >= 512 && requested <= 32767) _packetSize = requested;
        int dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        int dbLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        var database = dbLength > 0 ? Encoding.Unicode.GetString(login, dbOffset, dbLength * 2) : "master";

        _pg = new NpgsqlConnection(_connectionString);
        _pg.Open();

        tokens.EnvChange(1, database, "master");
        tokens.EnvChangeCollation();
        tokens.EnvChange(4, _packetSize.ToString(), "4096");
        tokens.LoginAck();
        tokens.Done(0xFD, 0, 0, 0);
    }

    private void Rpc(byte[] p, TokenWriter tokens)
    {
        int pos = SkipAllHeaders(p);
        int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos));
        pos += 2;
        string procedure;
        if (nameLength == 0xFFFF)
        {
            int procId = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos));
            // Of the special procedure ids, only 10 (sp_executesql) is recognised, whereas SQL
            // Server also knows others such as sp_prepare.
            procedure = procId == 10 ? "sp_executesql" : "#" + procId;
            pos += 2;
        }
        else
        {
            procedure = Encoding.Unicode.GetString(p, pos, nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2; // option flags

        var parameters = new List<RpcParam>();
        // Parameters are read only up to the first batch separator, so only the first RPC of a
        // message runs; SQL Server runs every RPC that follows a separator.
        while (pos < p.Length && p[pos] != 0x80 && p[pos] != 0xFF)
        {
            int length = p[pos++];
            var name = Encoding.Unicode.GetString(p, pos, length * 2);
            pos += length * 2;
            byte status = p[pos++];
            var (value, type) = ReadValue(p, ref pos);
            parameters.Add(new RpcParam(name, value, type, (status & 0x01) != 0, (status & 0x02) != 0));
        }
        new Executor(_pg!, _catalog, tokens).RunRpc(procedure, parameters);
    }

    private static int SkipAllHeaders(byte[] p) =>
        p.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(p) : 0;

    // Reads one TYPE_INFO and its value, as SqlClient sends RPC parameters.
    private static (object? Value, NpgsqlDbType Type) ReadValue(byte[] p, ref int pos)
    {
        byte type = p[pos++];
        switch (type)
        {
            case 0x26: // INTN
            {
                byte max = p[pos++];
                byte length = p[pos++];
                object? value = length switch
                {
                    1 => (int)p[pos],
                    2 => (int)BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(pos)),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(pos)),
                    8 => BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(pos)),
                    _ => null
                };
                pos += length;
                return (value, max == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer);
            }
            case 0x68: // BITN
            {
                pos++;
                byte length = p[pos++];
                object? value = length == 0 ? null : p[pos] != 0;
                pos += length;
                return (value, NpgsqlDbType.Boolean);
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                pos += 2;
                byte scale = p[pos++];
                byte length = p[pos++];
                object? value = null;
                if (length > 0)
                {
                    var magnitude = (decimal)new BigInteger(p.AsSpan(pos + 1, length - 1), isUnsigned: true);
                    for (int i = 0; i < scale; i++) magnitude /= 10m;
                    value = p[pos] == 0 ? -magnitude : magnitude;
                }
                pos += length;
                return (value, NpgsqlDbType.Numeric);
            }
            case 0x6D: // FLTN
            {
                pos++;
                byte length = p[pos++];
                object? value = length switch
                {
                    4 => (double)BitConverter.ToSingle(p, pos),
                    8 => BitConverter.ToDouble(p, pos),
                    _ => null
                };
                pos += length;
                return (value, NpgsqlDbType.Double);
            }
            case 0x6F: // DATETIMN: days since 1900-01-01 and 1/300 seconds
            {
                pos++;
                byte length = p[pos++];
                object? value = null;
                if (length == 8)
                {
                    int days = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(pos));
                    uint ticks = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(pos + 4));
                    value = new DateTime(1900, 1, 1).AddDays(days).AddTicks(ticks * 10_000_000L / 300);
                }
                else if (length == 4)
                {
                    value = new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos)))
                        .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos + 2)));
                }
                pos += length;
                return (value, NpgsqlDbType.Timestamp);
            }
            case 0x28: // DATEN
            {
                byte length = p[pos++];
                object? value = length == 0 ? null : DateTime.MinValue.AddDays(ReadUInt(p, pos, 3));
                pos += length;
                return (value, NpgsqlDbType.Date);
            }
            case 0x2A: // DATETIME2N
            {
                byte scale = p[pos++];
                byte length = p[pos++];
                object? value = null;
                if (length > 0)
                {
                    long time = (long)ReadUInt(p, pos, length - 3);
                    for (int i = scale; i < 7; i++) time *= 10;
                    value = DateTime.MinValue.AddDays(ReadUInt(p, pos + length - 3, 3)).AddTicks(time);
                }
                pos += length;
                return (value, NpgsqlDbType.Timestamp);
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            {
                bool unicode = type == 0xE7 || type == 0xEF;
                int max = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos));
                pos += 2 + 5; // max length and collation
                byte[]? bytes;
                if (max == 0xFFFF)
                {
                    ulong total = BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(pos));
                    pos += 8;
                    bytes = null;
                    if (total != ulong.MaxValue)
                    {
                        using var data = new MemoryStream();
                        while (true)
                        {
                            int chunk = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(pos));
                            pos += 4;
                            if (chunk == 0) break;
                            data.Write(p, pos, chunk);
                            pos += chunk;
                        }
                        bytes = data.ToArray();
                    }
                }
                else
                {
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(pos));
                    pos += 2;
                    bytes = length == 0xFFFF ? null : p.AsSpan(pos, length).ToArray();
                    if (bytes != null) pos += length;
                }
                // VARCHAR and CHAR bytes are decoded as Latin-1 whatever collation was sent with
                // them, whereas SQL Server uses the collation's code page.
                object? value = bytes == null ? null : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                return (value, NpgsqlDbType.Text);
            }
            case 0x24: // GUID
            {
                pos++;
                byte length = p[pos++];
                object? value = length == 16 ? new Guid(p.AsSpan(pos, 16)) : null;
                pos += length;
                return (value, NpgsqlDbType.Uuid);
            }
            default:
                // Types not handled above, such as VARBINARY, MONEY, TIME or table-valued
                // parameters, are refused here, though SQL Server accepts them.
                throw new NotSupportedException($"TDS parameter type 0x{type:X2} is not supported by the stand-in.");
        }
    }

    private static ulong ReadUInt(byte[] p, int pos, int length)
    {
        ulong value = 0;
        for (int i = length - 1; i >= 0; i--) value = (value << 8) | p[pos + i];
        return value;
    }
}

public enum ColumnType { Int2, Int4, Int8, Bit, Decimal, Float, Date, DateTime2, NVarChar }

public sealed record Column(string Name, ColumnType Type, byte Scale);

// Builds the token stream of one reply.
public sealed class TokenWriter
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _w;

    public TokenWriter()
    {
        _w = new BinaryWriter(_buffer);
    }

    public byte[] ToArray() => _buffer.ToArray();

    private void BVarchar(string s)
    {
        _w.Write((byte)s.Length);
        _w.Write(Encoding.Unicode.GetBytes(s));
    }

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(rows);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        _w.Write(type);
        BVarchar(newValue);
        BVarchar(oldValue);
    }

    public void EnvChangeCollation()
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)8);
        _w.Write((byte)7);
        _w.Write((byte)5);
        _w.Write(Collation);
        _w.Write((byte)0);
    }

    public void LoginAck()
    {
        const string name = "Microsoft SQL Server";
        _w.Write((byte)0xAD);
        _w.Write((ushort)(10 + 2 * name.Length));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarchar(name);
        _w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
    }

    public void Error(string message)
    {
        message = message.Length > 4000 ? message[..4000] : message;
        const string server = "localhost";
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
        _w.Write(50000);
        _w.Write((byte)1);
        _w.Write((byte)16);
        _w.Write((ushort)message.Length);
        _w.Write(Encoding.Unicode.GetBytes(message));
        BVarchar(server);
        BVarchar("");
        _w.Write(1);
    }

    public void ReturnStatus(int value)
    {
        _w.Write((byte)0x79);
        _w.Write(value);
    }

    public void ReturnValue(ushort ordinal, string name, ColumnType type, object? value)
    {
        _w.Write((byte)0xAC);
        _w.Write(ordinal);
        BVarchar(name);
        _w.Write((byte)0x01);
        _w.Write(0u);
        _w.Write((ushort)0);
        var scale = value is decimal d ? d.Scale : 0;
        TypeInfo(type, (byte)scale);
        Value(type, (byte)scale, value);
    }

    public void ColumnMetadata(IReadOnlyList<Column> columns)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        foreach (var column in columns)
        {
            _w.Write(0u);
            // Every column is flagged nullable and given user type 0, whereas SQL Server reports
            // each column's actual nullability and flags such as identity.
            _w.Write((ushort)0x0001);
            TypeInfo(column.Type, column.Scale);
            BVarchar(column.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        _w.Write((byte)0xD1);
        for (int i = 0; i < columns.Count; i++) Value(columns[i].Type, columns[i].Scale, values[i]);
    }

    private void TypeInfo(ColumnType type, byte scale)
    {
        switch (type)
        {
            case ColumnType.Int2: _w.Write(new byte[] { 0x26, 2 }); break;
            case ColumnType.Int4: _w.Write(new byte[] { 0x26, 4 }); break;
            case ColumnType.Int8: _w.Write(new byte[] { 0x26, 8 }); break;
            case ColumnType.Bit: _w.Write(new byte[] { 0x68, 1 }); break;
            // Decimals are always declared with precision 38, whatever precision the column has in
            // SQL Server.
            case ColumnType.Decimal: _w.Write(new byte[] { 0x6A, 17, 38, scale }); break;
            case ColumnType.Float: _w.Write(new byte[] { 0x6D, 8 }); break;
            case ColumnType.Date: _w.Write((byte)0x28); break;
            case ColumnType.DateTime2: _w.Write(new byte[] { 0x2A, 7 }); break;
            default:
                _w.Write((byte)0xE7);
                _w.Write((ushort)0xFFFF);
                _w.Write(Collation);
                break;
        }
    }

    private void Value(ColumnType type, byte scale, object? value)
    {
        if (type == ColumnType.NVarChar)
        {
            if (value == null)
            {
                _w.Write(ulong.MaxValue);
                return;
            }
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
            _w.Write((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                _w.Write(bytes.Length);
                _w.Write(bytes);
            }
            _w.Write(0);
            return;
        }
        if (value == null)
        {
            _w.Write((byte)0);
            return;
        }
        switch (type)
        {
            case ColumnType.Int2: _w.Write((byte)2); _w.Write(Convert.ToInt16(value)); break;
            case ColumnType.Int4: _w.Write((byte)4); _w.Write(Convert.ToInt32(value)); break;
            case ColumnType.Int8: _w.Write((byte)8); _w.Write(Convert.ToInt64(value)); break;
            case ColumnType.Bit: _w.Write((byte)1); _w.Write(Convert.ToBoolean(value) ? (byte)1 : (byte)0); break;
            case ColumnType.Float: _w.Write((byte)8); _w.Write(Convert.ToDouble(value)); break;
            case ColumnType.Decimal:
            {
                var d = Convert.ToDecimal(value);
                var magnitude = new BigInteger(Math.Abs(d) * Pow10(scale));
                var bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                _w.Write((byte)17);
                _w.Write(d < 0 ? (byte)0 : (byte)1);
                _w.Write(bytes);
                break;
            }
            case ColumnType.Date:
                _w.Write((byte)3);
                WriteUInt((ulong)(ToDateTime(value).Date - DateTime.MinValue).Days, 3);
                break;
            case ColumnType.DateTime2:
            {
                var dateTime = ToDateTime(value);
                _w.Write((byte)8);
                WriteUInt((ulong)dateTime.TimeOfDay.Ticks, 5);
                WriteUInt((ulong)(dateTime.Date - DateTime.MinValue).Days, 3);
                break;
            }
        }
    }

    private static decimal Pow10(int n)
    {
        decimal result = 1m;
        for (int i = 0; i < n; i++) result *= 10m;
        return result;
    }

    private static DateTime ToDateTime(object value) =>
        value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(value);

    private void WriteUInt(ulong value, int length)
    {
        for (int i = 0; i < length; i++) _w.Write((byte)(value >> (8 * i)));
    }
}
