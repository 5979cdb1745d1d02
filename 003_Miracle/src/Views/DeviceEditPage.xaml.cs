/*
 * Page for editing a list of Bluetooth devices, whose click handlers pass the device bound to the
 * tapped button on to the page's DevicesListEditor binding context. The OK button in the title
 * view leaves the page through PopPage.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ALBETO.MK.Device.Bluetooth;

namespace Miracle.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceEditPage : ContentPage, IPopPage
    {
        public DeviceEditPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pops from the navigation stack of App.NaviPage.RootPage, not this page's own Navigation,
        /// with no animation; being async void, callers cannot await it.
        /// </summary>
        public async void PopPage()
        {
            await App.NaviPage.RootPage.Navigation.PopAsync(false);
        }

        void TitleView_OkButtonClicked(System.Object sender, System.EventArgs e)
        {
            PopPage();
        }

        void EditButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // If the page's binding context is not a DevicesListEditor, this handler does nothing;
            // the other two button handlers behave the same way.
            var context = BindingContext as ViewModels.Sub.DevicesListEditor;
            if (context != null)
            {
                // The sender's own binding context identifies which device was tapped; a sender
                // without a BtDeviceExtension context is ignored.
                var bindContext = (sender as BindableObject)?.BindingContext as BtDeviceExtension;
                if (bindContext != null)
                {
                    context.EditTag(bindContext);
                }
            }
        }

        void RemoveButton_Clicked(System.Object sender, System.EventArgs e)
        {
            var context = BindingContext as ViewModels.Sub.DevicesListEditor;
            if (context != null)
            {
                var bindContext = (sender as BindableObject)?.BindingContext as BtDeviceExtension;
                if (bindContext != null)
                {
                    // The Remove button hands the device to AddHiddenDevice rather than deleting
                    // anything.
                    context.AddHiddenDevice(bindContext);
                }
            }
        }

        void HiddenRemoveButton_Clicked(System.Object sender, System.EventArgs e)
        {
            var context = BindingContext as ViewModels.Sub.DevicesListEditor;
            if (context != null)
            {
                var bindContext = (sender as BindableObject)?.BindingContext as BtDeviceExtension;
                if (bindContext != null)
                {
                    // Does the opposite of RemoveButton_Clicked by passing the device to
                    // RemoveHiddenDevice.
                    context.RemoveHiddenDevice(bindContext);
                }
            }
        }
    }
}
