/*
 * Exposes the WPF clipboard to JavaScript as a native module, with one constant naming the custom
 * bookmark data format. Each method queues its clipboard work onto the application dispatcher and
 * returns at once. Where a promise is passed, it settles only when that queued action runs.
 */
using ReactNative.Bridge;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Geisha
{
  public class GeishaClipboardManager : ReactContextNativeModuleBase
  {
    public override string Name
    {
      get
      {
        return "GeishaClipboardManager";
      }
    }

    public GeishaClipboardManager(ReactContext reactContext)
      : base(reactContext)
    {

    }


    public override IReadOnlyDictionary<string, object> Constants
    {
      get
      {
        // Lets JavaScript read the bookmark format name instead of repeating the string when it
        // calls getData or setData.
        return new Dictionary<string, object>
        {
          { "ClipboardDataTypeBookmark", "puffin/x-bookmark-entries" }
        };
      }
    }

    [ReactMethod]
    public void containData(
      string dataType,
      IPromise promise)
    {
      // The operation must done in main ui thread.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        promise.Resolve(Clipboard.ContainsData(dataType));
      }));
    }

    [ReactMethod]
    public void getData(
      string dataType,
      IPromise promise)
    {
      // The operation must done in main ui thread.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        // Checking first makes an absent format resolve explicitly to null.
        if (!Clipboard.ContainsData(dataType))
        {
          promise.Resolve(null);
          return;
        }

        promise.Resolve(System.Windows.Clipboard.GetData(dataType));
      }));
    }

    [ReactMethod]
    public void setData(
      string dataType,
      string data)
    {
      // The operation must done in main ui thread.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        // No promise is taken, so JavaScript gets no signal when the data has been stored.
        System.Windows.Clipboard.SetData(dataType, data);
      }));
    }

    [ReactMethod]
    public void clear(IPromise promise)
    {
      // The operation must done in main ui thread.
      Application.Current.Dispatcher.BeginInvoke(new Action(() =>
      {
        Clipboard.Clear();
        promise.Resolve(null);
      }));
    }
  }
}
