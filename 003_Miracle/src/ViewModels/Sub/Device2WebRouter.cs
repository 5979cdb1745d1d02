/*
 * Links a connected device with the web view. When the page navigates, the NC data for the new URL
 * is written to the device, or kept in a one-entry buffer if no device is connected or the write
 * fails. Text read from the device is assembled into complete messages and pushed to the page as
 * status. On connect, a new device or a reload request sends the page to a URL built from the
 * device info and language. The same device reconnecting is instead offered the held data. Attach
 * subscribes every handler and Detach removes them.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using ALBETO.MK.Device;
using Miracle.Utils;
using Miracle.ViewModels;
using Miracle.Views;
using Miracle.Enum;
using Miracle.Environment;
using System.Web;

namespace Miracle.ViewModels.Sub
{
    public class Device2WebRouter
    {
        public IDeviceControl DeviceControl { private get; set; }
        private WebControl WebControl { get; set; }
        private IWebView MainPage { get; set; }
        public IDevice CurrentDevice { get; set; }
        public IDeviceInfo DeviceInfo { get; set; }
        /// <summary>
        /// Set on disconnect and compared by address on the next connect, to tell a reconnect of
        /// the same device from a new one.
        /// </summary>
        public IDevice LastDevice { get; set; }


        /// <summary>
        /// Gathers device output across reads until it forms complete messages. It is cleared on
        /// each navigation, so partial output from the previous page does not carry over.
        /// </summary>
        private readonly DeviceReadBuffer device2WebBuffer = new DeviceReadBuffer();
        /// <summary>
        /// Holds only the latest NC data that could not be delivered. Writes from the background
        /// task go through lockObj.
        /// </summary>
        private readonly StringBuilder web2DeviceBuffer    = new StringBuilder();

        private readonly object lockObj = new object();

        private Device2WebRouter(IDeviceControl deviceComm, WebControl webControl, IWebView mainPage)
        {
            DeviceControl = deviceComm;
            WebControl = webControl;
            MainPage = mainPage;
        }

        public static Device2WebRouter Attach(IDeviceControl communication, WebControl webControl, IWebView webviewPage)
        {
            var d2w = new Device2WebRouter(communication, webControl, webviewPage);
            d2w.Attach();
            return d2w;
        }

        private void Attach()
        {
            MainPage.WebNavigated += Webview_Navigated;

            DeviceControl.ReadCallback += DeviceReadCallback;
            DeviceControl.DeviceConnected += DeviceConnected;
            DeviceControl.DeviceDisConnected += DeviceDisConnected;

            UserSetting.UserSet.LanguageChanged += UserSet_LanguageChanged;
        }

        private void UserSet_LanguageChanged(object sender, EventArgs e)
        {
            // Reuses the device info last passed to WebNavigate, so the page reloads for the same
            // device in the new language.
            WebNavigate(DeviceInfo, UserSetting.UserSet.Language);
        }

        public static void Detach(Device2WebRouter device2WebRouter)
        {
            device2WebRouter.Detach();
        }

        private void Detach()
        {
            if (MainPage != null)
            {
                MainPage.WebNavigated -= Webview_Navigated;
            }

            if (DeviceControl != null)
            {
                DeviceControl.ReadCallback -= DeviceReadCallback;
                DeviceControl.DeviceConnected -= DeviceConnected;
                DeviceControl.DeviceDisConnected -= DeviceDisConnected;
            }

            if (UserSetting.UserSet != null)
            {
                UserSetting.UserSet.LanguageChanged -= UserSet_LanguageChanged;
            }


            // After Detach these members are null, so the router must not be used again.
            DeviceControl = null;
            WebControl = null;
            MainPage = null;
        }

        public void WebNavigate(IDeviceInfo deviceInfo, string lang = null)
        {
            // Stored even when the data is incomplete, so a later language change retries with it.
            // Nothing is navigated without complete data.
            DeviceInfo = deviceInfo;

            if (deviceInfo?.HasCompleteData ?? false)
            {
                var uriBuilder = new UriBuilder(WebControl.MainUrl);
                var urlParameters = HttpUtility.ParseQueryString(string.Empty);
                urlParameters.Add("mid", deviceInfo.MachineID);
                urlParameters.Add("serial", deviceInfo.SerialNumber);
                urlParameters.Add("version", deviceInfo.FirmWareVersion);

                if (lang != null)
                {
                    urlParameters.Add("lang", lang);
                }

                // The query holds mid, serial, version and, when given, lang. The collection's
                // ToString URL-encodes the values.
                uriBuilder.Query = $"?{urlParameters}";

                WebviewNavigate(uriBuilder.Uri.ToString());
            }
        }

        private void WebviewNavigate(string url)
        {
            MainPage.WebNavigate(url);
        }

        private void Webview_Navigated(string url)
        {
            // Runs off the navigation callback's thread. Any exception ends the task without
            // reporting, and a parse failure leaves both buffers as they were.
            Task.Run(() =>
            {
                try
                {
                    WebControl.CurrentUrl = url;
                    var data = WebControl.GetNCdata();
                    device2WebBuffer.Clear();

                    if (DeviceControl.IsConnected)
                    {
                        // A failed write falls back to buffering, the same as when no device is
                        // connected.
                        if (!DeviceControl.Write(data))
                        {
                            PushWeb2DeviceBuffer(data);
                        }
                    }
                    else
                    {
                        PushWeb2DeviceBuffer(data);
                    }
                }
                catch (StringParser.InvalidStringFormatException)
                {
                    return;
                }
                catch(Exception)
                {
                    return;
                }
            });
        }

        void PushWeb2DeviceBuffer(string data)
        {
            lock (lockObj)
            {
                // Replaces rather than appends, so only the most recent page's data is kept.
                web2DeviceBuffer.Clear();
                web2DeviceBuffer.Append(data);
            }
        }
        private void DeviceReadCallback(string value)
        {

            void Write(string data)
            {
                device2WebBuffer.PushBack(data);

                // One read can complete several messages, so every complete one is forwarded
                // before waiting for more input.
                while (device2WebBuffer.IsCompleted)
                {
                    string s = device2WebBuffer.PopFront();

                    WebControl.PushStatus(s);
                }
            }

            try
            {
                var replacedValue = value.Replace("\n", string.Empty);
                
                Write(replacedValue);
            }
            catch (StringParser.InvalidStringFormatException)
            {
                return;
            }
        }


        private void DeviceConnected(object sender, DeviceEventArgs e)
        {
            var deviceInfo = e.DeviceInfo;
            CurrentDevice = e.Device;

            // On a first connect LastDevice is null, so any device with an address counts as new
            // and the page navigates.
            if (CurrentDevice?.Address != LastDevice?.Address || (sender as DeviceControl).ReloadDeviceInfoFlag)
            {
                WebNavigate(deviceInfo, UserSetting.UserSet.Language);
            }
            else
            {
                // Same device reconnecting. The prompt runs on the UI thread, and the held data is
                // cleared whether or not the user accepts the rewrite.
                MainThreadInvoker.Invoker.Invoke(async () =>
                {
                    if (web2DeviceBuffer.Length > 0)
                    {
                        bool result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                            TextResource.Text[TextIndex.ConnectionGuide], TextResource.Text[TextIndex.NcDataReWriteQueryMessage],
                            TextResource.Text[TextIndex.Yes], TextResource.Text[TextIndex.No]);

                        if (result)
                        {
                            (sender as IDeviceControl)?.Write(web2DeviceBuffer.ToString());
                        }

                        web2DeviceBuffer.Clear();
                    }
                });
            }
        }


        private void DeviceDisConnected(object sender, DeviceEventArgs e)
        {
            LastDevice = e.Device;
            CurrentDevice = null;
        }
    }
}
