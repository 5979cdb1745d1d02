/*
 * Exposes Prolific PL2303 USB serial adapters through the IUsbSerial interface. It does this by
 * running two vendor libraries side by side: one for the older chip family and one for the G
 * family. On each activity resume, each driver first checks that every matching attached adapter
 * has USB permission. It then enumerates ports, opens each new port, asks it for its machine ID,
 * and records the named device under its library path, raising Found. A detach broadcast removes
 * entries and raises Removed. Connect, Write and Read go to whichever driver lists or holds the
 * port, checking the older-family driver first.
 */
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Usb;
using ALBETO.MK.Droid.Activity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TW.Com.Prolific.Pl2303gmultilib;
using TW.Com.Prolific.Pl2303multilib;
using Xamarin.Essentials;
using UsbDevice = Android.Hardware.Usb.UsbDevice;
using DeviceInfo = ALBETO.MK.Device.DeviceInfo;

namespace ALBETO.MK.Droid.Device.Usb
{
    /// <summary>
    /// Callers see a single serial port, although devices are split between two drivers. Discovery
    /// is passive: handlers must be attached through RegisterBackgroundDiscoveryCallback before any
    /// device is found or removed.
    /// </summary>
    public class UsbSerialDroid : IUsbSerial
    {
        /// <summary>
        /// The common surface both library wrappers implement, so the outer class can treat the two
        /// chip families the same way.
        /// </summary>
        private interface IPL2303Driver : IDisposable
        {
            /// <summary>
            /// Known devices, keyed by the library's device path; that path is also the address
            /// callers pass to Connect.
            /// </summary>
            Dictionary<string, IDevice> Devices { get; }
            bool IsConnected { get; }

            void Connect(string path);
            void DisConnect();
            void Write(string value);
            string Read();

            void UpdateDevice();
            void RemoveDevice(UsbDevice device);

            /// <summary>
            /// Turns a machine ID read from the port into a display name. It is set during
            /// registration; while it is null, discovered devices get a null name.
            /// </summary>
            IMachineID MachineID { set; get; }

            /// <summary>
            /// Raised once per path when a device is first named during UpdateDevice; Removed is
            /// raised when a detach drops its entry.
            /// </summary>
            event Action<IDevice> Found;
            event Action<IDevice> Removed;
        }


        private class UsbDeviceEventReceiver : BroadcastReceiver
        {
            public event Action<UsbDevice> Detached;

            /// <summary>
            /// Ignores every action except USB detach and forwards the detached device from the
            /// intent extra to subscribers.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                if(intent.Action == UsbManager.ActionUsbDeviceDetached) {
                    var device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                    Detached?.Invoke(device);
                }
            }
        }

        private class HxdDriver : IPL2303Driver
        {
            /// <summary>
            /// USB product IDs accepted for this family (vendor 0x067B). They are used only by the
            /// permission check, not by the library's own enumeration.
            /// </summary>
            private static readonly List<int> ProductID = new List<int>() { 0x2303, 0x2304, 0xA100 };
            private PL2303MultiLib driver;
            private UsbManager manager;
            private bool isUpdating;
            private bool disposedValue;
            /// <summary>
            /// Receive buffer reused by Read. A single Read returns at most 256 bytes decoded as
            /// UTF-8.
            /// </summary>
            private readonly byte[] inputBuffer = new byte[256];
            /// <summary>
            /// Accumulates reply fragments during name lookup. It is a field, so any text still
            /// held after one lookup is carried into the next.
            /// </summary>
            private readonly DeviceReadBuffer backgroundBuffer = new DeviceReadBuffer();
            /// <summary>
            /// Path of the open port; an empty string means no connection. Indices are looked up
            /// again from this path on every use, because library indices can shift after
            /// enumeration.
            /// </summary>
            private string connectedPathName = string.Empty;

            public Dictionary<string, IDevice> Devices { private set; get; } = new Dictionary<string, IDevice>();

            /// <summary>
            /// Gets the USB system service from the application context and hands it, with the app
            /// name, to the vendor library.
            /// </summary>
            public HxdDriver(string appName)
            {
                manager = Application.Context.GetSystemService(Context.UsbService) as UsbManager;
                driver = new PL2303MultiLib(manager, Application.Context, appName);
            }

            public HxdDriver(string appName, int baudRate) : this(appName)
            {
                switch(baudRate) {
                    case 19200:
                        BaudRate = PL2303MultiLib.BaudRate.B19200;
                        break;
                    case 115200:
                        BaudRate = PL2303MultiLib.BaudRate.B115200;
                        break;
                    // Any rate other than 19200 or 115200 leaves BaudRate at its default enum
                    // value.
                    default:
                        break;
                }
            }

            public PL2303MultiLib.BaudRate BaudRate { get; set; }
            public IMachineID MachineID { set; get; }

            /// <summary>
            /// True only when a path is stored, that path still maps to an index below Count, and
            /// the library reports that index open. Any exception reads as false.
            /// </summary>
            public bool IsConnected {
                get {
                    try {
                        if(connectedPathName != string.Empty) {
                            var index = GetPathIndex(connectedPathName);
                            if((index < 0) || (index >= Count)) {
                                return false;
                            }
                            else {
                                return driver.PL2303IsDeviceConnectedByIndex(GetPathIndex(connectedPathName));
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    catch(Exception) {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Asks the library each time, so the count follows the latest enumeration.
            /// </summary>
            int Count => driver.PL2303getProlificUSBDeviceCount();

            /// <summary>
            /// Opens the port at the configured rate. If the path is no longer listed, the index is
            /// -1 and the library call decides the outcome; a false return becomes an
            /// ArgumentException and leaves the stored path unchanged.
            /// </summary>
            public void Connect(string path)
            {
                var index = GetPathIndex(path);
                if(!driver.PL2303OpenDevByBaudRate(index, BaudRate)) {
                    throw new ArgumentException("Connect");
                }
                else {
                    connectedPathName = path;
                }
            }

            /// <summary>
            /// Closes and clears the stored path only while IsConnected holds.
            /// </summary>
            public void DisConnect()
            {
                if(IsConnected) {
                    var index = GetPathIndex(connectedPathName);
                    driver.PL2303CloseDeviceByIndex(index);
                    connectedPathName = string.Empty;
                }
            }

            /// <summary>
            /// Sends the text as UTF-8 bytes to the open port; with no live connection it throws
            /// IOException instead.
            /// </summary>
            public void Write(string value)
            {
                if(IsConnected) {
                    var buff = System.Text.Encoding.UTF8.GetBytes(value);
                    driver.PL2303Write(GetPathIndex(connectedPathName), buff);
                }
                else {
                    throw new System.IO.IOException();
                }
            }

            /// <summary>
            /// Does not check IsConnected itself; any library failure, including one caused by an
            /// unknown path, comes back as IOException.
            /// </summary>
            public string Read()
            {
                try {
                    int length = driver.PL2303Read(GetPathIndex(connectedPathName), inputBuffer);
                    return System.Text.Encoding.UTF8.GetString(inputBuffer, 0, length);
                }
                catch(Exception) {
                    throw new System.IO.IOException();
                }
            }

            /// <summary>
            /// A linear search of library paths. It returns -1 when nothing matches, for example
            /// after the adapter was unplugged.
            /// </summary>
            private int GetPathIndex(string path)
            {
                for(int i = 0; i < Count; i++) {
                    if(driver.PL2303getDevicePathByIndex(i) == path) {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Runs in the background from the resume handler. Only ports not already in Devices
            /// are queried, so a known adapter is not reopened on each resume.
            /// </summary>
            public void UpdateDevice()
            {
                // False when no matching adapter is attached, or when any one of them lacks
                // permission. With two adapters where only one is permitted, the whole scan is
                // skipped.
                bool HasAllPermission()
                {
                    var devs = (from p in manager.DeviceList
                                where ((p.Value.VendorId == 0x067B) && (ProductID.Contains(p.Value.ProductId)))
                                select p.Value).ToList();

                    if(devs.Count == 0) {
                        return false;
                    }

                    for(int i = 0; i < devs.Count; i++) {
                        if(!(manager.HasPermission(devs[i]))) {
                            return false;
                        }
                    }
                    return true;
                }

                void Enumerate()
                {
                    driver.PL2303Enumerate();
                }

                void Update()
                {
                    for(int i = 0; i < Count; i++) {
                        var path = driver.PL2303getDevicePathByIndex(i);
                        if(!(Devices.ContainsKey(path))) {

                            // Each new port gets up to two naming attempts. If both fail, the port
                            // stays out of Devices and will be tried again on the next update.
                            for(int k = 0; k < 2; k++) {

                                if(TryGetDeviceName(i, out string name)) {
                                    var device = new ALBETO.MK.Device.Usb.UsbDevice(name, path);
                                    Devices.Add(path, device);
                                    Found?.Invoke(device);
                                    break;
                                }
                            }
                        }
                    }
                }
                // The check and the flag are taken together, so two resumes in quick succession
                // do not start two scans.
                lock(Devices) {
                    if(isUpdating || !HasAllPermission()) {
                        return;
                    }
                    else {
                        isUpdating = true;
                    }
                }

                // Enumerate must come before Update, which reads Count and paths from the
                // refreshed library list. The flag is cleared even if a scan throws, so later
                // updates still run.
                try {
                    Enumerate();
                    Update();
                }
                finally {
                    isUpdating = false;
                }
            }
            /// <summary>
            /// Turns any failure in the machine ID exchange into a false result with an empty name.
            /// </summary>
            private bool TryGetDeviceName(int index, out string name)
            {
                try {
                    name = GetDeviceName(index);
                    return true;
                }
                catch(Exception) {
                    name = string.Empty;
                    return false;
                }
            }

            /// <summary>
            /// Opens the port, sends the machine ID request, and reads until DeviceInfo holds a
            /// machine ID. It then closes the port and maps the ID to a name, so this must not run
            /// on a port the caller is using.
            /// </summary>
            private string GetDeviceName(int index)
            {
                bool connected = true;
                var deviceInfo = new DeviceInfo();
                // One-shot five-second guard against a device that never answers.
                System.Timers.Timer timer = new System.Timers.Timer(5000) { AutoReset = false };
                // Runs on a timer thread. If no ID has arrived, it closes the port and clears the
                // flag, so the read loop throws after its current read returns.
                timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) => {
                    if(deviceInfo.MachineID == null) {
                        driver.PL2303CloseDeviceByIndex(index);
                        connected = false;
                    }
                };
                try {
                    _ = string.Empty;
                    byte[] buff = new byte[50];
                    driver.PL2303OpenDevByBaudRate(index, BaudRate);
                    var sendBuff = System.Text.Encoding.UTF8.GetBytes(MachineCommand.RequestMachineID);
                    driver.PL2303Write(index, sendBuff);
                    timer.Start();
                    // Loops until a reply parses. Each read appends its text to backgroundBuffer,
                    // and every completed item is popped and offered to DeviceInfo.TryParse; items
                    // that do not parse are simply dropped.
                    while(deviceInfo.MachineID == null) {
                        if(connected) {
                            var length = driver.PL2303Read(index, buff);
                            var readString = System.Text.Encoding.UTF8.GetString(buff, 0, length);
                            backgroundBuffer.PushBack(readString);

                            while(backgroundBuffer.IsCompleted) {
                                deviceInfo.TryParse(backgroundBuffer.PopFront());
                            }
                        }
                        else {
                            throw new System.IO.IOException();
                        }
                    }
                    driver.PL2303CloseDeviceByIndex(index);

                    // The port is already closed at this point. A null MachineID mapper yields a
                    // null name, which is still stored.
                    string name = MachineID?.GetName(deviceInfo.MachineID);

                    timer?.Stop();
                    timer?.Dispose();
                    return name;
                }
                catch(Exception) {
                    timer?.Stop();
                    timer?.Dispose();
                    // The port opened for the exchange is closed, so a retry opens it afresh.
                    driver.PL2303CloseDeviceByIndex(index);
                    throw;
                }
            }

            public event Action<IDevice> Found;
            public event Action<IDevice> Removed;

            /// <summary>
            /// Devices is keyed by library path, so an entry is removed only when that path equals
            /// the detached device's DeviceName. Removed fires once per removal.
            /// </summary>
            public void RemoveDevice(UsbDevice device)
            {
                if(Devices.ContainsKey(device.DeviceName)) {
                    var removedDevice = Devices[device.DeviceName];
                    Devices.Remove(device.DeviceName);
                    Removed?.Invoke(removedDevice);
                }
            }

            /// <summary>
            /// Releases the USB manager and the library once, then nulls both so later calls fail
            /// rather than reach released objects.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if(!disposedValue) {
                    if(disposing) {
                        manager?.Dispose();
                        driver?.Dispose();
                    }

                    manager = null;
                    driver = null;
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Same logic as HxdDriver, built on the G-family library. It differs only in its product
        /// ID list and its connect error message.
        /// </summary>
        private class GDriver : IPL2303Driver
        {

            /// <summary>
            /// USB product IDs of the G family, checked with vendor 0x067B by this driver's
            /// permission test.
            /// </summary>
            private static readonly List<int> ProductID = new List<int>() { 0x23A3, 0x23B3, 0x23C3, 0x23D9, 0x23E3,
                0x2320, 0x2321, 0x2322, 0x2323, 0x2330, 0x2331 };
            private PL2303GMultiLib driver;
            private UsbManager manager;
            private bool isUpdating;
            private bool disposedValue;
            private readonly byte[] inputBuffer = new byte[256];
            private readonly DeviceReadBuffer backgroundBuffer = new DeviceReadBuffer();
            private string connectedPathName = string.Empty;

            public Dictionary<string, IDevice> Devices { private set; get; } = new Dictionary<string, IDevice>();


            public GDriver(string appName)
            {
                manager = Application.Context.GetSystemService(Context.UsbService) as UsbManager;
                driver = new PL2303GMultiLib(manager, Application.Context, appName);
            }

            public GDriver(string appName, int baudRate) : this(appName)
            {
                switch(baudRate) {
                    case 19200:
                        BaudRate = PL2303GMultiLib.BaudRate.B19200;
                        break;
                    case 115200:
                        BaudRate = PL2303GMultiLib.BaudRate.B115200;
                        break;
                    default:
                        break;
                }
            }

            public PL2303GMultiLib.BaudRate BaudRate { get; set; }
            public IMachineID MachineID { set; get; }

            /// <summary>
            /// Same rules as HxdDriver.IsConnected: a stored path that still maps to a valid index,
            /// and the library reports it open. Errors read as false.
            /// </summary>
            public bool IsConnected {
                get {
                    try {
                        if(connectedPathName != string.Empty) {
                            var index = GetPathIndex(connectedPathName);
                            if((index < 0) || (index >= Count)) {
                                return false;
                            }
                            else {
                                return driver.PL2303IsDeviceConnectedByIndex(GetPathIndex(connectedPathName));
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    catch(Exception) {
                        return false;
                    }
                }
            }

            int Count => driver.PL2303getProlificUSBDeviceCount();

            /// <summary>
            /// A failed open throws ArgumentException and keeps the old stored path; on success the
            /// path becomes the current connection.
            /// </summary>
            public void Connect(string path)
            {

                var index = GetPathIndex(path);
                if(!driver.PL2303OpenDevByBaudRate(index, BaudRate)) {
                    throw new ArgumentException("pl2303 connect");
                }
                else {
                    connectedPathName = path;
                }
            }

            public void DisConnect()
            {
                if(IsConnected) {
                    var index = GetPathIndex(connectedPathName);
                    driver.PL2303CloseDeviceByIndex(index);
                    connectedPathName = string.Empty;
                }
            }

            public void Write(string value)
            {
                if(IsConnected) {
                    var buff = System.Text.Encoding.UTF8.GetBytes(value);
                    driver.PL2303Write(GetPathIndex(connectedPathName), buff);
                }
                else {
                    throw new System.IO.IOException();
                }
            }

            /// <summary>
            /// Reads up to 256 bytes from the stored path; any failure is rethrown as IOException.
            /// </summary>
            public string Read()
            {
                try {
                    int length = driver.PL2303Read(GetPathIndex(connectedPathName), inputBuffer);
                    return System.Text.Encoding.UTF8.GetString(inputBuffer, 0, length);
                }
                catch(Exception) {
                    throw new System.IO.IOException();
                }
            }

            private int GetPathIndex(string portName)
            {
                for(int i = 0; i < Count; i++) {
                    if(driver.PL2303getDevicePathByIndex(i) == portName) {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Called after HxdDriver.UpdateDevice on the same resume, and only if that call did
            /// not throw. It checks permissions first, then enumerates and names new ports.
            /// </summary>
            public void UpdateDevice()
            {
                bool HasAllPermission()
                {
                    var devs = (from p in manager.DeviceList
                                where ((p.Value.VendorId == 0x067B) && (ProductID.Contains(p.Value.ProductId)))
                                select p.Value).ToList();

                    if(devs.Count == 0) {
                        return false;
                    }

                    for(int i = 0; i < devs.Count; i++) {
                        if(!(manager.HasPermission(devs[i]))) {
                            return false;
                        }
                    }
                    return true;
                }

                void Enumerate()
                {
                    driver.PL2303Enumerate();
                }

                void Update()
                {
                    for(int i = 0; i < Count; i++) {
                        var path = driver.PL2303getDevicePathByIndex(i);
                        if(!(Devices.ContainsKey(path))) {

                            for(int k = 0; k < 2; k++) {

                                if(TryGetDeviceName(i, out string name)) {
                                    var device = new ALBETO.MK.Device.Usb.UsbDevice(name, path);
                                    Devices.Add(path, device);
                                    Found?.Invoke(device);
                                    break;
                                }
                            }
                        }
                    }
                }
                // The busy check and the permission check happen under the lock, and the scan
                // itself runs outside it.
                lock(Devices) {
                    if(isUpdating || !HasAllPermission()) {
                        return;
                    }
                    else {
                        isUpdating = true;
                    }
                }

                try {
                    Enumerate();
                    Update();
                }
                finally {
                    isUpdating = false;
                }
            }
            private bool TryGetDeviceName(int index, out string name)
            {
                try {
                    name = GetDeviceName(index);
                    return true;
                }
                catch(Exception) {
                    name = string.Empty;
                    return false;
                }
            }

            /// <summary>
            /// Same request-and-wait exchange as HxdDriver.GetDeviceName: write the request, read
            /// until DeviceInfo parses an ID or the five-second timer closes the port, then close
            /// and map the ID to a name.
            /// </summary>
            private string GetDeviceName(int index)
            {
                bool connected = true;
                var deviceInfo = new DeviceInfo();
                System.Timers.Timer timer = new System.Timers.Timer(5000) { AutoReset = false };
                timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) => {
                    if(deviceInfo.MachineID == null) {
                        driver.PL2303CloseDeviceByIndex(index);
                        connected = false;
                    }
                };
                try {
                    _ = string.Empty;
                    byte[] buff = new byte[50];
                    driver.PL2303OpenDevByBaudRate(index, BaudRate);
                    var sendBuff = System.Text.Encoding.UTF8.GetBytes(MachineCommand.RequestMachineID);
                    driver.PL2303Write(index, sendBuff);
                    timer.Start();
                    while(deviceInfo.MachineID == null) {
                        if(connected) {
                            var length = driver.PL2303Read(index, buff);
                            var readString = System.Text.Encoding.UTF8.GetString(buff, 0, length);
                            backgroundBuffer.PushBack(readString);

                            while(backgroundBuffer.IsCompleted) {
                                deviceInfo.TryParse(backgroundBuffer.PopFront());
                            }
                        }
                        else {
                            throw new System.IO.IOException();
                        }
                    }
                    driver.PL2303CloseDeviceByIndex(index);

                    string name = MachineID?.GetName(deviceInfo.MachineID);

                    timer?.Stop();
                    timer?.Dispose();
                    return name;
                }
                catch(Exception) {
                    timer?.Stop();
                    timer?.Dispose();
                    // The port opened for the exchange is closed, so a retry opens it afresh.
                    driver.PL2303CloseDeviceByIndex(index);
                    throw;
                }
            }

            /// <summary>
            /// Dictionary keys are library paths. A detach whose DeviceName matches no key leaves
            /// Devices unchanged and raises nothing.
            /// </summary>
            public void RemoveDevice(UsbDevice device)
            {
                if(Devices.ContainsKey(device.DeviceName)) {
                    var removedDevice = Devices[device.DeviceName];
                    Devices.Remove(device.DeviceName);
                    Removed?.Invoke(removedDevice);
                }
            }

            public event Action<IDevice> Found;
            public event Action<IDevice> Removed;

            protected virtual void Dispose(bool disposing)
            {
                if(!disposedValue) {
                    if(disposing) {
                        manager?.Dispose();
                        driver?.Dispose();
                    }


                    manager = null;
                    driver = null;
                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Registered on the activity in the constructor, but it removes nothing until
        /// RegisterBackgroundDiscoveryCallback attaches Detached.
        /// </summary>
        private readonly UsbDeviceEventReceiver receiver = new UsbDeviceEventReceiver();
        private readonly IntentFilter detachedFilter = new IntentFilter(UsbManager.ActionUsbDeviceDetached);
        /// <summary>
        /// Captured once at construction. Receiver registration, the resume subscription and
        /// unregistration all use this same activity.
        /// </summary>
        private readonly Android.App.Activity currentActivity = Platform.CurrentActivity;
        /// <summary>
        /// Passed as the app name to both vendor libraries.
        /// </summary>
        private static readonly string AppNamePermission = "com.albeto.miracle.USB_PERMISSION";

        private IPL2303Driver hxdDriver;
        private IPL2303Driver gDriver;

        private bool disposedValue;

        /// <summary>
        /// Both drivers start at 19200 baud.
        /// </summary>
        public UsbSerialDroid()
        {
            gDriver = new GDriver(AppNamePermission, 19200);
            hxdDriver = new HxdDriver(AppNamePermission, 19200);
            currentActivity.RegisterReceiver(receiver, detachedFilter);
        }


        /// <summary>
        /// True if either driver holds an open port; a disposed, nulled driver counts as not
        /// connected.
        /// </summary>
        public bool IsConnected => (hxdDriver?.IsConnected ?? false) || (gDriver?.IsConnected ?? false);
        public bool CanRead => IsConnected;
        public bool CanWrite => IsConnected;
        public bool IsDiscovering => false;
        public bool IsEnabled => true;

        public bool InvokeRequired => false;

        /// <summary>
        /// Returns a new list, older family first. Entries only exist after a resume-driven update
        /// has named them.
        /// </summary>
        public IEnumerable<IDevice> GetBondedDevices()
        {
            var res = new List<IDevice>();
            res.AddRange(hxdDriver.Devices.Values);
            res.AddRange(gDriver.Devices.Values);

            return res;
        }

        /// <summary>
        /// Both drivers are asked, since the detached device could belong to either family.
        /// </summary>
        private void Detached(UsbDevice device)
        {
            hxdDriver.RemoveDevice(device);
            gDriver.RemoveDevice(device);
        }

        /// <summary>
        /// Hooked to the activity's Resumed event. The scan runs on the thread pool after a 100 ms
        /// delay, and every exception is swallowed, so a failed scan is silent; the next resume
        /// tries again.
        /// </summary>
        private async void Resume()
        {
            await Task.Run(async () => {
                await Task.Delay(100);

                try {
                    hxdDriver.UpdateDevice();
                    gDriver.UpdateDevice();
                }
                catch(Exception) {
                }
            });


        }

        public bool IsBluetoothSupported => false;

        public void Connect(IDevice device)
        {
            Connect(device.Address);
        }
        /// <summary>
        /// The address must already be a key in one driver's Devices. The older family is checked
        /// first, and an unknown address throws ArgumentException.
        /// </summary>
        public void Connect(string address)
        {
            if(hxdDriver.Devices.ContainsKey(address)) {
                hxdDriver.Connect(address);
            }
            else if(gDriver.Devices.ContainsKey(address)) {
                gDriver.Connect(address);
            }
            else {
                throw new ArgumentException("Connect");
            }
        }

        /// <summary>
        /// Closes whichever driver has a port open; a driver with none open does nothing.
        /// </summary>
        public void DisConnect()
        {
            hxdDriver?.DisConnect();
            gDriver?.DisConnect();
        }

        public void StartDiscovery(Action<IDevice> foundCallback, Action startedCallback = null, Action finishedCallback = null)
        {
            throw new NotImplementedException();
        }

        public void StopDiscovery()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each call adds another subscription, so calling it twice would deliver every Found and
        /// Removed twice. It also sets the name mapper on both drivers and attaches resume and
        /// detach handling. Resume scans only start if the activity implements IActivity.
        /// </summary>
        public void RegisterBackgroundDiscoveryCallback(Action<IDevice> foundCallback, Action<IDevice> removeCallback, IMachineID machineID)
        {
            hxdDriver.Found += foundCallback;
            hxdDriver.Removed += removeCallback;
            hxdDriver.MachineID = machineID;
            gDriver.Found += foundCallback;
            gDriver.Removed += removeCallback;
            gDriver.MachineID = machineID;

            if(currentActivity is IActivity listener) {
                listener.Resumed += Resume;
            }

            receiver.Detached += Detached;
        }

        /// <summary>
        /// Writes through the driver that reports a connection, preferring the older family. Every
        /// failure, including library errors, surfaces as IOException.
        /// </summary>
        public void Write(string value)
        {
            if(CanWrite) {

                try {
                    if(hxdDriver.IsConnected) {
                        hxdDriver.Write(value);
                    }
                    else if(gDriver.IsConnected) {
                        gDriver.Write(value);
                    }
                    else {
                        throw new System.IO.IOException();
                    }
                }
                catch(Exception) {
                    throw new System.IO.IOException();
                }
            }
            else {
                throw new System.IO.IOException();
            }
        }

        /// <summary>
        /// Same routing as Write: older family first. Nothing connected, or any read failure, gives
        /// IOException; on success it returns the decoded text of one library read.
        /// </summary>
        public string Read()
        {
            if(CanRead) {
                try {
                    if(hxdDriver.IsConnected) {
                        return hxdDriver.Read();
                    }
                    else if(gDriver.IsConnected) {
                        return gDriver.Read();
                    }
                    else {
                        throw new System.IO.IOException();
                    }
                }
                catch(Exception) {
                    throw new System.IO.IOException();
                }
            }
            else {
                throw new System.IO.IOException();
            }
        }

        public void RequestEnableBluetoothAndInvoke(Action InvokeCallback)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes both drivers only once, after taking the detach receiver and the resume
        /// handler off the activity, so neither reaches a released driver.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing.
            if(!disposedValue) {
                if(disposing) {
                    currentActivity.UnregisterReceiver(receiver);
                    if(currentActivity is IActivity listener) {
                        listener.Resumed -= Resume;
                    }
                    hxdDriver?.Dispose();
                    gDriver?.Dispose();
                }
                hxdDriver = null;
                gDriver = null;
                disposedValue = true;
            }
        }

        /// <summary>
        /// Unregisters the receiver and releases both drivers; the instance cannot be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
