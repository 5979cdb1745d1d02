/*
 * Handles device connection events for the app's main screen. It beeps the device on connect and
 * on the disconnecting event, shows the device name in the title, and stores the device and its
 * info in settings. It also offers to connect USB devices that are found, and retries Bluetooth
 * connections after errors. Every read or write keeps the screen on and restarts a two-minute
 * one-shot timer that lets it turn off. A resource-free notification during reconnecting stops
 * further attempts for the rest of the object's life.
 */
using System;
using System.Threading.Tasks;

using Miracle.Utils;
using ALBETO.MK.Device;
using Miracle.Views;
using Miracle.Views.Control;
using Miracle.Environment;
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Utils;
using Xamarin.Essentials;

namespace Miracle.ViewModels.Sub
{
    public class DeviceEvent
    {
        private DeviceControl DeviceControl { set; get; }
        private IMainThreadInvoker Invoker { set; get; }
        private MainTitleView MainTitleView { set; get; }

        private readonly System.Timers.Timer screenTimer = new System.Timers.Timer();

        /// <summary>
        /// Starts true and is only ever set false, by AutoReConnectAction. Once it is false,
        /// AutoReConnect makes no more connect attempts.
        /// </summary>
        private bool TryConnect = true;

        private DeviceEvent(DeviceControl deviceControl, MainTitleView mainTitleView, IMainThreadInvoker invoker)
        {
            DeviceControl = deviceControl;
            MainTitleView = mainTitleView;
            Invoker = invoker;

            SetTimer();
        }

        public static DeviceEvent Attach(DeviceControl deviceControl, MainTitleView mainTitleView, IMainThreadInvoker invoker)
        {
            var evt = new DeviceEvent(deviceControl, mainTitleView, invoker);
            evt.Attach();
            return evt;
        }

        private void Attach()
        {
            DeviceControl.DeviceConnected += DeviceConnected;
            DeviceControl.DeviceDisConnected += DeviceDisconnected;
            DeviceControl.DeviceDisConnecting += DeviceDisConnecting;
            DeviceControl.DeviceConnectionError += DeviceConnectionError;

            DeviceControl.UsbDeviceFound += UsbDeviceFound;

            DeviceControl.WriteCallback += WriteCallback;
            DeviceControl.ReadCallback += ReadCallback;
        }

        private void DeviceDisConnecting(object sender, DeviceEventArgs e)
        {
            DeviceControl.Write(MachineCommand.Beep11);
        }

        public static void Detach(DeviceEvent deviceEvent)
        {
            deviceEvent.Detach();
        }

        private void Detach()
        {
            DeviceControl.DeviceConnected -= DeviceConnected;
            DeviceControl.DeviceDisConnected -= DeviceDisconnected;
            DeviceControl.DeviceDisConnecting -= DeviceDisConnecting;
            DeviceControl.DeviceConnectionError -= DeviceConnectionError;

            DeviceControl.UsbDeviceFound -= UsbDeviceFound;

            DeviceControl.WriteCallback -= WriteCallback;
            DeviceControl.ReadCallback -= ReadCallback;
        }

        private void ReadCallback(string obj)
        {
            KeepScreenOn();
        }

        private void WriteCallback(string obj)
        {
            KeepScreenOn();
        }

        private async void UsbDeviceFound(IDevice device)
        {

            try
            {
                // The delay makes this async void handler return to the event raiser at once; the
                // connecting check and the prompt run afterwards.
                await Task.Delay(1);

                if (DeviceControl.IsConnecting)
                {
                    return;
                }

                var ans = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(TextResource.Text[TextIndex.UsbDeviceDetected],
                    TextResource.Text[TextIndex.RequestResponseConnect], TextResource.Text[TextIndex.Yes],
                    TextResource.Text[TextIndex.No]);

                if (ans)
                {
                    // Any current connection is closed first, so the chosen USB device replaces
                    // it.
                    if (DeviceControl.IsConnected)
                    {
                        await DeviceControl.DisConnectAsync();
                    }

                    DeviceControl.SelectedDevice = device;

                    await DeviceControl.ConnectAsync();
                }
            }
            catch
            {

            }
        }

        private async void DeviceConnected(object sender, DeviceEventArgs e)
        {

            DeviceControl.Write(MachineCommand.Beep1);

            await Invoker.InvokeAsync(() =>
            {
                MainTitleView.TitleLabel.Text = e.Device.Name;
            });

            // Stored in the settings and saved together with the device info when present.
            Configuration.Settings[Configuration.Device] = new BtDevice(e.Device.Name, e.Device.Address);

            if (e.DeviceInfo != null)
            {
                Configuration.Settings[Configuration.DeviceInfo] = new DeviceInfo(e.DeviceInfo);
            }

            Configuration.Settings.Save();
        }

        private async void DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            await Invoker.InvokeAsync(() =>
            {
                MainTitleView.TitleLabel.Text = string.Empty;
            });
        }

        private async void DeviceConnectionError(Object sender, DeviceEventArgs e)
        {
            // Only errors on devices whose exact type is BtDevice lead to reconnecting; other
            // device types are ignored.
            if(e.Device.GetType() == typeof(BtDevice))
            {
                await AutoReConnect((e.Device as BtDeviceExtension), 4);

                // The error alert appears only when reconnecting failed and the user is not
                // already on the device page.
                if (App.NaviPage.CurrentPage.GetType() != typeof(DevicePage) && !DeviceControl.IsConnected)
                {
                    App.DisplayAlert(TextResource.Text[TextIndex.ConnectionError], TextResource.Text[TextIndex.DeviceReadFailMessage],
                        TextResource.Text[TextIndex.OK]);
                }

            }
        }

        public async Task AutoReConnect(BtDeviceExtension device, int repeat = 0)
        {
            // Subscribed only while the loop runs, so a resource-free notification can stop the
            // remaining attempts.
            MemoryManager.ResourceFree += AutoReConnectAction;

            int num = 0;

            // num runs from 0 to repeat inclusive, so repeat 4 allows up to five passes and repeat
            // 0 allows one. A pass still counts when it skips connecting because the device page
            // is open, the control is disabled or TryConnect is false.
            while (num <= repeat && !DeviceControl.IsConnected)
            {
                if (App.NaviPage.CurrentPage.GetType() != typeof(DevicePage) && DeviceControl.IsEnabled && TryConnect)
                {
                    DeviceControl.SelectedDevice = device;
                    await DeviceControl.ConnectAsync();

                    await Task.Delay(100);
                }

                num++;
            }

            MemoryManager.ResourceFree -= AutoReConnectAction;
        }

        private void SetTimer()
        {
            screenTimer.AutoReset = false;
            // 120000 ms is two minutes, and with AutoReset false the timer fires once per Start.
            screenTimer.Interval  = 120000;

            screenTimer.Elapsed += Timer_Elapsed;
        }

        public void KeepScreenOn()
        {
            Invoker.Invoke(() =>
            {
                DeviceDisplay.KeepScreenOn = true;
            });

            RestartTimer();
        }

        private void RestartTimer()
        {
            // Stop then Start resets the countdown, so the screen may turn off two minutes after
            // the last read or write.
            screenTimer.Stop();
            screenTimer.Start();
        }

        private void Timer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            Invoker.Invoke(() =>
            {
                DeviceDisplay.KeepScreenOn = false;
            });
        }

        private void AutoReConnectAction()
        {
            TryConnect = false;
        }
    }
}
