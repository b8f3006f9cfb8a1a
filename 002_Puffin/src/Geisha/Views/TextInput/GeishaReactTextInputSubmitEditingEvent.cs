/*
 * Carries a text input's submit-editing notification as a React Native event; Dispatch sends it
 * through the emitter under the view's tag, with a payload holding that tag and the submitted
 * text.
 */
using Newtonsoft.Json.Linq;
using ReactNative.UIManager.Events;

namespace Geisha.Views.TextInput
{
	class GeishaReactTextInputSubmitEditingEvent : Event
    {
        private readonly string _text;

        public GeishaReactTextInputSubmitEditingEvent(int viewTag, string text) : base(viewTag)
        {
            _text = text;
        }

        public override string EventName => "topSubmitEditing";

        public override bool CanCoalesce => false;

        public override void Dispatch(RCTEventEmitter eventEmitter)
        {
            var eventData = new JObject
			{
                { "target", ViewTag },
                { "text", _text },
			};
            eventEmitter.receiveEvent(ViewTag, EventName, eventData);
        }
    }
}
