/*
 * Holds one RPC reply and turns it into a frame: the request uid, a JSON result, optional binary
 * data and an error string. A non-empty error takes priority, giving the message {uid, success:
 * false, error} with any result left out. Otherwise the message is {uid, success: true, result},
 * with an empty object when no result was set.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    public class RPCResult
    {
        public RPCResult(string uid, JObject message = null, byte[] data = null, string error = "")
        {
            m_uid = uid;
            m_message = message;
            m_data = data;
            m_error = error;
        }

        public void SetMessage(string message)
        {
            // Invalid JSON makes JObject.Parse throw, and m_message then stays as it was.
            JObject jsonValue = JObject.Parse(message);
            m_message = jsonValue;
        }

        public void SetMessage(JObject message)
        {
            m_message = message;
        }

        public void SetError(string error)
        {
            m_error = error;
        }

        public void SetData(byte[] data)
        {
            m_data = data;
        }

        public DebugProtocolPackage CreatePackage()
        {
            DebugProtocolPackage package = DebugProtocolPackage.CreateEmpty();

            JObject message = new JObject();
            if (!String.IsNullOrEmpty(m_error))
            {
                message["uid"] = m_uid;
                message["success"] = false;
                message["error"] = m_error;
            }
            else
            {
                message["uid"] = m_uid;
                message["success"] = true;
                if (m_message == null)
                {
                    message["result"] = new JObject();
                }
                else
                {
                    message["result"] = m_message;
                }
            }

            package.SetMessage(message.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>()));


            // Data is always set, as an empty array when none was given, so Pack never sees null
            // data.
            if (m_data == null)
                package.SetData(new byte[0]);
            else
                package.SetData(m_data);

            return package;
        }

        JObject m_message;
        byte[] m_data;
        string m_error;
        string m_uid;
    }
}
