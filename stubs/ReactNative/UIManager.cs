// Stand-in for React Native for Windows (WPF): the view managers and view events that Puffin
// overrides and sends. There is no script engine to create views; see Bridge.cs.
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.UIManager;
using ReactNative.UIManager.Events;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ReactNative.UIManager
{
    public interface IViewManager
    {
        string Name { get; }
    }

    public abstract class ViewManager<TView> : IViewManager where TView : DependencyObject
    {
        public abstract string Name { get; }

        public virtual IReadOnlyDictionary<string, object> CommandsMap => null;

        public virtual IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants => null;

        public virtual IReadOnlyDictionary<string, object> ExportedViewConstants => null;

        protected abstract TView CreateViewInstance(ThemedReactContext reactContext);

        protected virtual void AddEventEmitters(ThemedReactContext reactContext, TView view)
        {
        }

        public virtual void OnDropViewInstance(ThemedReactContext reactContext, TView view)
        {
        }

        protected virtual void OnAfterUpdateTransaction(TView view)
        {
        }

        public virtual void SetDimensions(TView view, Dimensions dimensions)
        {
        }

        public virtual void ReceiveCommand(TView view, int commandId, JArray args)
        {
        }
    }

    public abstract class SimpleViewManager<TView> : ViewManager<TView> where TView : FrameworkElement
    {
    }

    public abstract class ViewParentManager<TView> : ViewManager<TView> where TView : DependencyObject
    {
        public abstract void AddView(TView parent, DependencyObject child, int index);

        public abstract DependencyObject GetChildAt(TView parent, int index);

        public abstract int GetChildCount(TView parent);

        public abstract void RemoveAllChildren(TView parent);

        public abstract void RemoveChildAt(TView parent, int index);
    }

    public class ThemedReactContext : ReactContext
    {
    }

    public struct Dimensions
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    public class BorderedCanvas : Canvas
    {
    }

    /// <summary>
    /// The module that owns the views; the project reaches it for its event dispatcher.
    /// </summary>
    public class UIManagerModule : ReactContextNativeModuleBase
    {
        public UIManagerModule(ReactContext reactContext)
            : base(reactContext)
        {
            EventDispatcher = new EventDispatcher(reactContext);
        }

        public override string Name => "UIManager";

        public EventDispatcher EventDispatcher { get; }
    }

    public static class DependencyObjectExtensions
    {
        static readonly DependencyProperty s_tagProperty =
            DependencyProperty.RegisterAttached("Tag", typeof(int), typeof(DependencyObjectExtensions), new PropertyMetadata(0));

        static readonly DependencyProperty s_reactContextProperty =
            DependencyProperty.RegisterAttached("ReactContext", typeof(ThemedReactContext), typeof(DependencyObjectExtensions), new PropertyMetadata(null));

        /// <summary>
        /// The tag the script knows the view by.
        /// </summary>
        public static int GetTag(this DependencyObject view)
        {
            return (int)view.GetValue(s_tagProperty);
        }

        public static ThemedReactContext GetReactContext(this DependencyObject view)
        {
            return (ThemedReactContext)view.GetValue(s_reactContextProperty);
        }
    }
}

namespace ReactNative.UIManager.Annotations
{
    /// <summary>
    /// Marks a view manager method that sets the named prop.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReactPropAttribute : Attribute
    {
        public ReactPropAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace ReactNative.UIManager.Events
{
    public abstract class Event
    {
        protected Event(int viewTag)
        {
            ViewTag = viewTag;
        }

        public int ViewTag { get; }

        public abstract string EventName { get; }

        public virtual bool CanCoalesce => true;

        public abstract void Dispatch(RCTEventEmitter eventEmitter);
    }

    public class EventDispatcher
    {
        readonly ReactContext m_reactContext;

        public EventDispatcher(ReactContext reactContext)
        {
            m_reactContext = reactContext;
        }

        public void DispatchEvent(Event @event)
        {
            // Sends the event at once, on the calling thread, to a fresh RCTEventEmitter, and
            // ignores CanCoalesce. The real dispatcher queues events, merges those that may
            // coalesce and sends them in batches.
            @event.Dispatch(m_reactContext.GetJavaScriptModule<RCTEventEmitter>());
        }
    }

    public class RCTEventEmitter : JavaScriptModuleBase
    {
        public void receiveEvent(int targetTag, string eventName, JObject @event)
        {
            Invoke(nameof(receiveEvent), targetTag, eventName, @event);
        }
    }
}

namespace ReactNative.Views.View
{
    public class ReactViewManager : ViewParentManager<BorderedCanvas>
    {
        public override string Name => "RCTView";

        protected override BorderedCanvas CreateViewInstance(ThemedReactContext reactContext)
        {
            return new BorderedCanvas();
        }

        public override void AddView(BorderedCanvas parent, DependencyObject child, int index)
        {
            parent.Children.Insert(index, (UIElement)child);
        }

        public override DependencyObject GetChildAt(BorderedCanvas parent, int index)
        {
            return parent.Children[index];
        }

        public override int GetChildCount(BorderedCanvas parent)
        {
            return parent.Children.Count;
        }

        public override void RemoveAllChildren(BorderedCanvas parent)
        {
            parent.Children.Clear();
        }

        public override void RemoveChildAt(BorderedCanvas parent, int index)
        {
            parent.Children.RemoveAt(index);
        }
    }
}

namespace ReactNative.Touch
{
    /// <summary>
    /// Sends a view's pointer input to the script in a real host; here there is no script to
    /// send it to.
    /// </summary>
    public class TouchHandler : IDisposable
    {
        public TouchHandler(UIElement view)
        {
        }

        public void Dispose()
        {
        }
    }
}
