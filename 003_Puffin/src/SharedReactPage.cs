using ReactNative;
using ReactNative.Bridge;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Puffin.CS;
using ReactNative.Modules.Launch;
using System.Threading;
using System.Windows;

namespace Puffin
{
    public class SharedReactPage : Page, ReactNative.Bridge.IAsyncDisposable
    {
        readonly ReactInstanceManager _reactInstanceManager;
        readonly Lazy<ReactRootView> _rootView;
        readonly string _componentName;

        public SharedReactPage(string componentName)
        {
            // The host must be stored in Application properties before any page is built; if it is
            // missing, the next line throws NullReferenceException.
            ReactNativeHost reactNativeHost = Application.Current.Properties["ReactNativeHost"] as ReactNativeHost;

            _reactInstanceManager = reactNativeHost.ReactInstanceManager;

            _componentName = componentName;
            // The view is made on first access of RootView, and making it also sets it as the page
            // content.
            _rootView = new Lazy<ReactRootView>(() =>
            {
                var rootView = CreateRootView();
                this.Content = rootView;
                return rootView;
            });
        }

        /// <summary>
        /// The <see cref="ReactInstanceManager"/>.
        /// </summary>
        public ReactInstanceManager ReactInstanceManager => _reactInstanceManager;

        /// <summary>
        /// The path to the JavaScript bundle file.
        /// </summary>
        public virtual string JavaScriptBundleFile
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The path to the main module, for example "index.windows".
        /// </summary>
        public virtual string JavaScriptMainModuleName
        {
            get
            {
                return "index.windows";
            }
        }

        /// <summary>
        /// Instantiates a new <see cref="IJavaScriptExecutor"/> instance. This can
        /// be useful for injecting an altered JSC executor.
        /// </summary>
        public virtual Func<IJavaScriptExecutor> JavaScriptExecutorFactory
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The root view.
        /// </summary>
        public ReactRootView RootView => _rootView.Value;

        /// <summary>
        /// Invoked the when the app creats the page.
        /// </summary>
        /// <param name="arguments">The app made arguments</param>
        public void OnCreate(string[] arguments)
        {
            OnCreate(arguments, null);
        }

        /// <summary>
        /// Invoked the when the app creats the page.
        /// </summary>
        /// <param name="arguments">The app made arguments</param>
        /// <param name="initialProps">The initial props for the react side</param>
        public void OnCreate(string[] arguments, JObject initialProps)
        {
            // RootView is touched first here, so the view is built and set as content at this
            // point.
            RootView.StartReactApplication(ReactInstanceManager, _componentName, initialProps);

            // hook Accelerator keys to rootview for DevSupport
            RootView.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));
            RootView.Focusable = true;
            RootView.Focus();
            RootView.FocusVisualStyle = null;
        }

        /// <summary>
        /// Invoked the when the app suspends.
        /// </summary>
        public void OnSuspend()
        {
            ReactInstanceManager.OnSuspend();
        }

        /// <summary>
        /// Invoked the when the app resumes.
        /// </summary>
        public void OnResume(Action onBackPressed)
        {
            ReactInstanceManager.OnResume(onBackPressed);
        }

        /// <summary>
        /// Dev shortcuts work only while dev support is enabled: Ctrl+D or Ctrl+M opens the dev
        /// menu, Ctrl+R reloads from the packager.
        /// </summary>
        async void OnAcceleratorKeyActivated(object sender, KeyEventArgs e)
        {
            if (ReactInstanceManager.DevSupportManager.IsEnabled)
            {
                bool isCtrlKeyDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (isCtrlKeyDown && (e.Key == Key.D || e.Key == Key.M))
                {
                    ReactInstanceManager.DevSupportManager.ShowDevOptionsDialog();
                }

                if (isCtrlKeyDown && e.Key == Key.R)
                {
                    await ReactInstanceManager.DevSupportManager.CreateReactContextFromPackagerAsync(CancellationToken.None);
                }
            }

            // Back and BrowserBack go to the instance manager whether or not dev support is on.
            if (e.Key == Key.Back || e.Key == Key.BrowserBack)
            {
                ReactInstanceManager.OnBackPressed();
            }
        }

        /// <summary>
        /// Asynchronously dispose of the resources for this stage.
        /// </summary>
        public Task DisposeAsync()
        {
            // A page that OnCreate never ran for has no root view to detach.
            if (!_rootView.IsValueCreated)
                return Task.CompletedTask;

            // A new delegate over the same instance method compares equal, so this removes the
            // handler added in OnCreate.
            RootView?.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));

            ReactInstanceManager.DetachRootView(RootView);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates the root view for the instance manager.
        /// </summary>
        /// <returns>The root view.</returns>
        protected virtual ReactRootView CreateRootView()
        {
            return new ReactRootView();
        }
    }
}
