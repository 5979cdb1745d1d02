// Stand-in for a scanner (or any other Bluetooth device) near the phone or on its USB port. It
// reads the "!...;" frames the app writes and answers the identity queries from its own data.
using System;
using System.Collections.Generic;
using System.Text;

namespace StandIn
{
    public class Scanner
    {
        private readonly StringBuilder buffer = new StringBuilder();
        private Action<string> toApp;
        private Action lost;

        public Scanner(string name, string address, string machineID = null, string serialNumber = null, string firmwareVersion = null)
        {
            Name = name;
            Address = address;
            MachineID = machineID;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public string MachineID { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Bluetooth LE (GATT) rather than classic (RFCOMM).
        /// </summary>
        public bool IsLe { get; set; }
        public bool IsPaired { get; set; }

        /// <summary>
        /// Switched on and in range.
        /// </summary>
        public bool IsOn { get; set; } = true;

        public bool IsLinked => toApp != null;

        /// <summary>
        /// Every frame the scanner has received, in order.
        /// </summary>
        public List<string> Received { get; } = new List<string>();

        internal bool Link(Action<string> toApp, Action lost)
        {
            lock (buffer)
            {
                if (!IsOn)
                {
                    return false;
                }
                buffer.Clear();
                this.toApp = toApp;
                this.lost = lost;
                return true;
            }
        }

        internal void Unlink()
        {
            lock (buffer)
            {
                toApp = null;
                lost = null;
            }
        }

        /// <summary>
        /// The link breaks from the scanner's side.
        /// </summary>
        internal void Drop()
        {
            Action wasLost;
            lock (buffer)
            {
                wasLost = lost;
                Unlink();
            }
            wasLost?.Invoke();
        }

        public void SwitchOff()
        {
            IsOn = false;
            Drop();
        }

        /// <summary>
        /// The scanner sends a frame of its own, such as a status.
        /// </summary>
        public void Send(string frame)
        {
            toApp?.Invoke(frame);
        }

        internal void FromApp(string text)
        {
            var replies = new List<string>();
            lock (buffer)
            {
                buffer.Append(text);
                var all = buffer.ToString();
                int start, end;
                while ((start = all.IndexOf('!')) >= 0 && (end = all.IndexOf(';', start)) >= 0)
                {
                    var frame = all.Substring(start, end - start + 1);
                    all = all.Substring(end + 1);
                    Received.Add(frame);
                    var reply = Answer(frame);
                    if (reply != null)
                    {
                        replies.Add(reply);
                    }
                    else
                    {
                        Phone.Report($"[{Name} received] {frame}");
                    }
                }
                buffer.Clear().Append(all);
            }
            replies.ForEach(Send);
        }

        private string Answer(string frame)
        {
            switch (frame)
            {
                case "!QY;":
                    return $"!RY{MachineID},;";
                case "!QN;":
                    return $"!RN{FirmwareVersion?.Replace('.', ',')};";
                case "!QK;":
                    return $"!RK,{SerialNumber},;";
                case "!LB1;":
                    return "!LB1;";
                default:
                    return null;
            }
        }
    }
}
