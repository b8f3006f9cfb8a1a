// Stand-in for Microsoft.WindowsAPICodePack.Shell, which no registry serves: only the known
// folders that Puffin reads, resolved to the real folders of the current user.
using System;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class KnownFolder
    {
        readonly Func<string> m_path;

        internal KnownFolder(Func<string> path)
        {
            m_path = path;
        }

        /// <summary>
        /// The folder's path, read when asked so it follows the current user's environment.
        /// </summary>
        public string Path => m_path();
    }

    public static class KnownFolders
    {
        public static KnownFolder LocalAppData { get; } = new KnownFolder(
            () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        public static KnownFolder Downloads { get; } = new KnownFolder(
            () => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }
}
