/*
 * Keeps the user's hidden devices and device aliases. It adds a hidden-device filter after any
 * existing device filter and installs the combined chain on the device control. It loads hidden
 * devices and aliases from settings, creating empty entries when they are absent, and copies
 * aliases onto devices each time the device list loads. Adding or removing a hidden device updates
 * both the displayed collection and the stored list, saves settings and calls LoadBondedDevices.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device;

using Miracle.Utils;
using Miracle.Environment;

namespace Miracle.ViewModels.Sub
{
    public class DevicesListEditor
    {
        /// <summary>
        /// The HiddenDeviceFilter reads this collection directly, so its entries decide which
        /// devices are filtered out.
        /// </summary>
        public ObservableCollection<IDeviceExtension> HiddenDevices { get; } = 
            new ObservableCollection<IDeviceExtension>();

        /// <summary>
        /// The list held in settings. It is kept in the same order as HiddenDevices, because
        /// removal uses one index for both.
        /// </summary>
        private List<IDevice> hiddenDevices;
        private readonly DeviceFilterChain filterChain = new DeviceFilterChain();
        public DevicesListEditor(DeviceControl deviceControl)
        {
            var hiddenDeviceFilter = new HiddenDeviceFilter(HiddenDevices);

            if (deviceControl.DeviceFilter != null)
            {
                filterChain.Filters.Add(deviceControl.DeviceFilter);
            }
            filterChain.Filters.Add(hiddenDeviceFilter);

            DeviceControl = deviceControl;

            // Tags load first because InitHiddenDevices copies aliases onto the hidden devices.
            InitDeviceTags();
            InitHiddenDevices();

            deviceControl.DeviceFilter = filterChain;
            deviceControl.DeviceListLoaded += DeviceControl_DeviceListLoaded;
        }

        public DeviceControl DeviceControl { get; set; }
        public Dictionary<string, object> DeviceTags { get; set; }


        public void AddHiddenDevice(BtDeviceExtension device)
        {
            // A device whose address is already hidden is ignored. The stored copy is a plain
            // BtDevice holding only name and address.
            if (!hiddenDevices.Any(d => d.Address == device.Address))
            {
                HiddenDevices.Add(device);
                hiddenDevices.Add(new BtDevice(device.Name, device.Address));
                DeviceControl.LoadBondedDevices();
                Configuration.Settings.Save();
            }
        }

        public void RemoveHiddenDevice(BtDeviceExtension device)
        {
            for (int i = 0; i < HiddenDevices.Count; i++)
            {
                if (HiddenDevices[i].Address == device.Address)
                {
                    HiddenDevices.RemoveAt(i);
                    hiddenDevices.RemoveAt(i);
                }
            }

            Configuration.Settings.Save();
            DeviceControl.LoadBondedDevices();
        }

        public async void EditTag(BtDeviceExtension device)
        {
            string originalTag = device.Tag?.ToString() ?? string.Empty;

            string tag = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(
                TextResource.Text[TextIndex.Alias], TextResource.Text[TextIndex.AliasInput], 
                TextResource.Text[TextIndex.OK], TextResource.Text[TextIndex.Cancel], 
                null, -1, Xamarin.Forms.Keyboard.Default, originalTag);

            // Non-empty text sets the alias and empty text clears an existing one. Cancel returns
            // null and changes nothing, though settings are still saved.
            if (tag != null && tag != string.Empty)
            {
                device.Tag = tag;
                // DeviceTags is the same dictionary object held in settings, so Save writes this
                // change.
                DeviceTags[device.Address] = tag;
            }
            else if (DeviceTags.ContainsKey(device.Address) && tag == string.Empty)
            {
                device.Tag = null;
                DeviceTags.Remove(device.Address);
            }

            Configuration.Settings.Save();
        }

        private void DeviceControl_DeviceListLoaded(object sender, System.EventArgs e)
        {
            foreach(var device in DeviceControl.Devices)
            {
                if (DeviceTags.ContainsKey(device.Address))
                {
                    device.Tag = DeviceTags[device.Address];
                }
            }
        }

        private void InitDeviceTags()
        {
            if (Configuration.Settings[Configuration.DeviceTags] is Dictionary<string, object> tags)
            {
                DeviceTags = tags;
                return;
            }
            DeviceTags = new Dictionary<string, object>();

            Configuration.Settings[Configuration.DeviceTags] = DeviceTags;
            Configuration.Settings.Save();
        }

        private void InitHiddenDevices()
        {
            if (Configuration.Settings[Configuration.HiddenDevices] is List<IDevice> list)
            {
                hiddenDevices = list;

                for (int i = 0; i < hiddenDevices.Count; i++)
                {
                    // Each stored entry is wrapped for display with the shared UI-thread invoker
                    // and given its saved alias.
                    var device = new BtDeviceExtension(hiddenDevices[i], MainThreadInvoker.Invoker);

                    if (DeviceTags.ContainsKey(device.Address))
                    {
                        device.Tag = DeviceTags[device.Address];
                    }

                    HiddenDevices.Add(device);
                }
                return;
            }
            // On first use an empty list is stored and saved, so later additions land in the
            // settings entry.
            hiddenDevices = new List<IDevice>();

            Configuration.Settings[Configuration.HiddenDevices] = hiddenDevices;
            Configuration.Settings.Save();
        }
    }
}
