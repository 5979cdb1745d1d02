/*
 * Exercises the Android device driver under DeviceControl against the simulated phone: listing
 * bonded classic scanners, connecting with a read of the device info, reads, disconnects, the
 * Bluetooth-off prompt, LE discovery over GATT, USB attach and detach, and connection errors. The
 * constructor resets the phone and launches BaseActivity before building the control, so the
 * driver finds an initialised activity. Dispose frees the control before closing the phone. Each
 * test sets up the devices, drives the control through its async calls and events, and uses
 * Eventually for effects that arrive later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALBETO.MK.Device;
using ALBETO.MK.Droid.Activity;
using ALBETO.MK.Droid.Device;
using ALBETO.MK.Droid.Device.Bluetooth.LE;
using ALBETO.MK.Droid.Device.Usb;
using Miracle.Environment;
using Miracle.Utils;
using StandIn;
using Xunit;
using static Tests.PhoneCollection;

namespace Tests
{
    /// <summary>
    /// 001's DeviceDriverDroid under DeviceControl, joined as DevicePage joins them, on an
    /// activity that BaseActivity's OnCreate has initialised.
    /// </summary>
    [Collection("Phone")]
    public class DriverTests : IDisposable
    {
        private readonly DeviceControl control;

        public DriverTests()
        {
            FreshPhone();
            Phone.Launch(typeof(BaseActivity));
            // With ReadDeviceInfoFlag set, a connect reads the machine ID, serial number and
            // firmware version, and the DeviceConnected arguments carry them.
            control = new DeviceControl(new DeviceDriverDroid(), MachineID.Instance, MainThreadInvoker.Invoker, new DeviceNameFilter()) { ReadDeviceInfoFlag = true };
        }

        public void Dispose()
        {
            control.Free();
            Phone.Close();
        }

        private async Task<DeviceEventArgs> Connect(IDevice device)
        {
            DeviceEventArgs connected = null;
            // The handler is attached before ConnectAsync so that the event is caught; the
            // arguments from the last raise are returned.
            control.DeviceConnected += (s, e) => connected = e;
            control.SelectedDevice = device;
            await control.ConnectAsync();
            Assert.True(control.IsConnected);
            return connected;
        }

        [Fact]
        public async Task ClassicScannerIsListedConnectsReadsAndDisconnects()
        {
            var scanner = new Scanner("MR0001", "00:11:22:33:44:55", "25", "SN0001", "7.87") { IsPaired = true };
            Phone.Devices.Add(scanner);
            // The paired headset fails the name filter, so the list holds only the scanner, under
            // its converted name.
            Phone.Devices.Add(new Scanner("Headset", "00:00:00:00:00:01") { IsPaired = true });

            control.LoadBondedDevices();
            Assert.Equal("Miracle-0001", Assert.Single(control.Devices).Name);

            var connected = await Connect(control.Devices[0]);
            Assert.Equal(("25", "SN0001", "7.87"), (connected.DeviceInfo.MachineID, connected.DeviceInfo.SerialNumber, connected.DeviceInfo.FirmWareVersion));

            string read = null;
            control.ReadCallback += value => read = value;
            // A frame that the scanner sends reaches ReadCallback whole.
            scanner.Send("!ST1;");
            Eventually(() => read == "!ST1;");

            // A scanner paired while connected is not yet in the list that the disconnect sorts.
            Phone.Devices.Add(new Scanner("MR0005", "00:11:22:33:44:99", "25", "SN0005", "7.87") { IsPaired = true });
            var disconnected = false;
            control.DeviceDisConnected += (s, e) => disconnected = true;
            // Disconnecting raises DeviceDisConnected and drops the scanner's link.
            await control.DisConnectAsync();
            Eventually(() => disconnected && !scanner.IsLinked);
        }

        [Fact]
        public async Task ConnectingWithBluetoothOffEndsOnceItIsOnAndConnected()
        {
            var scanner = new Scanner("MR0001", "00:11:22:33:44:55", "25", "SN0001", "7.87") { IsPaired = true };
            Phone.Devices.Add(scanner);
            control.LoadBondedDevices();
            control.SelectedDevice = control.Devices[0];
            Phone.BluetoothOn = false;

            var connecting = control.ConnectAsync();
            Eventually(() => Phone.Dialogs.Count == 1);
            // The connect waits on the Bluetooth dialog, so it has not finished before Allow is
            // answered.
            Assert.False(connecting.IsCompleted);
            Phone.Dialogs[0].Answer("Allow");
            await connecting;
            Assert.True(control.IsConnected);
        }

        [Fact]
        public async Task LeScannerFoundByDiscoveryConnectsThroughGattAndIsKept()
        {
            var scanner = new Scanner("MR0002", "00:11:22:33:44:66", "5", "SN0002", "1.2") { IsLe = true };
            Phone.Devices.Add(scanner);
            // With location off, discovery raises two dialogs in turn: the first is answered Allow
            // and the second OK.
            Phone.LocationOn = false;

            IDevice found = null;
            control.BluetoothDeviceFound += device => found = device;
            control.StartDiscovery();
            Eventually(() => Phone.Dialogs.Count == 1);
            Phone.Dialogs[0].Answer("Allow");
            Eventually(() => Phone.Dialogs.Count == 1);
            Phone.Dialogs[0].Answer("OK");
            Eventually(() => found != null);

            var connected = await Connect(found);
            Assert.Equal("1.2", connected.DeviceInfo.FirmWareVersion);
            // The LE connect sends "!QY;" to the scanner.
            Assert.Contains("!QY;", scanner.Received);
            // A new driver lists the LE scanner among the bonded devices, so a connected LE device
            // is kept, and the file check below shows it stored in the app data folder.
            Assert.Contains(new DeviceDriverDroid().GetBondedDevices(), d => d.Address == scanner.Address);
            Assert.True(File.Exists(Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "BluetoothLeDevices.dat")));
        }

        [Fact]
        public void LeDriverMadeWhileBluetoothIsOffScansOnceItIsOnAndRefusesADeviceWithoutTheService()
        {
            var scanner = new Scanner("MR0002", "00:11:22:33:44:66", "5", "SN0002", "1.2") { IsLe = true };
            var band = new Scanner("Band", "00:11:22:33:44:77") { IsLe = true };
            Phone.Devices.AddRange(new[] { scanner, band });
            Phone.BluetoothOn = false;
            // The LE driver is built while Bluetooth is off, then Bluetooth is turned on, and
            // discovery still works; using disposes the driver at the end.
            using var le = new BluetoothLeDroid();
            Phone.BluetoothOn = true;

            var found = new List<IDevice>();
            le.StartDiscovery(found.Add);
            // The scanner is already in found when StopDiscovery returns.
            le.StopDiscovery();
            Assert.Contains(found, d => d.Address == scanner.Address);

            // A device without the expected service fails with IOException, its link is dropped
            // and it is not kept.
            Assert.Throws<IOException>(() => le.Connect(band.Address));
            Eventually(() => !le.IsConnected && !band.IsLinked);
            Assert.Empty(le.GetBondedDevices());
        }

        [Fact]
        public async Task UsbScannerHandedOverByTheSystemIsNamedConnectsAndLeavesWhenDetached()
        {
            var found = new List<IDevice>();
            control.UsbDeviceFound += found.Add;
            // A device with vendor ID 0x1234 raises no permission dialog.
            Phone.AttachUsb(new Scanner("unlisted", "unlisted", "25", "SN0009", "7.87"), 0x1234);
            Assert.Empty(Phone.Dialogs);
            Phone.AttachUsb(new Scanner("refused", "refused", "25", "SN0008", "7.87"));
            // The cancelled device is never reported, so found later holds only one device.
            Assert.Single(Phone.Dialogs).Answer("Cancel");

            var usb = Phone.AttachUsb(new Scanner("usb", "usb", "25", "SN0003", "7.87"), 0x23A3);
            Assert.Single(Phone.Dialogs).Answer("OK");
            Eventually(() => found.Count > 0);
            // A device with vendor ID 0x23A3 is named from that ID, and its address is the USB
            // device name.
            Assert.Equal(("Miracle-A9 Edge", usb.DeviceName), (Assert.Single(found).Name, found[0].Address));

            await Connect(found[0]);
            Phone.DetachUsb(usb);
            // Detaching disconnects the device and removes it from both Devices and
            // ConnectedDevice.
            Eventually(() => !control.IsConnected && control.Devices.All(d => d.Address != usb.DeviceName) && control.ConnectedDevice.Count == 0);

            // Released with the app, the driver hears no more of the adapters.
            var errors = new List<string>();
            Phone.Reported += errors.Add;
            control.Free();
            Phone.DetachUsb(Phone.AttachUsb(new Scanner("late", "late", "25", "SN0010", "7.87"), 0x1234));
            // The attach and detach after Free must raise no app error.
            Phone.Settle();
            Phone.Reported -= errors.Add;
            Assert.DoesNotContain(errors, e => e.StartsWith("[app error]"));
        }

        [Fact]
        public void UsbScanThatFailsDoesNotStopTheNext()
        {
            // Freeing the control first leaves this UsbSerialDroid as the only handler of the
            // attaches.
            control.Free();
            var usb = new UsbSerialDroid();
            var found = new List<IDevice>();
            usb.RegisterBackgroundDiscoveryCallback(device =>
            {
                found.Add(device);
                // The handler throws on the first device; the second attach is still reported, so
                // one failed scan does not stop the next.
                if (found.Count == 1)
                {
                    throw new InvalidOperationException("handler failed");
                }
            }, device => { }, MachineID.Instance);

            Phone.AttachUsb(new Scanner("usb1", "usb1", "25", "SN0003", "7.87"));
            Assert.Single(Phone.Dialogs).Answer("OK");
            Eventually(() => found.Count == 1);
            Phone.AttachUsb(new Scanner("usb2", "usb2", "25", "SN0004", "7.87"));
            Assert.Single(Phone.Dialogs).Answer("OK");
            Eventually(() => found.Count == 2);
        }

        [Fact]
        public async Task ScannerSwitchedOffRaisesConnectionError()
        {
            var scanner = new Scanner("MR0001", "00:11:22:33:44:55", "25", "SN0001", "7.87") { IsPaired = true };
            Phone.Devices.Add(scanner);
            control.LoadBondedDevices();
            await Connect(control.Devices[0]);

            var error = false;
            control.DeviceConnectionError += (s, e) => error = true;
            // Switching the connected scanner off raises DeviceConnectionError.
            scanner.SwitchOff();
            Eventually(() => error);
        }
    }
}
