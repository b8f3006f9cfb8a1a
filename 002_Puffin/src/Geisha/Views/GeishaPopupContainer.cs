/*
 * Presents React content in a WPF Popup hosted inside a Canvas that serves as the React view. The
 * canvas's sole child is the popup, which opens as soon as it is created and is positioned against
 * the canvas. Every child operation is redirected to the popup's single Child slot. Props choose
 * the placement mode and whether a click outside closes the popup. A close hides the canvas and
 * sends topPopupClose to JavaScript.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json.Linq;
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;
using ReactNative.UIManager.Events;

namespace Geisha.Views
{
  class GeishaPopupContainer : ViewParentManager<Canvas>
  {
    public override string Name
    {
      get
      {
        return "GeishaPopupContainer";
      }
    }

    protected override Canvas CreateViewInstance(ThemedReactContext reactContext)
    {
      var view = new Canvas();

      var popup = new Popup();
      view.Children.Add(popup);

      // The popup opens at creation, so showing it needs no prop; its placement is relative to the
      // canvas, which is set just below.
      popup.IsOpen = true;
      popup.AllowsTransparency = true;

      popup.PlacementTarget = view;

      popup.Closed += OnClosed;

      return view;
    }

    public override void OnDropViewInstance(ThemedReactContext reactContext, Canvas view)
    {
      var popup = GetPopup(view);

      // Unhooking Closed keeps a later close of this popup from dispatching an event for a view
      // that has already been dropped.
      popup.Closed -= OnClosed;

      base.OnDropViewInstance(reactContext, view);
    }

    public override void SetDimensions(Canvas view, Dimensions dimensions)
    {
      var popup = GetPopup(view);

      // Layout from React is applied to the popup rather than the canvas, placing it at X,Y inside
      // the canvas with the given width and height.
      Canvas.SetLeft(popup, dimensions.X);
      Canvas.SetTop(popup, dimensions.Y);
      popup.Width = dimensions.Width;
      popup.Height = dimensions.Height;
    }

    [ReactProp("popupPosition")]
    public void SetCloseOnTouchOut(
      Canvas view,
      string popupPosition)
    {
      var popup = GetPopup(view);

      // Any other string leaves the current placement unchanged.
      if (popupPosition == "relative")
      {
        popup.Placement = PlacementMode.Relative;
      }
      else if (popupPosition == "absolute")
      {
        popup.Placement = PlacementMode.Absolute;
      }
      else if (popupPosition == "mouse")
      {
        popup.Placement = PlacementMode.Mouse;
      }
    }

    [ReactProp("closeOnTouchOut")]
    public void SetCloseOnTouchOut(
      Canvas view,
      bool closeOnTouchOut)
    {
      var popup = GetPopup(view);

      // The mapping is inverted: closeOnTouchOut true sets StaysOpen false, so a click outside
      // closes the popup and triggers OnClosed.
      popup.StaysOpen = !closeOnTouchOut;
    }

    public override IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants
    {
      get
      {
        return new Dictionary<string, object>
        {
          {
            "topPopupClose",
            new Dictionary<string, object>
            {
              { "registrationName", "onPopupClose" },
            }
          },
        };
      }
    }

    public override void AddView(Canvas parent, DependencyObject child, int index)
    {
      // The popup holds one element, so only index 0 is accepted, and a second add throws even at
      // index 0.
      if (index != 0)
      {
        throw new ArgumentOutOfRangeException("index", FormattableString.Invariant($"{"Popup"} currently only supports one child."));
      }

      var popup = GetPopup(parent);
      if (popup.Child != null)
      {
        throw new InvalidOperationException(FormattableString.Invariant($"{"Popup"} already has a child element."));
      }

      popup.Child = (UIElement)child;
    }

    public override DependencyObject GetChildAt(Canvas parent, int index)
    {
      if (index != 0)
      {
        throw new ArgumentOutOfRangeException("index", "Popup currently only supports one child.");
      }

      // Throws rather than returning null when the popup is empty.
      return EnsureChild(parent);
    }

    public override int GetChildCount(Canvas parent)
    {
      var popup = GetPopup(parent);
      return popup.Child == null ? 0 : 1;
    }

    public override void RemoveAllChildren(Canvas parent)
    {
      var popup = GetPopup(parent);
      popup.Child = null;
    }

    public override void RemoveChildAt(Canvas parent, int index)
    {
      if (index != 0)
      {
        throw new ArgumentOutOfRangeException("index", "Popup currently only supports one child.");
      }

      // Ensure we've got a child
      EnsureChild(parent);
      // Removing at index 0 empties the single slot, the same as removing all children.
      RemoveAllChildren(parent);
    }

    private static DependencyObject EnsureChild(Canvas view)
    {
      var popup = GetPopup(view);
      var child = popup.Child;
      if (child == null)
      {
        throw new InvalidOperationException(FormattableString.Invariant($"{"Popup"} does not have any children."));
      }

      var result = child as DependencyObject;
      if (result == null)
      {
        throw new InvalidOperationException(FormattableString.Invariant($"Invalid child element in {"Popup"}."));
      }

      return result;
    }

    private static Popup GetPopup(Canvas containerView)
    {
      // Guards the structure built in CreateViewInstance: the canvas has exactly one child, the
      // popup.
      if (containerView.Children.Count != 1)
      {
        throw new InvalidOperationException("Invalid popup container view structure");
      }

      return containerView.Children[0] as Popup;
    }

    private void OnClosed(object sender, EventArgs e)
    {
      var popup = (Popup)sender;

      var nativeTarget = popup.PlacementTarget;
      // Hiding the canvas marks the view as closed on the native side before JavaScript hears of
      // it.
      nativeTarget.Visibility = Visibility.Hidden;

      var eventDispatcher = nativeTarget.GetReactContext()
        .GetNativeModule<UIManagerModule>()
        .EventDispatcher;
      eventDispatcher.DispatchEvent(new GeishaPopupContainerCloseEvent(nativeTarget.GetTag()));
    }

    /// <summary>
    /// The payload carries only the target tag; ExportedCustomDirectEventTypeConstants routes it to
    /// onPopupClose.
    /// </summary>
    class GeishaPopupContainerCloseEvent : Event
    {
      public GeishaPopupContainerCloseEvent(int viewTag)
        : base(viewTag)
      {
      }

      public override string EventName
      {
        get
        {
          return "topPopupClose";
        }
      }

      public override void Dispatch(RCTEventEmitter eventEmitter)
      {
        var eventData = new JObject();
        eventData.Add("target", ViewTag);
        eventEmitter.receiveEvent(ViewTag, EventName, eventData);
      }
    }
  }
}
