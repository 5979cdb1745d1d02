/*
 * Runs the app against the web service: each test starts with the scanner connected from the
 * device page, and going back opens the main page, which loads the service page for that scanner.
 * Taps on that page send decoding data to the scanner, or store it in the service session while
 * the scanner is away. Frames the scanner sends are posted to the session. The tests also cover
 * network loss and retry, the echo test, the store link and the service language. Session finds
 * the newest service session for a serial number.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using ALBETO.MK.Device;
using Miracle.Environment;
using Miracle.Views;
using StandIn;
using Xunit;
using static Tests.AppTests;
using static Tests.PhoneCollection;

namespace Tests
{
    /// <summary>
    /// The app on the stand-in phone with the web service stand-in: the page a connected scanner
    /// opens, the decoding data it carries and the statuses posted back.
    /// </summary>
    [Collection("Phone")]
    public class WebTests : IDisposable
    {
        private readonly Scanner scanner = new Scanner("MR0001", "00:11:22:33:44:55", "25", "SN0001", "7.87") { IsPaired = true };

        public WebTests()
        {
            FreshPhone();
            Phone.Devices.Add(scanner);
            LaunchToDevicePage();
            Tap("Miracle-0001");
            // The connected-list header on the device page shows that the connect tap completed
            // before any test begins.
            Eventually(() => scanner.IsLinked && Screen.CurrentPage is DevicePage && Screen.Render().Contains(TextResource.Text[TextIndex.ConnectedListHeader]));
        }

        public void Dispose() => Phone.Close();

        /// <summary>
        /// Keys are parsed as integers, so "10" sorts after "9". When nothing matches,
        /// LastOrDefault yields a default pair whose Value is null, which one test checks for.
        /// </summary>
        private static WebService.Session Session(string serial) =>
            Service.Sessions.Where(s => s.Value.SerialNumber == serial).OrderBy(s => int.Parse(s.Key)).LastOrDefault().Value;

        [Fact]
        public void DecodingDataReachTheScannerOrWaitForItsReconnect()
        {
            Phone.Back();
            // Tapping a data link writes that frame to the connected scanner.
            Tap("<!NC25,2;>");
            Eventually(() => scanner.Received.Contains("!NC25,2;"));

            Tap("(gear.png)");
            Tap("Connect Device");
            // Tapping the connected scanner on the device page disconnects it.
            Tap("Miracle-0001");
            Eventually(() => !scanner.IsLinked);
            Phone.Back();
            Answer(TextResource.Text[TextIndex.NeedConnectDeviceMessageWhenPop], TextResource.Text[TextIndex.Yes]);
            Tap("<!NC25,3;>");
            // With no scanner linked, the chosen data is stored as the session's NcData.
            Eventually(() => Session("SN0001").NcData == "!NC25,3;");

            Tap("(gear.png)");
            Tap("Connect Device");
            Tap("Miracle-0001");
            // After reconnecting, the app asks whether to write the stored data, and Yes sends it.
            Answer(TextResource.Text[TextIndex.NcDataReWriteQueryMessage], TextResource.Text[TextIndex.Yes]);
            Eventually(() => scanner.Received.Contains("!NC25,3;"));
        }

        [Fact]
        public void ScannerFramesArePostedToTheSession()
        {
            Phone.Back();
            Tap("<!NC25,1;>");
            Eventually(() => scanner.Received.Contains("!NC25,1;"));

            scanner.Send("!ST7;");
            // A frame sent by the scanner is posted to its session as a status.
            Eventually(() => Session("SN0001").Statuses.Contains("!ST7;"));
        }

        [Fact]
        public void NetworkLossShowsTheErrorUntilItReturnsAndAFailedLoadOffersRetry()
        {
            Phone.Back();
            Eventually(() => Session("SN0001") != null);
            // The session count is taken first, so a new session after the network returns can be
            // detected.
            var sessions = Service.Sessions.Count;
            Phone.NetworkOn = false;
            Eventually(() => Screen.Render().Contains(TextResource.Text[TextIndex.NetworkError]));
            Phone.NetworkOn = true;
            // When the network comes back the error goes away and the page opens a new session.
            Eventually(() => Service.Sessions.Count > sessions && !Screen.Render().Contains(TextResource.Text[TextIndex.NetworkError]));

            Tap("<!NC25,1;>");
            Eventually(() => Screen.Render().Contains("sessionID="));
            var (id, session) = Service.Sessions.Single(s => s.Value == Session("SN0001"));
            // With its session removed, a refresh fails and shows Retry.
            Service.Sessions.TryRemove(id, out _);
            Tap("(refresh.png)");
            Eventually(() => Screen.Render().Contains("<" + TextResource.Text[TextIndex.Retry] + ">"));
            // Once the session is put back under the same ID, Retry loads the page with the chosen
            // data.
            Service.Sessions[id] = session;
            Tap("<" + TextResource.Text[TextIndex.Retry] + ">");
            Eventually(() => !Screen.Render().Contains(TextResource.Text[TextIndex.Retry]) && Screen.Render().Contains("Chosen: !NC25,1;"));
        }

        [Fact]
        public void EchoTestCountsTheEchoesTheScannerSendsBack()
        {
            Phone.Back();
            Tap("<!NC25,1;>");
            Eventually(() => scanner.Received.Contains("!NC25,1;"));
            Tap("(gear.png)");
            Tap("<start>");
            // The echoes are counted as they are read, and each is posted to the session.
            Eventually(() => Session("SN0001").Statuses.Count(f => f == MachineCommand.Echo) == 30);
            Tap("<stop>");
            Tap("<show>");
            // The alert reports 30 on each of its two lines.
            Eventually(() => Screen.OpenAlerts.Any(a => a.Contains("보낸 에코 수 : 30\r\n읽은 에코 수 : 30")));
        }

        [Fact]
        public void StoreLinkOpensTheStoreAppAndThePageStays()
        {
            var reports = new ConcurrentQueue<string>();
            Phone.Reported += reports.Enqueue;
            try
            {
                Phone.Back();
                Tap("<App>");
                // The store link opens the market URL for the app package, and the page stays on
                // main.aspx, with mid set to the scanner's machine ID 25.
                Eventually(() => reports.Contains("[opened] market://details?id=" + Compile.AndroidPackageName));
                Assert.Contains("main.aspx?mid=25", Screen.Render());
            }
            finally
            {
                Phone.Reported -= reports.Enqueue;
            }
        }

        [Fact]
        public void ServiceLanguageIsOfferedAndReopensThePageInIt()
        {
            Phone.Back();
            Tap("(gear.png)");
            Tap("User Setting");
            // Choosing Deutsch in the user settings reopens the service page in German, so the
            // session language becomes "de".
            Tap("{English}", "Deutsch");
            Eventually(() => Session("SN0001")?.Language == "de");
        }
    }
}
