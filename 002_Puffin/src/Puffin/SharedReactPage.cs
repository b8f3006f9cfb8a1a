/*
 * Shows one React component in a WPF Page, using the ReactInstanceManager shared through
 * Application.Current.Properties["ReactNativeHost"]. The root view is created on the first use of
 * RootView and becomes the page's content. OnCreate starts the component in it, hooks key-down
 * handling and gives it focus, and DisposeAsync later removes the handler and detaches the view.
 * Key handling provides developer shortcuts when developer support is on and maps the browser back
 * key to OnBackPressed.
 */
using Newtonsoft.Json.Linq;
using ReactNative;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Puffin
{
    public class SharedReactPage : Page, IAsyncDisposable
    {
        private readonly ReactInstanceManager _reactInstanceManager;
        private readonly Lazy<ReactRootView> _rootView;
        private readonly string _componentName;

        public SharedReactPage(string componentName)
        {
            // App.OnCreate must have stored the host first; otherwise the cast gives null and the
            // next line throws.
            var ReactNativeHost = Application.Current.Properties["ReactNativeHost"] as ReactNativeHost;
            _reactInstanceManager = ReactNativeHost.ReactInstanceManager;
            _componentName = componentName;

            // Lazy, so the view is built and set as Content on the first RootView access;
            // subclasses can supply their own view through CreateRootView.
            _rootView = new Lazy<ReactRootView>(() =>
            {
                var rootView = CreateRootView();
                this.Content = rootView;
                return rootView;
            });
        }

        public ReactInstanceManager ReactInstanceManager => _reactInstanceManager;

        /// <summary>
        /// Defaults that subclasses can override.
        /// </summary>
        public virtual string JavaScriptBundleFile => null;

        public virtual string JavaScriptMainModuleName => "index.windows";

        public virtual Func<IJavaScriptExecutor> JavaScriptExecutorFactory => null;

        public ReactRootView RootView => _rootView.Value;

        public void OnCreate(string[] arguments)
        {
            OnCreate(arguments, null);
        }

        /// <summary>
        /// The first access to RootView here creates the view; initialProps may be null, as the
        /// one-argument overload passes.
        /// </summary>
        public void OnCreate(string[] arguments, JObject initialProps)
        {
            RootView.StartReactApplication(
                ReactInstanceManager,
                _componentName,
                initialProps);
            // Key-down events from the root view are routed to OnAcceleratorKeyActivated.
            RootView.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));

            // Give keyboard focus to RootView. We will get KeyDown event through OnAcceleratorKeyActivated.
            RootView.Focusable = true;
            RootView.Focus();

            // Remove the 1px dotted rectangle of keyboard focused control.
            RootView.FocusVisualStyle = null;
        }

        public void OnSuspend()
        {
            ReactInstanceManager.OnSuspend();
        }

        public void OnResume(Action onBackPressed)
        {
            ReactInstanceManager.OnResume(onBackPressed);
        }

        public Task DisposeAsync()
        {
            // A page that OnCreate never ran for has no root view to detach.
            if (!_rootView.IsValueCreated)
                return Task.CompletedTask;

            // Removal works with a new delegate because delegates to the same method on the same
            // instance compare equal.
            RootView?.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));
            // The view is detached after the handler is removed, so no key events reach a detached
            // view.
            ReactInstanceManager.DetachRootView(RootView);
            return Task.CompletedTask;
        }

        protected virtual ReactRootView CreateRootView()
        {
            return new ReactRootView();
        }

        /// <summary>
        /// When developer support is enabled, Ctrl+D or Ctrl+M opens the developer options and
        /// Ctrl+R reloads from the packager. The method is async void, so the reload is not awaited
        /// by the caller.
        /// </summary>
        private async void OnAcceleratorKeyActivated(object sender, KeyEventArgs e)
        {
            if (ReactInstanceManager.DevSupportManager.IsEnabled)
            {
                var isCtrlKeyDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (isCtrlKeyDown &&
                    (e.Key == Key.D || e.Key == Key.M))
                {
                    ReactInstanceManager.DevSupportManager.ShowDevOptionsDialog();
                }

                if (isCtrlKeyDown &&
                    e.Key == Key.R)
                {
                    await ReactInstanceManager.DevSupportManager.CreateReactContextFromPackagerAsync(
                        CancellationToken.None);
                }
            }

            // Browser Back is forwarded whether or not developer support is on, and e.Handled is
            // left unchanged.
            if (e.Key == Key.BrowserBack)
            {
                ReactInstanceManager.OnBackPressed();
            }
        }
    }
}
