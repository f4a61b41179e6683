// Stand-in for SQL Server (see Program.cs): the parts of the TDS 7.4 wire format that this
// project's clients (Mono's SqlClient, FreeTDS) use: packets, PRELOGIN, LOGIN7, typed values and
// the response tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal static class TdsPacket
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10,
            TransactionManager = 0x0E, PreLogin = 0x12;

        /// <summary>Reads one whole message; null when the client has gone.</summary>
        public static byte[] Read(Stream s, out byte type)
        {
            MemoryStream data = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(s, header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] payload = new byte[length - 8];
                if (!ReadExactly(s, payload, payload.Length)) return null;
                data.Write(payload, 0, payload.Length);
                // Only the end-of-message bit of the status byte is checked. The reset-connection
                // bit is ignored here, whereas SQL Server resets the session's state when a client
                // sets it.
                if ((header[1] & 0x01) != 0) return data.ToArray();
            }
        }

        private static bool ReadExactly(Stream s, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public static void Write(Stream s, byte type, byte[] data, int packetSize)
        {
            int chunk = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4 and 5 stay zero in every packet, while SQL Server writes the session's
                // SPID there.
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                s.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
            s.Flush();
        }

        /// <summary>Answers PRELOGIN: version 15.0, no encryption, no MARS.</summary>
        public static byte[] PreLoginResponse()
        {
            byte[] options = { 0, 1, 2, 3, 4 };
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.WriteByte(options[i]);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(values[i].Length >> 8)); ms.WriteByte((byte)values[i].Length);
                offset += values[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] v in values) ms.Write(v, 0, v.Length);
            return ms.ToArray();
        }
    }

    internal class Login7
    {
        public string HostName, UserName, Password, AppName, Database;
        public int PacketSize;
        public bool IntegratedSecurity;

        public Login7(byte[] d)
        {
            PacketSize = BitConverter.ToInt32(d, 8);
            IntegratedSecurity = (d[25] & 0x80) != 0;
            HostName = Field(d, 36);
            UserName = Field(d, 40);
            AppName = Field(d, 48);
            Database = Field(d, 68);
            int ib = BitConverter.ToUInt16(d, 44), cch = BitConverter.ToUInt16(d, 46);
            byte[] pw = new byte[cch * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = d[ib + i] ^ 0xA5;
                pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            Password = Encoding.Unicode.GetString(pw);
        }

        private static string Field(byte[] d, int at)
        {
            return Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        }
    }

    internal enum TdsKind { Int, Bit, Float, DateTime, Decimal, Guid, NVarChar, VarChar, VarBinary }

    /// <summary>The type of a result column, a parameter or a return value.</summary>
    internal class TdsType
    {
        public TdsKind Kind;
        public int Length;
        public byte Precision = 38, Scale;

        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public bool IsLong
        {
            get { return Length == 0xFFFF; }
        }

        /// <summary>The TDS type of a PostgreSQL value's .NET type.</summary>
        public static TdsType For(Type t)
        {
            if (t == typeof(byte) || t == typeof(short)) return new TdsType { Kind = TdsKind.Int, Length = 2 };
            if (t == typeof(int)) return new TdsType { Kind = TdsKind.Int, Length = 4 };
            if (t == typeof(long)) return new TdsType { Kind = TdsKind.Int, Length = 8 };
            if (t == typeof(bool)) return new TdsType { Kind = TdsKind.Bit, Length = 1 };
            if (t == typeof(double) || t == typeof(float)) return new TdsType { Kind = TdsKind.Float, Length = 8 };
            if (t == typeof(DateTime)) return new TdsType { Kind = TdsKind.DateTime, Length = 8 };
            // Every decimal is described as precision 38, scale 6, whatever the source value
            // holds, so WriteValue rounds it to six places. SQL Server describes the column's own
            // precision and scale.
            if (t == typeof(decimal)) return new TdsType { Kind = TdsKind.Decimal, Length = 17, Scale = 6 };
            if (t == typeof(Guid)) return new TdsType { Kind = TdsKind.Guid, Length = 16 };
            if (t == typeof(byte[])) return new TdsType { Kind = TdsKind.VarBinary, Length = 8000 };
            // Any other .NET type falls back to an nvarchar of 8000 bytes sent as text, where SQL
            // Server would report the column's real type.
            return new TdsType { Kind = TdsKind.NVarChar, Length = 8000 };
        }

        /// <summary>Reads a TYPE_INFO and the value that follows it (RPC parameters).</summary>
        public static object ReadTypeAndValue(BinaryReader r, out TdsType type)
        {
            byte t = r.ReadByte();
            type = new TdsType();
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    type.Kind = t == 0x26 ? TdsKind.Int : t == 0x68 ? TdsKind.Bit : t == 0x6D ? TdsKind.Float : t == 0x6F ? TdsKind.DateTime : TdsKind.Guid;
                    type.Length = r.ReadByte();
                    return ReadFixed(r, type.Kind, r.ReadByte());
                case 0x6A: case 0x6C:
                    type.Kind = TdsKind.Decimal;
                    type.Length = r.ReadByte(); type.Precision = r.ReadByte(); type.Scale = r.ReadByte();
                    return ReadDecimal(r, r.ReadByte(), type.Scale);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    type.Kind = t == 0xE7 || t == 0xEF ? TdsKind.NVarChar : TdsKind.VarChar;
                    type.Length = r.ReadUInt16();
                    r.ReadBytes(5);
                    byte[] text = ReadVarBytes(r, type.IsLong);
                    if (text == null) return null;
                    return type.Kind == TdsKind.NVarChar ? Encoding.Unicode.GetString(text) : Encoding.Latin1.GetString(text);
                case 0xA5: case 0xAD:
                    type.Kind = TdsKind.VarBinary;
                    type.Length = r.ReadUInt16();
                    return ReadVarBytes(r, type.IsLong);
                case 0x62:
                    r.ReadInt32();
                    return ReadVariant(r, type);
                default:
                    throw new NotSupportedException("The stand-in does not support parameters of TDS type 0x" + t.ToString("X2") + ".");
            }
        }

        private static object ReadFixed(BinaryReader r, TdsKind kind, int len)
        {
            if (len == 0) return null;
            switch (kind)
            {
                case TdsKind.Int:
                    return len == 1 ? (object)(short)r.ReadByte() : len == 2 ? r.ReadInt16() : len == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                case TdsKind.Bit:
                    return r.ReadByte() != 0;
                case TdsKind.Float:
                    return len == 4 ? r.ReadSingle() : r.ReadDouble();
                case TdsKind.DateTime:
                    if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                    int days = r.ReadInt32();
                    uint ticks = r.ReadUInt32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
                default:
                    return new Guid(r.ReadBytes(16));
            }
        }

        private static object ReadDecimal(BinaryReader r, int len, int scale)
        {
            if (len == 0) return null;
            bool positive = r.ReadByte() == 1;
            byte[] mag = r.ReadBytes(len - 1);
            decimal value = 0;
            for (int i = mag.Length - 1; i >= 0; i--) value = value * 256 + mag[i];
            for (int i = 0; i < scale; i++) value /= 10;
            return positive ? value : -value;
        }

        private static byte[] ReadVarBytes(BinaryReader r, bool plp)
        {
            if (!plp)
            {
                ushort len = r.ReadUInt16();
                return len == 0xFFFF ? null : r.ReadBytes(len);
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream ms = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
            {
                ms.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            }
            return ms.ToArray();
        }

        private static object ReadVariant(BinaryReader r, TdsType type)
        {
            int len = r.ReadInt32();
            type.Kind = TdsKind.NVarChar;
            type.Length = 8000;
            if (len == 0) return null;
            byte baseType = r.ReadByte();
            byte propLen = r.ReadByte();
            byte[] props = r.ReadBytes(propLen);
            int dataLen = len - 2 - propLen;
            switch (baseType)
            {
                case 0x30: return (short)r.ReadByte();
                case 0x34: return r.ReadInt16();
                case 0x38: return r.ReadInt32();
                case 0x7F: return r.ReadInt64();
                case 0x32: return r.ReadByte() != 0;
                case 0x3E: return r.ReadDouble();
                case 0x3B: return r.ReadSingle();
                case 0x3D: return ReadFixed(r, TdsKind.DateTime, 8);
                case 0x24: return new Guid(r.ReadBytes(16));
                case 0x6A: case 0x6C: return ReadDecimal(r, dataLen, props[1]);
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(r.ReadBytes(dataLen));
                case 0xA7: case 0xAF: return Encoding.Latin1.GetString(r.ReadBytes(dataLen));
                case 0xA5: case 0xAD: return r.ReadBytes(dataLen);
                default:
                    throw new NotSupportedException("The stand-in does not support sql_variant values of base type 0x" + baseType.ToString("X2") + ".");
            }
        }

        public void WriteTypeInfo(TdsWriter w)
        {
            switch (Kind)
            {
                case TdsKind.Int: w.Byte(0x26); w.Byte((byte)Length); break;
                case TdsKind.Bit: w.Byte(0x68); w.Byte(1); break;
                case TdsKind.Float: w.Byte(0x6D); w.Byte(8); break;
                case TdsKind.DateTime: w.Byte(0x6F); w.Byte(8); break;
                case TdsKind.Guid: w.Byte(0x24); w.Byte(16); break;
                case TdsKind.Decimal: w.Byte(0x6C); w.Byte(17); w.Byte(Precision); w.Byte(Scale); break;
                case TdsKind.VarBinary: w.Byte(0xA5); w.UShort((ushort)Length); break;
                // Every text column and parameter carries this one fixed collation, unlike SQL
                // Server, which sends each column's own collation.
                default: w.Byte(0xE7); w.UShort((ushort)Length); w.Bytes(Collation); break;
            }
        }

        public void WriteValue(TdsWriter w, object v)
        {
            if (v == null || v is DBNull)
            {
                if (Kind == TdsKind.NVarChar || Kind == TdsKind.VarChar || Kind == TdsKind.VarBinary)
                {
                    if (IsLong) w.ULong(ulong.MaxValue); else w.UShort(0xFFFF);
                }
                else
                {
                    w.Byte(0);
                }
                return;
            }
            switch (Kind)
            {
                case TdsKind.Int:
                    w.Byte((byte)Length);
                    long n = Convert.ToInt64(v);
                    if (Length == 2) w.Bytes(BitConverter.GetBytes((short)n));
                    else if (Length == 4) w.Bytes(BitConverter.GetBytes((int)n));
                    else if (Length == 1) w.Byte((byte)n);
                    else w.Bytes(BitConverter.GetBytes(n));
                    break;
                case TdsKind.Bit:
                    w.Byte(1); w.Byte((byte)(Convert.ToBoolean(v) ? 1 : 0));
                    break;
                case TdsKind.Float:
                    w.Byte(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                    break;
                case TdsKind.DateTime:
                    DateTime d = Convert.ToDateTime(v);
                    w.Byte(8);
                    w.Bytes(BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days));
                    w.Bytes(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                case TdsKind.Guid:
                    w.Byte(16); w.Bytes(((Guid)v).ToByteArray());
                    break;
                case TdsKind.Decimal:
                    decimal m = Math.Round(Convert.ToDecimal(v), Scale);
                    w.Byte(17); w.Byte((byte)(m < 0 ? 0 : 1));
                    decimal mag = Math.Abs(m);
                    for (int i = 0; i < Scale; i++) mag *= 10;
                    byte[] bytes = new byte[16];
                    for (int i = 0; i < 16 && mag > 0; i++) { bytes[i] = (byte)(mag % 256); mag = Math.Floor(mag / 256); }
                    w.Bytes(bytes);
                    break;
                default:
                    byte[] data = v is byte[] b ? b : (Kind == TdsKind.VarChar ? Encoding.Latin1 : Encoding.Unicode).GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    if (IsLong)
                    {
                        w.ULong((ulong)data.Length);
                        if (data.Length > 0) { w.UInt((uint)data.Length); w.Bytes(data); }
                        w.UInt(0);
                    }
                    else
                    {
                        w.UShort((ushort)data.Length); w.Bytes(data);
                    }
                    break;
            }
        }
    }

    /// <summary>Builds the tokens of one response message.</summary>
    internal class TdsWriter
    {
        private readonly MemoryStream _ms = new MemoryStream();
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

        public void Byte(byte b) { _ms.WriteByte(b); }
        public void Bytes(byte[] b) { _ms.Write(b, 0, b.Length); }
        public void UShort(ushort v) { Bytes(BitConverter.GetBytes(v)); }
        public void UInt(uint v) { Bytes(BitConverter.GetBytes(v)); }
        public void ULong(ulong v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void USVarChar(string s) { UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return _ms.ToArray(); }
        public long Length { get { return _ms.Length; } }

        /// <summary>A token with a two-byte length before its body.</summary>
        private void Sized(byte token, Action<TdsWriter> body)
        {
            TdsWriter inner = new TdsWriter();
            body(inner);
            byte[] b = inner.ToArray();
            Byte(token); UShort((ushort)b.Length); Bytes(b);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            Sized(0xE3, w => { w.Byte(type); w.Byte((byte)newValue.Length); w.Bytes(newValue); w.Byte((byte)oldValue.Length); w.Bytes(oldValue); });
        }

        public void LoginAck()
        {
            Sized(0xAD, w => { w.Byte(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 }); w.BVarChar("Microsoft SQL Server"); w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 }); });
        }

        public void Message(bool error, int number, byte cls, string text)
        {
            Sized((byte)(error ? 0xAA : 0xAB), w =>
            {
                w.UInt((uint)number); w.Byte(1); w.Byte(cls); w.USVarChar(text.Length > 4000 ? text.Substring(0, 4000) : text);
                // The server name is always localhost, the procedure name is empty and the line
                // number is 1. SQL Server reports its own name and the line that raised the
                // message.
                w.BVarChar("localhost"); w.BVarChar(""); w.UInt(1);
            });
        }

        public void DoneToken(byte token, ushort status, long rows)
        {
            // The current-command field is fixed at 0xC1 for every statement, whereas SQL Server
            // sends the command that actually finished.
            Byte(token); UShort(status); UShort(0xC1); ULong((ulong)rows);
        }

        public void ColMetadata(IList<string> names, IList<TdsType> types)
        {
            Byte(0x81); UShort((ushort)names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                // Every column is sent with user type 0 and the same flags, so each one is
                // declared nullable whatever the source column allows.
                UInt(0); UShort(0x0009);
                types[i].WriteTypeInfo(this);
                BVarChar(names[i]);
            }
        }

        public void Row(IList<TdsType> types, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < types.Count; i++) types[i].WriteValue(this, values[i]);
        }

        public void ReturnStatus(int status)
        {
            Byte(0x79); UInt((uint)status);
        }

        public void ReturnValue(int ordinal, string name, TdsType type, object value)
        {
            Byte(0xAC); UShort((ushort)ordinal); BVarChar(name); Byte(0x01); UInt(0); UShort(0x0009);
            type.WriteTypeInfo(this);
            type.WriteValue(this, value);
        }
    }
}
