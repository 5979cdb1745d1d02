/*
 * Unit tests of the device library that need no phone. DeviceReadBuffer collects read text and
 * returns whole frames that run from "!" to ";". DeviceInfo fills its fields from three reply
 * frames. DeviceControl is checked on its failure paths with no driver.
 */
using System;
using System.Threading.Tasks;
using ALBETO.MK.Device;
using Xunit;

namespace Tests
{
    public class DeviceReadBufferTests
    {
        [Fact]
        public void ReassemblesFramesSplitOrJoinedAcrossReads()
        {
            var buffer = new DeviceReadBuffer();
            buffer.PushBack("!RY25");
            // "!RY25" has a start but no ";", so no frame is ready yet.
            Assert.False(buffer.IsCompleted);

            // This text completes the first frame, holds a second whole frame and starts a third,
            // "!RK", which stays buffered.
            buffer.PushBack(",;!RN7,87;!RK");
            Assert.Equal("!RY25,;", buffer.PopFront());
            Assert.Equal("!RN7,87;", buffer.PopFront());
            Assert.False(buffer.IsCompleted);

            buffer.PushBack(",S1,;");
            Assert.Equal("!RK,S1,;", buffer.PopFront());
            Assert.False(buffer.IsCompleted);
        }

        [Fact]
        public void DropsTextBeforeTheFrameStart()
        {
            var buffer = new DeviceReadBuffer();
            // Text before the first "!" is discarded.
            buffer.PushBack("xx!LB1;");
            Assert.Equal("!LB1;", buffer.PopFront());
        }

        [Fact]
        public void WaitsForTheEndAfterAStartWhoseFrontWasMissed()
        {
            var buffer = new DeviceReadBuffer();
            // The ";" in "87;" comes before any "!", so it is not taken as an end; only the later
            // ";" closes "!RY25,".
            buffer.PushBack("87;!RY25,");
            Assert.False(buffer.IsCompleted);

            buffer.PushBack(";");
            Assert.Equal("!RY25,;", buffer.PopFront());
        }
    }

    public class DeviceInfoTests
    {
        [Fact]
        public void ParsesTheThreeRepliesIntoCompleteData()
        {
            var info = new DeviceInfo();
            // RY carries the machine ID, RN the firmware version with its comma turned into a dot
            // (so "7,87" becomes "7.87"), and RK the serial number.
            Assert.True(info.TryParse("!RY25,;"));
            // One reply alone does not make the data complete; all three are needed.
            Assert.False(info.HasCompleteData);
            Assert.True(info.TryParse("!RN7,87;"));
            Assert.True(info.TryParse("!RK,SN0042,;"));

            Assert.Equal("25", info.MachineID);
            Assert.Equal("7.87", info.FirmWareVersion);
            Assert.Equal("SN0042", info.SerialNumber);
            Assert.True(info.HasCompleteData);
        }

        [Fact]
        public void LeavesOtherFramesUnread()
        {
            var info = new DeviceInfo();
            // A frame of any other kind returns false and leaves the fields null.
            Assert.False(info.TryParse("!LB1;"));
            Assert.Null(info.MachineID);
        }
    }

    public class DeviceControlTests
    {
        [Fact]
        public void WriteFailsOnceTheDriverIsReleased()
        {
            var control = new DeviceControl(null, null);
            // After Free, Write returns false rather than reaching a driver.
            control.Free();
            Assert.False(control.Write(MachineCommand.Beep11));
        }

        [Fact]
        public async Task AFailedDisconnectDoesNotBlockTheNext()
        {
            var control = new DeviceControl(null, null);
            // With no driver the disconnect throws, and the second call throws the same exception,
            // so the first failure leaves nothing that blocks it.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(control.DisConnectAsync);
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(control.DisConnectAsync);
        }
    }
}
