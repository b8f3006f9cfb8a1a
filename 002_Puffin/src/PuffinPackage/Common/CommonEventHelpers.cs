using System;
using System.Threading.Tasks;

namespace PuffinPackage.Common
{
    public static class CommonEventHelpers
    {
        /// <summary>
        /// This creates a new event handler based on the passed in event handler that
        /// only allows one instance of the event to fire in the specified throttle
        /// period.
        /// </summary>
        /// <param name="handler">Event handler signature to be wrapped.</param>
        /// <param name="throttle">Throttle time in milliseconds. Default is 1
        /// second.</param>
        /// <returns>Wrapped event handler for the base event.</returns>
        public static EventHandler<TEventArgs> CreateThrottledEventHandler<TEventArgs>(
            EventHandler<TEventArgs> handler,
            TimeSpan? throttle = null)
            where TEventArgs : EventArgs
        {
            // Each returned wrapper captures its own flag, so separate wrappers throttle
            // independently.
            var throttling = false;
            var trottleValue = throttle ?? TimeSpan.FromSeconds(1);
            return (s, e) =>
            {
                // Calls inside the period are dropped rather than queued, so the last event of a
                // burst may never be handled.
                if (throttling) return;                 // don't process
                handler(s, e);                          // pass to real handler
                // The flag is set only after the handler returns, so the period starts then. If
                // the handler throws, the next call still passes.
                throttling = true;                      // flag
                Task.Delay(trottleValue).ContinueWith(  // suspend
                    t => throttling = false);           // unsupsend in elapsed time
            };
        }
    }
}
