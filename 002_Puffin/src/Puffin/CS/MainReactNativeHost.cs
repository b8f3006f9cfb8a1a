using System.Collections.Generic;
using Geisha;
using ReactNative;
using ReactNative.Bridge;
using ReactNative.Shell;

namespace Puffin.CS
{
    /// <summary>
    /// Runs the script's "Puffin" component from index.windows with the core, Geisha and Puffin
    /// packages.
    /// </summary>
    public class MainReactNativeHost : ReactNativeHost
    {
        public override string MainComponentName => "Puffin";

        public override string JavaScriptMainModuleName => "index.windows";

#if DEBUG
        public override bool UseDeveloperSupport => true;
#else
        public override bool UseDeveloperSupport => false;
#endif

        protected override List<IReactPackage> Packages => new List<IReactPackage>
        {
            new MainReactPackage(),
            new GeishaPackage(),
            new PuffinPackage(),
        };
    }
}
