// Stand-in for one SQL Server machine, which is not on these machines. It speaks as much TDS
// as the configurator's System.Data.SqlClient needs (PRELOGIN without encryption, LOGIN7, SQL
// batches that return one INT), answers SQL Server Browser's instance query on UDP 1434, and
// computes every answer from the catalog file it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SqlServerStandIn {
public sealed class StandInServer : IDisposable {
    private const byte PacketSqlBatch = 0x01, PacketReply = 0x04, PacketLogin7 = 0x10, PacketPrelogin = 0x12;
    private const int BrowserPort = 1434;
    private readonly HashSet<string> instances;
    private readonly Dictionary<string, Dictionary<string, object[]>> databases;
    private readonly string password;
    private readonly List<TcpListener> listeners = new List<TcpListener>();
    private readonly List<UdpClient> browsers = new List<UdpClient>();
    private readonly List<TcpClient> clients = new List<TcpClient>();

    public int Port { get; }

    /// <summary>
    /// Port 0 takes a free port on IPv4 loopback, and IPv6 loopback then listens on the same one,
    /// since "localhost" resolves to both. Only one process can hold the browser's UDP 1434.
    /// </summary>
    public StandInServer(string catalogPath, int port, string saPassword, bool answerBrowser) {
        password = saPassword;
        Dictionary<string, object> catalog = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(catalogPath, Encoding.UTF8));
        instances = new HashSet<string>(((ArrayList)catalog["instances"]).Cast<string>(), StringComparer.OrdinalIgnoreCase);
        // Names compare case-insensitively, as under SQL Server's default collation.
        databases = new Dictionary<string, Dictionary<string, object[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> database in (Dictionary<string, object>)catalog["databases"]) {
            databases[database.Key] = ((Dictionary<string, object>)database.Value).ToDictionary(
                table => table.Key, table => ((ArrayList)table.Value).ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        listeners.Add(new TcpListener(IPAddress.Loopback, port));
        listeners[0].Start();
        Port = ((IPEndPoint)listeners[0].LocalEndpoint).Port;
        listeners.Add(new TcpListener(IPAddress.IPv6Loopback, Port));
        listeners[1].Start();
        foreach (TcpListener listener in listeners) Background(() => AcceptLoop(listener));
        if (answerBrowser) {
            browsers.Add(new UdpClient(new IPEndPoint(IPAddress.Loopback, BrowserPort)));
            browsers.Add(new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, BrowserPort)));
            foreach (UdpClient browser in browsers) Background(() => BrowserLoop(browser));
        }
    }

    public void Dispose() {
        foreach (TcpListener listener in listeners) listener.Stop();
        foreach (UdpClient browser in browsers) browser.Close();
        lock (clients) foreach (TcpClient client in clients) client.Close();
    }

    private static void Background(ThreadStart work) {
        new Thread(work) { IsBackground = true }.Start();
    }

    private void AcceptLoop(TcpListener listener) {
        try {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                lock (clients) clients.Add(client);
                Background(() => Serve(client));
            }
        } catch (SocketException) {
        } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// CLNT_UCAST_INST is 0x04, the instance name and a 0 byte. The answer is SVR_RESP: 0x05, the
    /// length of the text, then the instance's properties with the TCP port after "tcp".
    /// </summary>
    private void BrowserLoop(UdpClient browser) {
        try {
            while (true) {
                IPEndPoint sender = null;
                byte[] request = browser.Receive(ref sender);
                if (request.Length < 2 || request[0] != 0x04) continue;
                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!instances.Contains(instance)) continue;
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance + ";IsClustered;No;Version;15.0.2000.5;tcp;" + Port + ";;");
                byte[] response = new byte[3 + text.Length];
                response[0] = 0x05;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(response, 1);
                text.CopyTo(response, 3);
                browser.Send(response, response.Length, sender);
            }
        } catch (SocketException) {
        } catch (ObjectDisposedException) { }
    }

    private void Serve(TcpClient client) {
        try {
            using (client)
            using (NetworkStream stream = client.GetStream()) {
                string database = null;
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null) {
                    if (type == PacketPrelogin) Send(stream, Prelogin());
                    else if (type == PacketLogin7) {
                        TokenWriter reply = new TokenWriter();
                        database = Login(message, reply);
                        Send(stream, reply.ToArray());
                        if (database == null) return;
                    } else if (database != null) Send(stream, Execute(type, message, database));
                    else return;
                }
            }
        } catch (IOException) {
        } catch (ObjectDisposedException) {
        } finally {
            lock (clients) clients.Remove(client);
        }
    }

    /// <summary>
    /// A message is one or more packets, each behind an 8-byte header whose length is
    /// big-endian; status bit 0x01 marks the last packet. Null means the client closed.
    /// </summary>
    private static byte[] ReadMessage(Stream stream, out byte type) {
        type = 0;
        MemoryStream message = new MemoryStream();
        while (true) {
            byte[] header = ReadExactly(stream, 8);
            if (header == null) return null;
            type = header[0];
            byte[] body = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
            if (body == null) return null;
            message.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0) return message.ToArray();
        }
    }

    private static byte[] ReadExactly(Stream stream, int count) {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count; ) {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    private static void Send(Stream stream, byte[] payload) {
        byte[] packet = new byte[8 + payload.Length];
        packet[0] = PacketReply;
        packet[1] = 0x01;
        packet[2] = (byte)(packet.Length >> 8);
        packet[3] = (byte)packet.Length;
        payload.CopyTo(packet, 8);
        stream.Write(packet, 0, packet.Length);
    }

    /// <summary>
    /// Options are VERSION, ENCRYPTION, INSTOPT, THREADID and MARS. ENCRYPT_NOT_SUP (2) keeps the
    /// whole session, login included, in plain TDS; INSTOPT 0 accepts the instance the client
    /// named, since the browser already routed it to this port.
    /// </summary>
    private static byte[] Prelogin() {
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        MemoryStream header = new MemoryStream(), data = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (byte token = 0; token < options.Length; token++) {
            header.WriteByte(token);
            header.WriteByte((byte)((offset + data.Length) >> 8));
            header.WriteByte((byte)(offset + data.Length));
            header.WriteByte(0);
            header.WriteByte((byte)options[token].Length);
            data.Write(options[token], 0, options[token].Length);
        }
        header.WriteByte(0xFF);
        data.WriteTo(header);
        return header.ToArray();
    }

    /// <summary>
    /// Returns the login's database, or null after writing the error that refuses it. LOGIN7's
    /// variable part is found through (offset, length in characters) pairs after the 36-byte
    /// fixed part; UserName is the second pair, Password the third and Database the ninth.
    /// </summary>
    private string Login(byte[] login, TokenWriter reply) {
        string user = LoginString(login, 40, false);
        string database = LoginString(login, 68, false);
        if (!string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || LoginString(login, 44, true) != password) {
            reply.Error(18456, 14, "Login failed for user '" + user + "'.");
            reply.Done(0x0002, 0, 0);
            return null;
        }
        if (!databases.ContainsKey(database)) {
            reply.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            reply.Done(0x0002, 0, 0);
            return null;
        }
        reply.EnvChange(1, database, "master");
        reply.LoginAck();
        reply.Done(0, 0, 0);
        return database;
    }

    /// <summary>
    /// The password travels with each byte's nibbles swapped and then XORed with 0xA5, so it is
    /// decoded by undoing the XOR and swapping back.
    /// </summary>
    private static string LoginString(byte[] login, int pair, bool obfuscated) {
        int offset = BitConverter.ToUInt16(login, pair), length = BitConverter.ToUInt16(login, pair + 2) * 2;
        byte[] text = new byte[length];
        Array.Copy(login, offset, text, 0, length);
        if (obfuscated) {
            for (int i = 0; i < text.Length; i++) {
                int b = text[i] ^ 0xA5;
                text[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
        }
        return Encoding.Unicode.GetString(text);
    }

    /// <summary>
    /// A SQL batch starts with ALL_HEADERS, whose first four bytes give its own length, then the
    /// UCS-2 text. Only the three schema questions below are understood; anything else is refused
    /// as SQL Server refuses a statement it cannot parse.
    /// </summary>
    private byte[] Execute(byte type, byte[] message, string database) {
        TokenWriter reply = new TokenWriter();
        string sql = type == PacketSqlBatch ? Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)).Trim() : "";
        int? answer = Answer(sql, databases[database]);
        if (answer == null) {
            reply.Error(102, 15, "Incorrect syntax near '" + sql.Split(' ').FirstOrDefault() + "'.");
            reply.Done(0x0002, 0, 0);
        } else {
            reply.IntResult(answer.Value);
            reply.Done(0x0010, 0xC1, 1);
        }
        return reply.ToArray();
    }

    private int? Answer(string sql, Dictionary<string, object[]> tables) {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        Match match = Regex.Match(sql, @"^SELECT\s+COUNT\(\s*(DISTINCT\s+TABLE_NAME|\*)\s*\)\s+FROM\s+INFORMATION_SCHEMA\.(TABLES|COLUMNS)\s+WHERE\s+TABLE_NAME\s+IN\s*\(([^)]*)\)\s*;?$", Options);
        if (match.Success) {
            IEnumerable<object[]> listed = Regex.Matches(match.Groups[3].Value, @"'([^']*)'").Cast<Match>()
                .Select(name => name.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(tables.ContainsKey).Select(name => tables[name]);
            bool distinctTables = match.Groups[1].Value != "*";
            bool overColumns = match.Groups[2].Value.Equals("COLUMNS", StringComparison.OrdinalIgnoreCase);
            // COUNT(*) counts rows of the view: one a table, or one a column of the listed tables.
            return distinctTables || !overColumns ? listed.Count() : listed.Sum(columns => columns.Length);
        }
        match = Regex.Match(sql, @"^SELECT\s+CASE\s+WHEN\s+(.+?)\s+THEN\s+(-?\d+)\s+ELSE\s+(-?\d+)\s+END\s*;?$", Options);
        if (!match.Success) return null;
        bool holds = true;
        foreach (string condition in Regex.Split(match.Groups[1].Value, @"\s+AND\s+", Options)) {
            Match test = Regex.Match(condition, @"^DB_ID\('([^']*)'\)\s+IS\s+(NOT\s+)?NULL$", Options);
            if (!test.Success) return null;
            holds &= databases.ContainsKey(test.Groups[1].Value) == test.Groups[2].Success;
        }
        return int.Parse(match.Groups[holds ? 2 : 3].Value);
    }

    /// <summary>
    /// Writes the reply's token stream. Integers are little-endian, and strings are UCS-2 behind
    /// their length in characters.
    /// </summary>
    private sealed class TokenWriter {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter() {
            writer = new BinaryWriter(stream, Encoding.Unicode);
        }

        public byte[] ToArray() {
            writer.Flush();
            return stream.ToArray();
        }

        private void ByteText(string text) {
            writer.Write((byte)text.Length);
            writer.Write(text.ToCharArray());
        }

        public void Error(int number, byte severity, string text) {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + Environment.MachineName.Length * 2 + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)text.Length);
            writer.Write(text.ToCharArray());
            ByteText(Environment.MachineName);
            ByteText("");
            writer.Write(1);
        }

        public void EnvChange(byte kind, string newValue, string oldValue) {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            writer.Write(kind);
            ByteText(newValue);
            ByteText(oldValue);
        }

        /// <summary>
        /// Interface 1 is T-SQL; the TDS version 7.4 is written high byte first, as the client
        /// reads it, followed by the program name and version.
        /// </summary>
        public void LoginAck() {
            const string Program = "SQL Server stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + Program.Length * 2 + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ByteText(Program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        /// <summary>
        /// One unnamed INT column (type 0x38, fixed length) and one row holding the value.
        /// </summary>
        public void IntResult(int value) {
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write(0);
            writer.Write((ushort)0);
            writer.Write((byte)0x38);
            ByteText("");
            writer.Write((byte)0xD1);
            writer.Write(value);
        }

        public void Done(ushort status, ushort command, long rows) {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }
    }
}
}
