using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    /// <summary>
    /// What a State sees of the connection while it handles its part of a package.
    /// </summary>
    interface IContext
    {
        void SetNextState(State state);

        Task SocketRead(byte[] buffer, int length);

        Task SocketSend(byte[] buffer, int length);

        Func<JObject, RPCResult, Task<RPCResult>> GetRPCMethod(string name);
    }
}
