// Stand-in for Android's Bluetooth (classic RFCOMM and LE GATT) on this machine. The devices are
// the stand-in phone's: paired ones and those in range, each a StandIn.Scanner.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth.LE;
using Android.Content;
using Java.Util;
using StandIn;

namespace Android.Bluetooth
{
    public enum BluetoothDeviceType { Unknown = 0, Classic = 1, Le = 2, Dual = 3 }

    public enum Bond { None = 10, Bonding = 11, Bonded = 12 }

    public enum BluetoothTransports { Auto = 0, Bredr = 1, Le = 2 }

    public enum ProfileType { Gatt = 7 }

    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }

    public enum GattStatus { Success = 0, Failure = 257 }

    [Flags]
    public enum GattProperty { Read = 2, Write = 8, Notify = 16 }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static readonly HashSet<string> GattConnected = new HashSet<string>();

        public BluetoothAdapter Adapter => BluetoothAdapter.Default;

        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile)
        {
            lock (GattConnected)
            {
                return GattConnected.Contains(device.Address) ? ProfileState.Connected : ProfileState.Disconnected;
            }
        }
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        internal static readonly BluetoothAdapter Default = new BluetoothAdapter();

        private CancellationTokenSource discovery;

        public bool IsEnabled => Phone.BluetoothOn;

        public bool IsDiscovering => discovery != null;

        public ICollection<BluetoothDevice> BondedDevices =>
            IsEnabled ? Phone.Devices.Where(d => d.IsPaired).Select(d => new BluetoothDevice(d.Address)).ToList() : null;

        private readonly BluetoothLeScanner leScanner = new BluetoothLeScanner();

        /// <summary>
        /// As on Android, there is none while Bluetooth is off.
        /// </summary>
        public BluetoothLeScanner BluetoothLeScanner => IsEnabled ? leScanner : null;

        /// <summary>
        /// Any string is accepted as an address in this stub, while Android throws
        /// IllegalArgumentException for one that is not a valid MAC address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);

        /// <summary>
        /// Inquiry of about six seconds: each device in range is found in turn.
        /// </summary>
        public bool StartDiscovery()
        {
            if (!IsEnabled || IsDiscovering)
            {
                return false;
            }
            var cancel = discovery = new CancellationTokenSource();
            Phone.Broadcast(new Intent(ActionDiscoveryStarted));
            new Thread(() =>
            {
                foreach (var device in Phone.Devices.Where(d => d.IsOn).ToList())
                {
                    if (cancel.Token.WaitHandle.WaitOne(700))
                    {
                        return;
                    }
                    Phone.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, new BluetoothDevice(device.Address)));
                }
                // Waits out the rest of a six-second inquiry: with three devices, 2100 ms go to
                // finding them and 3900 ms follow. Android's inquiry usually lasts about twelve
                // seconds.
                if (!cancel.Token.WaitHandle.WaitOne(Math.Max(0, 6000 - 700 * Phone.Devices.Count)))
                {
                    CancelDiscovery();
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        public bool CancelDiscovery()
        {
            var cancel = Interlocked.Exchange(ref discovery, null);
            if (cancel == null)
            {
                return false;
            }
            cancel.Cancel();
            Phone.Broadcast(new Intent(ActionDiscoveryFinished));
            return true;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionPairingRequest = "android.bluetooth.device.action.PAIRING_REQUEST";
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        internal BluetoothDevice(string address)
        {
            Address = address;
        }

        internal Scanner Scanner => Phone.Find(Address);

        public string Address { get; }

        public string Name => Scanner?.Name;

        public BluetoothDeviceType Type => Scanner == null ? BluetoothDeviceType.Unknown
            : Scanner.IsLe ? BluetoothDeviceType.Le : BluetoothDeviceType.Classic;

        public Bond BondState => Scanner?.IsPaired == true ? Bond.Bonded : Bond.None;

        /// <summary>
        /// Always refuses and ignores the pin in this stub, while Android returns true once the pin
        /// is set.
        /// </summary>
        public bool SetPin(byte[] pin) => false;

        /// <summary>
        /// The UUID is ignored here, while Android uses it in an SDP lookup for the service's
        /// channel.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this);

        /// <summary>
        /// The context, autoConnect and transport are ignored in this stub; the link is tried at
        /// once on the binder thread.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport) =>
            new BluetoothGatt(this, callback);
    }

    /// <summary>
    /// RFCOMM link to a scanner: reads block until the scanner sends, and throw once the link is
    /// lost or closed.
    /// </summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        private readonly BluetoothDevice device;
        private readonly BlockingCollection<byte[]> incoming = new BlockingCollection<byte[]>();
        private volatile bool broken;

        internal BluetoothSocket(BluetoothDevice device)
        {
            this.device = device;
            InputStream = new LinkStream(this, true);
            OutputStream = new LinkStream(this, false);
        }

        public bool IsConnected { get; private set; }

        public Stream InputStream { get; }

        public Stream OutputStream { get; }

        public void Connect()
        {
            Thread.Sleep(300);
            var scanner = device.Scanner;
            if (!Phone.BluetoothOn || scanner == null
                || !scanner.Link(Receive, Break))
            {
                throw new Java.IO.IOException("read failed, socket might closed or timeout");
            }
            IsConnected = true;
        }

        private void Receive(string text)
        {
            lock (incoming)
            {
                if (!broken)
                {
                    incoming.Add(Encoding.UTF8.GetBytes(text));
                }
            }
        }

        private void Break()
        {
            lock (incoming)
            {
                broken = true;
                incoming.CompleteAdding();
            }
        }

        public void Close()
        {
            if (IsConnected)
            {
                device.Scanner?.Unlink();
            }
            IsConnected = false;
            Break();
        }

        private sealed class LinkStream : Stream
        {
            private readonly BluetoothSocket socket;
            private readonly bool input;
            private byte[] pending = Array.Empty<byte>();

            public LinkStream(BluetoothSocket socket, bool input)
            {
                this.socket = socket;
                this.input = input;
            }

            public override bool CanRead => input && !socket.broken;
            public override bool CanWrite => !input && !socket.broken;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            /// <summary>
            /// Waits for the first bytes, then takes with them all that has arrived.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (pending.Length == 0 && !socket.incoming.TryTake(out pending, Timeout.Infinite))
                {
                    throw new Java.IO.IOException("bt socket closed, read return: -1");
                }
                while (pending.Length < count && socket.incoming.TryTake(out var more))
                {
                    pending = pending.Concat(more).ToArray();
                }
                var n = Math.Min(count, pending.Length);
                Array.Copy(pending, 0, buffer, offset, n);
                pending = pending.Skip(n).ToArray();
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                var scanner = socket.device.Scanner;
                if (socket.broken || scanner == null || !scanner.IsLinked)
                {
                    throw new Java.IO.IOException("Broken pipe");
                }
                // Bytes are decoded as UTF-8 text before they reach the scanner. Bytes that are
                // not valid UTF-8, or a character split across two writes, arrive changed, while
                // Android sends raw bytes.
                scanner.FromApp(Encoding.UTF8.GetString(buffer, offset, count));
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
    }

    /// <summary>
    /// GATT client of an LE scanner. Its callbacks run on a thread of its own, as Android's binder
    /// thread; the scanner's service 0000fff0 has a write and a notify characteristic, whose
    /// replies reach the app once it enabled them on the phone and, through the descriptor, on the
    /// scanner.
    /// </summary>
    public sealed class BluetoothGatt : Java.Lang.Object
    {
        private static readonly UUID ServiceUuid = UUID.FromString("0000fff0-0000-1000-8000-00805f9b34fb");

        private readonly BluetoothDevice device;
        private readonly BluetoothGattCallback callback;
        private readonly BlockingCollection<Action> binder = new BlockingCollection<Action>();
        private readonly BluetoothGattService service = new BluetoothGattService();

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
            new Thread(() =>
            {
                foreach (var action in binder.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // As Android does, a callback's exception is logged, not thrown.
                        Phone.Report("[app error] GATT callback: " + e.Message);
                    }
                }
            }) { IsBackground = true, Name = "binder" }.Start();
            Post(() =>
            {
                var scanner = device.Scanner;
                // When the link cannot be made, no callback is posted at all, whereas Android
                // reports a disconnected state with an error status.
                if (Phone.BluetoothOn && scanner != null && scanner.Link(Notify, Lost))
                {
                    SetConnected(true);
                    callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
                }
            });
        }

        private void Post(Action action)
        {
            try
            {
                binder.Add(action);
            }
            catch (InvalidOperationException)
            {
                // Closed: Android drops callbacks of a closed client.
            }
        }

        private void SetConnected(bool connected)
        {
            lock (BluetoothManager.GattConnected)
            {
                if (connected)
                {
                    BluetoothManager.GattConnected.Add(device.Address);
                }
                else
                {
                    BluetoothManager.GattConnected.Remove(device.Address);
                }
            }
        }

        private void Notify(string text) => Post(() =>
        {
            var notifier = service.Characteristics[1];
            if (notifier.Notifying && notifier.Descriptors[0].Written.SequenceEqual(BluetoothGattDescriptor.EnableNotificationValue))
            {
                notifier.SetValue(Encoding.UTF8.GetBytes(text));
                callback.OnCharacteristicChanged(this, notifier);
            }
        });

        private void Lost() => Post(() =>
        {
            SetConnected(false);
            callback.OnConnectionStateChange(this, GattStatus.Failure, ProfileState.Disconnected);
        });

        public bool DiscoverServices()
        {
            Post(() => callback.OnServicesDiscovered(this, GattStatus.Success));
            return true;
        }

        /// <summary>
        /// Only a scanner has its service; another LE device has none of it.
        /// </summary>
        public BluetoothGattService GetService(UUID uuid) => uuid.Equals(ServiceUuid) && device.Scanner?.MachineID != null ? service : null;

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            characteristic.Notifying = enable;
            return true;
        }

        /// <summary>
        /// Every write is queued and accepted in this stub, while Android returns false while an
        /// earlier GATT operation is still pending, so the app must wait for OnDescriptorWrite
        /// before writing again.
        /// </summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            Post(() =>
            {
                descriptor.Written = descriptor.Value;
                callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
            return true;
        }

        /// <summary>
        /// Same as WriteDescriptor: calls that follow each other without waiting all succeed here.
        /// The value is decoded as UTF-8 at the time of the call.
        /// </summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var text = Encoding.UTF8.GetString(characteristic.GetValue());
            Post(() =>
            {
                device.Scanner?.FromApp(text);
                callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            });
            return true;
        }

        public void Disconnect() => Post(() =>
        {
            device.Scanner?.Unlink();
            SetConnected(false);
            callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected);
        });

        /// <summary>
        /// Only stops the callback thread in this stub. The scanner link and the connection state
        /// stay as they were, while Android's close also releases the connection.
        /// </summary>
        public void Close()
        {
            binder.CompleteAdding();
        }
    }

    public sealed class BluetoothGattService : Java.Lang.Object
    {
        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>
        {
            new BluetoothGattCharacteristic(UUID.FromString("0000fff1-0000-1000-8000-00805f9b34fb"), GattProperty.Write),
            new BluetoothGattCharacteristic(UUID.FromString("0000fff2-0000-1000-8000-00805f9b34fb"), GattProperty.Notify),
        };
    }

    public sealed class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] value = Array.Empty<byte>();

        public BluetoothGattCharacteristic(UUID uuid, GattProperty properties)
        {
            Uuid = uuid;
            Properties = properties;
            if (properties.HasFlag(GattProperty.Notify))
            {
                Descriptors.Add(new BluetoothGattDescriptor());
            }
        }

        public UUID Uuid { get; }

        public GattProperty Properties { get; }

        public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();

        /// <summary>
        /// The phone passes its notifications on to the app.
        /// </summary>
        internal bool Notifying { get; set; }

        public bool SetValue(string text) => SetValue(Encoding.UTF8.GetBytes(text));

        public bool SetValue(byte[] bytes)
        {
            value = bytes;
            return true;
        }

        public byte[] GetValue() => value;
    }

    public sealed class BluetoothGattDescriptor : Java.Lang.Object
    {
        public static IList<byte> EnableNotificationValue { get; } = new byte[] { 1, 0 };

        internal byte[] Value { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// The value last written to the scanner.
        /// </summary>
        internal byte[] Written { get; set; } = Array.Empty<byte>();

        public bool SetValue(byte[] value)
        {
            Value = value;
            return true;
        }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanFailure { AlreadyStarted = 1 }

    public enum ScanCallbackType { AllMatches = 1 }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device)
        {
            Device = device;
        }

        public BluetoothDevice Device { get; }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnBatchScanResults(IList<ScanResult> results) { }
        public virtual void OnScanFailed(ScanFailure errorCode) { }
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        /// <summary>
        /// Reports each LE device in range once.
        /// </summary>
        public void StartScan(ScanCallback callback)
        {
            foreach (var device in Phone.Devices.Where(d => d.IsOn && d.IsLe).ToList())
            {
                callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(new BluetoothDevice(device.Address)));
            }
        }

        public void StopScan(ScanCallback callback)
        {
        }
    }
}
