/*
 * Runs a text link over Bluetooth LE on Android. Scanning reports each result as a BtDevice.
 * Connect opens a GATT connection and blocks on an AutoResetEvent until this object's own GATT
 * callbacks have found the fixed service and enabled notifications, and each device connected with
 * success is added to an address-to-name list saved in the app data directory. Write sends text in
 * chunks of up to 200 characters, each later chunk started from the previous write's callback, and
 * blocks until the last one is acknowledged. Read blocks until a notification or a disconnect
 * releases it, then returns the text gathered so far. Write and Read depend on the characteristics
 * that Connect finds, so Connect must succeed first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Runtime;
using Java.Util;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device.Bluetooth.LE;
using ALBETO.MK.Droid.Activity;
using ALBETO.MK.Utils;
using Xamarin.Essentials;

namespace ALBETO.MK.Droid.Device.Bluetooth.LE
{
    public class BluetoothLeDroid : BluetoothGattCallback, IBluetoothLE
    {
        /// <summary>
        /// Turns each scan result into a BtDevice built from the device's name and address and
        /// passes it to FoundCallback. Batch results and failures only reach the base class, and
        /// nothing is filtered, so the same device can be reported more than once.
        /// </summary>
        public class LeScanCallback : ScanCallback
        {
            /// <summary>
            /// Only the owner can replace the target for each discovery; while it is null, results
            /// are dropped.
            /// </summary>
            public Action<IDevice> FoundCallback { private get; set; }

            public LeScanCallback() : base()
            {
            }

            public override void OnBatchScanResults(IList<ScanResult> results)
            {
                base.OnBatchScanResults(results);
            }

            public override void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
            {
                base.OnScanFailed(errorCode);
            }

            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                base.OnScanResult(callbackType, result);
                var d = result.Device;
                FoundCallback?.Invoke(new BtDevice(d.Name, d.Address));
            }
        }

        /// <summary>
        /// Request code passed to StartActivityForResult when asking the user to turn Bluetooth on.
        /// </summary>
        public static readonly int RequestEnableBt = 1;

        /// <summary>
        /// Shared by all instances; it carries only the system action that asks to enable
        /// Bluetooth.
        /// </summary>
        private static readonly Intent bluetoothEnableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);

        private static readonly string BondedListDirectory = FileSystem.AppDataDirectory;
        private static readonly string BondedListFileName = "BluetoothLeDevices.dat";
        /// <summary>
        /// The file of remembered devices sits in the Essentials app data directory and is read
        /// once, at construction.
        /// </summary>
        private static readonly string BondedListFullPath = Path.Combine(BondedListDirectory, BondedListFileName);

        /// <summary>
        /// The service is looked up by this UUID after discovery; inside it, the characteristics
        /// are chosen by their Write and Notify properties.
        /// </summary>
        private static readonly UUID ServiceUUID = UUID.FromString("0000fff0-0000-1000-8000-00805f9b34fb");
        private static readonly UUID ReadUUID = UUID.FromString("0000fff2-0000-1000-8000-00805f9b34fb");
        private static readonly UUID WriteUUID = UUID.FromString("0000fff1-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Holds decoded notification text until Read takes it. It is also the lock object shared
        /// by OnCharacteristicChanged, OnConnectionStateChange and Read.
        /// </summary>
        private readonly StringBuilder readBuffer = new StringBuilder();

        private readonly Android.App.Activity currentActivity;
        private BluetoothLeScanner scanner;
        private readonly BluetoothManager manager;

        private BluetoothAdapter adapter;
        private LeScanCallback scanCallback;
        private BluetoothDevice device;
        private BluetoothGatt gatt;
        private BluetoothGattCharacteristic writeCharacteristic;
        private BluetoothGattCharacteristic readCharacteristic;
        /// <summary>
        /// Text still to be sent; write removes each chunk from its front, and
        /// OnCharacteristicWrite sends the next chunk while any text remains.
        /// </summary>
        private string writeBuffer;
        /// <summary>
        /// Set from the status of the descriptor write; Connect succeeds only when it is true.
        /// </summary>
        private bool notificationEnabled;
        private Action finishedCallback;
        /// <summary>
        /// Maps address to name for each device connected with success. Because the address is the
        /// key, a device is stored once, under the first name seen.
        /// </summary>
        private Dictionary<string, string> bondedDevices;


        /// <summary>
        /// Each waiter pairs a blocking public call with the callback that releases it: connect
        /// with the descriptor write or a discovery failure, disconnect with the Disconnected
        /// state, write with the last chunk's acknowledgement, and read with a notification or a
        /// disconnect.
        /// </summary>
        private AutoResetEvent connectWaiter = new AutoResetEvent(false);
        private AutoResetEvent disConnectWaiter = new AutoResetEvent(false);
        private AutoResetEvent writeWaiter = new AutoResetEvent(false);
        private AutoResetEvent readWaiter = new AutoResetEvent(false);

        public BluetoothLeDroid() : base()
        {
            // Captured once, so the enable request and ConnectGatt both use the activity that was
            // current when this object was built.
            currentActivity = Platform.CurrentActivity;
            scanCallback = new LeScanCallback();
            manager = Android.App.Application.Context.GetSystemService(Context.BluetoothService) as BluetoothManager;
            adapter = manager.Adapter;
            // The manager and adapter are fetched once, but StartDiscovery takes the scanner
            // again.
            scanner = adapter.BluetoothLeScanner;
            InitBondedList();
        }

        /// <summary>
        /// Asks the system for the live GATT state of the device last given to Connect, so it turns
        /// false as soon as the link drops, without waiting for a callback to be tracked.
        /// </summary>
        public bool IsConnected => device != null && manager?.GetConnectionState(device, ProfileType.Gatt) == ProfileState.Connected;

        public bool CanRead => IsConnected;

        public bool CanWrite => IsConnected;

        public bool IsDiscovering { get; private set; } = false;

        public bool IsEnabled => adapter?.IsEnabled ?? false;

        /// <summary>
        /// True while Bluetooth is off and no callback started by Execute is running.
        /// </summary>
        public bool InvokeRequired => !IsEnabled && !IsInvoking;

        public bool IsBluetoothSupported => adapter != null;

        /// <summary>
        /// Builds a BtDevice from each stored pair, with the value as the name and the key as the
        /// address; an empty map gives an empty list.
        /// </summary>
        public IEnumerable<IDevice> GetBondedDevices()
        {
            return bondedDevices.Count > 0
                ? bondedDevices.Select<KeyValuePair<string, string>, IDevice>(d => new BtDevice(d.Value, d.Key))
                : new List<IDevice>();
        }

        /// <summary>
        /// Nothing is written to disk until the first successful connect adds a device.
        /// </summary>
        private void InitBondedList()
        {
            if (File.Exists(BondedListFullPath))
            {
                LoadBondedDevices();
            }
            else
            {
                CreateBondedDevices();
            }
        }

        private void CreateBondedDevices()
        {
            bondedDevices = new Dictionary<string, string>();
        }

        private void LoadBondedDevices()
        {
            bondedDevices = Serializer<Dictionary<string, string>>.DeserializeFromFile(BondedListFullPath);
        }

        private void SaveBondedDevices()
        {
            Serializer<Dictionary<string, string>>.SerializeToFile(bondedDevices, BondedListFullPath);
        }

        /// <summary>
        /// Adds and saves only new addresses, rewriting the whole file on each addition; a known
        /// address keeps its stored name even if the device now reports another.
        /// </summary>
        private void UpdateBondedDevices(string name, string address)
        {
            if (!bondedDevices.ContainsKey(address))
            {
                bondedDevices.Add(address, name);
                SaveBondedDevices();
            }
        }

        public void Connect(IDevice device)
        {
            Connect(device.Address);
        }

        /// <summary>
        /// Throws IOException while Bluetooth is off; otherwise it resolves the address to a device
        /// and connects through the overload below, and the catch rethrows the exception unchanged.
        /// </summary>
        public void Connect(string address)
        {
            try
            {
                if (!IsEnabled)
                {
                    throw new IOException();
                }

                Connect(adapter.GetRemoteDevice(address));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Blocks for up to 8 seconds until services are discovered and notifications are enabled;
        /// if the link is not up with notifications enabled afterwards it throws IOException, and
        /// only a successful connect is remembered.
        /// </summary>
        public void Connect(BluetoothDevice device)
        {
            try
            {
                // Stored before connecting, so that IsConnected checks this device while the call
                // waits.
                this.device = device;

                // Clears signals left by an earlier attempt or notification, so the wait below
                // ends only on this attempt's callbacks; notificationEnabled is cleared for the
                // same reason.
                connectWaiter?.Reset();
                readWaiter?.Reset();
                notificationEnabled = false;

                // A handle left from an earlier attempt is released before a new one replaces it.
                gatt?.Close();
                // With autoConnect false, this is a direct connection. This object receives the
                // GATT callbacks, which arrive on another thread while this one waits.
                gatt = device.ConnectGatt(currentActivity, false, this, BluetoothTransports.Le);

                // The wait result is ignored; success is judged by the live connection state and
                // the notifications being enabled, so a timeout still passes if both are done.
                connectWaiter?.WaitOne(8000);

                if (IsConnected && notificationEnabled)
                {
                    UpdateBondedDevices(device.Name, device.Address);
                }
                else
                {
                    // A link without the scanner's service is closed, and a handle whose link never
                    // came up is released.
                    DisConnect();
                    gatt?.Close();
                    throw new IOException();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Acts only while connected. It asks for a disconnect, waits up to 8 seconds for the
        /// Disconnected callback, which closes the handle, and then drops the reference; when not
        /// connected, nothing is cleared.
        /// </summary>
        public void DisConnect()
        {
            if (IsConnected)
            {
                disConnectWaiter?.Reset();
                gatt?.Disconnect();
                disConnectWaiter?.WaitOne(8000);
                gatt = null;
            }
        }

        /// <summary>
        /// startedCallback runs right after the scan starts, and finishedCallback is kept for
        /// StopDiscovery to call.
        /// </summary>
        public void StartDiscovery(Action<IDevice> foundCallback, Action startedCallback = null, Action finishedCallback = null)
        {
            // The adapter has no scanner while Bluetooth is off, so it is taken again once it is on.
            scanner = adapter.BluetoothLeScanner;
            scanCallback.FoundCallback = foundCallback;
            this.finishedCallback = finishedCallback;
            scanner.StartScan(scanCallback);
            IsDiscovering = true;
            startedCallback?.Invoke();
        }

        /// <summary>
        /// Uses the scanner taken at the last StartDiscovery, and calls the stored finishedCallback
        /// every time it is called.
        /// </summary>
        public void StopDiscovery()
        {
            scanner.StopScan(scanCallback);
            IsDiscovering = false;
            finishedCallback?.Invoke();
        }

        /// <summary>
        /// Does nothing here; the callbacks and machineID are not stored.
        /// </summary>
        public void RegisterBackgroundDiscoveryCallback(Action<IDevice> foundCallback, Action<IDevice> removeCallback, IMachineID machineID)
        {
        }

        /// <summary>
        /// Blocks with no timeout until OnCharacteristicWrite finds the buffer empty. For example,
        /// 450 characters go out as 200, 200 and 50, with each chunk started from the previous
        /// chunk's acknowledgement.
        /// </summary>
        public void Write(string value)
        {
            writeBuffer = value;
            write();
            writeWaiter?.WaitOne();
            writeWaiter?.Reset();
        }

        /// <summary>
        /// Takes up to 200 characters off the front of writeBuffer and starts their GATT write; the
        /// rest waits for the next acknowledgement.
        /// </summary>
        private void write()
        {
            int writeSize = writeBuffer.Length <= 200 ? writeBuffer.Length : 200;
            string write = writeBuffer.Substring(0, writeSize);
            writeBuffer = writeBuffer.Remove(0, writeSize);

            writeCharacteristic.SetValue(write);
            gatt.WriteCharacteristic(writeCharacteristic);
        }

        /// <summary>
        /// Returns everything gathered since the last Read, which may be several notifications
        /// joined together or only part of a message, because the text is never split on a
        /// delimiter.
        /// </summary>
        public string Read()
        {
            readWaiter?.WaitOne();

            // A disconnect also releases the wait but clears the buffer first, so it surfaces as
            // IOException.
            // Taken, cleared and reset under the lock that notifications append under, so none
            // lands in between and is lost.
            lock (readBuffer)
            {
                if (IsConnected && readBuffer.Length > 0)
                {
                    string result = readBuffer.ToString();

                    readBuffer?.Clear();
                    readWaiter?.Reset();

                    return result;
                }
                else
                {
                    throw new IOException();
                }
            }
        }

        /// <summary>
        /// Subscribes a local handler to the activity's ActivityResult before the enable dialog is
        /// shown. On the next result, whatever its request code and whether or not the user agreed,
        /// the handler runs invokeCallback in the background through Execute and then unsubscribes.
        /// If the activity is not an IActivity, the dialog still shows but the callback never runs.
        /// </summary>
        public void RequestEnableBluetoothAndInvoke(Action invokeCallback)
        {
            void OnActivityResult(int requestCode, Result resultCode, Intent data)
            {
                Execute(invokeCallback);
                if (currentActivity is IActivity resultActivity)
                {
                    resultActivity.ActivityResult -= OnActivityResult;
                }
            }

            if (currentActivity is IActivity activity)
            {
                activity.ActivityResult += OnActivityResult;
            }
            RequestEnableBluetooth();
        }

        private void RequestEnableBluetooth()
        {
            currentActivity.StartActivityForResult(bluetoothEnableIntent, RequestEnableBt);
        }

        /// <summary>
        /// Runs the callback on the thread pool with IsInvoking set, so InvokeRequired stays false
        /// in the meantime; the finally block clears IsInvoking even if the callback throws.
        /// </summary>
        private void Execute(Action invokeCallback)
        {
            Task.Run(
                () =>
                {
                    IsInvoking = true;
                    try
                    {
                        invokeCallback?.Invoke();
                    }
                    finally
                    {
                        IsInvoking = false;
                    }
                }
            );
        }

        private bool IsInvoking { get; set; }

        /// <summary>
        /// Decodes the notify characteristic's bytes as UTF-8, then appends the text and wakes Read
        /// under the buffer lock.
        /// </summary>
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);

            if (characteristic.Uuid.Equals(readCharacteristic.Uuid))
            {
                var buffer = Encoding.UTF8.GetString(readCharacteristic.GetValue());
                lock (readBuffer)
                {
                    readBuffer?.Append(buffer);
                    readWaiter?.Set();
                }
            }
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            base.OnCharacteristicWrite(gatt, characteristic, status);

            // A short pause before the next chunk is sent or Write is released.
            Task.Delay(1).Wait();

            // Sends the next chunk from this callback, or releases Write once nothing is left to
            // send.
            if (writeBuffer.Length > 0)
            {
                write();
            }
            else
            {
                writeWaiter?.Set();
            }
        }

        /// <summary>
        /// Connected starts service discovery, the next step toward releasing Connect. Disconnected
        /// closes the handle, empties the buffer and releases both Read and DisConnect.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
            base.OnConnectionStateChange(gatt, status, newState);

            if (newState == ProfileState.Connected)
            {
                gatt?.DiscoverServices();
            }
            else if (newState == ProfileState.Disconnected)
            {
                gatt?.Close();
                lock (readBuffer)
                {
                    readBuffer?.Clear();
                    readWaiter?.Set();
                }
                disConnectWaiter?.Set();
            }
        }

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
        {
            base.OnMtuChanged(gatt, mtu, status);
        }

        /// <summary>
        /// Finds the service and takes the first characteristic with Write and the first with
        /// Notify. It then turns on local notification and writes the enable value to the notify
        /// characteristic's first descriptor, and OnDescriptorWrite releases Connect.
        /// </summary>
        public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);

            try
            {
                var service = gatt.GetService(ServiceUUID);

                writeCharacteristic = service.Characteristics.FirstOrDefault(c => (c.Properties & GattProperty.Write) != 0);
                readCharacteristic = service.Characteristics.FirstOrDefault(c => (c.Properties & GattProperty.Notify) != 0);

                gatt.SetCharacteristicNotification(readCharacteristic, true);

                var descriptor = readCharacteristic.Descriptors[0];
                var value = BluetoothGattDescriptor.EnableNotificationValue.ToArray();
                descriptor.SetValue(value);

                // Old text is dropped once the descriptor write has started. If the write does not
                // start, no descriptor callback comes, so Connect waits out its 8 seconds and
                // fails.
                if (gatt.WriteDescriptor(descriptor))
                    readBuffer?.Clear();
            }
            catch (Exception)
            {
                // Any failure here (no service, characteristic or descriptor) releases Connect at
                // once, with the notifications not enabled, so Connect fails.
                connectWaiter?.Set();
                return;
            }
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
            base.OnDescriptorWrite(gatt, descriptor, status);
            // Connect checks this result after the wait; the pause comes before Connect is
            // released.
            notificationEnabled = status == GattStatus.Success;
            Task.Delay(200).Wait();
            connectWaiter?.Set();
        }

        /// <summary>
        /// When disposing, releases the adapter, GATT handle, device, scan callback and waiters.
        /// The fields are set to null whether or not disposing is true, and then the base callback
        /// is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                adapter?.Dispose();
                gatt?.Disconnect();
                gatt?.Close();
                gatt?.Dispose();
                device?.Dispose();
                scanCallback?.Dispose();

                connectWaiter?.Dispose();
                disConnectWaiter?.Dispose();
                writeWaiter?.Dispose();
                readWaiter?.Dispose();
            }

            adapter = null;
            gatt = null;
            device = null;
            scanCallback = null;
            connectWaiter = null;
            disConnectWaiter = null;
            writeWaiter = null;
            readWaiter = null;

            base.Dispose(disposing);
        }
    }
}
