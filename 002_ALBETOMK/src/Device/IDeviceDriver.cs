/*
 * Declares a disposable driver contract: state flags, bonded-device listing, connecting by address
 * or device, callback-driven discovery, and string reads and writes.
 */
using System;
using System.Collections.Generic;
using ALBETO.MK.Device;
using ALBETO.MK.Utils;

namespace ALBETO.MK.Device
{
    public interface IDeviceDriver : IDisposable
    {
        bool IsConnected { get; }
        bool IsDiscovering { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool IsEnabled { get; }
        bool InvokeRequired { get; }
        bool IsBluetoothSupported { get; }

        IEnumerable<IDevice> GetBondedDevices();
        void Connect(string address);
        void Connect(IDevice device);
        void DisConnect();
        /// <summary>
        /// Only foundCallback is required; startedCallback and finishedCallback default to null
        /// when omitted.
        /// </summary>
        void StartDiscovery(Action<IDevice> foundCallback, Action startedCallback = null, Action finishedCallback = null);
        void StopDiscovery();
        /// <summary>
        /// Takes separate callbacks for found and removed devices, plus an IMachineID.
        /// </summary>
        void RegisterBackgroundDiscoveryCallback(Action<IDevice> foundCallback, Action<IDevice> removeCallback, IMachineID machineID);
        void Write(string value);
        string Read();
        void RequestEnableBluetoothAndInvoke(Action invokeCallback);
    }
}
