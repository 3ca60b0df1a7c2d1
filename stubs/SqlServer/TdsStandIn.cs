/*
 * Stand-in for SQL Server, not a database: it speaks just enough TDS 7.4 on a loopback port for
 * Microsoft.Data.SqlClient. Pre-login answers that encryption is not supported; LOGIN7 is checked
 * against the user and password given at start (error 18456 otherwise). A SQL batch that is the
 * agent's user-database query gets the database names given at start; any other batch is parsed as
 * T-SQL, a parse error comes back as a server error, and a batch that parses gets one XML value,
 * <batch> holding the text received, in NVARCHAR(4000) rows as SQL Server sends FOR XML results.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace BelmeRen.Stubs.SqlServer;

public sealed class TdsStandIn : IDisposable
{
    public const string UserDatabasesQuery =
        "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name;";

    private const byte PreLoginMessage = 0x12;
    private const byte Login7Message = 0x10;
    private const byte SqlBatchMessage = 0x01;
    private const byte ReplyMessage = 0x04;
    private const int ReplyPacketSize = 4096;
    /// <summary>SQL Server sends FOR XML results in rows of this many characters.</summary>
    private const int XmlChunkLength = 2033;
    private readonly TcpListener _listener;
    private readonly string _user;
    private readonly string _password;
    private readonly string[] _databases;

    public TdsStandIn(int port, string user, string password, string[] databases)
    {
        _user = user;
        _password = password;
        _databases = databases;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (await ReadMessageAsync(stream) is { } message)
            {
                var (reply, close) = message.Type switch
                {
                    PreLoginMessage => (PreLoginReply(), false),
                    Login7Message => Login(message.Payload),
                    SqlBatchMessage => (Batch(message.Payload), false),
                    _ => (null, false)
                };
                if (reply is not null)
                {
                    await WriteMessageAsync(stream, reply);
                }

                if (close)
                {
                    return;
                }
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Joins packets until the one whose status carries end-of-message; null when the client has
    /// closed the connection.
    /// </summary>
    private static async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try
            {
                await stream.ReadExactlyAsync(header);
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], payload.ToArray());
            }
        }
    }

    private static async Task WriteMessageAsync(NetworkStream stream, byte[] message)
    {
        var packetId = 1;
        for (var offset = 0; offset < message.Length || offset == 0; offset += ReplyPacketSize - 8)
        {
            var length = Math.Min(ReplyPacketSize - 8, message.Length - offset);
            var last = offset + length >= message.Length;
            var total = length + 8;
            byte[] header = [ReplyMessage, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, (byte)packetId++, 0];
            await stream.WriteAsync(header);
            await stream.WriteAsync(message.AsMemory(offset, length));
            if (last)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, each a token with a
    /// big-endian offset and length, then the terminator and the option data.
    /// </summary>
    private static byte[] PreLoginReply()
    {
        byte[][] data = [[16, 0, 0x03, 0xE8, 0, 0], [0x02], [0x00], [], [0x00]];
        var reply = new List<byte>();
        var offset = data.Length * 5 + 1;
        for (var token = 0; token < data.Length; token++)
        {
            reply.AddRange([(byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)data[token].Length]);
            offset += data[token].Length;
        }

        reply.Add(0xFF);
        reply.AddRange(data.SelectMany(option => option));
        return reply.ToArray();
    }

    /// <summary>
    /// Reads the user name, password and database from LOGIN7's offset table (offsets from the
    /// payload start, lengths in characters). The password travels with each byte's nibbles swapped
    /// and XORed with 0xA5, which is undone here.
    /// </summary>
    private (byte[] Reply, bool Close) Login(byte[] payload)
    {
        string Field(int at, Func<byte, byte>? decode = null)
        {
            var start = BitConverter.ToUInt16(payload, at);
            var bytes = payload.Skip(start).Take(BitConverter.ToUInt16(payload, at + 2) * 2);
            return Encoding.Unicode.GetString(bytes.Select(decode ?? (b => b)).ToArray());
        }

        var user = Field(40);
        var password = Field(44, b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF));
        var database = Field(68);
        var reply = new TokenWriter();
        if (user != _user || password != _password)
        {
            reply.Error(18456, 14, $"Login failed for user '{user}'.", 1);
            reply.Done(0x0002, 0, 0);
            return (reply.ToArray(), true);
        }

        reply.DatabaseChange(database.Length > 0 ? database : "master");
        reply.LoginAck("BelmeRen SQL Server stand-in");
        reply.Done(0, 0, 0);
        return (reply.ToArray(), false);
    }

    /// <summary>
    /// The batch text follows ALL_HEADERS, whose first four bytes give its whole length.
    /// </summary>
    private byte[] Batch(byte[] payload)
    {
        var headersLength = BitConverter.ToInt32(payload, 0);
        var text = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
        var reply = new TokenWriter();
        if (text.Trim() == UserDatabasesQuery)
        {
            reply.Rows("name", 128, _databases);
            return reply.ToArray();
        }

        new TSql160Parser(true).Parse(new StringReader(text), out var errors);
        if (errors.Count > 0)
        {
            reply.Error(102, 15, errors[0].Message, errors[0].Line);
            reply.Done(0x0002, 0, 0);
            return reply.ToArray();
        }

        var xml = new XElement("batch", text).ToString(SaveOptions.DisableFormatting);
        reply.Rows("XML_F52E2B61-18A1-11d1-B105-00805F49916B", 4000, xml.Chunk(XmlChunkLength).Select(chunk => new string(chunk)));
        return reply.ToArray();
    }

    /// <summary>
    /// Writes TDS tokens: integers little-endian, strings UCS-2 behind a byte (B_VARCHAR) or
    /// ushort (US_VARCHAR) count of characters.
    /// </summary>
    private sealed class TokenWriter
    {
        private readonly MemoryStream _buffer = new();
        private readonly BinaryWriter _writer;

        public TokenWriter() => _writer = new BinaryWriter(_buffer, Encoding.Unicode);

        public byte[] ToArray() => _buffer.ToArray();

        public void Done(ushort status, ushort command, long rowCount)
        {
            _writer.Write((byte)0xFD);
            _writer.Write(status);
            _writer.Write(command);
            _writer.Write(rowCount);
        }

        public void Error(int number, byte severity, string message, int line)
        {
            Token(0xAA, writer =>
            {
                writer.Write(number);
                writer.Write((byte)1);
                writer.Write(severity);
                UsVarChar(writer, message);
                BVarChar(writer, "BELMEREN-STAND-IN");
                BVarChar(writer, "");
                writer.Write(line);
            });
        }

        public void DatabaseChange(string database)
        {
            Token(0xE3, writer =>
            {
                writer.Write((byte)1);
                BVarChar(writer, database);
                BVarChar(writer, "master");
            });
        }

        public void LoginAck(string programName)
        {
            Token(0xAD, writer =>
            {
                writer.Write((byte)1);
                writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(writer, programName);
                writer.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            });
        }

        /// <summary>
        /// One NVARCHAR column of maxLength characters with a Latin1_General_CI_AS collation, one
        /// row for each value, and DONE with the row count for a SELECT.
        /// </summary>
        public void Rows(string column, ushort maxLength, IEnumerable<string> values)
        {
            _writer.Write((byte)0x81);
            _writer.Write((ushort)1);
            _writer.Write(0u);
            _writer.Write((ushort)0x0001);
            _writer.Write((byte)0xE7);
            _writer.Write((ushort)(maxLength * 2));
            _writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            BVarChar(_writer, column);
            var count = 0;
            foreach (var value in values)
            {
                _writer.Write((byte)0xD1);
                _writer.Write((ushort)(value.Length * 2));
                _writer.Write(Encoding.Unicode.GetBytes(value));
                count++;
            }

            Done(0x0010, 0xC1, count);
        }

        /// <summary>
        /// A token of variable length: its type, then the ushort length of what follows.
        /// </summary>
        private void Token(byte type, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body, Encoding.Unicode));
            _writer.Write(type);
            _writer.Write((ushort)body.Length);
            _writer.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void UsVarChar(BinaryWriter writer, string value)
        {
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
