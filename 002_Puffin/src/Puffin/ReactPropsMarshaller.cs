using System;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Puffin.CS;

namespace Puffin
{
    /// <summary>
    /// Carries a second launch's props to the running instance in a WM_COPYDATA message: the JSON
    /// text in UTF-8, tagged REACT_PROPS.
    /// </summary>
    internal static class ReactPropsMarshaller
    {
        private static readonly IntPtr s_reactPropsTag = new IntPtr((int)AppCommonDefines.COPYDATASTRUCT_TAG.REACT_PROPS);

        /// <summary>
        /// The JSON is copied to unmanaged memory that FreeCopyDataStruct releases.
        /// </summary>
        public static void PackAsCopyDataStruct(JObject props, out WindowsAPI.COPYDATASTRUCT cds)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(props.ToString(Formatting.None));
            cds.dwData = s_reactPropsTag;
            cds.cbData = bytes.Length;
            cds.lpData = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, cds.lpData, bytes.Length);
        }

        /// <summary>
        /// Safe on a default struct, so callers may run it in finally whether packing happened.
        /// </summary>
        public static void FreeCopyDataStruct(ref WindowsAPI.COPYDATASTRUCT cds)
        {
            if (cds.lpData != IntPtr.Zero)
                Marshal.FreeHGlobal(cds.lpData);
            cds.lpData = IntPtr.Zero;
            cds.cbData = 0;
        }

        /// <summary>
        /// Reads the props from a WM_COPYDATA lParam, or null when the data carries another tag.
        /// </summary>
        public static JObject UnpackCopyDataStruct(IntPtr lParam)
        {
            var cds = (WindowsAPI.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(WindowsAPI.COPYDATASTRUCT));
            if (cds.dwData != s_reactPropsTag)
                return null;

            byte[] bytes = new byte[cds.cbData];
            Marshal.Copy(cds.lpData, bytes, 0, cds.cbData);
            return JObject.Parse(Encoding.UTF8.GetString(bytes));
        }
    }
}
