/*
 * Lets the user discover, connect to and disconnect from a device through one DeviceControl, which
 * is the binding context of the page and its title view and also backs the list editor shown on a
 * separate edit page. Tapping an item reconnects, turning Bluetooth on first when needed. Going
 * back leaves at once while connected or connecting, and otherwise asks the user first. Leaving
 * stops any running discovery before popping back.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Miracle.Environment;
using Miracle.ViewModels.Sub;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device.Usb;
using ALBETO.MK.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicePage : ContentPage,IPopPage
    {
        /// <summary>
        /// The driver is fetched as a new instance rather than the shared one, so this control gets
        /// its own driver. Device info reading is switched on when the control is created.
        /// </summary>
        public DeviceControl DeviceControl { get; private set; } 
            = new(DependencyService.Get<IDeviceDriver>(DependencyFetchTarget.NewInstance),MachineID.Instance, Utils.MainThreadInvoker.Invoker, new Utils.DeviceNameFilter() ) { ReadDeviceInfoFlag = true };
        readonly DevicesListEditor devicesListEditor;
        readonly DeviceEditPage deviceEditPage = new();
        public DevicePage()
        {
            InitializeComponent();
            BindingContext = DeviceControl;
            devicesListEditor = new (DeviceControl);
            deviceEditPage.BindingContext = devicesListEditor;
            DeviceControl.Display = Display;
            // Lets the memory manager ask the control to release its resources through its Free
            // method.
            MemoryManager.ResourceFree +=DeviceControl.Free;
            titleView.BindingContext = DeviceControl;
        }
        public async void PopPage()
        {
            // With a connection present or in progress, the page leaves without asking.
            if (DeviceControl.IsConnected || DeviceControl.IsConnecting)
            {
                await ReturnToRootAsync();
                return;
            }
            var message = await DisplayAlert(TextResource.Text[TextIndex.ConnectionGuide],
                                    TextResource.Text[TextIndex.NeedConnectDeviceMessageWhenPop],
                                    TextResource.Text[TextIndex.Yes],
                                    TextResource.Text[TextIndex.No]);
            // Only a "Yes" answer leaves the page; "No" keeps the user here to connect.
            if (message)
                await ReturnToRootAsync();
        }

        private void TitleView_BackButton_Clicked(object sender, EventArgs e) => PopPage();
        private async void TitleView_EditButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(deviceEditPage, false);

        }
        async void Connect(object sender, ItemTappedEventArgs e)
        {
            if (DeviceControl.IsConnecting) return;
            App.Vibrate();
            // For a Bluetooth device that needs an invoke, the reconnect runs as a callback of
            // EnableBluetooth and blocks on Wait there. This handler returns without awaiting it.
            if (DeviceControl.InvokeRequired && DeviceControl.SelectedDevice is BtDeviceExtension)
            {
                DeviceControl.EnableBluetooth(() => ReconnectAsync().Wait());
                return;
            }
            await ReconnectAsync();
        }
        async void DisConnect(object sender, ItemTappedEventArgs e)
        {
            if (DeviceControl.IsConnected)
            {
                App.Vibrate();
                await DeviceControl.DisConnectAsync();
            }
        }
        async void ControlDiscovery(object sender, EventArgs e)
        {
            // If the property is null, the control is taken back from the binding context.
            if (DeviceControl == null)
            {
                DeviceControl = BindingContext as DeviceControl;
            }
            // Discovery is started or stopped on a thread-pool task, not on the UI thread.
            await Task.Run(() =>
            {
                if (DeviceControl.IsDiscovering)
                {
                    DeviceControl.StopDiscovery();
                    return;
                }
                DeviceControl.StartDiscovery();
            });

        }
        private void Display(string title, string message) => App.DisplayAlert(title, message, "OK");
        private async Task ReturnToRootAsync()
        {
            if (DeviceControl.IsDiscovering)
                DeviceControl.StopDiscovery();
            await App.NaviPage.RootPage.Navigation.PopAsync(false);
            
        }
        private async Task ReconnectAsync()
        {

            // Any current connection is closed first, so each tap starts a fresh connect. If
            // IsConnected is still false after ConnectAsync, the user sees a failure alert.
            if (DeviceControl.IsConnected)
            {
                await DeviceControl.DisConnectAsync();
            }
            await DeviceControl.ConnectAsync();
            if (!DeviceControl.IsConnected)
            {
                App.DisplayAlert(TextResource.Text[TextIndex.ConnectionError], TextResource.Text[TextIndex.ConnectionFailure], TextResource.Text[TextIndex.OK]);
            }
        }
    }
}
