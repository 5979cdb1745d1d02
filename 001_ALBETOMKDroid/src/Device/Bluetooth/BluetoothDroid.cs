/*
 * Implements IBluetooth on Android over an RFCOMM socket: a caller connects to a device by
 * address, then exchanges UTF-8 text through the socket's streams with Write and Read, and
 * DisConnect closes them. Discovery runs on the UI thread after location permission and, if
 * needed, a location-settings prompt. A nested receiver passes found, started and finished
 * broadcasts to caller callbacks and unregisters itself when discovery ends. Enabling Bluetooth
 * goes through a system request whose result arrives on the activity's ActivityResult event, where
 * a stored callback runs on a background task. Dispose detaches that event and closes the socket
 * and adapter.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Locations;
using Java.Util;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Droid.Activity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ALBETO.MK.Droid.Device.Bluetooth
{
    public class BluetoothDroid : IBluetooth
    {
        /// <summary>
        /// Service record UUID passed to CreateRfcommSocketToServiceRecord; the remote device must
        /// advertise the same one for Connect to succeed.
        /// </summary>
        public static readonly UUID uuid = UUID.FromString("00001101-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Request codes route activity results: RequestEnableBt goes to
        /// CurrentActivity_ActivityResult, RequestEnableGps to the one-shot handler attached in
        /// StartDiscovery.
        /// </summary>
        public const int RequestEnableBt = 1;
        public const int RequestEnableGps = 2;
        private readonly Android.App.Activity currentActivity;
        private BluetoothAdapter adapter;
        private BluetoothDevice device;
        private BluetoothSocket socket;
        private Stream inputStream, outputStream;
        /// <summary>
        /// Reused by every Read, so one call returns at most 256 bytes.
        /// </summary>
        private readonly byte[] inputBuffer = new byte[256];
        /// <summary>
        /// Set by RequestEnableBluetoothAndInvoke and cleared after it runs, so a later
        /// RequestEnableBt result invokes nothing unless a new callback was stored.
        /// </summary>
        private Action btEnableCallback;
        private readonly DeviceFoundReceiver deviceFoundReceiver = new DeviceFoundReceiver();
        private readonly IntentFilter discoveryFilter;
        private bool disposedValue;

        public BluetoothDroid()
        {
            // Captured once, so the instance stays tied to the activity that was current at
            // construction; its ActivityResult event feeds Bluetooth-enable results back here.
            currentActivity = Platform.CurrentActivity;
            if (currentActivity is IActivity activity)
            {
                activity.ActivityResult += CurrentActivity_ActivityResult;
            }

            // One filter shared by every discovery registration, covering found devices and the
            // discovery start and end broadcasts.
            discoveryFilter = new IntentFilter(BluetoothDevice.ActionFound);
            discoveryFilter.AddAction(BluetoothAdapter.ActionDiscoveryStarted);
            discoveryFilter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);
            // A null adapter means no Bluetooth hardware; the properties below then report false.
            adapter = (Application.Context.GetSystemService(Android.Content.Context.BluetoothService) as BluetoothManager).Adapter;
        }

        public bool IsConnected => socket?.IsConnected ?? false;

        public bool IsDiscovering => adapter?.IsDiscovering ?? false;

        public bool CanRead => inputStream?.CanRead ?? false;

        public bool CanWrite => outputStream?.CanWrite ?? false;

        public bool IsEnabled => adapter?.IsEnabled ?? false;

        /// <summary>
        /// True only when Bluetooth exists, is off and no enable callback is running. For example,
        /// an adapter that is present and disabled with IsInvoking false gives true, while the
        /// callback that follows the user's answer is running it gives false.
        /// </summary>
        public bool InvokeRequired => adapter != null && !IsEnabled && !IsInvoking;

        private bool IsInvoking { get; set; }

        public bool IsBluetoothSupported => adapter != null;

        /// <summary>
        /// Wraps the bonded devices as BtDevice, built lazily by Select. It returns an empty list
        /// when Bluetooth is off or nothing is bonded.
        /// </summary>
        public IEnumerable<IDevice> GetBondedDevices()
        {
            if (adapter?.IsEnabled ?? false)
            {
                if ((adapter.BondedDevices?.Count ?? 0) > 0)
                {
                    return adapter.BondedDevices?.Select(d => new BtDevice(d.Name, d.Address));
                }
            }
            return new List<IDevice>();
        }

        public void Connect(IDevice device)
        {
            Connect(device.Address);
        }

        /// <summary>
        /// Throws an IOException with no message when Bluetooth is off, before any device lookup.
        /// </summary>
        public void Connect(string address)
        {
            if (!IsEnabled)
            {
                throw new IOException();
            }

            Connect(adapter?.GetRemoteDevice(address));
        }

        /// <summary>
        /// The device is stored before the socket is made. Connect on the socket blocks until the
        /// link is up or throws, so the streams are taken only after success. A null device leaves
        /// socket null and raises IOException.
        /// </summary>
        public void Connect(BluetoothDevice device)
        {
            this.device = device;
            socket = device?.CreateRfcommSocketToServiceRecord(uuid);
            if (socket != null)
            {
                socket.Connect();
            }
            else
            {
                throw new IOException("socket is null");
            }

            outputStream = socket?.OutputStream;
            inputStream = socket?.InputStream;
        }

        /// <summary>
        /// Closes the streams before the socket and releases the device, then nulls all four so
        /// IsConnected, CanRead and CanWrite report false and a second call does nothing.
        /// </summary>
        public void DisConnect()
        {
            inputStream?.Close();
            outputStream?.Close();
            socket?.Close();
            device?.Dispose();

            inputStream = null;
            outputStream = null;
            socket = null;
            device = null;
        }

        /// <summary>
        /// Returns at once. A pool thread only checks IsEnabled, then the rest moves to the UI
        /// thread for the permission request and receiver registration. If Bluetooth is off or
        /// location permission is refused, no callback is ever called.
        /// </summary>
        public void StartDiscovery(Action<IDevice> foundCallback, Action startedCallback = null, Action finishedCallback = null)
        {
            Task.Run(() =>
            {
                if (IsEnabled)
                {
                    currentActivity.RunOnUiThread(async () =>
                    {
                        bool isGps = true;
                        if (await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                        {
                            isGps = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>() == PermissionStatus.Granted;
                        }

                        if (isGps)
                        {
                            // With location services off, a one-shot ActivityResult handler is
                            // attached before the settings prompt, so accepting it starts
                            // discovery. The handler detaches itself on the first result of any
                            // request code.
                            if (!(currentActivity.GetSystemService(Context.LocationService) as LocationManager).IsProviderEnabled(LocationManager.GpsProvider))
                            {
                                if (currentActivity is IActivity activity)
                                {
                                    void handleActivity(int requestCode, Result resultCode, Intent data)
                                    {
                                        if (requestCode == RequestEnableGps && (int)resultCode == (int)Result.Ok)
                                        {
                                            StartFind();
                                        }
                                        if (currentActivity is IActivity resultActivity)
                                        {
                                            resultActivity.ActivityResult -= handleActivity;
                                        }
                                    }
                                    activity.ActivityResult += handleActivity;
                                }
                                RequestEnableLocation();
                            }
                            else
                            {
                                StartFind();
                            }
                        }

                        // Callbacks are stored on the single shared receiver, so a later discovery
                        // replaces the earlier one's callbacks.
                        void StartFind()
                        {
                            deviceFoundReceiver.FoundCallback = foundCallback;
                            deviceFoundReceiver.StartedCallback = startedCallback;
                            deviceFoundReceiver.FinishedCallback = finishedCallback;
                            currentActivity.RegisterReceiver(deviceFoundReceiver, discoveryFilter);

                            adapter.StartDiscovery();
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Cancels only while a scan is running; otherwise nothing happens.
        /// </summary>
        public void StopDiscovery()
        {
            if (adapter != null && adapter.IsDiscovering)
            {
                adapter.CancelDiscovery();
            }
        }

        /// <summary>
        /// Encodes as UTF-8 and flushes. With no open connection outputStream is null and nothing
        /// is written. Java stream errors are rethrown as System.IO.IOException with the same
        /// message.
        /// </summary>
        public void Write(string value)
        {
            try
            {
                var b = Encoding.UTF8.GetBytes(value);
                outputStream?.Write(b, 0, b.Length);
                outputStream?.Flush();
            }
            catch (Java.IO.IOException e)
            {
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Blocks until data arrives and decodes only the bytes read; for example, 5 bytes read
        /// decode as a 5-byte string. Unlike Write, it needs an open connection, because
        /// inputStream is used without a null check.
        /// </summary>
        public string Read()
        {
            try
            {
                var read = inputStream.Read(inputBuffer, 0, 256);
                return Encoding.UTF8.GetString(inputBuffer, 0, read);
            }
            catch (Java.IO.IOException e)
            {
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// One intent instance is shared by all instances and reused for every enable request.
        /// </summary>
        private static readonly Android.Content.Intent bluetoothEnableIntent = new Android.Content.Intent(BluetoothAdapter.ActionRequestEnable);

        private void RequestEnableBluetooth()
        {
            currentActivity.StartActivityForResult(bluetoothEnableIntent, RequestEnableBt);
        }

        /// <summary>
        /// Stores the callback and shows the system enable prompt. The callback runs on any
        /// RequestEnableBt result, whether the user agreed or not, so it cannot assume Bluetooth is
        /// on.
        /// </summary>
        public void RequestEnableBluetoothAndInvoke(Action invokeCallback)
        {
            btEnableCallback = invokeCallback;
            RequestEnableBluetooth();
        }

        /// <summary>
        /// Runs the stored callback off the UI thread with IsInvoking set meanwhile, so
        /// InvokeRequired does not ask again. The finally block clears both even if the callback
        /// throws.
        /// </summary>
        private void CurrentActivity_ActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == RequestEnableBt)
            {
                Task.Run(() =>
                {
                    IsInvoking = true;
                    try
                    {
                        btEnableCallback?.Invoke();
                    }
                    finally
                    {
                        IsInvoking = false;
                        btEnableCallback = null;
                    }
                });
            }
        }

        public void RegisterBackgroundDiscoveryCallback(Action<IDevice> foundCallback, Action<IDevice> removeCallback, IMachineID machineID)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true. The fields are nulled either way, and
        /// disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (currentActivity is IActivity activity)
                    {
                        activity.ActivityResult -= CurrentActivity_ActivityResult;
                    }
                    if (adapter?.IsDiscovering ?? false)
                    {
                        adapter.CancelDiscovery();
                    }
                    socket?.Close();
                    adapter?.Dispose();
                    device?.Dispose();
                }

                inputStream = null;
                outputStream = null;
                socket = null;
                adapter = null;
                device = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// async void, so the caller cannot await it or see its exceptions; the user's answer
        /// returns through ActivityResult with RequestEnableGps. A prompt appears only when the
        /// check fails with ResolutionRequired, and other status codes are ignored.
        /// </summary>
        private async void RequestEnableLocation()
        {
            var locationRequest = LocationRequest.Create();
            locationRequest.SetPriority(100);
            LocationSettingsRequest locationSettingsRequest = new LocationSettingsRequest.Builder().AddLocationRequest(locationRequest).SetAlwaysShow(true).SetNeedBle(true).Build();
            var settingsClient = LocationServices.GetSettingsClient(currentActivity);

            try
            {
                await settingsClient.CheckLocationSettingsAsync(locationSettingsRequest);
            }
            catch (ApiException ex)
            {
                switch (ex.StatusCode)
                {
                    case CommonStatusCodes.ResolutionRequired:
                        if (ex is ResolvableApiException resolvable)
                        {
                            resolvable.StartResolutionForResult(currentActivity, RequestEnableGps);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Registered by StartFind for each discovery and removed by itself when the finished
        /// broadcast arrives.
        /// </summary>
        public class DeviceFoundReceiver : BroadcastReceiver
        {
            public Action<IDevice> FoundCallback { private get; set; }

            public Action StartedCallback { private get; set; }

            public Action FinishedCallback { private get; set; }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == BluetoothDevice.ActionFound)
                {
                    if (intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) is BluetoothDevice device)
                    {
                        // Already bonded devices are skipped, since GetBondedDevices lists those.
                        if (device.BondState != Bond.Bonded)
                        {
                            FoundCallback?.Invoke(new BtDevice(device.Name, device.Address));
                        }
                    }
                }
                else if (intent.Action == BluetoothAdapter.ActionDiscoveryStarted)
                {
                    StartedCallback?.Invoke();
                }
                else if (intent.Action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    FinishedCallback?.Invoke();
                    // Unregistering here lets the next StartDiscovery register the same receiver
                    // again.
                    context.UnregisterReceiver(this);
                }
            }
        }

        /// <summary>
        /// Sets a fixed PIN on the device in a pairing-request or bond-state broadcast, then
        /// unregisters after the first such event it handles.
        /// </summary>
        public class DevicePairingReceiver : BroadcastReceiver
        {
            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == BluetoothDevice.ActionPairingRequest)
                {
                    if (intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) is BluetoothDevice device)
                    {
                        device.SetPin(Encoding.UTF8.GetBytes("0000"));
                    }
                    context.UnregisterReceiver(this);
                }
                else if (intent.Action == BluetoothDevice.ActionBondStateChanged)
                {
                    if (intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) is BluetoothDevice device)
                    {
                        device.SetPin(Encoding.UTF8.GetBytes("0000"));
                    }
                    context.UnregisterReceiver(this);
                }
            }
        }
    }
}
