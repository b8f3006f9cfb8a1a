/*
 * Provides a React view manager whose views each get their own React Native TouchHandler, kept in
 * an attached dependency property on the view. The handler is created with the view, then disposed
 * and removed when the view is dropped, so its lifetime matches the view's.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using ReactNative.Touch;
using ReactNative.UIManager;
using ReactNative.Views.View;

namespace Geisha.Views
{
  internal static class GeishaPopupWrappedRootViewExtensions
  {
    /// <summary>
    /// Registered as an attached property owned by the manager type, so any DependencyObject can
    /// carry a handler without a custom view class.
    /// </summary>
    public static readonly DependencyProperty TouchHandlerProperty =
      DependencyProperty.RegisterAttached("TouchHandler", typeof(TouchHandler), typeof(GeishaPopupWrappedRootViewManager), new FrameworkPropertyMetadata(null));

    public static void SetTouchHandler(this DependencyObject element, TouchHandler touchHandler)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      // Passing null clears the value instead of storing null, so the property reverts to its
      // default.
      if (touchHandler != null)
      {
        element.SetValue(TouchHandlerProperty, touchHandler);
      }
      else
      {
        element.ClearValue(TouchHandlerProperty);
      }
    }

    public static TouchHandler GetTouchHandler(this DependencyObject element)
    {
      if (element == null) throw new ArgumentNullException("element");

      return (TouchHandler)element.GetValue(TouchHandlerProperty);
    }
  }

  internal class GeishaPopupWrappedRootViewManager : ReactViewManager
  {
    public override string Name
    {
      get
      {
        return "GeishaPopupWrappedRootView";
      }
    }

    protected override BorderedCanvas CreateViewInstance(ThemedReactContext reactContext)
    {
      var view = base.CreateViewInstance(reactContext);
      TouchHandler touchHandler = new TouchHandler(view);

      view.SetTouchHandler(touchHandler);

      return view;
    }

    public override void OnDropViewInstance(ThemedReactContext reactContext, BorderedCanvas view)
    {
      var touchHandler = view.GetTouchHandler();
      // A view without a stored handler is dropped without any disposal step.
      if (touchHandler != null)
      {
        touchHandler.Dispose();
        view.SetTouchHandler(null);
      }

      base.OnDropViewInstance(reactContext, view);
    }
  }
}
