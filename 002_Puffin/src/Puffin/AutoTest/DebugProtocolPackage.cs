/*
 * One protocol frame: a header, a UTF-8 JSON message and optional trailing binary data. Create
 * splits a received body into message and data using the header's lengths. Pack instead recomputes
 * those lengths from the current content, then writes header, message and data in that order.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    public class DebugProtocolPackage
    {
        public static DebugProtocolPackage CreateEmpty()
        {
            DebugProtocolPackage package = new DebugProtocolPackage();
            package.m_header = new DebugProtocolHeader();
            package.m_data = new byte[0];

            return package;
        }

        public static DebugProtocolPackage Create(DebugProtocolHeader header, byte[] raw)
        {
            // raw is the body only, without the header, and both lengths must fit inside it.
            if (header.messageLength < 0 || header.messageLength > raw.Length || header.length > raw.Length)
            {
                throw new ArgumentException("The package header does not match the package content");
            }

            DebugProtocolPackage package = new DebugProtocolPackage();
            package.m_header = header;
            package.m_message = System.Text.Encoding.UTF8.GetString(raw, 0, header.messageLength);

            // For example, length 50 and messageLength 40 leave 10 data bytes, copied from offset
            // 40.
            int length = header.length - header.messageLength;
            if (length > 0)
            {
                package.m_data = new byte[length];
                Array.Copy(raw, header.messageLength, package.m_data, 0, length);
            }
            else
            {
                package.m_data = new byte[0];
            }

            return package;
        }

        public void SetMessage(string message)
        {
            m_message = message;
        }

        public void SetData(byte[] data)
        {
            m_data = data;
        }

        public byte[] Pack()
        {
            List<byte> raw = new List<byte>();

            byte[] messageBytes = Encoding.UTF8.GetBytes(m_message);

            // Lengths set before Pack are overwritten, so callers only need SetMessage and
            // SetData. m_message must be set first, because UTF-8 GetBytes throws on null.
            m_header.messageLength = messageBytes.Length;
            m_header.length = m_header.messageLength + m_data.Length;
            raw.AddRange(m_header.Pack());
            raw.AddRange(messageBytes);
            raw.AddRange(m_data);

            return raw.ToArray();
        }

        public JObject Json()
        {
            return JObject.Parse(m_message);
        }

        public DebugProtocolHeader m_header = null;
        public string m_message = null;
        public byte[] m_data = null;
    }
}
