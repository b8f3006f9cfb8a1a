/*
 * Holds a single SplashScreen in a static field so other code can fetch it later; the getter
 * returns null until the setter runs.
 */
using System.Windows;

namespace Puffin
{
    internal class LaunchSplash
    {
        private static SplashScreen s_splash;
        
        public static void SetSplashScreen(SplashScreen splash)
        {
            s_splash = splash;
        }

        public static SplashScreen GetSplashScreen()
        {
            return s_splash;
        }
    }
}
