/*
 * Puts three transports (classic Bluetooth, Bluetooth LE and USB serial) behind one device driver;
 * each transport is created with the driver and kept for its lifetime. Connect chooses the
 * transport from the address. Any address containing "usb", in any case, goes to serial, and other
 * addresses go to classic or LE by the device type the system adapter reports. Status flags, Write
 * and Read use whichever transport is ready, checked in the fixed order classic, LE, serial.
 * Discovery, enabling and support checks come from the classic transport alone.
 */
using Android.Bluetooth;
using ALBETO.MK.Device;
using ALBETO.MK.Droid.Device.Bluetooth;
using ALBETO.MK.Droid.Device.Bluetooth.LE;
using ALBETO.MK.Droid.Device.Usb;
using System;
using System.Collections.Generic;
using System.IO;

namespace ALBETO.MK.Droid.Device {

    public class DeviceDriverDroid : IDeviceDriver, IDisposable {

        BluetoothAdapter adapter;

        private BluetoothDroid bluetoothDroid = new BluetoothDroid();
        private BluetoothLeDroid bluetoothLeDroid = new BluetoothLeDroid();
        private UsbSerialDroid serialDroid = new UsbSerialDroid();

        public DeviceDriverDroid() {
            // The adapter comes from the application context's Bluetooth system service and is
            // used by Connect to turn addresses into remote devices.
            BluetoothManager manager = Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService) as BluetoothManager;
            this.adapter = manager.Adapter;
        }

        public bool IsConnected {
            // True if any transport reports a connection; after Dispose the fields are null, so
            // each term falls back to false.
            get => (bluetoothDroid?.IsConnected ?? false) || (bluetoothLeDroid?.IsConnected ?? false) || (serialDroid?.IsConnected ?? false);
        }

        public bool IsDiscovering {
            get => bluetoothDroid?.IsDiscovering ?? false;
        }

        public bool CanRead {
            get => (bluetoothDroid?.CanRead ?? false) || (bluetoothLeDroid?.CanRead ?? false) || (serialDroid?.CanRead ?? false);
        }

        public bool CanWrite {
            get => (bluetoothDroid?.CanWrite ?? false) || (bluetoothLeDroid?.CanWrite ?? false) || (serialDroid?.CanWrite ?? false);
        }

        public bool IsEnabled {
            get => bluetoothDroid?.IsEnabled ?? false;
        }

        public bool InvokeRequired {
            get => bluetoothDroid?.InvokeRequired ?? false;
        }
        
        public bool IsBluetoothSupported {
            get => bluetoothDroid?.IsBluetoothSupported ?? false;
        }

        public IEnumerable<IDevice> GetBondedDevices() {
            // Bonded devices are appended classic first, then LE, then serial, and an address
            // listed by more than one transport is kept each time.
            List<IDevice> devices = new List<IDevice>();
            devices.AddRange(bluetoothDroid.GetBondedDevices());
            devices.AddRange(bluetoothLeDroid.GetBondedDevices());
            devices.AddRange(serialDroid.GetBondedDevices());
            return devices;
        }


        public void Connect(IDevice device) => Connect(device.Address);
        public void Connect(String address) {
            // The USB check runs before the Bluetooth-enabled check, so serial devices connect
            // even with Bluetooth off; for example "USB:1" becomes "usb:1" and goes straight to
            // serial.
            if (address.ToLower().Contains("usb")) {
                this.serialDroid.Connect(address);
                return;
            }

            // With Bluetooth disabled, a Bluetooth address is ignored without any error.
            if (!this.IsEnabled) {
                return;
            }

            BluetoothDevice device = this.adapter.GetRemoteDevice(address);
            // Only devices reported as Classic use the classic transport; LE, dual-mode and
            // unknown types all go to the LE transport.
            if (device.Type == BluetoothDeviceType.Classic) {
                bluetoothDroid.Connect(device);
            } else {
                bluetoothLeDroid.Connect(device);
            }
        }

        public void DisConnect() {
            // Every transport is told to disconnect, whichever one is connected.
            this.bluetoothDroid?.DisConnect();
            this.bluetoothLeDroid?.DisConnect();
            this.serialDroid?.DisConnect();
        }

        public void StartDiscovery(Action<IDevice> foundCallback, Action startedCallback = null, Action finishedCallback = null) {
            this.bluetoothDroid.StartDiscovery(foundCallback, startedCallback, finishedCallback);
        }

        public void StopDiscovery() {
            this.bluetoothDroid?.StopDiscovery();
        }

        public void RegisterBackgroundDiscoveryCallback(Action<IDevice> foundCallback, Action<IDevice> removeCallback, IMachineID machineID) {
            this.serialDroid?.RegisterBackgroundDiscoveryCallback(foundCallback, removeCallback, machineID);
        }

        public void Write(String value) {
            // Only the first writable transport in the order classic, LE, serial receives the
            // data; with none writable an IOException is thrown.
            if (this.bluetoothDroid.CanWrite) {
                this.bluetoothDroid.Write(value);
            } else if (this.bluetoothLeDroid.CanWrite) {
                this.bluetoothLeDroid.Write(value);
            } else if (this.serialDroid.CanWrite) {
                this.serialDroid.Write(value);
            } else {
                throw new IOException();
            }
        }

        public String Read() {
            // Reads follow the same priority as Write and throw IOException when no transport can
            // read.
            if (this.bluetoothDroid.CanRead) {
                return this.bluetoothDroid.Read();
            } else if (this.bluetoothLeDroid.CanRead) {
                return this.bluetoothLeDroid.Read();
            } else if (this.serialDroid.CanRead) {
                return this.serialDroid.Read();
            }

            throw new IOException();
        }

        public void RequestEnableBluetoothAndInvoke(Action invokeCallback) {
            this.bluetoothDroid.RequestEnableBluetoothAndInvoke(invokeCallback);
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// disposedValue makes repeat calls do nothing. Transports and adapter are disposed only
        /// when called through Dispose(), but the fields are nulled either way, so status
        /// properties then return false.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    this.bluetoothDroid?.Dispose();
                    this.bluetoothLeDroid?.Dispose();
                    this.serialDroid?.Dispose();
                    this.adapter?.Dispose();
                }

                bluetoothDroid = null;
                bluetoothLeDroid = null;
                serialDroid = null;
                adapter = null;

                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
