/*
 * Registers this element's rectangle with its hosting AppWindow as a non-client hit-test area,
 * tagged with a per-instance key and a hit-test code. Every layout pass and every code change
 * sends the rectangle again, and unloading removes it through the window remembered at the last
 * registration.
 */
using System.Windows;

namespace Puffin
{
    public class NonClientAreaView: FrameworkElement
    {
        static int s_nextKey = 0;
        /// <summary>
        /// Pre-increment makes the first key 1 and gives each instance a distinct key.
        /// </summary>
        int m_key = ++s_nextKey;
        int m_hitTestCode = 0;
        /// <summary>
        /// The window the area was registered with, kept because Unloaded can come after the view
        /// has left the tree, when Window.GetWindow finds none.
        /// </summary>
        AppWindow m_window = null;

        public NonClientAreaView()
        {
            LayoutUpdated += (sender, e) =>
            {
                // Runs after every layout pass, so a moved or resized view re-sends its rectangle,
                // even when nothing changed.
                UpdateHitTestArea();
            };

            Unloaded += (sender, e) =>
            {
                RemoveHitTestArea();
            };
        }

        public int HitTestCode
        {
            get => m_hitTestCode;
            set
            {
                m_hitTestCode = value;
                UpdateHitTestArea();
            }
        }

        void UpdateHitTestArea()
        {
            Window window = Window.GetWindow(this);
            // A view hosted in any other window registers nothing and leaves m_window as it was.
            if (window is AppWindow)
            {
                // Passing null maps the corners into the root visual's coordinates, so the
                // rectangle is relative to the window content.
                Point ptLeftTop = this.TranslatePoint(new Point(0, 0), null);
                Point ptRightBottom = this.TranslatePoint(new Point(ActualWidth, ActualHeight), null);
                Rect rcSelf = new Rect(ptLeftTop, ptRightBottom);

                AppWindow w = window as AppWindow;
                w.SetNonClientHitTestArea(m_key, rcSelf, m_hitTestCode);
                m_window = w;
            }
        }

        void RemoveHitTestArea()
        {
            // If no registration ever happened, m_window is null and nothing is removed.
            Window window = m_window;
            if (window is AppWindow)
            {
                AppWindow w = window as AppWindow;
                w.RemoveNonClientHitTestArea(m_key);
            }
        }
    }
}
