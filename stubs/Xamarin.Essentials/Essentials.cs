// Stand-in for Xamarin.Essentials' phone side on this machine: each member answers from the
// stand-in phone (StandIn.Phone) as Xamarin.Essentials answers from Android.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content.PM;
using StandIn;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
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

        public static Task InvokeOnMainThreadAsync(Action action) => Phone.InvokeAsync(action);
    }

    public static class FileSystem
    {
        /// <summary>
        /// The app's data folder on the stand-in phone: PHONE_DATA_DIR, or a folder in the user's
        /// local data.
        /// </summary>
        public static string AppDataDirectory { get; } = Directory.CreateDirectory(
            System.Environment.GetEnvironmentVariable("PHONE_DATA_DIR") is string dir && dir != string.Empty ? dir
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "miracle-phone")).FullName;
    }

    public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => Phone.NetworkOn ? NetworkAccess.Internet : NetworkAccess.None;
    }

    public static class DeviceDisplay
    {
        private static bool keepScreenOn;

        /// <summary>
        /// Printed when it changes, as a vibration is.
        /// </summary>
        public static bool KeepScreenOn
        {
            get => keepScreenOn;
            set
            {
                if (keepScreenOn != value)
                {
                    keepScreenOn = value;
                    Phone.Report(value ? "[screen] kept on" : "[screen] may turn off");
                }
            }
        }
    }

    public static class Vibration
    {
        /// <summary>
        /// Only prints the duration, which is in milliseconds as in Xamarin.Essentials; nothing
        /// vibrates.
        /// </summary>
        public static void Vibrate(double duration) => Phone.Report($"[vibration] {duration} ms");
    }

    public static class Launcher
    {
        /// <summary>
        /// The stand-in phone's store app opens market: addresses.
        /// </summary>
        public static Task<bool> CanOpenAsync(string uri) => Task.FromResult(uri.StartsWith("market:"));

        public static Task OpenAsync(string uri)
        {
            Phone.Report("[opened] " + uri);
            return Task.CompletedTask;
        }
    }

    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>
        /// Empty here, while Xamarin.Essentials passes the result on to finish a pending permission
        /// request; RequestAsync in this stub finishes through Phone.Ask instead.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public enum PermissionStatus { Unknown = 0, Denied = 1, Disabled = 2, Granted = 3, Restricted = 4 }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        /// <summary>
        /// Any TPermission gets the location answer, whereas Xamarin.Essentials checks the
        /// permission that TPermission names.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(Phone.LocationPermitted ? PermissionStatus.Granted : PermissionStatus.Denied);

        /// <summary>
        /// The system asks the user; a grant stays.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            if (Phone.LocationPermitted)
            {
                return Task.FromResult(PermissionStatus.Granted);
            }
            var answer = new TaskCompletionSource<PermissionStatus>();
            Phone.Ask("Allow the app to access this device's location?", "Allow", "Deny", allowed =>
            {
                Phone.LocationPermitted |= allowed;
                answer.SetResult(allowed ? PermissionStatus.Granted : PermissionStatus.Denied);
            });
            return answer.Task;
        }
    }
}
