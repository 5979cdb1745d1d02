/*
 * String keys under which TextResource stores localized texts, each equal to its property name.
 * They are grouped by the loader that fills them. A key must also be assigned in TextResource, or
 * reading it there throws.
 */
namespace Miracle.Environment
{
    public static class TextIndex
    {
        /// <summary>
        /// Filled by LoadMainPageText, together with DeviceNotConnected below.
        /// </summary>
        public static string BluetoothGuide { get; } = "BluetoothGuide";
        public static string NetworkError { get; } = "NetworkError";
        public static string UrlConnectionError { get; } = "UrlConnectionError";
        public static string Retry { get; } = "Retry";

        public static string DeviceNotConnected { get; } = "DeviceNotConnected";
        /// <summary>
        /// Filled by LoadDevicePageText.
        /// </summary>
        public static string DevicePageTitle { get; } = "DevicePageTitle";
        public static string ConnectedListHeader { get; } = "ConnectedListHeader";
        public static string DeviceListHeader { get; } = "DeviceListHeader";
        public static string HiddenDeviceListHeader { get; } = "HiddenDeviceListHeader";
        /// <summary>
        /// Filled by LoadDisplayAlertText, through AliasInput.
        /// </summary>
        public static string Yes { get; } = "Yes";
        public static string No { get; } = "No";
        public static string OK { get; } = "OK";
        public static string Cancel { get; } = "Cancel";
        public static string ConnectionGuide { get; } = "ConnectionGuide";
        public static string BluetoothDetailGuideMessage { get; } = "BluetoothDetailGuideMessage";
        public static string ConnectionError { get; } = "ConnectionError";
        public static string ConnectionFailure { get; } = "ConnectionFailure";
        public static string DeviceReadFailMessage { get; } = "DeviceReadFailMessage";
        public static string NeedConnectDeviceMessageWhenPop { get; } = "NeedConnectDeviceMessageWhenPop";
        public static string NcDataReWriteQueryMessage { get; } = "NcDataReWriteQueryMessage";
        public static string UsbDeviceDetected { get; } = "UsbDeviceDetected";
        public static string RequestResponseConnect { get; } = "RequestResponseConnect";
        public static string Alias { get; } = "Alias";
        public static string AliasInput { get; } = "AliasInput";

        /// <summary>
        /// Filled by LoadUserSettingText, through VibrationEffectOption.
        /// </summary>
        public static string UserSettingPageTitle { get; } = "UserSettingPageTitle";
        public static string UserSettingListHeader { get; } = "UserSettingListHeader";
        public static string LanguageOption { get; } = "LanguageOption";
        public static string AutoConnectOption { get; } = "AutoConnectOption";
        public static string VibrationEffectOption { get; } = "VibrationEffectOption";
        /// <summary>
        /// Filled only on Android, so reading it on another platform throws.
        /// </summary>
        public static string AndroidBackButtonFinishMessage { get; } = "AndroidBackButtonFinishMessage";
    }
}
