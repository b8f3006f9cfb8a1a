/*
 * Exposes to React Native JavaScript a native module that connects this app to a test server over
 * TCP and answers the server's RPC requests. On first use, connect builds one Client, Context and
 * RPC set, registers the RPC handlers by name, and then connects. start launches the Context's
 * read loop. updateLoadingProgress pushes loading changes to the server and records them for the
 * getLoadingStatus RPC. All calls share the three objects, so start and updateLoadingProgress rely
 * on connect having run first.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;

namespace Puffin.AutoTest
{
    public class AutoTestClient : ReactContextNativeModuleBase
    {
        public AutoTestClient(ReactContext reactContext) : base(reactContext)
        {
        }

        public override string Name
        {
            get
            {
                return "AutoTestClient";
            }
        }

        [ReactMethod]
        public async void connect(JObject config, IPromise promise)
        {
            if (config["url"] == null)
            {
                promise.Reject(new ArgumentNullException("The parameters `url` should be in the config"));
                return;
            }

            // The executable's product version is passed as the Client's first constructor
            // argument.
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;

            if (_client == null || _context == null)
            {
                // A missing port casts to a null string, which Convert.ToInt32 turns into 0.
                _client = new Client(version, (string)config["url"], Convert.ToInt32((string)config["port"]));
                _context = new Context(_client);
                _rpc = new RPC();

                // Each name is matched against the method field of incoming requests. Registration
                // happens only when the objects are first built, since adding the same name twice
                // throws.
                _context.RegisterRPC("echo", _rpc.EchoRPC);
                _context.RegisterRPC("dumpVirtualTree", _rpc.DumpVirtualTreeRPC);

                _context.RegisterRPC("getServerInfo", _rpc.GetServerInfoRPC);
                _context.RegisterRPC("getPuffinDeviceId", _rpc.GetPuffinDeviceIdRPC);

                _context.RegisterRPC("getLoadingStatus", _rpc.GetLoadingStatus);
            }

            // Outside the block above, so a call after a failed attempt connects again.
            try
            {
                await _client.ConnectAsync();
            }
            catch (SocketException e)
            {
                promise.Reject(e);
                return;
            }

            promise.Resolve(true);
        }

        [ReactMethod]
        public void start()
        {
            _context.Start();
        }

        [ReactMethod]
        public async void updateLoadingProgress(JObject config, IPromise promise)
        {
            bool loading = (bool)config["loading"];
            int loadingProgress = (int)config["progress"];

            await _context.NotifyLoadingStatus(loading, loadingProgress);
            _rpc.SetLoadingStatus(loading, loadingProgress);

            promise.Resolve(true);
        }

        Client _client = null;
        Context _context = null;
        RPC _rpc = null;
    }
}
