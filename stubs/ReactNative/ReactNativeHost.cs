// Stand-in for React Native for Windows (WPF): the host that owns the instance and its root views.
// There is no script engine, so a root view shows nothing; see Bridge.cs.
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.UIManager;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ReactNative
{
    public abstract class ReactNativeHost
    {
        ReactInstanceManager m_reactInstanceManager;
        string m_arguments;

        public abstract string MainComponentName { get; }

        public virtual string JavaScriptMainModuleName => "index.windows";

        public abstract bool UseDeveloperSupport { get; }

        protected abstract List<IReactPackage> Packages { get; }

        public ReactInstanceManager ReactInstanceManager
        {
            get
            {
                if (m_reactInstanceManager == null)
                    m_reactInstanceManager = new ReactInstanceManager(Packages, UseDeveloperSupport);
                return m_reactInstanceManager;
            }
        }

        public ReactRootView OnCreate(JObject initialProps)
        {
            var rootView = new ReactRootView();
            rootView.StartReactApplication(ReactInstanceManager, MainComponentName, initialProps);
            return rootView;
        }

        public void OnResume(Action onBackPressed)
        {
            ReactInstanceManager.OnResume(onBackPressed);
        }

        public void OnEnteredBackground()
        {
            ReactInstanceManager.OnSuspend();
        }

        public void OnLeavingBackground()
        {
            ReactInstanceManager.OnResume(null);
        }

        /// <summary>
        /// Keeps the launch arguments for the instance.
        /// </summary>
        public void ApplyArguments(string arguments)
        {
            m_arguments = arguments;
        }
    }

    public class ReactInstanceManager
    {
        readonly List<IReactPackage> m_packages;
        readonly List<ReactRootView> m_attachedRootViews = new List<ReactRootView>();
        Action m_defaultBackButtonHandler;
        bool m_isResumed;

        internal ReactInstanceManager(List<IReactPackage> packages, bool useDeveloperSupport)
        {
            m_packages = packages;
            DevSupportManager = new DevSupportManager(this, useDeveloperSupport);
        }

        public ReactContext CurrentReactContext { get; private set; }

        public DevSupportManager DevSupportManager { get; }

        /// <summary>
        /// Builds a context from the packages' native modules, with a UIManagerModule beside them,
        /// and makes it current; it is resumed at once when the host already is.
        /// </summary>
        public Task<ReactContext> CreateReactContextAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            CurrentReactContext?.Dispose();

            var reactContext = new ReactContext();
            var modules = new List<INativeModule> { new UIManagerModule(reactContext) };
            foreach (var package in m_packages)
            {
                modules.AddRange(package.CreateNativeModules(reactContext));
                package.CreateViewManagers(reactContext);
            }
            reactContext.InitializeModules(modules);

            CurrentReactContext = reactContext;
            if (m_isResumed)
                reactContext.OnResume();
            return Task.FromResult(reactContext);
        }

        public void OnResume(Action onBackPressed)
        {
            if (onBackPressed != null)
                m_defaultBackButtonHandler = onBackPressed;
            m_isResumed = true;
            CurrentReactContext?.OnResume();
        }

        public void OnSuspend()
        {
            m_isResumed = false;
            CurrentReactContext?.OnSuspend();
        }

        /// <summary>
        /// With no script to handle the back button, the host's own handler runs.
        /// </summary>
        public void OnBackPressed()
        {
            m_defaultBackButtonHandler?.Invoke();
        }

        internal void AttachRootView(ReactRootView rootView)
        {
            m_attachedRootViews.Add(rootView);
        }

        public void DetachRootView(ReactRootView rootView)
        {
            m_attachedRootViews.Remove(rootView);
        }
    }

    public class DevSupportManager
    {
        readonly ReactInstanceManager m_reactInstanceManager;

        internal DevSupportManager(ReactInstanceManager reactInstanceManager, bool isEnabled)
        {
            m_reactInstanceManager = reactInstanceManager;
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; }

        /// <summary>
        /// A real host shows its developer menu; this one has no menu to show.
        /// </summary>
        public void ShowDevOptionsDialog()
        {
        }

        /// <summary>
        /// Reloads: builds a fresh context in place of the current one.
        /// </summary>
        public Task CreateReactContextFromPackagerAsync(CancellationToken token)
        {
            return m_reactInstanceManager.CreateReactContextAsync(token);
        }
    }

    /// <summary>
    /// The element a script component renders into; with no script engine it shows nothing.
    /// </summary>
    public class ReactRootView : Border
    {
        public string JavaScriptModuleName { get; private set; }

        public JObject InitialProps { get; private set; }

        public void StartReactApplication(ReactInstanceManager reactInstanceManager, string moduleName, JObject initialProps)
        {
            JavaScriptModuleName = moduleName;
            InitialProps = initialProps;
            reactInstanceManager.AttachRootView(this);
        }
    }
}
