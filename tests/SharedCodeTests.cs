/*
 * Tests of shared, platform-free code: the name filter and the filter chain that decide which
 * devices are shown and under what name, the parser for service response bodies and URLs, and a
 * round trip through the settings serializer. The serializer test checks that each stored value
 * comes back as its exact type, including two model types that share a name across namespaces.
 */
using System.Collections.Generic;
using System.IO;
using ALBETO.MK.Device;
using ALBETO.MK.Device.Bluetooth;
using Miracle.Environment;
using Miracle.Utils;
using Xunit;
using Serializer = ALBETO.MK.Utils.Serializer<System.Collections.Generic.Dictionary<string, object>>;

namespace Tests
{
    public class DeviceFilterTests
    {
        [Fact]
        public void NameFilterShowsEncodedScannersAndKeepsOnlyMiracleDevices()
        {
            var filter = new DeviceNameFilter();
            // The MR prefix is rewritten into a display prefix, other names pass through
            // unchanged, and null gives null.
            Assert.Equal("Miracle-A123", filter.Convert("MRA123"));
            Assert.Equal("Headset", filter.Convert("Headset"));
            Assert.Null(filter.Convert(null));

            // Only a name with the converted prefix is valid; a null name is rejected.
            Assert.True(filter.IsValid(new BtDevice("Miracle-A123", "00:01")));
            Assert.False(filter.IsValid(new BtDevice("Headset", "00:02")));
            Assert.False(filter.IsValid(new BtDevice(null, "00:03")));
        }

        [Fact]
        public void ChainConvertsInOrderAndRejectsHiddenDevices()
        {
            var hidden = new List<IDeviceExtension>();
            // Filters run in the order they are added, so the name filter converts before the
            // hidden filter checks.
            var chain = new DeviceFilterChain();
            chain.Filters.Add(new DeviceNameFilter());
            chain.Filters.Add(new HiddenDeviceFilter(hidden));

            Assert.Equal("Miracle-1", chain.Convert("MR1"));
            var device = new BtDevice("Miracle-1", "00:01");
            Assert.True(chain.IsValid(device));

            // The hidden list is added to after the filter was built, and the result changes, so
            // the filter reads the list it was given.
            hidden.Add(new BtDeviceExtension("Miracle-1", "00:01", null));
            Assert.False(chain.IsValid(device));
            // The headset fails the name filter whether or not it is hidden.
            Assert.False(chain.IsValid(new BtDevice("Headset", "00:02")));
        }
    }

    public class StringParserTests
    {
        [Fact]
        public void ReadsDecodingDataFromTheFirstObject()
        {
            // The value is read from the JSON object at the start of the body, and the HTML after
            // it is ignored.
            Assert.Equal("!AB1;!CD2;", StringParser.GetNCdataFromHtml("{\"ncData\":\"!AB1;!CD2;\"}<html>…</html>"));
        }

        [Theory]
        [InlineData("no object here")]
        [InlineData("{\"ncData\":\"!A;\",\"other\":\"x\"}")]
        [InlineData("{\"ncData\":5}")]
        public void RejectsBodiesWithoutPlainDecodingData(string body)
        {
            // The body is rejected when it has no object, when the object has another key, and
            // when ncData is not a string.
            Assert.Throws<StringParser.InvalidStringFormatException>(() => StringParser.GetNCdataFromHtml(body));
        }

        [Fact]
        public void ReadsTheLanguageList()
        {
            // Each entry "Name/code" becomes one dictionary pair, for example "Deutsch/de" gives
            // Deutsch mapped to de.
            var languages = StringParser.GetLanguagesFromHtml("{\"language\":[\"English/en\",\"Deutsch/de\"]}<p>");
            Assert.Equal(new Dictionary<string, string> { ["English"] = "en", ["Deutsch"] = "de" }, languages);
            // An entry without "/" is rejected.
            Assert.Throws<StringParser.InvalidStringFormatException>(() => StringParser.GetLanguagesFromHtml("{\"language\":[\"Deutsch\"]}"));
        }

        [Fact]
        public void ReadsAnItemOfTheUrl()
        {
            var url = "http://service.example/codemaster-m/main.aspx?statusURL=http%3a%2f%2fservice.example%2fs.aspx&sessionID=7";
            // The query value comes back URL-decoded, so %3a and %2f become ":" and "/".
            Assert.Equal("http://service.example/s.aspx", StringParser.ParseItemFromUrl(url, "statusURL"));
            // A missing item throws instead of returning null.
            Assert.Throws<StringParser.InvalidStringFormatException>(() => StringParser.ParseItemFromUrl(url, "missing"));
        }
    }

    public class ConfigurationSerializerTests
    {
        [Fact]
        public void EveryStoredValueComesBackAsTheSameType()
        {
            // Reading Configuration.Settings makes Configuration's static initialisation run
            // before its keys are used.
            _ = Configuration.Settings;
            var settings = new Dictionary<string, object>
            {
                [Configuration.Device] = new BtDevice("Miracle-A9", "00:01"),
                [Configuration.DeviceInfo] = new DeviceInfo { MachineID = "25", SerialNumber = "S1", FirmWareVersion = "7.87" },
                [Configuration.HiddenDevices] = new List<IDevice> { new BtDevice("Miracle-A5", "00:02") },
                [Configuration.DeviceTags] = new Dictionary<string, object> { ["00:01"] = "desk" },
                ["ModelDevice"] = new Miracle.Models.BtDevice("Miracle-A7", "00:03"),
                ["ModelInfo"] = new Miracle.Models.DeviceInfo("5", "1.2", "S2"),
            };

            using var stream = new MemoryStream();
            Serializer.SerializeToStream(settings, stream);
            stream.Position = 0;
            // The stream is rewound to 0 before reading, or nothing would be read.
            var loaded = Serializer.DeserializeFromStream(stream);

            var device = Assert.IsType<BtDevice>(loaded[Configuration.Device]);
            Assert.Equal(("Miracle-A9", "00:01"), (device.Name, device.Address));
            var info = Assert.IsType<DeviceInfo>(loaded[Configuration.DeviceInfo]);
            Assert.Equal(("25", "S1", "7.87"), (info.MachineID, info.SerialNumber, info.FirmWareVersion));
            var hidden = Assert.IsType<List<IDevice>>(loaded[Configuration.HiddenDevices]);
            Assert.Equal("00:02", Assert.IsType<BtDevice>(Assert.Single(hidden)).Address);
            Assert.Equal("desk", Assert.IsType<Dictionary<string, object>>(loaded[Configuration.DeviceTags])["00:01"]);
            // The model types share names with the device types, yet each comes back as the type
            // it was stored as.
            Assert.Equal("00:03", Assert.IsType<Miracle.Models.BtDevice>(loaded["ModelDevice"]).Address);
            Assert.Equal("1.2", Assert.IsType<Miracle.Models.DeviceInfo>(loaded["ModelInfo"]).FirmWareVersion);
        }
    }
}
