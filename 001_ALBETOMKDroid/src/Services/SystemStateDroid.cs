using Android.Content;
using Android.OS;
using Miracle.Services;

namespace ALBETO.MK.Droid.Services
{
    /// <summary>
    /// Whether the screen is on, for MainControl's state loop.
    /// </summary>
    public class SystemStateDroid : ISystemState
    {
        public bool IsScreenOn => (Android.App.Application.Context.GetSystemService(Context.PowerService) as PowerManager).IsInteractive;
    }
}
