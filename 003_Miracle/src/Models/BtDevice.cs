/*
 * A serializable Bluetooth device record with a name and address, registered as a known type so
 * Configuration can store it.
 */
using System;
using ALBETO.MK.Device;

namespace Miracle.Models
{
    [Serializable]
    public class BtDevice : IDevice
    {
        protected string name;
        protected string address;

        public BtDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name   { get { return name   ; } set { name    = value; } }
        public string Address{ get { return address; } set { address = value; } }
    }
}
