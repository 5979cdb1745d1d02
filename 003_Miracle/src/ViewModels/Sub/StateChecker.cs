/*
 * Reports whether the app can go on. Internet access is checked first, then the device connection,
 * and the first failing state is returned, or State.None. A nested builder supplies the device
 * control that CheckNetworkAndDevice needs.
 */
using ALBETO.MK.Device;
using Xamarin.Essentials;

using Miracle.Enum;

namespace Miracle.ViewModels.Sub
{
    public sealed class StateChecker
    {
        private IDeviceControl DeviceControl { get; set; }

        public State CheckNetworkAndDevice()
        {
            if (!IsNetworkAvailable())
            {
                return State.InternetNotConnected;
            }
            else if (!DeviceControl.IsConnected)
            {
                return State.DeviceNotConnected;
            }

            return State.None;
        }

        public State CheckNetwork()
        {
            if (!IsNetworkAvailable())
            {
                return State.InternetNotConnected;
            }

            return State.None;
        }

        private bool IsNetworkAvailable()
        {
            // Only full internet access counts; NetworkAccess.Local or ConstrainedInternet report
            // no network.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                return true;
            }

            return false;
        }

        public class Builder
        {
            /// <summary>
            /// The builder creates its one instance up front, so each Build call returns that same
            /// object.
            /// </summary>
            private readonly StateChecker stateChecker = new StateChecker();

            public Builder SetDeviceControl(DeviceControl control)
            {
                stateChecker.DeviceControl = control;

                return this;
            }

            public StateChecker Build()
            {
                return stateChecker;
            }
        }
    }
}
