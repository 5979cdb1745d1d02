/*
 * Shows and edits user preferences. Two toggles and a language picker are filled from
 * ViewModels.UserSetting.UserSet when the page is built, and each change handler writes a value
 * back only when it differs from the stored one. The picker shows the keys of
 * Environment.Language.Table, while the stored setting holds the matching table value. The back
 * button pops the page through the app's root navigation.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSettingPage : ContentPage, IPopPage
    {
        public UserSettingPage()
        {
            InitializeComponent();
            InitView();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!scrollView.IsVisible)
            {
                scrollView.IsVisible = true;
            }
        }

        private void InitView()
        {
            connectLastDeviceSetter.Value = ViewModels.UserSetting.UserSet.ConnectLastDevice;
            vibrateSetter.Value = ViewModels.UserSetting.UserSet.IsVibrate;

            // Reverse lookup from the stored value to its key. If several keys match, the last one
            // wins; if none match, the picker is left unselected here.
            foreach (KeyValuePair<string, string> i in Environment.Language.Table)
            {
                if (i.Value == ViewModels.UserSetting.UserSet.Language)
                {
                    languageSelector.SelectedItem = i.Key;
                }
            }
        }

        private void ConnectLastDeviceSetter_ValueChanged(object sender, ToggledEventArgs e)
        {
            // When InitView sets a toggle, the new value already equals the stored one, so nothing
            // is written back.
            if (ViewModels.UserSetting.UserSet.ConnectLastDevice != e.Value)
            {
                ViewModels.UserSetting.UserSet.ConnectLastDevice = e.Value;
            }
        }

        private void VibrateSetter_ValueChanged(object sender, ToggledEventArgs e)
        {
            if (ViewModels.UserSetting.UserSet.IsVibrate != e.Value)
            {
                ViewModels.UserSetting.UserSet.IsVibrate = e.Value;
            }
        }

        private void LanguageSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Turns the selected key into its stored value before comparing and saving.
            if (ViewModels.UserSetting.UserSet.Language != Environment.Language.Table[languageSelector.SelectedItem as string])
            {
                ViewModels.UserSetting.UserSet.Language = Environment.Language.Table[languageSelector.SelectedItem as string];
            }
        }

        private void SettingTitleView_BackButton_Clicked(object sender, EventArgs e)
        {
            PopPage();
        }

        public async void PopPage()
        {
            // Pops without animation from the root page's navigation stack, not from this page's
            // own Navigation property.
            await App.NaviPage.RootPage.Navigation.PopAsync(false);
        }
    }
}
