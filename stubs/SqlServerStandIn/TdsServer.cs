// Stand-in for SQL Server: the TDS side of the stand-in server (packets, PRELOGIN, LOGIN7, SQL
// batches, RPC and transaction requests in; tokens out). Session does the work behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client on a thread of its own.
    /// </summary>
    public class TdsServer
    {
        private readonly Catalog _catalog;
        private readonly TcpListener _listener;

        public TdsServer(Catalog catalog, int port)
        {
            _catalog = catalog;
            // Binds only to the loopback address, while SQL Server listens on the addresses its
            // configuration names.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            Thread accept = new Thread(AcceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Thread serve = new Thread(() => Serve(client));
                serve.IsBackground = true;
                serve.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (Session session = new Session(_catalog))
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte status;
                    byte[] payload;
                    while ((payload = ReadMessage(stream, out type, out status)) != null)
                    {
                        TokenWriter w = new TokenWriter();
                        if ((status & 0x08) != 0)
                        {
                            session.Reset();
                        }
                        Handle(session, type, new TdsReader(payload), w);
                        WriteMessage(stream, w.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static void Handle(Session session, byte type, TdsReader r, TokenWriter w)
        {
            switch (type)
            {
                case 0x12:
                    PreLogin(w);
                    break;
                case 0x10:
                    Login(session, r, w);
                    break;
                case 0x01:
                    r.SkipAllHeaders();
                    session.ExecuteBatch(r.Unicode(r.Remaining / 2), w);
                    break;
                case 0x03:
                    Rpc(session, r, w);
                    break;
                case 0x0E:
                    r.SkipAllHeaders();
                    session.TransactionRequest(r.UShort(), w);
                    break;
                case 0x06:
                    w.Done(0xFD, 0x20, 0, 0);
                    break;
                default:
                    w.Error(0, "TDS message type " + type + " is not served");
                    w.Done(0xFD, 0x02, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// VERSION, ENCRYPTION = NOT_SUP, INSTOPT and MARS off.
        /// </summary>
        private static void PreLogin(TokenWriter w)
        {
            // Always answers that encryption is not supported, whatever the client asks for; SQL
            // Server can offer or require encryption.
            byte[][] options = { new byte[] { 1, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(tokens[i]);
                w.UShortBigEndian(offset);
                w.UShortBigEndian(options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
            {
                w.Bytes(option);
            }
        }

        private static void Login(Session session, TdsReader r, TokenWriter w)
        {
            // Only the database name is read from LOGIN7. User name and password are never checked
            // here, whereas SQL Server rejects a login whose credentials do not match.
            string database = r.StringAt(68);
            try
            {
                session.Login(database == "" ? "master" : database);
            }
            catch (StandInException e)
            {
                w.Error(e.Number, e.Message);
                w.Done(0xFD, 0x02, 0, 0);
                return;
            }
            w.EnvChange(1, session.Database, "master");
            w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);
            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SQL Server stand-in");
            ack.Bytes(new byte[] { 11, 0, 0, 1 });
            w.Token(0xAD, ack);
            w.Done(0xFD, 0, 0, 0);
        }

        private static void Rpc(Session session, TdsReader r, TokenWriter w)
        {
            r.SkipAllHeaders();
            int nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
            r.UShort();
            List<Parameter> parameters = new List<Parameter>();
            while (r.Remaining > 0)
            {
                string name = r.Unicode(r.Byte());
                byte status = r.Byte();
                Parameter parameter = r.TypedValue();
                parameter.Name = name.StartsWith("@") || name == "" ? name : "@" + name;
                parameter.Output = (status & 0x01) != 0;
                parameters.Add(parameter);
            }
            session.ExecuteRpc(procedure, parameters, w);
        }

        /// <summary>
        /// Reads the packets of one message; null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            status = 0;
            byte packetStatus;
            do
            {
                if (!ReadFully(stream, header, 8))
                {
                    return null;
                }
                if (message.Length == 0)
                {
                    type = header[0];
                    status = header[1];
                }
                packetStatus = header[1];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((packetStatus & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            // Packets are always cut at 4096 bytes, and the packet size the client asks for in
            // LOGIN7 is ignored. SQL Server settles a size with the client and reports it in an
            // ENVCHANGE token.
            const int size = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(size, payload.Length - offset);
                bool last = offset + n == payload.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            }
            while (offset < payload.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// An RPC parameter: its value and the TDS type it came as.
    /// </summary>
    public class Parameter
    {
        public string Name;
        public object Value;
        public bool Output;
        public byte Type;
        public int Length;
    }

    /// <summary>
    /// Reads little-endian TDS data from one message.
    /// </summary>
    public class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data)
        {
            _data = data;
        }

        public int Remaining
        {
            get { return _data.Length - _position; }
        }

        public byte Byte()
        {
            return _data[_position++];
        }

        public byte[] Bytes(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        public int UShort()
        {
            return Byte() | (Byte() << 8);
        }

        public int Int()
        {
            int value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }

        public string Unicode(int chars)
        {
            return Encoding.Unicode.GetString(Bytes(chars * 2));
        }

        /// <summary>
        /// A LOGIN7 string from its offset and length pair at the given position.
        /// </summary>
        public string StringAt(int position)
        {
            int offset = _data[position] | (_data[position + 1] << 8);
            int length = _data[position + 2] | (_data[position + 3] << 8);
            return Encoding.Unicode.GetString(_data, offset, length * 2);
        }

        public void SkipAllHeaders()
        {
            _position += BitConverter.ToInt32(_data, _position);
        }

        /// <summary>
        /// TYPE_INFO and value of an RPC parameter.
        /// </summary>
        public Parameter TypedValue()
        {
            Parameter p = new Parameter();
            p.Type = Byte();
            byte[] value;
            switch (p.Type)
            {
                case 0x30: case 0x32: value = Bytes(1); p.Length = 1; break;
                case 0x34: value = Bytes(2); p.Length = 2; break;
                case 0x38: case 0x3B: case 0x7A: case 0x3A: value = Bytes(4); p.Length = 4; break;
                case 0x7F: case 0x3E: case 0x3C: case 0x3D: value = Bytes(8); p.Length = 8; break;
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                    p.Length = Byte();
                    value = NullableBytes(Byte(), 0);
                    break;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    p.Length = Byte();
                    Byte();
                    int scale = Byte();
                    value = Bytes(Byte());
                    p.Value = value.Length == 0 ? null : (object)ToDecimal(value, scale);
                    return p;
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    p.Length = UShort();
                    if (p.Type == 0xA7 || p.Type == 0xAF || p.Type == 0xE7 || p.Type == 0xEF)
                    {
                        Bytes(5);
                    }
                    value = p.Length == 0xFFFF ? Plp() : NullableBytes(UShort(), 0xFFFF);
                    break;
                case 0x22: case 0x23: case 0x63:
                    p.Length = Int();
                    if (p.Type != 0x22)
                    {
                        Bytes(5);
                    }
                    value = NullableBytes(Int(), -1);
                    break;
                default:
                    // Parameter types not listed here, such as date, time or datetime2, are
                    // refused, while SQL Server accepts them.
                    throw new StandInException(0, "parameter type 0x" + p.Type.ToString("X2") + " is not served");
            }
            p.Value = value == null ? null : Decode(p.Type, value);
            return p;
        }

        private byte[] NullableBytes(int length, int nullLength)
        {
            return length == nullLength ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            long total = BitConverter.ToInt64(_data, _position);
            _position += 8;
            if (total == -1)
            {
                return null;
            }
            MemoryStream bytes = new MemoryStream();
            int chunk;
            while ((chunk = Int()) != 0)
            {
                bytes.Write(Bytes(chunk), 0, chunk);
            }
            return bytes.ToArray();
        }

        private static decimal ToDecimal(byte[] value, int scale)
        {
            byte[] magnitude = new byte[16];
            Array.Copy(value, 1, magnitude, 0, Math.Min(value.Length - 1, 12));
            return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                BitConverter.ToInt32(magnitude, 8), value[0] == 0, (byte)scale);
        }

        private static object Decode(byte type, byte[] v)
        {
            switch (type)
            {
                case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x26: case 0x68:
                    long number = 0;
                    for (int i = v.Length - 1; i >= 0; i--)
                    {
                        number = (number << 8) | v[i];
                    }
                    // Sign-extend the shorter signed widths; tinyint and bit stay unsigned.
                    int bits = 64 - v.Length * 8;
                    return v.Length == 1 ? number : (number << bits) >> bits;
                case 0x3B: case 0x3E: case 0x6D:
                    return v.Length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    long money = v.Length == 4 ? BitConverter.ToInt32(v, 0)
                        : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4);
                    return money / 10000m;
                case 0x3A: case 0x3D: case 0x6F:
                    DateTime epoch = new DateTime(1900, 1, 1);
                    return v.Length == 4
                        ? epoch.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                        : epoch.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
                case 0x24:
                    return new Guid(v);
                case 0xE7: case 0xEF: case 0x63:
                    return Encoding.Unicode.GetString(v);
                case 0xA7: case 0xAF: case 0x23:
                    return Encoding.Latin1.GetString(v);
                default:
                    return v;
            }
        }
    }

    /// <summary>
    /// The type a result column or return value goes back as.
    /// </summary>
    public struct ColumnType
    {
        public byte Type;
        public int Length;

        public ColumnType(byte type, int length)
        {
            Type = type;
            Length = length;
        }
    }

    /// <summary>
    /// Writes the tokens of one response.
    /// </summary>
    public class TokenWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public byte[] ToArray()
        {
            return _stream.ToArray();
        }

        public void Byte(int value)
        {
            _stream.WriteByte((byte)value);
        }

        public void Bytes(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void UShort(int value)
        {
            Byte(value);
            Byte(value >> 8);
        }

        public void UShortBigEndian(int value)
        {
            Byte(value >> 8);
            Byte(value);
        }

        public void Int(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void BVarChar(string text)
        {
            Byte(text.Length);
            Bytes(Encoding.Unicode.GetBytes(text));
        }

        public void Token(byte token, TokenWriter body)
        {
            Byte(token);
            UShort((int)body._stream.Length);
            Bytes(body.ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            TokenWriter body = new TokenWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            Token(0xE3, body);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            TokenWriter body = new TokenWriter();
            body.Byte(type);
            body.Byte(newValue.Length);
            body.Bytes(newValue);
            body.Byte(oldValue.Length);
            body.Bytes(oldValue);
            Token(0xE3, body);
        }

        public void Done(byte token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Error(int number, string message)
        {
            TokenWriter body = new TokenWriter();
            body.Int(number);
            body.Byte(1);
            body.Byte(16);
            body.UShort(message.Length);
            body.Bytes(Encoding.Unicode.GetBytes(message));
            body.BVarChar("StandIn");
            body.BVarChar("");
            body.Int(1);
            Token(0xAA, body);
        }

        public void ColumnMetadata(IList<string> names, IList<ColumnType> types)
        {
            Byte(0x81);
            UShort(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                Int(0);
                // Every column is declared nullable with user type 0, whatever the table defines;
                // SQL Server reports each column's real nullability.
                UShort(0x0001);
                TypeInfo(types[i]);
                BVarChar(names[i]);
            }
        }

        public void Row(object[] values, IList<ColumnType> types)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                Value(types[i], values[i]);
            }
        }

        public void ReturnStatus(int status)
        {
            Byte(0x79);
            Int(status);
        }

        public void ReturnValue(int ordinal, string name, ColumnType type, object value)
        {
            Byte(0xAC);
            UShort(ordinal);
            BVarChar(name);
            Byte(0x01);
            Int(0);
            UShort(0x0001);
            TypeInfo(type);
            Value(type, value);
        }

        private void TypeInfo(ColumnType type)
        {
            Byte(type.Type);
            if (type.Type == 0xE7 || type.Type == 0xA5)
            {
                UShort(type.Length);
                if (type.Type == 0xE7)
                {
                    Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
            }
            else
            {
                Byte(type.Length);
            }
        }

        /// <summary>
        /// INTN, FLTN, NVARCHAR or VARBINARY (PLP where the length is 0xFFFF); null as the type's NULL.
        /// </summary>
        private void Value(ColumnType type, object value)
        {
            if (type.Type == 0x26 || type.Type == 0x6D)
            {
                if (value == null)
                {
                    Byte(0);
                    return;
                }
                Byte(type.Length);
                byte[] bytes = type.Type == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(value))
                    : BitConverter.GetBytes(Convert.ToInt64(value));
                _stream.Write(bytes, 0, type.Length);
                return;
            }
            byte[] data = value == null ? null : type.Type == 0xE7 ? Encoding.Unicode.GetBytes((string)value) : (byte[])value;
            if (type.Length != 0xFFFF)
            {
                UShort(data == null ? 0xFFFF : data.Length);
                if (data != null)
                {
                    Bytes(data);
                }
                return;
            }
            Bytes(BitConverter.GetBytes(data == null ? -1L : data.Length));
            if (data != null)
            {
                if (data.Length > 0)
                {
                    Int(data.Length);
                    Bytes(data);
                }
                Int(0);
            }
        }
    }

    /// <summary>
    /// An error that goes back to the client as an ERROR token.
    /// </summary>
    public class StandInException : Exception
    {
        public StandInException(int number, string message)
            : base(message)
        {
            Number = number;
        }

        public int Number;
    }
}
