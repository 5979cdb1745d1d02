// Stand-in for the Android phone on this machine: its main thread, its radios and settings, the
// system's dialogs and what it reports. Tests and the phone program set it up and drive it here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;

namespace StandIn
{
    public static class Phone
    {
        #region Main thread

        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static Thread mainThread;
        private static int busy;

        /// <summary>
        /// The phone's main (UI) thread; awaits on it continue on it.
        /// </summary>
        public static void Start()
        {
            if (mainThread != null)
            {
                return;
            }
            mainThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new MainContext());
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Report("[app error] " + e.GetType().Name + ": " + e.Message);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref busy);
                    }
                }
            })
            { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        public static void Post(Action action)
        {
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; inline when already there.
        /// </summary>
        public static Task InvokeAsync(Action action)
        {
            if (IsMainThread)
            {
                action();
                return Task.CompletedTask;
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        public static void Invoke(Action action) => InvokeAsync(action).GetAwaiter().GetResult();

        /// <summary>
        /// Waits until the main thread has nothing queued, then a moment more for the work it started.
        /// </summary>
        public static void Settle(int milliseconds = 300)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end || Volatile.Read(ref busy) > 0)
            {
                Thread.Sleep(20);
            }
        }

        private sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        }

        #endregion

        #region State

        public static bool BluetoothOn { get; set; } = true;
        public static bool LocationOn { get; set; } = true;
        public static bool LocationPermitted { get; set; }
        public static bool NetworkOn { get; set; } = true;
        public static bool ScreenOn { get; set; } = true;

        /// <summary>
        /// The phone's language: PHONE_LANGUAGE, or English.
        /// </summary>
        public static string Language { get; set; } =
            System.Environment.GetEnvironmentVariable("PHONE_LANGUAGE") is string language && language != string.Empty ? language : "en";

        /// <summary>
        /// Bluetooth devices known to the phone: paired ones and those in radio range.
        /// </summary>
        public static List<Scanner> Devices { get; } = new List<Scanner>();

        public static Scanner Find(string address) => Devices.FirstOrDefault(d => d.Address == address);

        /// <summary>
        /// Sets the world back to a phone fresh from the box, with the app closed.
        /// </summary>
        public static void Reset()
        {
            foreach (var device in Devices.ToList())
            {
                device.SwitchOff();
            }
            foreach (var usb in Android.Hardware.Usb.UsbManager.Attached.ToList())
            {
                DetachUsb(usb);
            }
            Devices.Clear();
            Dialogs.Clear();
            BluetoothOn = LocationOn = NetworkOn = ScreenOn = true;
            LocationPermitted = false;
            Android.Bluetooth.BluetoothAdapter.Default.CancelDiscovery();
        }

        #endregion

        #region USB

        private static int usbNumber;

        /// <summary>
        /// Plugs a PL2303 adapter with the scanner behind it. When the launcher's intent filter and
        /// the device filter its meta-data names take the adapter, the system asks whether to open
        /// the app for it; at OK the app gets permission for the adapter and the intent: the
        /// running activity, if single-top, pauses and resumes, else the launcher starts.
        /// </summary>
        public static Android.Hardware.Usb.UsbDevice AttachUsb(Scanner scanner, int productId = 0x2303)
        {
            var device = new Android.Hardware.Usb.UsbDevice($"/dev/bus/usb/001/{++usbNumber:000}", 0x067B, productId, scanner);
            Android.Hardware.Usb.UsbManager.Attached.Add(device);
            var launcher = FindLauncher();
            var declared = launcher.GetCustomAttribute<Android.App.ActivityAttribute>();
            if (TakesUsbDevice(launcher, device))
            {
                Ask($"Open {declared.Label} to handle the USB device {device.VendorId:X4}:{device.ProductId:X4}?", "OK", "Cancel", ok =>
                {
                    if (!ok || !Android.Hardware.Usb.UsbManager.Attached.Contains(device))
                    {
                        return;
                    }
                    Android.Hardware.Usb.UsbManager.Permitted.Add(device);
                    if (CurrentActivity != null && declared.LaunchMode == Android.Content.PM.LaunchMode.SingleTop)
                    {
                        CurrentActivity.PerformPause();
                        CurrentActivity.PerformResume();
                    }
                    else
                    {
                        Launch(launcher);
                    }
                }, bySystem: true);
            }
            return device;
        }

        /// <summary>
        /// Whether the activity is declared for attached USB devices and one of the usb-device
        /// entries of the resource its meta-data names has the adapter's vendor and product ID.
        /// </summary>
        private static bool TakesUsbDevice(Type activity, Android.Hardware.Usb.UsbDevice device)
        {
            const string action = Android.Hardware.Usb.UsbManager.ActionUsbDeviceAttached;
            var filter = activity.GetCustomAttributes<Android.App.MetaDataAttribute>().FirstOrDefault(m => m.Name == action)?.Resource;
            using var resource = filter == null ? null : activity.Assembly.GetManifestResourceStream(filter.TrimStart('@'));
            return resource != null
                && activity.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Actions.Contains(action))
                && XDocument.Load(resource).Descendants("usb-device").Any(d =>
                    (int)d.Attribute("vendor-id") == device.VendorId && (int)d.Attribute("product-id") == device.ProductId);
        }

        public static void DetachUsb(Android.Hardware.Usb.UsbDevice device)
        {
            Android.Hardware.Usb.UsbManager.Attached.Remove(device);
            Android.Hardware.Usb.UsbManager.Permitted.Remove(device);
            device.Scanner.Drop();
            var intent = new Intent(Android.Hardware.Usb.UsbManager.ActionUsbDeviceDetached);
            intent.PutExtra(Android.Hardware.Usb.UsbManager.ExtraDevice, device);
            Broadcast(intent);
        }

        #endregion

        #region Activities, broadcasts and dialogs

        public static Android.App.Activity CurrentActivity { get; internal set; }

        /// <summary>
        /// Starts the activity as the system does: created, then resumed, on the main thread.
        /// </summary>
        public static Android.App.Activity Launch(Type activityType)
        {
            Start();
            Android.App.Activity activity = null;
            Invoke(() =>
            {
                activity = (Android.App.Activity)Activator.CreateInstance(activityType);
                CurrentActivity = activity;
                activity.PerformCreate();
                activity.PerformResume();
            });
            return activity;
        }

        /// <summary>
        /// The activity marked MainLauncher among the loaded assemblies.
        /// </summary>
        public static Type FindLauncher() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
            .First(t => t.GetCustomAttributes(typeof(Android.App.ActivityAttribute), false)
                .Cast<Android.App.ActivityAttribute>().Any(a => a.MainLauncher));

        public static void Back()
        {
            var activity = CurrentActivity;
            Invoke(() => activity?.OnBackPressed());
        }

        /// <summary>
        /// Closes the app: its activity is finished and destroyed.
        /// </summary>
        public static void Close()
        {
            var activity = CurrentActivity;
            if (activity != null && !activity.IsFinishing)
            {
                Invoke(activity.Finish);
            }
        }

        internal static readonly List<(Context Context, BroadcastReceiver Receiver, IntentFilter Filter)> Receivers =
            new List<(Context, BroadcastReceiver, IntentFilter)>();

        /// <summary>
        /// Delivers the intent to each receiver registered for its action, on the main thread.
        /// </summary>
        internal static void Broadcast(Intent intent)
        {
            Post(() =>
            {
                List<(Context Context, BroadcastReceiver Receiver, IntentFilter Filter)> targets;
                lock (Receivers)
                {
                    targets = Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
                }
                foreach (var target in targets)
                {
                    target.Receiver.OnReceive(target.Context, intent);
                }
            });
        }

        public static List<Dialog> Dialogs { get; } = new List<Dialog>();

        /// <summary>
        /// Shows a system dialog; the user's answer, one of the buttons, goes to the callback on
        /// the main thread. Unless the system asks of itself, the dialog is the current activity's
        /// request and closes with it.
        /// </summary>
        public static void Ask(string message, string yes, string no, Action<bool> answered, bool bySystem = false)
        {
            lock (Dialogs)
            {
                Dialogs.Add(new Dialog(message, new[] { yes, no }, text => Post(() => answered(text == yes)))
                { Owner = bySystem ? null : CurrentActivity });
            }
            Report("[system] " + message);
        }

        public static event Action<string> Reported;

        public static void Report(string text) => Reported?.Invoke(text);

        #endregion
    }

    /// <summary>
    /// A dialog of the system's, answered by one of its buttons.
    /// </summary>
    public class Dialog
    {
        private readonly Action<string> answered;

        public Dialog(string message, string[] buttons, Action<string> answered)
        {
            Message = message;
            Buttons = buttons;
            this.answered = answered;
        }

        public string Message { get; }
        public string[] Buttons { get; }

        /// <summary>
        /// The activity whose request it is.
        /// </summary>
        internal Android.App.Activity Owner { get; init; }

        public void Answer(string button)
        {
            lock (Phone.Dialogs)
            {
                Phone.Dialogs.Remove(this);
            }
            answered(button);
        }
    }
}
