/*
 * Exposes NonClientAreaView to React Native as "RNNonClientAreaView", forwards the "hitTestCode"
 * prop to the view, and exports a "Caption" constant with value 2 that JavaScript can pass as that
 * prop.
 */
using System.Collections.Generic;

using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;

namespace Puffin
{
    public class NonClientAreaViewRNManager : SimpleViewManager<NonClientAreaView>
    {
        public override string Name
        {
            get
            {
                return "RNNonClientAreaView";
            }
        }

        protected override NonClientAreaView CreateViewInstance(ThemedReactContext reactContext)
        {
            return new NonClientAreaView();
        }

        /// <summary>
        /// The setter re-registers the area at once with the new code.
        /// </summary>
        [ReactProp("hitTestCode")]
        public void SetHitTestCode(NonClientAreaView view, int hitTestCode) {
            view.HitTestCode = hitTestCode;
        }

        public override IReadOnlyDictionary<string, object> ExportedViewConstants
        {
            get
            {
                return new Dictionary<string, object>()
                {
    				{
    					"Caption",
    					2
                    }
                };
            }
        }
    }
}
