/*
 * Exposes HwndMask to React Native under the view name "RNHwndMask", creating a new mask element
 * for each view the JavaScript side renders.
 */
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;

namespace Puffin
{
    public class HwndMaskRNManager : SimpleViewManager<HwndMask>
    {
        public override string Name
        {
            get
            {
                return "RNHwndMask";
            }
        }

        protected override HwndMask CreateViewInstance(ThemedReactContext reactContext)
        {
            return new HwndMask();
        }
    }

}
