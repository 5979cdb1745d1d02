using Android.App;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.OS;
using ALBETO.MK.Device;
using ALBETO.MK.Droid.Device;
using ALBETO.MK.Droid.Services;
using Miracle;
using Miracle.Environment;
using Miracle.Services;
using Miracle.Views;
using Xamarin.Forms;

namespace ALBETO.MK.Droid.Activity
{
    /// <summary>
    /// The launcher: initialises Xamarin.Forms, registers the platform services the shared code
    /// asks DependencyService for, and loads the app. It also takes the PL2303 adapters that
    /// device_filter.xml lists when they are attached; being single-top, the running activity gets
    /// that intent and resumes, and UsbSerialDroid then enumerates the adapter.
    /// </summary>
    [Activity(Label = "Miracle", MainLauncher = true, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { UsbManager.ActionUsbDeviceAttached })]
    [MetaData(UsbManager.ActionUsbDeviceAttached, Resource = "@xml/device_filter")]
    public class MainActivity : BaseActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);

            DependencyService.Register<IDeviceDriver, DeviceDriverDroid>();
            DependencyService.Register<ICulture, CultureDroid>();
            DependencyService.Register<ISystemState, SystemStateDroid>();

            LoadApplication(new App());
        }

        /// <summary>
        /// An inner page pops itself; on the main page the user is asked before the app closes.
        /// </summary>
        public override async void OnBackPressed()
        {
            if (App.NaviPage.CurrentPage is IPopPage page)
            {
                page.PopPage();
                return;
            }
            if (await App.NaviPage.DisplayAlert(string.Empty, TextResource.Text[TextIndex.AndroidBackButtonFinishMessage],
                TextResource.Text[TextIndex.Yes], TextResource.Text[TextIndex.No]))
            {
                Finish();
            }
        }

        /// <summary>
        /// Releases what the app holds (driver, router, loops) when the activity goes away.
        /// </summary>
        protected override void OnDestroy()
        {
            MemoryManager.OnResourceFree();
            base.OnDestroy();
        }
    }
}
