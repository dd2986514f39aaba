/*
 * Answers TDS clients on the loopback address with the logins, databases and per-database
 * permissions that an XML file loads into ServerSettings. Start opens the listener and an accept
 * thread, which gives each connection its own thread. That thread joins packets until the
 * end-of-message bit and writes each reply as one message split into 4096-byte packets. The login
 * and database accepted by LOGIN7 stay with the session and decide what the permission query
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// The server's logins, databases and each login's permissions on each database.
    /// </summary>
    public sealed class ServerSettings
    {
        public int Port { get; set; } = 1433;
        public ISet<string> Databases { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, string> Passwords { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Login, then database, to the permissions granted there.
        /// </summary>
        public IDictionary<string, IDictionary<string, IList<string>>> Grants { get; } = new Dictionary<string, IDictionary<string, IList<string>>>(StringComparer.OrdinalIgnoreCase);

        public static ServerSettings Load(string file)
        {
            XElement root = XDocument.Load(file).Root;
            var settings = new ServerSettings { Port = (int?)root.Attribute("Port") ?? 1433 };
            settings.Databases.UnionWith(root.Elements("Database").Select(d => (string)d.Attribute("Name")));
            foreach (XElement login in root.Elements("Login"))
            {
                string name = (string)login.Attribute("Name");
                settings.Passwords[name] = (string)login.Attribute("Password");
                settings.Grants[name] = login.Elements("Grant").ToDictionary(g => (string)g.Attribute("Database"),
                    g => (IList<string>)g.Value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList(), StringComparer.OrdinalIgnoreCase);
            }
            return settings;
        }
    }

    /// <summary>
    /// A TDS 7.4 server ([MS-TDS]) without encryption: pre-login, LOGIN7 with SQL Server
    /// authentication, and sys.fn_my_permissions through sp_executesql. Any other request gets an
    /// error.
    /// </summary>
    public sealed class TdsServer
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private const int PacketSize = 4096;
        private const string PermissionQuery = "SELECT permission_name FROM sys.fn_my_permissions(@p1, @p2)";
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private readonly ServerSettings _settings;
        private readonly TcpListener _listener;

        private TdsServer(ServerSettings settings, int port)
        {
            _settings = settings;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening on 127.0.0.1, on the settings' port or on the given one (0: any free port).
        /// </summary>
        public static TdsServer Start(ServerSettings settings, int? port = null)
        {
            var server = new TdsServer(settings, port ?? settings.Port);
            server._listener.Start();
            new Thread(server.Accept) { IsBackground = true, Name = "TDS listener" }.Start();
            return server;
        }

        public void Wait()
        {
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Accept()
        {
            try
            {
                for (;;)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true, Name = "TDS session" }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
            catch (ObjectDisposedException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            string login = null, database = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        var reply = new MemoryStream();
                        switch (type)
                        {
                            case PreLogin: WritePreLogin(reply); break;
                            case Login7: this.LogIn(message, reply, ref login, ref database); break;
                            case Rpc: this.Call(message, reply, login, database); break;
                            case Attention: WriteDone(reply, 0xFD, 0x20, 0); break;
                            default:
                                WriteError(reply, 40000, 16, "The SQL Server stand-in does not run this request.");
                                WriteDone(reply, 0xFD, 0x02, 0);
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var data = new MemoryStream();
            type = 0;
            byte status;
            do
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                {
                    message = null;
                    return false;
                }
                type = header[0];
                status = header[1];
                data.Write(ReadExactly(stream, ((header[2] << 8) | header[3]) - 8), 0, ((header[2] << 8) | header[3]) - 8);
            }
            while ((status & 0x01) == 0);
            message = data.ToArray();
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The pre-login answer: the server's version, and encryption not supported.
        /// </summary>
        private static void WritePreLogin(MemoryStream reply)
        {
            // The client's own pre-login options are never read, so the same answer goes back
            // whatever the client asked for, whereas SQL Server answers according to the client's
            // encryption request. The version reported here is also fixed.
            var options = new[]
            {
                new { Token = (byte)0x00, Data = new byte[] { 15, 0, 0x07, 0xD0, 0, 0 } }, // VERSION
                new { Token = (byte)0x01, Data = new byte[] { 0x02 } },                 // ENCRYPTION: ENCRYPT_NOT_SUP
                new { Token = (byte)0x02, Data = new byte[] { 0x00 } },                 // INSTOPT
                new { Token = (byte)0x03, Data = new byte[0] },                         // THREADID
                new { Token = (byte)0x04, Data = new byte[] { 0x00 } },                 // MARS off
            };
            int offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                reply.WriteByte(option.Token);
                WriteBigEndian(reply, offset, 2);
                WriteBigEndian(reply, option.Data.Length, 2);
                offset += option.Data.Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in options)
            {
                reply.Write(option.Data, 0, option.Data.Length);
            }
        }

        private void LogIn(byte[] message, MemoryStream reply, ref string login, ref string database)
        {
            string user = ReadLoginString(message, 40);
            string password = DecodePassword(message, 44);
            string requested = ReadLoginString(message, 68);
            string expected;
            IDictionary<string, IList<string>> grants;

            if (!_settings.Passwords.TryGetValue(user, out expected) || expected != password)
            {
                WriteError(reply, 18456, 14, string.Format("Login failed for user '{0}'.", user));
                WriteDone(reply, 0xFD, 0x02, 0);
                return;
            }
            // An empty database name is refused here, whereas SQL Server then opens the login's
            // default database. A database with no grant entry for the login is also refused.
            if (requested.Length == 0 || !_settings.Databases.Contains(requested) || !_settings.Grants.TryGetValue(user, out grants) || !grants.ContainsKey(requested))
            {
                WriteError(reply, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", requested));
                WriteDone(reply, 0xFD, 0x02, 0);
                return;
            }

            login = user;
            database = requested;
            WriteEnvChange(reply, 1, Unicode(requested), Unicode("master"));
            WriteEnvChange(reply, 7, Prefixed(Collation), new byte[] { 0 });
            var ack = new MemoryStream();
            ack.WriteByte(1); // SQL_TSQL
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4); // TDS 7.4
            byte[] name = Unicode("SQL Server stand-in");
            ack.Write(name, 0, name.Length);
            // The server version in the login acknowledgement is fixed, like the one in the
            // pre-login answer, rather than a running server's own.
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            WriteToken(reply, 0xAD, ack.ToArray());
            WriteEnvChange(reply, 4, Unicode(PacketSize.ToString()), Unicode(PacketSize.ToString()));
            WriteDone(reply, 0xFD, 0x00, 0);
        }

        private static string ReadLoginString(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position), length = BitConverter.ToUInt16(message, position + 2);
            return Encoding.Unicode.GetString(message, offset, length * 2);
        }

        /// <summary>
        /// LOGIN7 sends the password with each byte's halves swapped and XORed with 0xA5.
        /// </summary>
        private static string DecodePassword(byte[] message, int position)
        {
            int offset = BitConverter.ToUInt16(message, position), length = BitConverter.ToUInt16(message, position + 2) * 2;
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                int b = message[offset + i] ^ 0xA5;
                bytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// An RPC request: sp_executesql with the permission query is answered with one row for each
        /// permission of the login on the securable that its parameters name.
        /// </summary>
        private void Call(byte[] message, MemoryStream reply, string login, string database)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32(); // ALL_HEADERS
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16(); // option flags

            var parameters = new List<KeyValuePair<string, string>>();
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    string name = new string(reader.ReadChars(reader.ReadByte()));
                    reader.ReadByte(); // status flags
                    parameters.Add(new KeyValuePair<string, string>(name, ReadValue(reader)));
                }
            }
            catch (NotSupportedException ex)
            {
                WriteError(reply, 40001, 16, ex.Message);
                WriteDone(reply, 0xFE, 0x02, 0);
                return;
            }

            string statement = parameters.Count > 0 ? Regex.Replace(parameters[0].Value ?? string.Empty, @"\s+", " ").Trim() : null;
            if (procedure != "sp_executesql" || !string.Equals(statement, PermissionQuery, StringComparison.OrdinalIgnoreCase))
            {
                WriteError(reply, 40000, 16, "The SQL Server stand-in runs only the permission query.");
                WriteDone(reply, 0xFE, 0x02, 0);
                return;
            }

            string securable = parameters.FirstOrDefault(p => p.Key == "@p1").Value;
            string securableClass = parameters.FirstOrDefault(p => p.Key == "@p2").Value;
            IList<string> permissions = new List<string>();
            IDictionary<string, IList<string>> grants;
            // Only the DATABASE class yields rows here; SQL Server also lists permissions on
            // server and object securables. The rows are the configured grant list as written, not
            // effective permissions that SQL Server derives from roles and implied grants.
            if (string.Equals(securableClass, "DATABASE", StringComparison.OrdinalIgnoreCase) && _settings.Grants.TryGetValue(login, out grants))
            {
                grants.TryGetValue(securable ?? database, out permissions);
            }
            permissions = permissions ?? new List<string>();

            // COLMETADATA: one column, permission_name nvarchar(128)
            var metadata = new MemoryStream();
            metadata.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x00, 0x01 }, 0, 11);
            metadata.Write(Collation, 0, Collation.Length);
            byte[] column = Unicode("permission_name");
            metadata.Write(column, 0, column.Length);
            reply.WriteByte(0x81);
            reply.Write(metadata.ToArray(), 0, (int)metadata.Length);
            foreach (string permission in permissions)
            {
                reply.WriteByte(0xD1);
                byte[] value = Encoding.Unicode.GetBytes(permission);
                WriteLittleEndian(reply, value.Length, 2);
                reply.Write(value, 0, value.Length);
            }
            WriteDone(reply, 0xFF, 0x11, permissions.Count); // DONEINPROC, more and count
            reply.WriteByte(0x79); // RETURNSTATUS
            WriteLittleEndian(reply, 0, 4);
            WriteDone(reply, 0xFE, 0x00, 0);
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: the character types (PLP included) and INTN.
        /// </summary>
        private static string ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5); // collation
                    Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = reader.ReadUInt16();
                        return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var data = new MemoryStream();
                    for (uint chunk; (chunk = reader.ReadUInt32()) != 0;)
                    {
                        data.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                    }
                    return encoding.GetString(data.ToArray());
                case 0x26:
                    reader.ReadByte();
                    byte size = reader.ReadByte();
                    return size == 0 ? null : size == 8 ? reader.ReadInt64().ToString() : size == 4 ? reader.ReadInt32().ToString() : size == 2 ? reader.ReadInt16().ToString() : reader.ReadByte().ToString();
                default:
                    throw new NotSupportedException(string.Format("The SQL Server stand-in does not take parameters of type 0x{0:X2}.", type));
            }
        }

        private static void WriteError(MemoryStream reply, int number, byte severity, string text)
        {
            var error = new MemoryStream();
            WriteLittleEndian(error, number, 4);
            error.WriteByte(1); // state
            error.WriteByte(severity);
            WriteLittleEndian(error, text.Length, 2);
            byte[] message = Encoding.Unicode.GetBytes(text);
            error.Write(message, 0, message.Length);
            // The server name, state and line number are fixed here, not those of a real server or
            // of the failing statement.
            byte[] server = Unicode("localhost");
            error.Write(server, 0, server.Length);
            error.WriteByte(0); // procedure name
            WriteLittleEndian(error, 1, 4); // line number
            WriteToken(reply, 0xAA, error.ToArray());
        }

        private static void WriteEnvChange(MemoryStream reply, byte type, byte[] newValue, byte[] oldValue)
        {
            WriteToken(reply, 0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
        }

        private static void WriteToken(MemoryStream reply, byte token, byte[] data)
        {
            reply.WriteByte(token);
            WriteLittleEndian(reply, data.Length, 2);
            reply.Write(data, 0, data.Length);
        }

        private static void WriteDone(MemoryStream reply, byte token, int status, long rows)
        {
            reply.WriteByte(token);
            WriteLittleEndian(reply, status, 2);
            // Every DONE token names SELECT as the current command, even after a login or an
            // error, where SQL Server reports the command actually run.
            WriteLittleEndian(reply, 0xC1, 2); // current command: SELECT
            WriteLittleEndian(reply, rows, 8);
        }

        /// <summary>
        /// UTF-16 text with its length in characters as one byte in front (B_VARCHAR).
        /// </summary>
        private static byte[] Unicode(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        private static byte[] Prefixed(byte[] data)
        {
            return new[] { (byte)data.Length }.Concat(data).ToArray();
        }

        private static void WriteLittleEndian(Stream stream, long value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        private static void WriteBigEndian(Stream stream, int value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
