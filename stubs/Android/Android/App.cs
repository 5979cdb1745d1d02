// Stand-in for Android's app, content and OS classes on this machine.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using StandIn;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    /// <summary>
    /// The manifest's intent-filter of an activity: the actions the system may start it for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    /// <summary>
    /// The manifest's meta-data of an activity; Resource names one of the app's resources, such as
    /// "@xml/device_filter".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public class Activity : Context
    {
        private readonly List<Action> finished = new List<Action>();

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        /// <summary>
        /// Closes the activity; the system destroys it and drops its receivers.
        /// </summary>
        public void Finish()
        {
            if (IsFinishing)
            {
                return;
            }
            IsFinishing = true;
            // Pause and destroy run at once inside Finish in this stub, while Android's finish
            // only schedules them, so here any code after a Finish call runs after OnDestroy.
            OnPause();
            OnDestroy();
            lock (Phone.Receivers)
            {
                Phone.Receivers.RemoveAll(r => r.Context == this);
            }
            lock (Phone.Dialogs)
            {
                // The requests it left open go with it.
                Phone.Dialogs.RemoveAll(d => d.Owner == this);
            }
            if (Phone.CurrentActivity == this)
            {
                Phone.CurrentActivity = null;
            }
            Phone.Report("[system] app closed");
        }

        public void RunOnUiThread(Action action)
        {
            if (Phone.IsMainThread)
            {
                action();
            }
            else
            {
                Phone.Post(action);
            }
        }

        /// <summary>
        /// Only the Bluetooth-enable request is known here: the system asks the user, turns
        /// Bluetooth on at yes, and answers the activity.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // Any other intent throws in this stub, whereas Android starts the activity it names.
            if (intent.Action != Bluetooth.BluetoothAdapter.ActionRequestEnable)
            {
                throw new NotSupportedException(intent.Action);
            }
            if (Phone.BluetoothOn)
            {
                Phone.Post(() => OnActivityResult(requestCode, Result.Ok, null));
                return;
            }
            Phone.Ask("An app wants to turn on Bluetooth", "Allow", "Deny", allowed =>
            {
                Phone.BluetoothOn |= allowed;
                OnActivityResult(requestCode, allowed ? Result.Ok : Result.Canceled, null);
            });
        }

        internal void Answer(int requestCode, bool ok) => OnActivityResult(requestCode, ok ? Result.Ok : Result.Canceled, null);

        internal void PerformCreate() => OnCreate(null);

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";
        public const string UsbService = "usb";
        public const string PowerService = "power";

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case BluetoothService:
                    return new Bluetooth.BluetoothManager();
                case LocationService:
                    return new Locations.LocationManager();
                case UsbService:
                    return new Hardware.Usb.UsbManager();
                case PowerService:
                    return new PowerManager();
                default:
                    return null;
            }
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Phone.Receivers)
            {
                Phone.Receivers.Add((this, receiver, filter));
            }
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Phone.Receivers)
            {
                // A receiver that was never registered is silently ignored here, while Android
                // throws IllegalArgumentException.
                Phone.Receivers.RemoveAll(r => r.Receiver == receiver);
            }
        }
    }

    public class Intent : Java.Lang.Object
    {
        private readonly Dictionary<string, Java.Lang.Object> extras = new Dictionary<string, Java.Lang.Object>();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            extras[name] = value;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal List<string> Actions { get; } = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum LaunchMode
    {
        /// <summary>
        /// Only two modes exist in this stub; Android's enum also has SingleTask and
        /// SingleInstance.
        /// </summary>
        Multiple = 0,
        SingleTop = 1,
    }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public sealed class PowerManager : Java.Lang.Object
    {
        public bool IsInteractive => Phone.ScreenOn;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Does nothing in this stub, while Xamarin.Android refreshes the app's resource ids here.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
