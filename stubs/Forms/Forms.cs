// Stand-in for Xamarin.Forms' Android platform on this machine: Forms.Init gives Xamarin.Forms the
// stand-in phone's main thread, timers and storage, and FormsAppCompatActivity shows the app on
// the phone's screen (StandIn.Screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PhonePlatformServices();
            DependencyService.Register<IDeserializer, PropertiesDeserializer>();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            if (!(HttpClient.DefaultProxy is PhoneNetwork))
            {
                HttpClient.DefaultProxy = new PhoneNetwork(HttpClient.DefaultProxy);
            }
        }

        private sealed class PhonePlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Phone.IsMainThread;

            public string RuntimePlatform => Device.Android;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);

            public Ticker CreateTicker() => new PhoneTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

            /// <summary>
            /// Every named size is 14 here, whatever the size; Xamarin.Forms on Android gives each
            /// NamedSize its own value.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

            /// <summary>
            /// Isolated storage is not available here, unlike on Android, where each app has its
            /// own store.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => Phone.Report("[system] open " + uri);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                // The timer here keeps ticking while a callback waits on the main thread, so calls
                // can queue up; Xamarin.Forms on Android schedules the next call only after the
                // callback returns true.
                timer = new Timer(_ => Phone.Post(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }), null, interval, interval);
            }

            public void QuitApplication() => Phone.Close();

            /// <summary>
            /// Every view measures 100 by 20 here, whatever its content or the constraints.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
        }

        private sealed class PhoneTicker : Ticker
        {
            private Timer timer;

            protected override void EnableTimer() => timer = new Timer(_ => Phone.Post(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => timer?.Dispose();
        }

        /// <summary>
        /// Keeps Application.Properties in a file in the app's data folder, so they survive a
        /// restart as on a phone.
        /// </summary>
        private sealed class PropertiesDeserializer : IDeserializer
        {
            private static readonly string FilePath = Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "PropertyStore.forms");

            private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
                }
                using var stream = File.OpenRead(FilePath);
                return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)Serializer.ReadObject(stream));
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                lock (Serializer)
                {
                    using var stream = File.Create(FilePath);
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                }
                return Task.CompletedTask;
            }
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// The phone's network: while it is off, every request goes to a closed port on this
        /// machine and fails.
        /// </summary>
        private sealed class PhoneNetwork : IWebProxy
        {
            private static readonly Uri Nowhere = new Uri("http://127.0.0.1:9");
            private readonly IWebProxy proxy;

            public PhoneNetwork(IWebProxy proxy)
            {
                this.proxy = proxy;
            }

            public ICredentials Credentials { get => proxy.Credentials; set => proxy.Credentials = value; }

            public Uri GetProxy(Uri destination) => Phone.NetworkOn ? proxy.GetProxy(destination) : Nowhere;

            public bool IsBypassed(Uri host) => Phone.NetworkOn && proxy.IsBypassed(host);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application) => Screen.Show(application);

        /// <summary>
        /// The app's alerts close with it.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Screen.Clear();
        }
    }
}
