/*
 * Fixed 32-byte frame header: a 2-byte version, a 4-byte body length, a 4-byte message length, 20
 * reserved bytes and a 2-byte checksum, all in BitConverter's machine byte order. Unpack and Pack
 * mirror each other field by field.
 */
using System;
using System.Collections.Generic;

namespace Puffin.AutoTest
{
    public class DebugProtocolHeader
    {
        public short version;
        public int length;
        public int messageLength;
        public byte[] reserve = new byte[20];
        public short checksum;

        public DebugProtocolHeader Unpack(byte[] raw)
        {
            // The offsets are version 0, length 2, messageLength 6, reserve 10 through 29 and
            // checksum 30, so raw must hold at least 32 bytes.
            version = BitConverter.ToInt16(raw, 0);
            length = BitConverter.ToInt32(raw, 2);
            messageLength = BitConverter.ToInt32(raw, 6);
            Array.Copy(raw, 10, reserve, 0, 20);
            checksum = BitConverter.ToInt16(raw, 30);

            return this;
        }

        public byte[] Pack()
        {
            List<byte> data = new List<byte>();

            data.AddRange(BitConverter.GetBytes(version));
            data.AddRange(BitConverter.GetBytes(length));
            data.AddRange(BitConverter.GetBytes(messageLength));
            data.AddRange(reserve);
            data.AddRange(BitConverter.GetBytes(checksum));

            return data.ToArray();
        }

        public static int Size()
        {
            return sizeof(short) + sizeof(int) + sizeof(int) + 20 + sizeof(short);
        }
    }
}
