/*
 * Wraps a single TCP socket to the test server with awaitable connect, exact-length read and send
 * operations. Each kind of operation reuses its own SocketAsyncEventArgs and SocketAwaitable pair,
 * so the three never share completion state. The host is resolved once in the constructor, and the
 * first returned address is used for every connection. ConnectAsync makes a fresh socket only when
 * IsConnected reports that none is open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Puffin.AutoTest
{
    class Client
    {
        public Client(string name, string host, int port)
        {
            m_name = name;
            m_host = host;
            m_port = port;

            m_readArgs = new SocketAsyncEventArgs();
            m_readAwaitable = new SocketAwaitable(m_readArgs);
            m_writeArgs = new SocketAsyncEventArgs();
            m_writeAwaitable = new SocketAwaitable(m_writeArgs);
            m_connectArgs = new SocketAsyncEventArgs();
            m_connectAwaitable = new SocketAwaitable(m_connectArgs);

            m_ipAddress = Dns.GetHostAddresses(host)[0];
            m_remoteEP = new IPEndPoint(m_ipAddress, m_port);
        }

        public bool IsConnected()
        {
            if (m_workSocket == null)
            {
                return false;
            }

            // Poll reports readable both when data is waiting and when the peer has closed.
            // Readable with nothing available is taken as closed, so both that case and a null
            // socket give false.
            bool part1 = m_workSocket.Poll(1000, SelectMode.SelectRead);
            bool part2 = (m_workSocket.Available == 0);
            if (part1 && part2)
                return false;
            else
                return true;
        }

        public async Task ConnectAsync()
        {
            if (IsConnected())
                await Task.CompletedTask;
            else
            {
                // Each attempt creates a new socket using the address family of the resolved
                // address.
                m_workSocket = new Socket(m_ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_connectArgs.RemoteEndPoint = m_remoteEP;
                await m_workSocket.ConnectAsync(m_connectAwaitable);
            }
        }

        public async Task ReadAsync(byte[] buffer, int offset, int length)
        {
            m_readArgs.SetBuffer(buffer, offset, length);

            int bytesRead = 0;
            // A receive may deliver fewer bytes than asked. For length 32, a first receive of 20
            // moves the window to offset+20 with 12 bytes left, and the loop ends once the total
            // reaches 32.
            while (true)
            {
                await m_workSocket.ReceiveAsync(m_readAwaitable);
                bytesRead += m_readArgs.BytesTransferred;
                // A zero-byte receive means the peer closed, however much was read before.
                if (m_readArgs.BytesTransferred <= 0 || bytesRead == length)
                {
                    break;
                }
                m_readArgs.SetBuffer(buffer, offset + bytesRead, length - bytesRead);
            }
        }

        public async Task SendAsync(byte[] buffer, int offset, int length)
        {
            m_writeArgs.SetBuffer(buffer, offset, length);
            await m_workSocket.SendAsync(m_writeAwaitable);
        }

        public void Disconnect()
        {
            // Both directions are shut down before disconnecting; passing true to
            // Socket.Disconnect lets the socket be reused.
            m_workSocket.Shutdown(SocketShutdown.Both);
            m_workSocket.Disconnect(true);
        }

        string m_name;
        string m_host;
        int m_port;

        IPAddress m_ipAddress;
        IPEndPoint m_remoteEP;

        SocketAsyncEventArgs m_readArgs;
        SocketAwaitable m_readAwaitable;
        SocketAsyncEventArgs m_writeArgs;
        SocketAwaitable m_writeAwaitable;
        SocketAsyncEventArgs m_connectArgs;
        SocketAwaitable m_connectAwaitable;

        Socket m_workSocket = null;
    }
}
