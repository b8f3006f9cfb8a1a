/*
 * Supplies the RPC handlers that Context dispatches by name. Each handler takes the request's
 * parameters and a pre-made RPCResult carrying its uid, fills the result's message or error, and
 * returns it as a Task. Most handlers finish at once through wrapSyncResult, while the tree dump
 * runs on the WPF dispatcher. Loading status is stored here by SetLoadingStatus and read back by
 * GetLoadingStatus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Text;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Puffin.AutoTest
{
    class RPC
    {
        /// <summary>
        /// These stay at not loading and 0 until SetLoadingStatus is first called.
        /// </summary>
        private int m_loadingProgress = 0;
        private bool m_loading = false;

        private Point getAbsolutePoint(FrameworkElement element)
        {
            // Gives the screen position of the element's top-left corner. PointToScreen needs the
            // element to be in a visual tree shown in a window and throws otherwise; the tree dump
            // catches that per window.
            Point pt = element.PointToScreen(new Point(0, 0));
            return pt;
        }

        /// <summary>
        /// Recursively turns an element and its visual children into JSON. Each node holds the type
        /// name, name, screen position, declared and actual size, text for a TextBox or TextBlock,
        /// and AutomationId. A null element gives an empty object.
        /// </summary>
        private JObject buildVisualTree(DependencyObject element)
        {
            JObject json = new JObject();

            if (element != null)
            {
                json["TypeName"] = element.GetType().Name;

                FrameworkElement elem = element as FrameworkElement;
                if (elem != null)
                {
                    Point pt = getAbsolutePoint(elem);

                    json["Name"] = elem.Name;
                    json["X"] = pt.X;
                    json["Y"] = pt.Y;
                    // Width and Height are the declared values, which WPF leaves as NaN when
                    // unset; ActualWidth and ActualHeight are the laid-out sizes.
                    json["Width"] = elem.Width;
                    json["ActualWidth"] = elem.ActualWidth;
                    json["Height"] = elem.Height;
                    json["ActualHeight"] = elem.ActualHeight;

                    if (elem is TextBox)
                    {
                        TextBox textBox = elem as TextBox;
                        json["Text"] = textBox.Text;
                    }
                    else if (elem is TextBlock)
                    {
                        TextBlock textBlock = elem as TextBlock;

                        StringBuilder builder = new StringBuilder();
                        // TextBlock text is rebuilt from its inlines: each inline whose type has a
                        // Text property, such as Run, adds that value, and inlines without one are
                        // skipped.
                        for (Inline inline = textBlock.Inlines.FirstInline; inline != null; inline = inline.NextInline)
                        {
                            PropertyInfo prop = inline.GetType().GetProperty("Text");
                            if (prop != null)
                                builder.Append(prop.GetValue(inline, null));
                        }

                        json["Text"] = builder.ToString();
                    }
                }

                json["AutomationId"] = AutomationProperties.GetAutomationId(element);

                JArray children = new JArray();

                int childCount = VisualTreeHelper.GetChildrenCount(element);
                for (int childIndex = 0; childIndex < childCount; childIndex++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(element, childIndex);
                    if (child != null)
                    {
                        children.Add(buildVisualTree(child));
                    }
                }

                // A Popup's content is not its visual child, so when the popup has no visual
                // children and is open, its Child is walked instead.
                if (childCount == 0 && element is Popup)
                {
                    Popup popup = element as Popup;
                    if (popup.IsOpen && popup.Child != null)
                        children.Add(buildVisualTree(popup.Child));
                }

                json["Children"] = children;
            }

            return json;
        }

        private Task<RPCResult> wrapSyncResult(RPCResult result)
        {
            // Returns an already completed task, so callers get the result without waiting.
            TaskCompletionSource<RPCResult> tcs = new TaskCompletionSource<RPCResult>();
            tcs.SetResult(result);
            return tcs.Task;
        }

        public Task<RPCResult> EchoRPC(JObject parameters, RPCResult result)
        {
            result.SetMessage(parameters);
            return wrapSyncResult(result);
        }

        public Task<RPCResult> DumpVirtualTreeRPC(JObject parameters, RPCResult result)
        {
            TaskCompletionSource<RPCResult> tcs = new TaskCompletionSource<RPCResult>();

            // WPF elements may only be read on their dispatcher thread. Invoke runs the dump there
            // and blocks until it is done, so the task is already complete when returned.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                JObject message = new JObject();
                JArray rootChildren = new JArray();

                foreach (Window window in System.Windows.Application.Current.Windows)
                {
                    try
                    {
                        JObject json = buildVisualTree(window);
                        rootChildren.Add(json);
                    }
                    catch(Exception exception)
                    {
                        JObject errorJson = new JObject();

                        errorJson["Name"] = window.Name;
                        errorJson["TypeName"] = window.GetType().Name;

                        string errorMessage = exception.Message.ToString();
                        errorJson["Error"] = errorMessage;

                        // Any non-empty error makes RPCResult send success false without the tree.
                        // One failing window therefore turns the whole reply into an error
                        // carrying the last error message.
                        result.SetError(errorMessage);

                        rootChildren.Add(errorJson);
                    }
                }

                message["Children"] = rootChildren;

                result.SetMessage(message);

                tcs.SetResult(result);
            });

            return tcs.Task;
        }

        public Task<RPCResult> GetServerInfoRPC(JObject parameters, RPCResult result)
        {
            PuffinAPI.PuffinWebServerInfo serverInfo;
            // Fills the server info structure through the out parameter; six of its fields are
            // then copied into the reply.
            PuffinAPI.PuffinClientGetServerInfo(out serverInfo);

            JObject message = new JObject();
            message["DownloadBytesInMonth"] = serverInfo.downloadBytesInMonth;
            message["OriginalBytesInMonth"] = serverInfo.originalBytesInMonth;
            message["ServerGeolocation"] = serverInfo.serverGeolocation;
            message["ServerIP"] = serverInfo.serverIP;
            message["ClientGeolocation"] = serverInfo.clientGeolocation;
            message["ClientIP"] = serverInfo.clientIP;

            result.SetMessage(message);

            return wrapSyncResult(result);
        }

        public Task<RPCResult> GetPuffinDeviceIdRPC(JObject parameters, RPCResult result)
        {
            string deviceId = Puffin.CS.AppCommonDefines.DeviceId;

            JObject message = new JObject();
            message["id"] = deviceId;

            result.SetMessage(message);

            return wrapSyncResult(result);
        }

        public void SetLoadingStatus(bool loading, int loadingProgress)
        {
            m_loading = loading;
            m_loadingProgress = loadingProgress;
        }

        public Task<RPCResult> GetLoadingStatus(JObject parameters, RPCResult result)
        {
            JObject message = new JObject();
            // These are the values last stored by AutoTestClient's updateLoadingProgress, or the
            // defaults if it has not run.
            message["loading"] = m_loading;
            message["loadingProgress"] = m_loadingProgress;

            result.SetMessage(message);

            return wrapSyncResult(result);
        }
    }
}
