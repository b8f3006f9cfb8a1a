/*
 * Exposes a WPF PasswordBox to the script as GeishaReactPasswordBox. The text prop sets the
 * password, and pressing Enter dispatches a topSubmitEditing event that carries the current
 * password, which the script receives through its onSubmitEditing prop.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;

namespace Geisha.Views.TextInput
{
    /// <summary>
    /// A password box whose Enter key submits the password to the script.
    /// </summary>
    class GeishaReactPasswordBoxManager : SimpleViewManager<PasswordBox>
    {
        public override string Name => "GeishaReactPasswordBox";

        public override IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants
        {
            get
            {
                // The outer key is the native event name, and registrationName is the script prop
                // that receives it.
                return new Dictionary<string, object>
                {
                    { "topSubmitEditing", new Dictionary<string, object> { { "registrationName", "onSubmitEditing" } } },
                };
            }
        }

        [ReactProp("text")]
        public void SetText(PasswordBox view, string text)
        {
            // A null prop becomes an empty password, and an unchanged value is not written again.
            if (view.Password != text)
                view.Password = text ?? "";
        }

        protected override PasswordBox CreateViewInstance(ThemedReactContext reactContext)
        {
            return new PasswordBox();
        }

        protected override void AddEventEmitters(ThemedReactContext reactContext, PasswordBox view)
        {
            base.AddEventEmitters(reactContext, view);
            // Each view gets the handler when it is created, and OnDropViewInstance removes it
            // again, so a dropped box stops dispatching events.
            view.KeyDown += OnKeyDown;
        }

        public override void OnDropViewInstance(ThemedReactContext reactContext, PasswordBox view)
        {
            view.KeyDown -= OnKeyDown;
            base.OnDropViewInstance(reactContext, view);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Keys other than Enter pass through to the box untouched.
            if (e.Key != Key.Enter)
                return;

            var view = (PasswordBox)sender;
            // The view's tag tells the dispatcher which script component gets the event.
            view.GetReactContext()
                .GetNativeModule<UIManagerModule>()
                .EventDispatcher
                .DispatchEvent(new GeishaReactTextInputSubmitEditingEvent(view.GetTag(), view.Password));
        }
    }
}
