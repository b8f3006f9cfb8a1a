/*
 * Builds an outgoing notify frame shaped as {uid, method: "notify", parameters: {type, message}},
 * using a fresh GUID as the uid for each request and writing the JSON without indentation.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    class NotifyEventRequest
    {
        public NotifyEventRequest(string eventType)
        {
            m_uid = Guid.NewGuid().ToString();
            m_eventType = eventType;
        }

        public void SetMessage(JObject eventMessage)
        {
            m_eventMessage = eventMessage;
        }

        public void SetData(byte[] data)
        {
            m_data = data;
        }

        public DebugProtocolPackage CreatePackage()
        {
            DebugProtocolPackage package = DebugProtocolPackage.CreateEmpty();

            JObject request = new JObject();
            request["uid"] = m_uid;
            request["method"] = "notify";
            // parameters is created first so that the nested type and message keys can be set on
            // it.
            request["parameters"] = new JObject();
            request["parameters"]["type"] = m_eventType;
            request["parameters"]["message"] = m_eventMessage;

            package.SetMessage(request.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>()));
            // Without SetData the package keeps the empty data array from CreateEmpty.
            if (m_data != null)
                package.SetData(m_data);

            return package;
        }

        string m_uid;

        JObject m_eventMessage;

        byte[] m_data;

        string m_eventType;
    }
}
