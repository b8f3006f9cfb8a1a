using System.Diagnostics;

namespace Puffin
{
    public static class ShellUtil
    {
        /// <summary>
        /// Windows 10 and later let only the user choose the default browser, so this opens the
        /// default-apps settings page where Puffin can be picked.
        /// </summary>
        public static void SetDefaultBrowser()
        {
            Process.Start("ms-settings:defaultapps");
        }
    }
}
