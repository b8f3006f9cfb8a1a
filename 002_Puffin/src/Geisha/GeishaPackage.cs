/*
 * Registers this assembly's native pieces with React Native: no JavaScript module types, the
 * clipboard and file-utility native modules built on the given context, and five view managers for
 * text input, password box, popup, popup root view and context menu.
 */
using Geisha.Views;
using Geisha.Views.TextInput;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using ReactNative.UIManager;
using System;
using System.Collections.Generic;

namespace Geisha
{
  class GeishaPackage : IReactPackage
  {
    public IReadOnlyList<Type> CreateJavaScriptModulesConfig()
    {
      return new List<Type>(0);
    }

    public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext)
    {
      return new List<INativeModule>()
      {
        new GeishaClipboardManager(reactContext),
        new GeishaFileUtils(reactContext)
      };
    }

    public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext)
    {
      return new List<IViewManager>()
      {
        new GeishaReactTextInputManager(),
        new GeishaReactPasswordBoxManager(),
        new GeishaPopupContainer(),
        new GeishaPopupWrappedRootViewManager(),
        new GeishaContextMenuContainer()
      };
    }
  }
}
