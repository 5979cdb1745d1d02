using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests on the stand-in phone share its static world and the app's static state: they run
    /// one at a time, with the phone's data in a folder of their own.
    /// </summary>
    [CollectionDefinition("Phone", DisableParallelization = true)]
    public class PhoneCollection
    {
        /// <summary>
        /// The web service stand-in, which the phone reaches as its proxy.
        /// </summary>
        public static StandIn.WebService Service { get; private set; }

        [ModuleInitializer]
        internal static void StartPhoneWorld()
        {
            System.Environment.SetEnvironmentVariable("PHONE_DATA_DIR", Path.Combine(Path.GetTempPath(), "miracle-tests-" + System.Environment.ProcessId));
            Service = new StandIn.WebService();
            System.Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + Service.Port);
        }

        /// <summary>
        /// The phone as from the box, with no data of the app's.
        /// </summary>
        public static void FreshPhone()
        {
            StandIn.Phone.Reset();
            foreach (var file in Directory.GetFiles(Xamarin.Essentials.FileSystem.AppDataDirectory))
            {
                File.Delete(file);
            }
        }

        public static void Eventually(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
