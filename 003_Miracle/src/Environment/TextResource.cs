/*
 * A single shared store of localized UI strings that views bind to through the string indexer.
 * Load fills it from AppResources under TextIndex keys by running four loaders, plus one more on
 * Android. Each assignment goes through the private indexer setter, which raises PropertyChanged.
 * Calling Load again overwrites every entry and raises the notifications again. On iOS two texts
 * are cut short before a marker substring.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Miracle.Resx;
using Miracle.Utils;
using Xamarin.Forms;

namespace Miracle.Environment
{
    public class TextResource : INotifyPropertyChanged
    {
        public static TextResource Text { get; } = new TextResource();

        private TextResource()
        {
            Dict = new Dictionary<string, string>();
        }

        private Dictionary<string, string> Dict { get; set; }

        public string this[string index]
        {
            // The ?. only guards a null dictionary; a key never loaded makes the Dictionary
            // indexer throw KeyNotFoundException.
            get => Dict?[index];
            private set
            {
                // The event carries the compiler-supplied member name of the setter, not the key,
                // so listeners learn that the indexer changed but not which entry.
                Dict[index] = value; OnPropertyChanged();
            }
        }


        public void Load()
        {
            LoadMainPageText();
            LoadDevicePageText();
            LoadDisplayAlertText();
            LoadUserSettingText();
            // Only Android gets the back-button text; see TextIndex.
            if (Device.RuntimePlatform == Device.Android)
                LoadAndroidText();
        }

        private void LoadMainPageText()
        {
            this[TextIndex.BluetoothGuide] = AppResources.BluetoothGuide;
            // On iOS, Remove keeps only the text before the first "PIN"; e.g. "Pair it. PIN is
            // shown" becomes "Pair it. ".
            if (Device.RuntimePlatform == Device.iOS && this[TextIndex.BluetoothGuide].Contains("PIN"))
                this[TextIndex.BluetoothGuide] 
                    = this[TextIndex.BluetoothGuide].Remove(this[TextIndex.BluetoothGuide].IndexOf("PIN"));
            this[TextIndex.NetworkError] = AppResources.NetworkError;
            this[TextIndex.UrlConnectionError] = AppResources.UrlConnectionError;
            this[TextIndex.Retry] = AppResources.Retry;
            this[TextIndex.DeviceNotConnected] = AppResources.DeviceNotConnected;
        }

        private void LoadDevicePageText()
        {
            this[TextIndex.DevicePageTitle] = AppResources.DevicePageTitle;
            this[TextIndex.ConnectedListHeader] = AppResources.ConnectedListHeader;
            this[TextIndex.DeviceListHeader] = AppResources.DeviceListHeader;
            this[TextIndex.HiddenDeviceListHeader] = AppResources.HiddenDeviceListHeader;
        }

        private void LoadDisplayAlertText()
        {
            this[TextIndex.Yes] = AppResources.Yes;
            this[TextIndex.No] = AppResources.No;
            this[TextIndex.OK] = AppResources.OK;
            this[TextIndex.Cancel] = AppResources.Cancel;
            this[TextIndex.ConnectionGuide] = AppResources.ConnectionGuide;
            this[TextIndex.BluetoothDetailGuideMessage] = AppResources.BluetoothDetailGuideMessage;
            // On iOS, drops the "3 ." step and everything after it; the Contains check keeps
            // IndexOf from returning -1, which would make Remove throw.
            if (Device.RuntimePlatform == Device.iOS && this[TextIndex.BluetoothDetailGuideMessage].Contains("3 ."))
                this[TextIndex.BluetoothDetailGuideMessage] = this[TextIndex.BluetoothDetailGuideMessage].Remove(
                    this[TextIndex.BluetoothDetailGuideMessage].IndexOf("3 ."));
            this[TextIndex.ConnectionError] = AppResources.ConnectionError;
            this[TextIndex.ConnectionFailure] = AppResources.ConnectionFailure;
            this[TextIndex.DeviceReadFailMessage] = AppResources.DeviceReadFailMessage;
            this[TextIndex.NeedConnectDeviceMessageWhenPop] = AppResources.NeedConnectDeviceMessageWhenPop;
            this[TextIndex.NcDataReWriteQueryMessage] = AppResources.NcDataReWriteQueryMessage;
            this[TextIndex.UsbDeviceDetected] = AppResources.UsbDeviceDetected;
            this[TextIndex.RequestResponseConnect] = AppResources.RequestResponseConnect;
            this[TextIndex.Alias] = AppResources.Alias;
            this[TextIndex.AliasInput] = AppResources.AliasInput;
        }

        private void LoadUserSettingText()
        {
            this[TextIndex.UserSettingPageTitle] = AppResources.UserSettingPageTitle;
            this[TextIndex.UserSettingListHeader] = AppResources.UserSettingListHeader;
            this[TextIndex.LanguageOption] = AppResources.LanguageOption;
            this[TextIndex.AutoConnectOption] = AppResources.AutoConnectOption;
            this[TextIndex.VibrationEffectOption] = AppResources.VibrationEffectOption;
        }

        private void LoadAndroidText()
        {
            this[TextIndex.AndroidBackButtonFinishMessage] = AppResources.AndroidBackButtonFinishMessage;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised inside the action handed to MainThreadInvoker.Invoker, not directly
        /// in the setter.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            MainThreadInvoker.Invoker.Invoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
    }
}
