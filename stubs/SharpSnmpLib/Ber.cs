// Stand-in (not part of the program): BER encoding and decoding of SNMP v1/v2c messages for the
// Lextm.SharpSnmpLib stand-in.
using System;
using System.Collections.Generic;
using System.IO;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// A decoded SNMP message: request id, error status and index, and the variable bindings.
    /// </summary>
    internal sealed class SnmpPdu
    {
        internal byte Type;
        internal int RequestId;
        internal int ErrorStatus;
        internal int ErrorIndex;
        internal List<Variable> Variables = new List<Variable>();
    }

    internal static class Ber
    {
        internal const byte IntegerTag = 0x02;
        internal const byte OctetStringTag = 0x04;
        internal const byte NullTag = 0x05;
        internal const byte OidTag = 0x06;
        internal const byte SequenceTag = 0x30;
        internal const byte IpAddressTag = 0x40;
        internal const byte Counter32Tag = 0x41;
        internal const byte Gauge32Tag = 0x42;
        internal const byte TimeTicksTag = 0x43;
        internal const byte Counter64Tag = 0x46;
        internal const byte NoSuchObjectTag = 0x80;
        internal const byte NoSuchInstanceTag = 0x81;
        internal const byte EndOfMibViewTag = 0x82;
        internal const byte GetRequestTag = 0xA0;
        internal const byte GetNextRequestTag = 0xA1;
        internal const byte ResponseTag = 0xA2;

        internal static byte[] Tlv(byte tag, byte[] content)
        {
            var buffer = new List<byte>(content.Length + 6) { tag };
            if (content.Length < 0x80)
            {
                buffer.Add((byte)content.Length);
            }
            else
            {
                var length = new List<byte>();
                for (int n = content.Length; n > 0; n >>= 8)
                {
                    length.Insert(0, (byte)(n & 0xFF));
                }
                buffer.Add((byte)(0x80 | length.Count));
                buffer.AddRange(length);
            }
            buffer.AddRange(content);
            return buffer.ToArray();
        }

        internal static byte[] Integer(int value)
        {
            var content = new List<byte>(BitConverter.GetBytes(value));
            if (BitConverter.IsLittleEndian)
            {
                content.Reverse();
            }
            // Drops leading bytes that only repeat the sign.
            while (content.Count > 1 &&
                   ((content[0] == 0x00 && (content[1] & 0x80) == 0) || (content[0] == 0xFF && (content[1] & 0x80) != 0)))
            {
                content.RemoveAt(0);
            }
            return Tlv(IntegerTag, content.ToArray());
        }

        internal static void AppendBase128(List<byte> buffer, uint value)
        {
            var groups = new List<byte> { (byte)(value & 0x7F) };
            for (value >>= 7; value > 0; value >>= 7)
            {
                groups.Insert(0, (byte)(0x80 | (value & 0x7F)));
            }
            buffer.AddRange(groups);
        }

        /// <summary>
        /// Builds a v1/v2c message: SEQUENCE { version, community, PDU { id, 0, 0, bindings } }.
        /// </summary>
        internal static byte[] EncodeRequest(VersionCode version, OctetString community, byte pduType, int requestId, IEnumerable<Variable> variables)
        {
            var bindings = new List<byte>();
            foreach (Variable variable in variables)
            {
                var pair = new List<byte>(variable.Id.ToBytes());
                pair.AddRange(variable.Data.ToBytes());
                bindings.AddRange(Tlv(SequenceTag, pair.ToArray()));
            }
            var pdu = new List<byte>();
            pdu.AddRange(Integer(requestId));
            pdu.AddRange(Integer(0));
            pdu.AddRange(Integer(0));
            pdu.AddRange(Tlv(SequenceTag, bindings.ToArray()));

            var message = new List<byte>();
            message.AddRange(Integer((int)version));
            message.AddRange(community.ToBytes());
            message.AddRange(Tlv(pduType, pdu.ToArray()));
            return Tlv(SequenceTag, message.ToArray());
        }

        /// <summary>
        /// Decodes a message received from an agent; throws SnmpException when it is malformed.
        /// </summary>
        internal static SnmpPdu DecodeMessage(byte[] data, int length)
        {
            try
            {
                int position = 0;
                byte[] message = Read(data, length, ref position, out byte tag);
                Expect(tag, SequenceTag);
                position = 0;
                Read(message, message.Length, ref position, out tag);          // version
                Read(message, message.Length, ref position, out tag);          // community
                byte[] pduContent = Read(message, message.Length, ref position, out byte pduType);

                var pdu = new SnmpPdu { Type = pduType };
                position = 0;
                pdu.RequestId = (int)ToLong(Read(pduContent, pduContent.Length, ref position, out tag));
                pdu.ErrorStatus = (int)ToLong(Read(pduContent, pduContent.Length, ref position, out tag));
                pdu.ErrorIndex = (int)ToLong(Read(pduContent, pduContent.Length, ref position, out tag));
                byte[] bindings = Read(pduContent, pduContent.Length, ref position, out tag);
                Expect(tag, SequenceTag);

                position = 0;
                while (position < bindings.Length)
                {
                    byte[] pair = Read(bindings, bindings.Length, ref position, out tag);
                    Expect(tag, SequenceTag);
                    int inner = 0;
                    byte[] oid = Read(pair, pair.Length, ref inner, out tag);
                    Expect(tag, OidTag);
                    byte[] value = Read(pair, pair.Length, ref inner, out byte valueTag);
                    pdu.Variables.Add(new Variable(ObjectIdentifier.Decode(oid), DecodeValue(valueTag, value)));
                }
                return pdu;
            }
            catch (SnmpException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SnmpException("malformed SNMP message: " + e.Message);
            }
        }

        private static ISnmpData DecodeValue(byte tag, byte[] content)
        {
            switch (tag)
            {
                case OctetStringTag:
                    return new OctetString(content);
                case OidTag:
                    return ObjectIdentifier.Decode(content);
                case IntegerTag:
                case Counter32Tag:
                case Gauge32Tag:
                case TimeTicksTag:
                case Counter64Tag:
                    return new NumberData(tag, content);
                case NullTag:
                case NoSuchObjectTag:
                case NoSuchInstanceTag:
                case EndOfMibViewTag:
                    return new MarkerData(tag);
                default:
                    return new RawData(tag, content);
            }
        }

        private static void Expect(byte tag, byte expected)
        {
            if (tag != expected)
            {
                throw new SnmpException(string.Format("unexpected tag 0x{0:X2}", tag));
            }
        }

        private static long ToLong(byte[] content)
        {
            long value = (content.Length > 0 && (content[0] & 0x80) != 0) ? -1 : 0;
            foreach (byte b in content)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        private static byte[] Read(byte[] data, int limit, ref int position, out byte tag)
        {
            if (position + 2 > limit)
            {
                throw new InvalidDataException("truncated");
            }
            tag = data[position++];
            int length = data[position++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[position++];
                }
            }
            if (length < 0 || position + length > limit)
            {
                throw new InvalidDataException("truncated");
            }
            byte[] content = new byte[length];
            Array.Copy(data, position, content, 0, length);
            position += length;
            return content;
        }
    }
}
