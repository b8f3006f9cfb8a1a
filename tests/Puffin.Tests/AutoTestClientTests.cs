/*
 * Plays the server side of the debug protocol on a loopback TcpListener, talking to AutoTestClient
 * and Client. Each message is a DebugProtocolHeader of DebugProtocolHeader.Size() bytes, then a
 * JSON body of header.length bytes. The first test connects and starts the client. It then checks
 * the client's answers to an echo request and an unknown method, the notify it pushes on
 * updateLoadingProgress, and the status it reports back. The other tests check reconnecting by
 * host name after a refused attempt, and that a read ends when the peer closes early.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Puffin.AutoTest;
using ReactNative.Bridge;
using Xunit;

namespace Puffin.Tests
{
    public class AutoTestClientTests
    {
        static void Send(Stream stream, JObject request)
        {
            DebugProtocolPackage package = DebugProtocolPackage.CreateEmpty();
            package.SetMessage(request.ToString());
            byte[] bytes = package.Pack();
            stream.Write(bytes, 0, bytes.Length);
        }

        static byte[] ReadExactly(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            // Stream.Read may return fewer bytes than asked, so this keeps reading until all
            // length bytes have arrived.
            for (int read = 0; read < length;)
                read += stream.Read(buffer, read, length - read);
            return buffer;
        }

        static JObject Receive(Stream stream)
        {
            // The header comes first and tells how long the body is, so the body read can be sized
            // exactly.
            DebugProtocolHeader header = new DebugProtocolHeader().Unpack(ReadExactly(stream, DebugProtocolHeader.Size()));
            return DebugProtocolPackage.Create(header, ReadExactly(stream, header.length)).Json();
        }

        [Fact]
        public async Task AnswersTheServersRequestsAndReportsLoadingProgress()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var client = new AutoTestClient(new ReactContext());

            var connected = new TestPromise();
            // The connect is made before AcceptTcpClientAsync. The listener's backlog holds the
            // pending connection until it is accepted.
            client.connect(new JObject { ["url"] = "127.0.0.1", ["port"] = port }, connected);
            Task<TcpClient> accepted = server.AcceptTcpClientAsync();
            // Waits at most 10 s: if the delay wins, the test fails instead of hanging.
            Assert.Same(accepted, await Task.WhenAny(accepted, Task.Delay(10000)));
            using (TcpClient connection = await accepted)
            {
                NetworkStream stream = connection.GetStream();
                // Makes a blocked Read throw after 10 s instead of waiting forever for a reply.
                stream.ReadTimeout = 10000;
                Assert.Equal(true, connected.Result);
                client.start();

                var parameters = new JObject { ["text"] = "hello" };
                Send(stream, new JObject { ["uid"] = "1", ["method"] = "echo", ["parameters"] = parameters });
                JObject echo = Receive(stream);
                Assert.Equal("1", (string)echo["uid"]);
                Assert.True((bool)echo["success"]);
                // DeepEquals compares the JSON structure, so the echoed result must match the
                // parameters exactly.
                Assert.True(JToken.DeepEquals(parameters, echo["result"]));

                Send(stream, new JObject { ["uid"] = "2", ["method"] = "noSuchMethod", ["parameters"] = new JObject() });
                JObject unknown = Receive(stream);
                Assert.False((bool)unknown["success"]);
                Assert.Contains("noSuchMethod", (string)unknown["error"]);

                var updated = new TestPromise();
                client.updateLoadingProgress(new JObject { ["loading"] = true, ["progress"] = 40 }, updated);
                JObject notify = Receive(stream);
                Assert.Equal(true, updated.Result);
                Assert.Equal("notify", (string)notify["method"]);
                Assert.Equal("updateLoadingProgress", (string)notify["parameters"]["type"]);
                // The "progress" field sent in is reported as "loadingProgress": {loading: true,
                // progress: 40} becomes {loading: true, loadingProgress: 40}.
                Assert.True(JToken.DeepEquals(new JObject { ["loading"] = true, ["loadingProgress"] = 40 }, notify["parameters"]["message"]));

                Send(stream, new JObject { ["uid"] = "3", ["method"] = "getLoadingStatus", ["parameters"] = new JObject() });
                JObject status = Receive(stream);
                Assert.True((bool)status["result"]["loading"]);
                // The status answer must carry the values from the last updateLoadingProgress
                // call.
                Assert.Equal(40, (int)status["result"]["loadingProgress"]);
            }
            server.Stop();
        }

        [Fact]
        public async Task ConnectsByHostNameAgainAfterAFailedAttempt()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // Stopping the listener leaves a port where nothing listens, so the first connect is
            // refused.
            server.Stop();
            var client = new AutoTestClient(new ReactContext());
            var config = new JObject { ["url"] = "localhost", ["port"] = port };

            var refused = new TestPromise();
            client.connect(config, refused);
            Assert.IsType<SocketException>(refused.Error);

            // Listens again on the same port, so the second connect with the same "localhost"
            // config can succeed.
            server = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            var connected = new TestPromise();
            client.connect(config, connected);
            Task<TcpClient> accepted = server.AcceptTcpClientAsync();
            Assert.Same(accepted, await Task.WhenAny(accepted, Task.Delay(10000)));
            Assert.Equal(true, connected.Result);
            (await accepted).Close();
            server.Stop();
        }

        [Fact]
        public async Task EndsAReadWhenThePeerClosesPartWayThrough()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var client = new Client("test", "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            await client.ConnectAsync();
            using (TcpClient connection = await server.AcceptTcpClientAsync())
                connection.GetStream().Write(new byte[2], 0, 2);
            Task read = client.ReadAsync(new byte[8], 0, 8);
            // Eight bytes are asked for but only two ever come. The test passes once the read task
            // finishes in any state, with a result or an exception, within 10 s.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
            server.Stop();
        }
    }
}
