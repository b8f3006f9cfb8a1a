// Stand-in for React Native for Windows (WPF): the core modules that Puffin calls. See Bridge.cs.
using ReactNative.Bridge;
using ReactNative.UIManager;
using System;
using System.Collections.Generic;

namespace ReactNative.Modules.Core
{
    public class RCTDeviceEventEmitter : JavaScriptModuleBase
    {
        public void emit(string eventName, object data)
        {
            Invoke(nameof(emit), eventName, data);
        }
    }
}

namespace ReactNative.Modules.Launch
{
    public static class LauncherModule
    {
        static string s_activatedUrl;

        /// <summary>
        /// Keeps the launch arguments that the script reads as its initial URL.
        /// </summary>
        public static void SetActivatedUrl(string url)
        {
            s_activatedUrl = url;
        }
    }
}

namespace ReactNative.Common
{
    public static class WindowsStorage
    {
        /// <summary>
        /// The folder the script's local storage lives in, given by Initialize.
        /// </summary>
        public static string LocalStoragePath { get; private set; }

        public static void Initialize(string localStoragePath)
        {
            LocalStoragePath = localStoragePath;
        }
    }
}

namespace ReactNative.Shell
{
    /// <summary>
    /// The core modules of a real host are not rebuilt, so this package adds none.
    /// </summary>
    public class MainReactPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext)
        {
            return new List<INativeModule>();
        }

        public IReadOnlyList<Type> CreateJavaScriptModulesConfig()
        {
            return new List<Type>();
        }

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext)
        {
            return new List<IViewManager>();
        }
    }
}
