// Stand-in for Android's location service and Google Play services' location settings on this
// machine: location is on or off on the stand-in phone, and the settings dialog asks the user.
using System.Threading.Tasks;
using StandIn;

namespace Android.Locations
{
    public sealed class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        public bool IsProviderEnabled(string provider) => Phone.LocationOn;
    }
}

namespace Android.Gms.Common.Apis
{
    public static class CommonStatusCodes
    {
        public const int ResolutionRequired = 6;
    }

    public class ApiException : System.Exception
    {
        public ApiException(int statusCode)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// Location is off: the system can ask the user to turn it on.
    /// </summary>
    public class ResolvableApiException : ApiException
    {
        public ResolvableApiException() : base(CommonStatusCodes.ResolutionRequired)
        {
        }

        public void StartResolutionForResult(App.Activity activity, int requestCode)
        {
            Phone.Ask("For a better experience, turn on device location", "OK", "No thanks", ok =>
            {
                Phone.LocationOn |= ok;
                activity.Answer(requestCode, ok);
            });
        }
    }
}

namespace Android.Gms.Location
{
    public sealed class LocationRequest : Java.Lang.Object
    {
        public static LocationRequest Create() => new LocationRequest();

        public LocationRequest SetPriority(int priority) => this;
    }

    public sealed class LocationSettingsRequest : Java.Lang.Object
    {
        public sealed class Builder : Java.Lang.Object
        {
            public Builder AddLocationRequest(LocationRequest request) => this;

            public Builder SetAlwaysShow(bool show) => this;

            public Builder SetNeedBle(bool needBle) => this;

            public LocationSettingsRequest Build() => new LocationSettingsRequest();
        }
    }

    public sealed class LocationSettingsResponse : Java.Lang.Object
    {
    }

    public sealed class SettingsClient : Java.Lang.Object
    {
        /// <summary>
        /// The request and its builder settings are ignored here, and only whether location is on
        /// decides the result. Google Play services checks what the request asks for, such as BLE.
        /// </summary>
        public Task<LocationSettingsResponse> CheckLocationSettingsAsync(LocationSettingsRequest request) =>
            Phone.LocationOn ? Task.FromResult(new LocationSettingsResponse())
                : Task.FromException<LocationSettingsResponse>(new Common.Apis.ResolvableApiException());
    }

    public static class LocationServices
    {
        public static SettingsClient GetSettingsClient(App.Activity activity) => new SettingsClient();
    }
}
