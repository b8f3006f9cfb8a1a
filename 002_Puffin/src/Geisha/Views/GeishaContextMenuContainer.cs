/*
 * Provides a React view that carries a WPF context menu whose items come from a JavaScript prop.
 * The items are rebuilt on each contextMenuItems update and styled with a XAML style parsed once
 * for the type, and the menu is hidden while it has no items. Opening a menu sends
 * topOpenContextMenu to JavaScript. Through a static event bus shared by every view, it also makes
 * each other subscribed view close its own menu. Clicking an item sends topSelectContextMenuItem
 * with the item's id. Each view's bus subscription, menu handler and items are torn down when the
 * view is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Newtonsoft.Json.Linq;
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;
using ReactNative.UIManager.Events;
using ReactNative.Views.View;
using Event = ReactNative.UIManager.Events.Event;

namespace Geisha.Views
{
  public class GeishaContextMenuContainer : ReactViewManager
  {
    /// <summary>
    /// Stays null if the XAML fails to parse, which leaves items with no explicit style.
    /// </summary>
    private static readonly Style s_menuItemStyle;
    /// <summary>
    /// Static so that the menus of every view, across all manager instances, see each other's
    /// opening events.
    /// </summary>
    private static EventBus s_eventBus = new EventBus();

    // One manager serves every view, so each view's subscription is kept under the view.
    private readonly Dictionary<BorderedCanvas, IDisposable> m_eventSubscribers = new Dictionary<BorderedCanvas, IDisposable>();

    /// <summary>
    /// Sent to JavaScript when a view's menu opens; the payload carries only the target view tag.
    /// </summary>
    class GeishaContextMenuOpenEvent : Event
    {
      public GeishaContextMenuOpenEvent(int viewTag)
        : base(viewTag)
      {
      }

      public override string EventName
      {
        get
        {
          return "topOpenContextMenu";
        }
      }

      public override void Dispatch(RCTEventEmitter eventEmitter)
      {
        var eventData = new JObject();
        eventData.Add("target", ViewTag);
        eventEmitter.receiveEvent(ViewTag, EventName, eventData);
      }
    }

    /// <summary>
    /// Sent when an item is clicked; the payload adds the id that the item was given in
    /// contextMenuItems.
    /// </summary>
    class GeishaContextMenuItemSelectEvent : Event
    {
      private readonly string _itemId;

      public GeishaContextMenuItemSelectEvent(int viewTag, string itemId)
        : base(viewTag)
      {
        _itemId = itemId;
      }

      public override string EventName
      {
        get
        {
          return "topSelectContextMenuItem";
        }
      }

      public override void Dispatch(RCTEventEmitter eventEmitter)
      {
        var eventData = new JObject();
        eventData.Add("target", ViewTag);
        eventData.Add("menuItemId", _itemId);
        eventEmitter.receiveEvent(ViewTag, EventName, eventData);
      }
    }

    /// <summary>
    /// Marker type that limits what the bus accepts and lets subscribers filter by concrete type.
    /// </summary>
    private interface IEvent { }

    private class ContextMenuOpeningEvent : IEvent
    {
      public ContextMenuOpeningEvent(ContextMenu contextMenuTarget)
      {
        target = contextMenuTarget;
      }

      public ContextMenu target;
    }

    /// <summary>
    /// Thin wrapper over one Subject. Emit pushes synchronously to the current subscribers, and
    /// GetEventStream filters the shared stream down to one event type. An event emitted while
    /// nobody is subscribed is lost.
    /// </summary>
    private class EventBus
    {
      public void Emit<T>(T @event) where T : IEvent
      {
        subject.OnNext(@event);
      }

      public IObservable<T> GetEventStream<T>() where T : IEvent
      {
        return subject.OfType<T>();
      }

      private readonly Subject<IEvent> subject = new Subject<IEvent>();
    }

    static GeishaContextMenuContainer()
    {
      string menuItemStyle = @"
<Style
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
    x:Key=""MenuItemStyle"" TargetType=""{x:Type MenuItem}"">

    <Setter Property=""Padding"" Value=""8, 4, 8, 4""/>

    <Setter Property=""Template"">
        <Setter.Value>

            <ControlTemplate TargetType=""{x:Type MenuItem}"">
                <Border x:Name=""MenuItemBorder"" Padding=""24, 0, 24, 0"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"" Background=""{TemplateBinding Background}"" SnapsToDevicePixels=""True"">
                    <ContentPresenter x:Name=""ContentPresenter""  Content=""{TemplateBinding Header}"" Grid.Column=""1"" ContentSource=""Header"" Margin=""{TemplateBinding Padding}"" RecognizesAccessKey=""True"" SnapsToDevicePixels=""{TemplateBinding SnapsToDevicePixels}""/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsHighlighted"" Value=""True"">
                        <Setter Property=""Background"" TargetName=""MenuItemBorder"" Value=""#DDDDDD""/>
                        <Setter Property=""BorderBrush"" TargetName=""MenuItemBorder"" Value=""#CCCCCC""/>
                    </Trigger>
                    <Trigger Property=""IsEnabled"" Value=""False"">
                        <Setter Property=""Foreground"" Value=""#999999""/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>

</Style>";
      try
      {
        // Catching here keeps a parse failure from surfacing as a type-initializer exception on
        // every later use of the class.
        s_menuItemStyle = (Style)XamlReader.Parse(menuItemStyle);
      }
      catch (Exception)
      {
      }
    }

    public override string Name
    {
      get
      {
        return "GeishaContextMenuContainer";
      }
    }

    protected override BorderedCanvas CreateViewInstance(
      ThemedReactContext reactContext)
    {
      var view = base.CreateViewInstance(reactContext);

      // Every view gets its own menu up front, because the props, events and update hooks below
      // all dereference view.ContextMenu.
      view.ContextMenu = new ContextMenu();

      return view;
    }

    protected override void AddEventEmitters(ThemedReactContext reactContext, BorderedCanvas view)
    {
      base.AddEventEmitters(reactContext, view);

      var contextMenu = view.ContextMenu;
      contextMenu.Opened += ContextMenu_Opened;

      // When any menu opens, this view closes its own menu unless it is the one opening. The
      // subscription is stored so that OnDropViewInstance can dispose it.
      m_eventSubscribers[view] = s_eventBus.GetEventStream<ContextMenuOpeningEvent>().Subscribe((e) =>
      {
        if (e.target != contextMenu) {
          contextMenu.IsOpen = false;
        }
      });
    }

    public override void OnDropViewInstance(
      ThemedReactContext reactContext,
      BorderedCanvas view)
    {
      // Disposing the bus subscription first stops a dropped view from reacting to other menus
      // opening.
      if (m_eventSubscribers.TryGetValue(view, out IDisposable eventSubscriber)) {
        eventSubscriber.Dispose();
        m_eventSubscribers.Remove(view);
      }

      if (view.ContextMenu != null) {
        // Items are cleared and the Opened handler removed before the menu is detached, so nothing
        // left on the old menu still points back at this manager.
        clearMenuItems(view);

        view.ContextMenu.Opened -= ContextMenu_Opened;
        view.ContextMenu.IsOpen = false;
        
        view.ContextMenu = null;
      }

      base.OnDropViewInstance(reactContext, view);
    }

    [ReactProp("contextMenuItems")]
    public void SetContextMenuItems(
      BorderedCanvas view,
      JArray menuItems)
    {
      var contextMenu = view.ContextMenu;
      
      clearMenuItems(view);

      // Entries without both an id and a label are skipped. For example, {id:'copy', label:'Copy',
      // seperator:true} adds a Copy item followed by a separator line.
      foreach (JObject itemObject in menuItems)
      {
        var id = itemObject.Value<string>("id");
        var label = itemObject.Value<string>("label");
        var testID = itemObject.Value<string>("testID");

        if (id != null && label != null)
        {
          MenuItem newMenuItem = new MenuItem()
          {
            Tag = id,
            Header = label,
            Style = s_menuItemStyle,
          };

          // Value<bool> yields false when the key is absent, so an item stays enabled unless
          // disabled is true.
          bool disabled = itemObject.Value<bool>("disabled");
          if (disabled)
            newMenuItem.IsEnabled = !disabled;

          // One handler serves every item; the item's Tag carries the id that the handler reports.
          newMenuItem.Click += MenuItem_Click;

          if (!String.IsNullOrEmpty(testID))
            AutomationProperties.SetAutomationId(newMenuItem, testID);
          contextMenu.Items.Add(newMenuItem);

          var shouldSeperate = itemObject.Value<bool>("seperator");
          if (shouldSeperate)
            contextMenu.Items.Add(new Separator());
        }
      }
    }

    [ReactProp("contextMenuFontSize")]
    public void SetFontSize(BorderedCanvas view,  double fontSize)
    {
      // Set on the whole menu, so every item header inherits this size.
      view.ContextMenu.FontSize = fontSize;
    }

    protected override void OnAfterUpdateTransaction(BorderedCanvas view)
    {
      // Runs after each batch of prop updates, so an item list emptied by contextMenuItems also
      // hides the menu.
      view.ContextMenu.Visibility = view.ContextMenu.HasItems
        ? Visibility.Visible
        : Visibility.Hidden;
      if (view.ContextMenu.Visibility == Visibility.Visible) {
        view.ContextMenu.Focus();
        view.ContextMenu.CaptureMouse();
      }

      base.OnAfterUpdateTransaction(view);
    }



    public override IReadOnlyDictionary<string, object> ExportedCustomDirectEventTypeConstants
    {
      get
      {
        // Maps each native event name to the JavaScript prop that receives it; for example,
        // topSelectContextMenuItem is delivered to onSelectContextMenuItem.
        return new Dictionary<string, object>
        {
          {
            "topOpenContextMenu",
            new Dictionary<string, object>
            {
              { "registrationName", "onOpenContextMenu" },
            }
          },
          {
            "topSelectContextMenuItem",
            new Dictionary<string, object>
            {
              { "registrationName", "onSelectContextMenuItem" },
            }
          },
        };
      }
    }

    private void clearMenuItems(Canvas view)
    {
      // Click is detached from every MenuItem before Clear, so removed items keep no reference to
      // this manager. Separators have no handler and are skipped by the type check.
      foreach (object entry in view.ContextMenu.Items)
      {
        var item = entry as MenuItem;
        if (item == null)
          continue;

        item.Click -= MenuItem_Click;
      }

      view.ContextMenu.Items.Clear();
    }

    private void ContextMenu_Opened(
      Object sender,
      RoutedEventArgs e)
    {
      var contextMenu = (ContextMenu)sender;
      // Emitting before dispatching to JavaScript lets the other views close their menus first.
      s_eventBus.Emit<ContextMenuOpeningEvent>(new ContextMenuOpeningEvent(contextMenu));

      var nativeTarget = contextMenu.PlacementTarget;
      // Without a placement target there is no view tag to address, so JavaScript is not told.
      if (nativeTarget == null)
        return;

      var eventDispatcher = nativeTarget.GetReactContext()
        .GetNativeModule<UIManagerModule>()
        .EventDispatcher;
      eventDispatcher.DispatchEvent(new GeishaContextMenuOpenEvent(nativeTarget.GetTag()));
    }

    private void MenuItem_Click(
      Object sender,
      RoutedEventArgs e)
    {
      var menuItem = (MenuItem)sender;
      // SetContextMenuItems adds items straight to a ContextMenu, so the parent is that menu.
      var contextMenu = (ContextMenu)menuItem.Parent;

      var nativeTarget = contextMenu.PlacementTarget;
      if (nativeTarget == null)
        return;
      
      var eventDispatcher = nativeTarget.GetReactContext()
        .GetNativeModule<UIManagerModule>()
        .EventDispatcher;
      eventDispatcher.DispatchEvent(new GeishaContextMenuItemSelectEvent(nativeTarget.GetTag(), (string)menuItem.Tag));
    }
  }
}
