/*
 * Wraps the view's input, focus and command-reply notifications as React Native events. Each
 * Dispatch builds a JSON payload whose "target" is the view tag and sends it to the script through
 * receiveEvent, under the event's name. Mouse and key events copy the fields of their event args,
 * while the internal event looks up its name by numeric code and sends along the data it was
 * given.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ReactNative.UIManager.Events;

namespace Puffin
{
    /// <summary>
    /// A mouse event that matched the view's mouse filter.
    /// </summary>
    class PuffinViewRNMouseEvent : Event
    {
        private readonly PuffinViewMouseEventArgs m_args;

        public PuffinViewRNMouseEvent(int viewTag, PuffinViewMouseEventArgs args) : base(viewTag)
        {
            m_args = args;
        }

        /// <summary>
        /// This name is both what the event is registered under and what receiveEvent delivers it
        /// as.
        /// </summary>
        public override string EventName => "puffinViewMouseEvent";

        public override void Dispatch(RCTEventEmitter eventEmitter)
        {
            var eventData = new JObject
            {
                { "target", ViewTag },
                { "type", m_args.Type },
                { "x", m_args.X },
                { "y", m_args.Y },
                { "flags", m_args.Flags },
            };
            // The tag is sent both as the receiving view and as the payload's target.
            eventEmitter.receiveEvent(ViewTag, EventName, eventData);
        }
    }

    /// <summary>
    /// A key event that matched the view's key filter.
    /// </summary>
    class PuffinViewRNKeyEvent : Event
    {
        private readonly PuffinViewKeyEventArgs m_args;

        public PuffinViewRNKeyEvent(int viewTag, PuffinViewKeyEventArgs args) : base(viewTag)
        {
            m_args = args;
        }

        public override string EventName => "puffinViewKeyEvent";

        public override void Dispatch(RCTEventEmitter eventEmitter)
        {
            var eventData = new JObject
            {
                { "target", ViewTag },
                { "type", m_args.Type },
                { "keyCode", m_args.KeyCode },
                { "flags", m_args.Flags },
            };
            eventEmitter.receiveEvent(ViewTag, EventName, eventData);
        }
    }

    /// <summary>
    /// Focus changes and the replies to view commands, named by their code.
    /// </summary>
    class PuffinViewRNInternalEvent : Event
    {
        /// <summary>
        /// Codes 1 and 4 are replies to view commands, while 2 and 3 report focus and blur.
        /// </summary>
        private static readonly Dictionary<int, string> s_eventNames = new Dictionary<int, string>
        {
            { 1, "_puffinViewScreenshotReady" },
            { 2, "puffinViewFocusEvent" },
            { 3, "puffinViewBlurEvent" },
            { 4, "_puffinViewSetFocusReady" },
        };

        private readonly int m_code;
        private readonly JObject m_data;

        public PuffinViewRNInternalEvent(int viewTag, int code, JObject data) : base(viewTag)
        {
            m_code = code;
            m_data = data;
        }

        /// <summary>
        /// Reading EventName for a code that is not in the table throws KeyNotFoundException.
        /// </summary>
        public override string EventName => s_eventNames[m_code];

        /// <summary>
        /// Each reply answers its own request, so none is merged with another.
        /// </summary>
        public override bool CanCoalesce => false;

        public override void Dispatch(RCTEventEmitter eventEmitter)
        {
            // The JObject copy constructor clones the data, so adding target leaves the caller's
            // object as it was.
            var eventData = new JObject(m_data);
            eventData["target"] = ViewTag;
            eventEmitter.receiveEvent(ViewTag, EventName, eventData);
        }
    }
}
