// Stand-in for React Native for Windows (WPF), which no registry serves in a buildable form: the
// bridge between native modules and the script. There is no script engine; every call the native
// side makes into the script is raised as ReactContext.JavaScriptCalled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ReactNative.Bridge
{
    public interface INativeModule
    {
        string Name { get; }

        IReadOnlyDictionary<string, object> Constants { get; }

        void Initialize();

        void OnReactInstanceDispose();
    }

    public interface IPromise
    {
        void Resolve(object value);

        void Reject(Exception exception);
    }

    public interface ILifecycleEventListener
    {
        void OnSuspend();

        void OnResume();

        void OnDestroy();
    }

    public interface IReactPackage
    {
        IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext);

        IReadOnlyList<Type> CreateJavaScriptModulesConfig();

        IReadOnlyList<UIManager.IViewManager> CreateViewManagers(ReactContext reactContext);
    }

    public interface IAsyncDisposable
    {
        Task DisposeAsync();
    }

    /// <summary>
    /// Runs the script bundle in a real host; here nothing implements it.
    /// </summary>
    public interface IJavaScriptExecutor
    {
    }

    /// <summary>
    /// Marks a method that the script may call on a native module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReactMethodAttribute : Attribute
    {
    }

    public abstract class ReactContextNativeModuleBase : INativeModule
    {
        protected ReactContextNativeModuleBase(ReactContext reactContext)
        {
            Context = reactContext;
        }

        public ReactContext Context { get; }

        public abstract string Name { get; }

        public virtual IReadOnlyDictionary<string, object> Constants => new Dictionary<string, object>();

        public virtual void Initialize()
        {
        }

        public virtual void OnReactInstanceDispose()
        {
        }
    }

    /// <summary>
    /// A module of the script that native code calls; each call becomes a JavaScriptCalled event.
    /// </summary>
    public abstract class JavaScriptModuleBase
    {
        internal ReactContext Context { get; set; }

        protected void Invoke(string method, params object[] arguments)
        {
            Context.OnJavaScriptCalled(new JavaScriptCallEventArgs(GetType().Name, method, arguments));
        }
    }

    public sealed class JavaScriptCallEventArgs : EventArgs
    {
        public JavaScriptCallEventArgs(string module, string method, object[] arguments)
        {
            Module = module;
            Method = method;
            Arguments = arguments;
        }

        public string Module { get; }

        public string Method { get; }

        public object[] Arguments { get; }
    }

    /// <summary>
    /// Holds the native modules of one instance and moves them between resumed and suspended.
    /// </summary>
    public class ReactContext
    {
        readonly List<INativeModule> m_nativeModules = new List<INativeModule>();
        readonly List<ILifecycleEventListener> m_lifecycleEventListeners = new List<ILifecycleEventListener>();
        bool m_isResumed;

        /// <summary>
        /// Raised for each call into the script: a device event, a view event.
        /// </summary>
        public event EventHandler<JavaScriptCallEventArgs> JavaScriptCalled;

        public T GetNativeModule<T>() where T : INativeModule
        {
            return m_nativeModules.OfType<T>().FirstOrDefault();
        }

        public T GetJavaScriptModule<T>() where T : JavaScriptModuleBase, new()
        {
            return new T { Context = this };
        }

        /// <summary>
        /// A listener added while the context is resumed hears OnResume at once.
        /// </summary>
        public void AddLifecycleEventListener(ILifecycleEventListener listener)
        {
            m_lifecycleEventListeners.Add(listener);
            if (m_isResumed)
                listener.OnResume();
        }

        internal void InitializeModules(IEnumerable<INativeModule> modules)
        {
            m_nativeModules.AddRange(modules);
            foreach (var module in m_nativeModules)
                module.Initialize();
        }

        internal void OnResume()
        {
            if (m_isResumed)
                return;
            m_isResumed = true;
            foreach (var listener in m_lifecycleEventListeners.ToList())
                listener.OnResume();
        }

        internal void OnSuspend()
        {
            if (!m_isResumed)
                return;
            m_isResumed = false;
            foreach (var listener in m_lifecycleEventListeners.ToList())
                listener.OnSuspend();
        }

        internal void Dispose()
        {
            foreach (var listener in m_lifecycleEventListeners.ToList())
                listener.OnDestroy();
            foreach (var module in m_nativeModules)
                module.OnReactInstanceDispose();
        }

        internal void OnJavaScriptCalled(JavaScriptCallEventArgs args)
        {
            JavaScriptCalled?.Invoke(this, args);
        }
    }
}
