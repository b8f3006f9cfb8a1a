/*
 * Exposes a WPF TextBox to the script as GeishaReactTextInput. The text prop fills the box, and
 * pressing Enter dispatches topSubmitEditing with the box's current text to the script's
 * onSubmitEditing prop.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;

namespace Geisha.Views.TextInput
{
    /// <summary>
    /// A single-line text box whose Enter key submits its text to the script.
    /// </summary>
    class GeishaReactTextInputManager : SimpleViewManager<TextBox>
    {
        public override string Name => "GeishaReactTextInput";

        public override IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants
        {
            get
            {
                // Maps the native event name to the script prop it arrives on.
                return new Dictionary<string, object>
                {
                    { "topSubmitEditing", new Dictionary<string, object> { { "registrationName", "onSubmitEditing" } } },
                };
            }
        }

        [ReactProp("text")]
        public void SetText(TextBox view, string text)
        {
            // The text is only written when it changes, so the caret stays where the user left it.
            if (view.Text != text)
                view.Text = text ?? "";
        }

        protected override TextBox CreateViewInstance(ThemedReactContext reactContext)
        {
            return new TextBox();
        }

        protected override void AddEventEmitters(ThemedReactContext reactContext, TextBox view)
        {
            // Subscribed per view here and unsubscribed in OnDropViewInstance, so a view that was
            // dropped raises no more events.
            base.AddEventEmitters(reactContext, view);
            view.KeyDown += OnKeyDown;
        }

        public override void OnDropViewInstance(ThemedReactContext reactContext, TextBox view)
        {
            view.KeyDown -= OnKeyDown;
            base.OnDropViewInstance(reactContext, view);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter submits, and the key is not marked handled, so the TextBox still sees it.
            if (e.Key != Key.Enter)
                return;

            var view = (TextBox)sender;
            // The event carries the view's tag and the text as it is at the moment of the key
            // press.
            view.GetReactContext()
                .GetNativeModule<UIManagerModule>()
                .EventDispatcher
                .DispatchEvent(new GeishaReactTextInputSubmitEditingEvent(view.GetTag(), view.Text));
        }
    }
}
