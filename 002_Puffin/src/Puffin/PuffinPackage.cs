/*
 * Registers the app's native modules and view managers with React Native. Each call builds fresh
 * instances, and the modules are bound to the context that is passed in.
 */
using System;
using System.Collections.Generic;
using Puffin.AutoTest;
using ReactNative.Bridge;
using ReactNative.UIManager;

namespace Puffin
{
    /// <summary>
    /// The app's own native modules and views.
    /// </summary>
    public class PuffinPackage : IReactPackage
    {
        public IReadOnlyList<Type> CreateJavaScriptModulesConfig()
        {
            // No JavaScript modules are declared, so the list is empty.
            return new List<Type>(0);
        }

        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext)
        {
            return new List<INativeModule>()
            {
                new PuffinClient(reactContext),
                new WindowManager(reactContext),
                new AutoTestClient(reactContext)
            };
        }

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext)
        {
            // These view managers make the Puffin view, the HWND mask and the non-client area view
            // available to the script.
            return new List<IViewManager>()
            {
                new PuffinViewRNManager(),
                new HwndMaskRNManager(),
                new NonClientAreaViewRNManager()
            };
        }
    }
}
