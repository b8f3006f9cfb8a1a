/*
 * Implements the read side of the protocol as three states that Context's loop cycles through.
 * ReadingHeaderState reads and checks the 32-byte header, and ReadingMessageState reads exactly
 * the body length that header gives. HandleRPCRequestState runs the named RPC, sends the reply
 * frame and returns to reading a header. Each state hands the data it produced to the next one
 * through that state's constructor.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    abstract class State
    {
        public virtual async Task Handle(IContext context)
        {
            await Task.CompletedTask;
        }

        Client m_client = null;
    }

    class ReadingHeaderState : State
    {
        public ReadingHeaderState()
        {
        }

        public override async Task Handle(IContext context)
        {
            byte[] headerBuffer = new byte[DebugProtocolHeader.Size()];
            await context.SocketRead(headerBuffer, DebugProtocolHeader.Size());

            DebugProtocolHeader header = new DebugProtocolHeader();
            header.Unpack(headerBuffer);

            // Lengths must satisfy 0 <= messageLength <= length. An invalid header throws, which
            // ends Context's loop.
            if (header.length < 0 || header.messageLength < 0 || header.messageLength > header.length)
            {
                throw new InvalidDataException($"Invalid package header: length {header.length}, message length {header.messageLength}");
            }

            ReadingMessageState nextState = new ReadingMessageState(header);
            context.SetNextState(nextState);
        }
    }

    class ReadingMessageState : State
    {
        public ReadingMessageState(DebugProtocolHeader header)
        {
            m_header = header;
            m_length = m_header.length;
        }

        public override async Task Handle(IContext context)
        {
            // For example, length 50 reads 50 body bytes, of which the first messageLength bytes
            // are the JSON request.
            byte[] messageBuffer = new byte[m_length];
            await context.SocketRead(messageBuffer, m_length);

            DebugProtocolPackage package = DebugProtocolPackage.Create(m_header, messageBuffer);

            HandleRPCRequestState nextState = new HandleRPCRequestState(package);
            context.SetNextState(nextState);
        }

        int m_length = 0;
        DebugProtocolHeader m_header = null;
    }

    class HandleRPCRequestState : State
    {
        public HandleRPCRequestState(DebugProtocolPackage package)
        {
            m_package = package;
        }

        public override async Task Handle(IContext context)
        {
            JObject data = m_package.Json();

            string uid = (string)data["uid"];
            string methodName = (string)data["method"];
            // parameters must be a JSON object or absent; a missing method name finds no handler.
            JObject parameters = (JObject)data["parameters"];

            RPCResult result = new RPCResult(uid);

            Func<JObject, RPCResult, Task<RPCResult>> method = context.GetRPCMethod(methodName);
            // An unknown method still gets a reply, with success false and the not-found error.
            if (method == null)
            {
                result.SetError($"Can't find the method with name {methodName}");
            }
            else
            {
                // The handler's returned result replaces the local one, though each handler in RPC
                // returns the same instance it was passed.
                result = await method(parameters, result);
            }

            DebugProtocolPackage package = result.CreatePackage();
            byte[] bPackage = package.Pack();
            await context.SocketSend(bPackage, bPackage.Length);

            ReadingHeaderState nextState = new ReadingHeaderState();
            context.SetNextState(nextState);
        }

        DebugProtocolPackage m_package = null;
    }
}
