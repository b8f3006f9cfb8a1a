using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PuffinPackage;

namespace Puffin
{
    public class PuffinViewMouseEventArgs : EventArgs
    {
        public PuffinViewMouseEventArgs(int type, int x, int y, int flags)
        {
            Type = type;
            X = x;
            Y = y;
            Flags = flags;
        }

        public int Type { get; }
        public int X { get; }
        public int Y { get; }
        public int Flags { get; }
    }

    public class PuffinViewKeyEventArgs : EventArgs
    {
        public PuffinViewKeyEventArgs(int type, int keyCode, int flags)
        {
            Type = type;
            KeyCode = keyCode;
            Flags = flags;
        }

        public int Type { get; }
        public int KeyCode { get; }
        public int Flags { get; }
    }

    public class PuffinViewFocusEventArgs : EventArgs
    {
    }

    public class PuffinViewBlurEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Hosts the engine's view window, which shows one page at a time. Input the engine sees is
    /// first matched against the script's filters, and a match is raised as an event.
    /// </summary>
    public class PuffinView : HwndHost
    {
        /// <summary>
        /// The KeyEventFlag bits that PuffinClient exports to the script.
        /// </summary>
        private const int kKeyEventFlagShiftKey = 8;
        private const int kKeyEventFlagControlKey = 16;
        private const int kKeyEventFlagAltKey = 32;

        /// <summary>
        /// The engine keeps pointers to these delegates, so they live in a field as long as the
        /// view.
        /// </summary>
        private PuffinAPI.PuffinViewCallbacks m_callbacks;
        private IntPtr m_view = IntPtr.Zero;
        private IntPtr m_pageId = IntPtr.Zero;
        private bool m_active = false;
        private bool m_forceConsumingInputEvent = false;
        private List<Dictionary<string, object>> m_mouseEventFilter = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> m_keyEventFilter = new List<Dictionary<string, object>>();

        public event EventHandler<PuffinViewMouseEventArgs> OnMouseEvent;
        public event EventHandler<PuffinViewKeyEventArgs> OnKeyEvent;
        public event EventHandler<PuffinViewFocusEventArgs> OnFocusEvent;
        public event EventHandler<PuffinViewBlurEventArgs> OnBlurEvent;

        public PuffinView()
        {
            m_callbacks = new PuffinAPI.PuffinViewCallbacks
            {
                onSetFocus = OnViewSetFocus,
                preProcessMouseEvent = PreProcessMouseEvent,
                preProcessKeyEvent = PreProcessKeyEvent,
            };
        }

        /// <summary>
        /// Whether the page shown is the active one; a page set later takes the same value.
        /// </summary>
        public bool active
        {
            get => m_active;
            set
            {
                m_active = value;
                if (m_pageId != IntPtr.Zero)
                    PuffinAPI.PuffinPageSetActive(m_pageId, value);
            }
        }

        /// <summary>
        /// Shows the page; one set before the view window exists is shown once it is built.
        /// </summary>
        public void SetPageId(IntPtr pageId)
        {
            m_pageId = pageId;
            if (m_view != IntPtr.Zero)
                PuffinAPI.PuffinViewSetPage(m_view, pageId);
            PuffinAPI.PuffinPageSetActive(pageId, m_active);
        }

        public void SetFocus()
        {
            if (m_view == IntPtr.Zero)
                return;
            WindowsAPI.SetFocus(m_view);
            PuffinAPI.PuffinClientOnViewFocused(m_view);
            if (m_pageId != IntPtr.Zero)
                PuffinAPI.PuffinPageSetFocus(m_pageId, true);
        }

        /// <summary>
        /// The page loses focus, and keyboard focus goes back to the window that holds the view.
        /// </summary>
        public void KillFocus()
        {
            if (m_pageId != IntPtr.Zero)
                PuffinAPI.PuffinPageSetFocus(m_pageId, false);
            if (m_view != IntPtr.Zero)
                WindowsAPI.SetFocus(WindowsAPI.GetParent(m_view));
        }

        /// <summary>
        /// True answers every input event to the engine as consumed, filtered or not.
        /// </summary>
        public void ForceConsumingInputEvent(bool forceConsuming)
        {
            m_forceConsumingInputEvent = forceConsuming;
        }

        public void SetMouseEventFilter(List<Dictionary<string, object>> filter)
        {
            m_mouseEventFilter = filter;
        }

        public void SetKeyEventFilter(List<Dictionary<string, object>> filter)
        {
            m_keyEventFilter = filter;
        }

        /// <summary>
        /// Captures the view, crops it when crop is not empty and scales it when scale is not
        /// empty, a zero side keeping the aspect ratio. The PNG is written off the UI thread; the
        /// path written is returned, or null when the capture failed.
        /// </summary>
        public Task<string> TakeScreenshot(string fileName, Int32Rect crop, Size scale)
        {
            BitmapSource bitmap = HwndHostScreenshotCapturer.Capture(this);
            if (bitmap == null)
                return Task.FromResult<string>(null);

            if (!crop.IsEmpty)
                bitmap = new CroppedBitmap(bitmap, crop);

            if (!scale.IsEmpty)
            {
                double scaleX = scale.Width / bitmap.PixelWidth;
                double scaleY = scale.Height / bitmap.PixelHeight;
                if (scale.Width == 0)
                    scaleX = scaleY;
                else if (scale.Height == 0)
                    scaleY = scaleX;
                bitmap = new TransformedBitmap(bitmap, new ScaleTransform(scaleX, scaleY));
            }

            bitmap.Freeze();
            string filePath = Path.ChangeExtension(Path.GetFullPath(fileName), ".png");
            return Task.Run(() =>
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(filePath))
                {
                    encoder.Save(stream);
                }
                return filePath;
            });
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            m_view = PuffinAPI.PuffinClientCreateView(hwndParent.Handle, ref m_callbacks);
            if (m_pageId != IntPtr.Zero)
                PuffinAPI.PuffinViewSetPage(m_view, m_pageId);
            return new HandleRef(this, m_view);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            PuffinAPI.PuffinClientDeleteView(m_view);
            m_view = IntPtr.Zero;
        }

        protected override bool TranslateAcceleratorCore(ref MSG msg, ModifierKeys modifiers)
        {
            if (m_pageId == IntPtr.Zero)
                return base.TranslateAcceleratorCore(ref msg, modifiers);
            return PuffinAPI.PuffinPageTranslateAccelerator(m_pageId, (uint)msg.message, msg.wParam, msg.lParam);
        }

        private void OnViewSetFocus(IntPtr view, bool focused)
        {
            if (focused)
                OnFocusEvent?.Invoke(this, new PuffinViewFocusEventArgs());
            else
                OnBlurEvent?.Invoke(this, new PuffinViewBlurEventArgs());
        }

        /// <summary>
        /// A filter item matches when each key it has fits: "type", and "flags" with all its bits
        /// set in the event. The first match raises the event and its "consume" is the answer.
        /// </summary>
        private bool PreProcessMouseEvent(IntPtr view, int type, int x, int y, int flags)
        {
            foreach (Dictionary<string, object> item in m_mouseEventFilter)
            {
                if (item.ContainsKey("type") && Convert.ToInt32(item["type"]) != type)
                    continue;
                if (item.ContainsKey("flags") && (Convert.ToInt32(item["flags"]) & flags) != Convert.ToInt32(item["flags"]))
                    continue;

                OnMouseEvent?.Invoke(this, new PuffinViewMouseEventArgs(type, x, y, flags));
                return m_forceConsumingInputEvent || (item.ContainsKey("consume") && Convert.ToBoolean(item["consume"]));
            }
            return m_forceConsumingInputEvent;
        }

        /// <summary>
        /// Matched as WindowHost matches its key filters: "type", "code", and "ctrl", "alt",
        /// "shift" against the KeyEventFlag bits of the event.
        /// </summary>
        private bool PreProcessKeyEvent(IntPtr view, int type, int keyCode, int flags)
        {
            bool ctrl = (flags & kKeyEventFlagControlKey) != 0;
            bool alt = (flags & kKeyEventFlagAltKey) != 0;
            bool shift = (flags & kKeyEventFlagShiftKey) != 0;

            foreach (Dictionary<string, object> item in m_keyEventFilter)
            {
                if (item.ContainsKey("type") && Convert.ToInt32(item["type"]) != type)
                    continue;
                if (item.ContainsKey("code") && Convert.ToInt32(item["code"]) != keyCode)
                    continue;
                if (item.ContainsKey("ctrl") && Convert.ToBoolean(item["ctrl"]) != ctrl)
                    continue;
                if (item.ContainsKey("alt") && Convert.ToBoolean(item["alt"]) != alt)
                    continue;
                if (item.ContainsKey("shift") && Convert.ToBoolean(item["shift"]) != shift)
                    continue;

                OnKeyEvent?.Invoke(this, new PuffinViewKeyEventArgs(type, keyCode, flags));
                return m_forceConsumingInputEvent || (item.ContainsKey("consume") && Convert.ToBoolean(item["consume"]));
            }
            return m_forceConsumingInputEvent;
        }
    }
}
