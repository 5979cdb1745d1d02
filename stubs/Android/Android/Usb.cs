// Stand-in for Android's USB host API and Prolific's two PL2303 libraries on this machine. The
// adapters are the ones plugged into the stand-in phone, each with a StandIn.Scanner behind it.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Hardware.Usb;
using StandIn;

namespace Android.Hardware.Usb
{
    public sealed class UsbDevice : Java.Lang.Object
    {
        internal UsbDevice(string deviceName, int vendorId, int productId, Scanner scanner)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
            Scanner = scanner;
        }

        public string DeviceName { get; }
        public int VendorId { get; }
        public int ProductId { get; }

        public Scanner Scanner { get; }
    }

    public sealed class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";

        public static readonly List<UsbDevice> Attached = new List<UsbDevice>();

        /// <summary>
        /// The adapters the user let the app open, each until it is detached.
        /// </summary>
        public static readonly List<UsbDevice> Permitted = new List<UsbDevice>();

        public IDictionary<string, UsbDevice> DeviceList => Attached.ToList().ToDictionary(d => d.DeviceName);

        public bool HasPermission(UsbDevice device) => Permitted.Contains(device);
    }
}

namespace StandIn
{
    /// <summary>
    /// The work both PL2303 libraries share: the adapters of one chip family, opened by index,
    /// written to, and read without blocking.
    /// </summary>
    public class UsbSerialPorts : Java.Lang.Object
    {
        private readonly UsbManager manager;
        private readonly int[] productIds;
        private readonly Dictionary<UsbDevice, StringBuilder> open = new Dictionary<UsbDevice, StringBuilder>();
        private List<UsbDevice> devices = new List<UsbDevice>();

        protected UsbSerialPorts(UsbManager manager, params int[] productIds)
        {
            this.manager = manager;
            this.productIds = productIds;
        }

        private UsbDevice At(int index) => index >= 0 && index < devices.Count ? devices[index] : null;

        public int PL2303Enumerate()
        {
            devices = manager.DeviceList.Values.Where(d => d.VendorId == 0x067B && productIds.Contains(d.ProductId)).ToList();
            return devices.Count;
        }

        public int PL2303getProlificUSBDeviceCount() => devices.Count;

        public string PL2303getDevicePathByIndex(int index) => At(index)?.DeviceName;

        public bool PL2303IsDeviceConnectedByIndex(int index)
        {
            var device = At(index);
            lock (open)
            {
                return device != null && open.ContainsKey(device) && device.Scanner.IsLinked;
            }
        }

        protected bool Open(int index)
        {
            var device = At(index);
            if (device == null || !manager.HasPermission(device))
            {
                return false;
            }
            var input = new StringBuilder();
            lock (open)
            {
                if (!device.Scanner.Link(text => { lock (input) { input.Append(text); } }, () => { }))
                {
                    return false;
                }
                open[device] = input;
            }
            return true;
        }

        public void PL2303CloseDeviceByIndex(int index)
        {
            var device = At(index);
            lock (open)
            {
                if (device != null && open.Remove(device))
                {
                    device.Scanner.Unlink();
                }
            }
        }

        public int PL2303Write(int index, byte[] buffer)
        {
            if (!PL2303IsDeviceConnectedByIndex(index))
            {
                return -1;
            }
            At(index).Scanner.FromApp(Encoding.UTF8.GetString(buffer));
            return buffer.Length;
        }

        public int PL2303Read(int index, byte[] buffer)
        {
            StringBuilder input;
            lock (open)
            {
                if (!PL2303IsDeviceConnectedByIndex(index))
                {
                    return -1;
                }
                input = open[At(index)];
            }
            lock (input)
            {
                var bytes = Encoding.UTF8.GetBytes(input.ToString());
                var n = System.Math.Min(bytes.Length, buffer.Length);
                System.Array.Copy(bytes, buffer, n);
                input.Clear().Append(Encoding.UTF8.GetString(bytes, n, bytes.Length - n));
                return n;
            }
        }
    }
}

namespace TW.Com.Prolific.Pl2303multilib
{
    public sealed class PL2303MultiLib : UsbSerialPorts
    {
        public enum BaudRate { B9600, B19200, B115200 }

        public PL2303MultiLib(UsbManager manager, Context context, string appName) : base(manager, 0x2303, 0x2304, 0xA100)
        {
        }

        /// <summary>
        /// The baud rate is ignored here, unlike the library, which opens the port at that rate.
        /// </summary>
        public bool PL2303OpenDevByBaudRate(int index, BaudRate baudRate) => Open(index);
    }
}

namespace TW.Com.Prolific.Pl2303gmultilib
{
    public sealed class PL2303GMultiLib : UsbSerialPorts
    {
        public enum BaudRate { B9600, B19200, B115200 }

        public PL2303GMultiLib(UsbManager manager, Context context, string appName)
            : base(manager, 0x23A3, 0x23B3, 0x23C3, 0x23D9, 0x23E3, 0x2320, 0x2321, 0x2322, 0x2323, 0x2330, 0x2331)
        {
        }

        public bool PL2303OpenDevByBaudRate(int index, BaudRate baudRate) => Open(index);
    }
}
