/*
 * Round-trips launch props through the COPYDATASTRUCT used for WM_COPYDATA: the packed struct is
 * copied into unmanaged memory as a receiver would get it, unpacked and compared, and a struct
 * carrying another tag unpacks to null.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Puffin.Tests
{
    public class ReactPropsMarshallerTests
    {
        static JObject ReadAsReceiver(WindowsAPI.COPYDATASTRUCT cds)
        {
            // WM_COPYDATA hands the receiver a pointer to the struct.
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WindowsAPI.COPYDATASTRUCT)));
            try
            {
                // Passing false is right here because freshly allocated memory holds no earlier
                // struct to free.
                Marshal.StructureToPtr(cds, lParam, false);
                return ReactPropsMarshaller.UnpackCopyDataStruct(lParam);
            }
            finally
            {
                // Only the struct copy is freed; the data buffer it points at stays owned by cds
                // until FreeCopyDataStruct.
                Marshal.FreeHGlobal(lParam);
            }
        }

        [Fact]
        public void SecondLaunchPropsAreReadBackUnchangedAndOtherTagsAreIgnored()
        {
            var props = new JObject { ["initialURL"] = "https://example.com/ü?q=1", ["incognitoMode"] = true, ["autoTest"] = "smoke" };
            ReactPropsMarshaller.PackAsCopyDataStruct(props, out WindowsAPI.COPYDATASTRUCT cds);
            try
            {
                Assert.True(JToken.DeepEquals(props, ReadAsReceiver(cds)));

                cds.dwData = new IntPtr(7);
                Assert.Null(ReadAsReceiver(cds));
            }
            finally
            {
                ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
            }
            Assert.Equal(IntPtr.Zero, cds.lpData);
        }
    }
}
