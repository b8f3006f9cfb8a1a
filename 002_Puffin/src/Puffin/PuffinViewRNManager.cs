/*
 * Exposes PuffinView to React Native. It creates and drops the views, maps JS props onto view
 * setters, runs three numbered commands sent from JS, and forwards the view's mouse, key, focus
 * and blur events to the React event dispatcher. AddEventEmitters subscribes to the view's events,
 * and OnDropViewInstance removes those same subscriptions before the view is disposed. Focus,
 * blur, set-focus completion and screenshot completion are all sent as PuffinViewRNInternalEvent,
 * told apart by an integer argument. Commands that produce a result reply by dispatching an event
 * that echoes the caller's request id.
 */
using ReactNative.UIManager;
using System;
using Newtonsoft.Json.Linq;

using System.Windows;
using ReactNative.UIManager.Events;
using ReactNative.UIManager.Annotations;
using System.Collections.Generic;


namespace Puffin
{
    /// <summary>
    /// A view manager responsible for mananging <see cref="PuffinView"/>.
    /// </summary>
    public class PuffinViewRNManager : SimpleViewManager<PuffinView>
    {
        /// <summary>
        /// The set focus view command.
        /// </summary>
        private const int kSetFocus = 1;

        /// <summary>
        /// The kill focus view command.
        /// </summary>
        private const int kKillFocus = 2;

        /// <summary>
        /// The request screenshot view command.
        /// </summary>
        private const int kTakeScreenshot = 3;


        #region overrides

        /// <summary>
        /// The name of the view manager.
        /// </summary>
        public override string Name
        {
            get
            {
                // This string is the component name the JS side must use to bind to this manager,
                // so changing it breaks that binding.
                return "RNPuffinView";
            }
        }

        /// <summary>
        /// Maps JS command names to the integer ids that ReceiveCommand switches on. A new
        /// dictionary is built on every read, and the values must match the constants above.
        /// </summary>
        public override IReadOnlyDictionary<string, object> CommandsMap
        {
            get
            {
                return new Dictionary<string, object>
                {
                    { "setFocus", kSetFocus },
                    { "killFocus", kKillFocus },
                    { "takeScreenshot", kTakeScreenshot }
                };
            }
        }

        /// <summary>
        /// Each key is a native event name and its registrationName is the JS prop that receives
        /// it. An event dispatched under a name missing here reaches no JS handler.
        /// </summary>
        public override IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants
        {
            get
            {
                return new Dictionary<string, object>
                {
                    { "puffinViewMouseEvent",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeMouseEvent" },
                    } },
                    { "puffinViewKeyEvent",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeKeyEvent" },
                    } },
                    { "_puffinViewScreenshotReady",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeScreenshotReady" },
                    } },
                    { "puffinViewFocusEvent",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeFocusEvent" },
                    } },
                    { "puffinViewBlurEvent",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeBlurEvent" },
                    } },
                    { "_puffinViewSetFocusReady",new Dictionary<string,object>
                    {
                        { "registrationName", "onNativeSetFocusReady" },
                    } }
                };
            }
        }

        /// <summary>
        /// Installs the event emitters on the given view.
        /// </summary>
        /// <param name="reactContext">The react context.</param>
        /// <param name="view">The view instance.</param>
        protected override void AddEventEmitters(ThemedReactContext reactContext, PuffinView view)
        {
            // The handlers are instance methods of this manager, so OnDropViewInstance can detach
            // exactly these delegates with -=.
            base.AddEventEmitters(reactContext, view);
            view.OnMouseEvent += OnMouseEvent;
            view.OnKeyEvent += OnKeyEvent;
            view.OnFocusEvent += OnFocusEvent;
            view.OnBlurEvent += OnBlurEvent;
        }

        /// <summary>
        /// Called when view is detached from view hierarchy and allows for 
        /// additional cleanup upon removal.
        /// 
        /// This method will only be called for views that were created by
        /// this manager, that is, for views that have been returned from the
        /// <see cref="SimpleViewManager{T}.CreateViewInstance(ThemedReactContext)"/> 
        /// method. Views that are being recycled will not call this method.
        /// </summary>
        /// <param name="reactContext">The react context.</param>
        /// <param name="view">The view instance.</param>
        public override void OnDropViewInstance(ThemedReactContext reactContext, PuffinView view)
        {
            // Detaches the same method groups added in AddEventEmitters, before the base cleanup
            // and before the view is disposed.
            view.OnMouseEvent -= OnMouseEvent;
            view.OnKeyEvent -= OnKeyEvent;
            view.OnFocusEvent -= OnFocusEvent;
            view.OnBlurEvent -= OnBlurEvent;
            base.OnDropViewInstance(reactContext, view);

            // Disposal comes last, after the base class has finished with the view.
            view.Dispose();
        }

        /// <summary>
        /// Return a new instance of the view.
        /// </summary>
        /// <param name="reactContext">The react context.</param>
        /// <returns>The view instance.</returns>
        protected override PuffinView CreateViewInstance(ThemedReactContext reactContext)
        {
            return (new PuffinView());
        }

        #endregion

        #region Event handler

        private void OnMouseEvent(object sender, PuffinViewMouseEventArgs args)
        {
            // These handlers are attached only to PuffinView instances, so the cast holds and the
            // view's tag picks the JS component that receives the event.
            var browser = (PuffinView)sender;

            browser.GetReactContext()
                 .GetNativeModule<UIManagerModule>()
                 .EventDispatcher
                 .DispatchEvent(new PuffinViewRNMouseEvent(browser.GetTag(), args));
        }

        private void OnKeyEvent(object sender, PuffinViewKeyEventArgs args)
        {
            var browser = (PuffinView)sender;

            browser.GetReactContext()
                 .GetNativeModule<UIManagerModule>()
                 .EventDispatcher
                 .DispatchEvent(new PuffinViewRNKeyEvent(browser.GetTag(), args));
        }

        private void OnFocusEvent(object sender, PuffinViewFocusEventArgs e)
        {
            var browser = (PuffinView)sender;

            // Focus carries an empty payload. Only the integer argument (2 here, 3 for blur)
            // distinguishes it from the other internal events.
            browser.GetReactContext()
                 .GetNativeModule<UIManagerModule>()
                 .EventDispatcher
                 .DispatchEvent(new PuffinViewRNInternalEvent(browser.GetTag(), 2, new JObject()));
        }

        private void OnBlurEvent(object sender, PuffinViewBlurEventArgs e)
        {
            var browser = (PuffinView)sender;

            browser.GetReactContext()
                 .GetNativeModule<UIManagerModule>()
                 .EventDispatcher
                 .DispatchEvent(new PuffinViewRNInternalEvent(browser.GetTag(), 3, new JObject()));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set react page id
        /// </summary>
        [ReactProp("pageId")]
        public void SetPageId(PuffinView view, string pageIdStr)
        {
            // A null or empty string leaves the current page id unchanged. Otherwise the text must
            // parse as a 32-bit integer, for example "42" becomes IntPtr 42. Non-numeric text
            // makes Convert.ToInt32 throw FormatException, and out-of-range text makes it throw
            // OverflowException.
            if (!string.IsNullOrEmpty(pageIdStr))
            {
                IntPtr pageId = new IntPtr(Convert.ToInt32(pageIdStr));

                view.SetPageId(pageId);
            }
        }

        /// <summary>
        /// Set the view active param
        /// </summary>
        [ReactProp("active")]
        public void SetActive(PuffinView view, bool active)
        {
            // The assignment happens only when the value actually differs, so repeated props
            // carrying the same value do not re-set it.
            if(view.active != active)
            {
                view.active = active;
            }
        }

        /// <summary>
        /// Set forceConsumingInputEvent
        /// </summary>
        [ReactProp("forceConsumingInputEvent")]
        public void ForceConsumingInputEvent(PuffinView view, bool fc)
        {
            view.ForceConsumingInputEvent(fc);
        }

        /// <summary>
        /// Set mouse event filter
        /// </summary>
        [ReactProp("mouseEventFilter")]
        public void SetMouseEventFilter(PuffinView view, JArray args)
        {
            // Each element of the JSON array must be an object. Each one becomes a dictionary of
            // filter keys to values, in array order.
            var list = args.ToObject<List<Dictionary<string, object>>>();
            view.SetMouseEventFilter(list);

        }

        /// <summary>
        /// Set key event filter
        /// </summary>
        [ReactProp("keyEventFilter")]
        public void SetKeyEventFilter(PuffinView view, JArray args)
        {
            var list = args.ToObject<List<Dictionary<string, object>>>();
            view.SetKeyEventFilter(list);
        }

        #endregion

        /// <summary>
        /// This method is async void, so the screenshot branch returns to the caller at the await.
        /// Its result reaches JS later, only through the dispatched event.
        /// </summary>
        public override async void ReceiveCommand(PuffinView view, int commandId, JArray args)
        {
            switch (commandId)
            {
                case kSetFocus:
                    view.SetFocus();
                    // args[0] is the caller's request id. It is echoed back after SetFocus has
                    // run, so JS can match this reply to its request.
                    var requestId = args[0].ToObject<string>();

                    JObject d = new JObject();
                    d.Add("requestId", requestId);
                    view.GetReactContext()
                    .GetNativeModule<UIManagerModule>()
                    .EventDispatcher
                    .DispatchEvent(new PuffinViewRNInternalEvent(view.GetTag(), 4, d));

                    break;
                case kKillFocus:
                    // Unlike setFocus, killFocus sends no reply event.
                    view.KillFocus();
                    break;
                case kTakeScreenshot:
                    // Expects eight arguments in this order: request id, file name, crop x, crop
                    // y, crop width, crop height, scale width, scale height. A shorter array
                    // throws here before any screenshot is taken.
                    var reqId = args[0].ToObject<string>();
                    var fileName = args[1].ToObject<string>();
                    var cropFromX = args[2].ToObject<int>();
                    var cropFromY = args[3].ToObject<int>();
                    var cropWidth = args[4].ToObject<int>();
                    var cropHeight = args[5].ToObject<int>();
                    var scaleWidth = args[6].ToObject<int>();
                    var scaleHeight = args[7].ToObject<int>();

                    // Cropping applies only when both crop sizes are positive. For example, width
                    // 100 with height 0 leaves Int32Rect.Empty, meaning no crop.
                    var cropRect = Int32Rect.Empty;
                    if (cropWidth > 0 && cropHeight > 0)
                    {
                        cropRect = new Int32Rect(cropFromX, cropFromY, cropWidth, cropHeight);
                    }

                    // Scaling needs only one positive dimension. For example, 200 and 0 give
                    // Size(200, 0), while 0 and 0 leave Size.Empty.
                    Size scaleSize = Size.Empty;
                    if (scaleWidth > 0 || scaleHeight > 0)
                    {
                        scaleSize = new Size(scaleWidth, scaleHeight);
                    }

                    // The file name returned by TakeScreenshot, not the requested one, is what the
                    // reply reports as filePath.
                    var actualFileName = await view.TakeScreenshot(fileName, cropRect, scaleSize);

                    {
                        // The reply pairs the request id with the resulting path and is sent with
                        // integer argument 1.
                        JObject data = new JObject();
                        data.Add("requestId", reqId);
                        data.Add("filePath", actualFileName);

                        view.GetReactContext()
                        .GetNativeModule<UIManagerModule>()
                        .EventDispatcher
                        .DispatchEvent(new PuffinViewRNInternalEvent(view.GetTag(), 1, data));
                    }
                    break;
            }
        }

    }
}
