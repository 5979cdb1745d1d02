/*
 * Drives the whole app through its rendered screen: each test starts from a reset phone holding
 * one paired scanner, launches the main activity and then taps elements, answers alerts and
 * presses back. Tap finds an element by its "[n]" number in the rendered text, and Answer waits
 * for an alert before replying. Eventually polls each condition until it holds or times out, so
 * the steps wait on the app's own work. The tests cover the device page's guide and back prompts,
 * turning Bluetooth on, USB offers, language choice and what survives a restart: the connected
 * device, hidden devices and aliases.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ALBETO.MK.Droid.Activity;
using Miracle.Environment;
using Miracle.Views;
using StandIn;
using Xunit;
using static Tests.PhoneCollection;

namespace Tests
{
    /// <summary>
    /// The app as the launcher starts it on the stand-in phone, used through its screen.
    /// </summary>
    [Collection("Phone")]
    public class AppTests : IDisposable
    {
        /// <summary>
        /// A new instance is made for each test, so each test gets its own scanner; IsPaired puts
        /// it among the bonded devices that the device page lists.
        /// </summary>
        private readonly Scanner scanner = new Scanner("MR0001", "00:11:22:33:44:55", "25", "SN0001", "7.87") { IsPaired = true };

        public AppTests()
        {
            // This runs first, so app data files left by an earlier test are deleted before this
            // test's scanner is added.
            FreshPhone();
            Phone.Devices.Add(scanner);
        }

        public void Dispose() => Phone.Close();

        /// <summary>
        /// The lookup runs at call time, so after a language switch it returns the new language's
        /// text.
        /// </summary>
        private static string Text(string index) => TextResource.Text[index];

        internal static void Launch() => Phone.Launch(typeof(MainActivity));

        /// <summary>
        /// Taps the first numbered element that shows the text.
        /// </summary>
        internal static void Tap(string text, string item = null)
        {
            Match target = null;
            // Rendered elements read "[n] ...". The pattern takes the first number whose line
            // holds the text with no other "[" in between, so it cannot reach into a later element
            // or line. For example, "(gear.png)" is escaped, so its brackets and dot match
            // literally. Rendering repeats until a match exists, and target keeps the successful
            // match.
            Eventually(() => (target = Regex.Match(Screen.Render(), @"\[(\d+)\] [^\[\n]*" + Regex.Escape(text))).Success);
            // item picks an entry inside the tapped element, as in the language picker below, and
            // the tap must report success.
            Assert.True(Screen.Tap(int.Parse(target.Groups[1].Value), item));
        }

        internal static void Answer(string message, string button)
        {
            // The alert may open after a delay, so the test waits for one that contains the
            // message before pressing the button.
            Eventually(() => Screen.OpenAlerts.Contains(message));
            Assert.True(Screen.Answer(button));
        }

        /// <summary>
        /// Starts the app and waits for the device page that its state check opens.
        /// </summary>
        internal static void LaunchToDevicePage()
        {
            Launch();
            // The app's start-up check opens the device page by itself, with no tap.
            Eventually(() => Screen.CurrentPage is DevicePage);
            // The guide alert opens on the device page, and it has to be closed before the page
            // can be used.
            Answer(TextResource.Text[TextIndex.BluetoothDetailGuideMessage], "OK");
        }

        [Fact]
        public void DevicePageOpensWithTheGuideAndBackAsksBeforeLeavingIt()
        {
            LaunchToDevicePage();

            // Back on the device page asks for confirmation, and Yes returns to the main page.
            Phone.Back();
            Answer(Text(TextIndex.NeedConnectDeviceMessageWhenPop), Text(TextIndex.Yes));
            Eventually(() => Screen.CurrentPage is MainPage);

            // Back on the main page asks whether to finish, and Yes leaves no current activity.
            Phone.Back();
            Answer(Text(TextIndex.AndroidBackButtonFinishMessage), Text(TextIndex.Yes));
            Eventually(() => Phone.CurrentActivity == null);
        }

        [Fact]
        public void BluetoothOffAtStartIsTurnedOnAtTheUsersWordThenTheDevicePageOpens()
        {
            Phone.BluetoothOn = false;
            Launch();
            // With Bluetooth off, launch shows exactly one system dialog, and answering Allow lets
            // the device page list the paired scanner.
            Eventually(() => Phone.Dialogs.Count == 1);
            Phone.Dialogs[0].Answer("Allow");
            Eventually(() => Screen.CurrentPage is DevicePage && Screen.Render().Contains("Miracle-0001"));
        }

        [Fact]
        public void AttachedUsbScannerIsOfferedAndConnectsWhenTheUserAgrees()
        {
            LaunchToDevicePage();
            var usb = new Scanner("usb", "usb", "25", "SN0003", "7.87");
            Phone.AttachUsb(usb);
            // The attach raises one system dialog; after OK the app asks whether to connect.
            Assert.Single(Phone.Dialogs).Answer("OK");
            Answer(Text(TextIndex.RequestResponseConnect), Text(TextIndex.Yes));
            Eventually(() => usb.IsLinked && Screen.Render().Contains(Text(TextIndex.ConnectedListHeader)));
        }

        [Fact]
        public void FirstStartFollowsThePhonesLanguageOrEnglish()
        {
            try
            {
                // On a first start the Korean phone language selects the Korean title.
                Phone.Language = "ko";
                Launch();
                Eventually(() => Text(TextIndex.UserSettingPageTitle) == "사용자 설정");
                Phone.Language = "fr";
                // Language.Default is read while the phone reports French, so a phone language
                // without a match yields English.
                Assert.Equal(Language.English, Language.Default);
            }
            finally
            {
                // Later tests tap English labels, so the phone language goes back to "en" even
                // when an assertion fails.
                Phone.Language = "en";
            }
        }

        [Fact]
        public void ConnectedScannerIsSavedAndReconnectedAfterRestart()
        {
            LaunchToDevicePage();
            Tap("Miracle-0001");
            Eventually(() => Screen.Render().Contains(Text(TextIndex.ConnectedListHeader)));
            // Connecting sends "!BP1;" to the scanner.
            Assert.Contains("!BP1;", scanner.Received);

            Phone.Back();
            Eventually(() => Screen.CurrentPage is MainPage && Screen.Render().Contains("Miracle-0001"));

            // Closing drops the link. The relaunch then reconnects with no tap, which shows that
            // the connected device was saved.
            Phone.Close();
            Eventually(() => !scanner.IsLinked);
            Launch();
            Eventually(() => scanner.IsLinked && Screen.Render().Contains("Miracle-0001"));
        }

        [Fact]
        public void EditPageHidesUnhidesAndNamesADevice()
        {
            LaunchToDevicePage();
            Tap("(pencil.png)");
            Eventually(() => Screen.CurrentPage is DeviceEditPage);

            Tap("(remove.png)");
            // The render is split at the hidden-devices header, and index 1 is the text below it,
            // so the device is now listed as hidden.
            Eventually(() => Screen.Render().Split(Text(TextIndex.HiddenDeviceListHeader))[1].Contains("Miracle-0001"));

            Phone.Close();
            LaunchToDevicePage();
            // After a restart the hidden device is absent from the device page, so the hidden list
            // was kept.
            Assert.DoesNotContain("Miracle-0001", Screen.Render());
            Tap("(pencil.png)");
            Tap("(remove.png)");
            // A second remove tap moves the device back above the hidden header.
            Eventually(() => Screen.Render().Split(Text(TextIndex.HiddenDeviceListHeader))[0].Contains("Miracle-0001"));

            Tap("(edit.png)");
            // The reply "desk" becomes the alias, which then shows after the name, separated by
            // two spaces.
            Answer(Text(TextIndex.AliasInput), "desk");
            Eventually(() => Screen.Render().Contains("Miracle-0001  desk"));
        }

        [Fact]
        public void LanguageSwitchChangesTheTextsAndIsKept()
        {
            LaunchToDevicePage();
            Phone.Back();
            Answer(Text(TextIndex.NeedConnectDeviceMessageWhenPop), Text(TextIndex.Yes));
            Tap("(gear.png)");
            Tap("User Setting");
            Eventually(() => Screen.CurrentPage is UserSettingPage);

            // The picker currently shows "{English}", and the Japanese entry is chosen from it.
            Tap("{English}", "日本語");
            Eventually(() => Screen.Render().Contains("ユーザー設定"));

            Phone.Close();
            Launch();
            // After the restart, text lookups give the Japanese title, so the choice was stored.
            Eventually(() => Text(TextIndex.UserSettingPageTitle) == "ユーザー設定");
        }
    }
}
