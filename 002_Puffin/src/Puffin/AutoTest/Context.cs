/*
 * Drives the protocol loop and the shared I/O for one Client. Start runs the current State's
 * Handle repeatedly on a thread-pool task, and each state swaps in its successor through
 * SetNextState. Sends from that loop and from loading notifications both go through one semaphore,
 * so whole packages are written one at a time. RPC handlers are kept in a name map that the states
 * look up for each request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    class Context: IContext
    {
        public Context(Client client)
        {
            m_rpcMap = new Dictionary<string, Func<JObject, RPCResult, Task<RPCResult>>>();

            m_client = client;
            m_currentState = new ReadingHeaderState();
        }

        public void Start()
        {
            // An exception thrown from any state ends this loop, and nothing here restarts it.
            Task.Run(async () =>
            {
                while (true)
                {
                    await m_currentState.Handle(this);
                }
            });
        }

        public async Task NotifyLoadingStatus(bool loading, int progress)
        {
            // Only a change in the loading flag sends a notification; a progress change alone just
            // updates the stored values. Starting from false, (true, 10) then (true, 40) sends
            // once.
            if (loading != m_loading)
            {
                JObject message = new JObject();
                message["loading"] = loading;
                message["loadingProgress"] = progress;
                await notify("updateLoadingProgress", message);
            }

            m_loading = loading;
            m_loadingProgress = progress;
        }

        async Task notify(string eventType, JObject message)
        {
            NotifyEventRequest request = new NotifyEventRequest("updateLoadingProgress");
            request.SetMessage(message);
            DebugProtocolPackage package = request.CreatePackage();
            byte[] buffer = package.Pack();
            await SocketSend(buffer, buffer.Length);
        }

        public void SetNextState(State state)
        {
            m_currentState = state;
        }

        public async Task SocketRead(byte[] buffer, int length)
        {
            await m_client.ReadAsync(buffer, 0, length);
        }

        public async Task SocketSend(byte[] buffer, int length)
        {
            // The semaphore also keeps the Client's shared write event args from being used by two
            // sends at once.
            await semaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                await m_client.SendAsync(buffer, 0, length);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        public void RegisterRPC(string name, Func<JObject, RPCResult, Task<RPCResult>> method)
        {
            // Dictionary.Add throws if the name is already registered.
            m_rpcMap.Add(name, method);
        }

        public Func<JObject, RPCResult, Task<RPCResult>> GetRPCMethod(string name)
        {
            if (name != null && m_rpcMap.ContainsKey(name))
                return m_rpcMap[name];
            return null;
        }

        State m_currentState = null;
        Client m_client = null;
        bool m_loading = false;
        int m_loadingProgress = 0;

        readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        Dictionary<string, Func<JObject, RPCResult, Task<RPCResult>>> m_rpcMap = null;
    }
}
