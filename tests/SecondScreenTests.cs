/*
 * Exercises the second-screen program from its own headless start: tests wait for App.Init, then
 * drive it through temporary SQLite databases, UDP sale datagrams on the configured port and
 * messenger messages. They poll the resulting view-model state with Until. App.Instance,
 * WeakReferenceMessenger.Default and the static EFDBContext.DbPath are shared by every test, and
 * the "SecondScreenDb" collection keeps these tests from running in parallel. Tests that need
 * their own ad cycle build a separate AdsViewModel with a one-second image time and end it with
 * StopCycle.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using SecondScreen;
using SecondScreen.Configuration;
using SecondScreen.Models;
using SecondScreen.ViewModels;
using Xunit;
using SS = SecondScreen.Database;

namespace Tests
{
    /// <summary>
    /// Shares the collection name so that xUnit runs these tests one after another; they all swap
    /// the same static database path and the same running App.
    /// </summary>
    [Collection("SecondScreenDb")]
    public class SecondScreenTests
    {
        /// <summary>
        /// A 2x2 PNG, so that the promotions decode as real images.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==");

        /// <summary>
        /// Polls every 50 ms, up to seconds × 20 times: the default 20 gives 400 checks, or about
        /// 20 s. The final Assert checks the condition once more, so a condition that turns true
        /// only after the last delay still passes, and one that never turns true fails the test.
        /// </summary>
        static async Task Until(Func<bool> condition, int seconds = 20)
        {
            // The condition is checked before each delay, so a condition that is already true
            // returns at once without waiting.
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }

        /// <summary>
        /// The program's own start (App.Init) has run: services and the main view model exist.
        /// </summary>
        static async Task<MainWindowViewModel> Started()
        {
            // The headless application starts the program asynchronously, so the main view model
            // and its VmMain may still be null when a test begins.
            await Until(() => App.Instance.mainWindowViewModel?.VmMain != null);
            return App.Instance.mainWindowViewModel;
        }

        /// <summary>
        /// Ends an ads view model's cycle, so that it sends no more promotion messages to the
        /// running program's view model.
        /// </summary>
        static void StopCycle(AdsViewModel ads)
        {
            // Finds every private instance field of type System.Timers.Timer by reflection, so the
            // timers are reached without naming them. They are disposed before HandleShutdown is
            // called.
            foreach (var field in typeof(AdsViewModel).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(f => f.FieldType == typeof(Timer)))
                ((Timer)field.GetValue(ads)).Dispose();
            ads.HandleShutdown();
        }

        /// <summary>
        /// Sends one UDP datagram of sales, one per flag, to the running program.
        /// </summary>
        static void Send(params bool[] canceled)
        {
            using var udp = new UdpClient();
            // bool.ToString() gives "True" or "False", and ToLower turns these into JSON literals;
            // Send(false, true) therefore gives an array of two one-product sales, the second
            // canceled.
            var json = "[" + string.Join(",", canceled.Select(c => $"{{\"Canceled\":{c.ToString().ToLower()},\"Processed\":\"2026-12-13T10:00:00\",\"Products\":[{{\"Count\":1,\"Name\":\"Cola\",\"Price\":\"$1.75\"}}]}}")) + "]";
            udp.Send(Encoding.UTF8.GetBytes(json), new IPEndPoint(IPAddress.Loopback, App.MessagesHub.UDPPort));
        }

        /// <summary>
        /// Whether the content stands on one side of the main view.
        /// </summary>
        static bool Shows(MainWindowViewModel vm, object content)
        {
            return vm.VmMain.LeftContent == content || vm.VmMain.RightContent == content;
        }

        /// <summary>
        /// Reads the private "clearTimer" field by name; if that field is renamed, GetField returns
        /// null and the call throws.
        /// </summary>
        static Timer ClearTimer(MainWindowViewModel vm)
        {
            return (Timer)typeof(MainWindowViewModel).GetField("clearTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(vm);
        }

        static void NewDatabase()
        {
            // DbPath is static, so every EFDBContext opened afterwards, including those in the
            // running App, uses this new GUID-named file in the temp folder.
            SS.EFDBContext.DbPath = Path.Combine(Path.GetTempPath(), $"ss-{Guid.NewGuid()}.db");
            using var db = new SS.EFDBContext();
            db.RunInitializer();
        }

        [Fact]
        public void SettingsAreSeededAndReadBack()
        {
            NewDatabase();
            using (var db = new SS.EFDBContext())
            {
                // The initializer runs a second time here, after the run in NewDatabase; the count
                // check shows that it adds no duplicate rows, one per configuration property.
                db.RunInitializer();
                Assert.Equal(typeof(SecondScreenConfiguration).GetProperties().Length, db.Settings.Count());
            }
            var config = new SecondScreenConfiguration().LoadFromDB();
            Assert.Equal(5001, config.UDPPort);
            using (var db = new SS.EFDBContext())
            {
                // Settings are keyed by property name and stored as strings; LoadFromDB parses
                // "6010" into the int port and "True" into the bool.
                db.Settings.Find("UDPPort").Value = "6010";
                db.Settings.Find("VengoEnabled").Value = "True";
                db.SaveChanges();
            }
            config = new SecondScreenConfiguration().LoadFromDB();
            Assert.Equal((6010, true), (config.UDPPort, config.VengoEnabled));
        }

        [AvaloniaFact]
        public async Task StartBuildsTheServicesAndShowsTheLogoFullScreen()
        {
            var vm = await Started();
            Assert.NotNull(App.DeviceService);
            Assert.IsType<MiddlewareService.MiddlewareService>(App.MiddlewareService);
            Assert.Equal(App.Instance.Configuration.UDPPort, App.MessagesHub.UDPPort);
            Assert.Same(vm.VmMain, vm.CurrentView);
            Assert.Same(vm.VmAds, vm.VmMain.FullContent);
            Assert.True(vm.VmMain.FullContentVisible);
            Assert.Equal(Sides.FULL, vm.VmAds.DisplaySide);
        }

        [AvaloniaFact]
        public async Task TeamViewerIdAndAddressAreShownAndF7TogglesTheCursor()
        {
            var vm = await Started();
            // TeamViewerID carries a "TVID: " prefix, and IpAddress is filled in later, in the
            // form "address : port".
            Assert.Equal("TVID: " + App.DeviceService.GetTeamViewerId(), vm.VmMain.TeamViewerID);
            await Until(() => !string.IsNullOrEmpty(vm.VmMain.IpAddress));
            Assert.Equal($"{await App.DeviceService.GetIPAddress()} : {App.MessagesHub.UDPPort}", vm.VmMain.IpAddress);
            Assert.True(vm.VmMain.TeamViewerVisible);
            var cursor = vm.MainCursor;
            // F7 swaps the cursor, and a second F7 restores the very same cursor object.
            vm.KeyUpHandler(Key.F7);
            Assert.NotSame(cursor, vm.MainCursor);
            vm.KeyUpHandler(Key.F7);
            Assert.Same(cursor, vm.MainCursor);
        }

        [AvaloniaFact]
        public async Task PromotionsFromTheDatabaseCycleAndEndWithTheLogo()
        {
            var vm = await Started();
            NewDatabase();
            using (var db = new SS.EFDBContext())
            {
                db.DataFiles.Add(new SS.DataFile { Id = "promo-1", Data = Png });
                db.Advertisements.Add(new SS.Advertisement { Id = 1, AdvertisementType = SS.AdvertisementTypes.Image, DataFileGuid = "promo-1" });
                db.SaveChanges();
            }
            // GET_PROMOTIONS makes the running App's ads view model reload its list from the new
            // database; reading the file also sets its LastAccessed.
            WeakReferenceMessenger.Default.Send(new PromotionsMessage(MessageType.GET_PROMOTIONS));
            await Until(() => vm.VmAds.Promotions.Count == 1 && vm.VmAds.Promotions[0].ID == "promo-1");
            using (var db = new SS.EFDBContext())
                Assert.NotEqual(default, db.DataFiles.Find("promo-1").LastAccessed);

            // A second view model shares the loaded list, so its cycle can be observed without
            // stopping the App's own one.
            var ads = new AdsViewModel(new SecondScreenConfiguration { ImageDisplayTime = 1 }) { Promotions = vm.VmAds.Promotions };
            var offUiThread = false;
            // Records any AdvertisementImage change raised off the UI thread; the flag only ever
            // turns on.
            ads.PropertyChanged += (s, e) => offUiThread |= e.PropertyName == nameof(AdsViewModel.AdvertisementImage) && !Avalonia.Threading.Dispatcher.UIThread.CheckAccess();
            var ended = false;
            // WeakReferenceMessenger holds recipients weakly, so this local object keeps the
            // handler alive until UnregisterAll.
            var recipient = new object();
            WeakReferenceMessenger.Default.Register<PromotionsMessage>(recipient, (r, m) => ended |= m.Value == MessageType.END_OF_PROMOTIONS);
            ads.DisplayLogo();
            var logo = ads.AdvertisementImage;
            // After the promotions END_OF_PROMOTIONS is sent and the logo shows again; the next
            // cycle then shows a bitmap two pixels wide, which can only be the PNG.
            await Until(() => ended && ads.AdvertisementImage == logo);
            await Until(() => ads.AdvertisementImage is Bitmap shown && shown != logo && shown.PixelSize.Width == 2);
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
            StopCycle(ads);
            Assert.False(offUiThread);
        }

        [AvaloniaFact]
        public async Task ALocalVideoWithVengoOffMovesOnOnceNoPlayerRuns()
        {
            await Started();
            var ads = new AdsViewModel(new SecondScreenConfiguration { ImageDisplayTime = 1 });
            // The list is set directly, so no database is involved; the video entry carries image
            // bytes.
            ads.Promotions = new System.Collections.Generic.List<PromotionData> {
                new PromotionData { PromotionType = SS.AdvertisementTypes.Image, ID = "image", Data = Png },
                new PromotionData { PromotionType = SS.AdvertisementTypes.Video, ID = "video", Data = Png } };
            ads.LoadContent();
            ads.DisplayLogo();
            var logo = ads.AdvertisementImage;
            await Until(() => ads.PlayVideoEnabled);
            // No player runs, so the tick timer ends the video, not the 60 s fallback.
            await Until(() => !ads.PlayVideoEnabled && ads.AdvertisementImage == logo, 10);
            StopCycle(ads);
        }

        [AvaloniaFact]
        public async Task SalesFromUdpFlashThenListBesideTheAdsAndTheClearTimerDropsTheOldest()
        {
            var vm = await Started();

            // A promotion message clears a lone sale, even while it flashes, so what was shown is
            // recorded as it changes, and the list is checked with two sales.
            var flashes = new System.Collections.Generic.List<Avalonia.Media.Color>();
            int listed = 0;
            vm.VmMain.PropertyChanged += (s, e) =>
            {
                if (Shows(vm, vm.VmStatus) && Shows(vm, vm.VmAds) && vm.VmAds.DisplaySide != Sides.FULL && !vm.VmMain.FullContentVisible)
                    flashes.Add(vm.VmStatus.BgColor.Color);
                if (Shows(vm, vm.VmSales))
                    listed = vm.VmSales.SalesContent.Children.Count;
            };
            Send(false);
            // One sale gives a DarkSlateBlue flash; the next batch of one sale and one canceled
            // sale gives DarkOrange and at least four children in the list.
            await Until(() => flashes.Contains(Avalonia.Media.Colors.DarkSlateBlue));
            Send(false, true);
            await Until(() => flashes.Contains(Avalonia.Media.Colors.DarkOrange) && listed >= 4);
            listed = vm.VmSales.SalesContent.Children.Count;

            var clearTimer = ClearTimer(vm);
            // Shortened from its configured interval so that the oldest entry is dropped within
            // the wait.
            clearTimer.Interval = 200;
            clearTimer.Start();
            await Until(() => vm.VmSales.SalesContent.Children.Count < listed);
            await Until(() =>
            {
                // The message is sent again on every poll, every 50 ms, until the ads are back on
                // the full screen.
                WeakReferenceMessenger.Default.Send(new PromotionsMessage(MessageType.END_OF_CURRENT_PROMOTION));
                return vm.VmMain.FullContentVisible && vm.VmMain.FullContent == vm.VmAds;
            });
            Assert.Equal(Sides.FULL, vm.VmAds.DisplaySide);
        }

        [AvaloniaFact]
        public async Task ASaleArrivingAfterOneFlashEndsAndBeforeTheNextIsKept()
        {
            var vm = await Started();
            // The receipts' colours, oldest first; a promotion message may drop the oldest.
            string Receipts() => string.Concat(vm.VmSales.SalesContent.Children.OfType<Avalonia.Controls.Border>().Select(b => b.Child)
                .OfType<Avalonia.Controls.Grid>().Select(g => ((Avalonia.Media.SolidColorBrush)g.Background).Color == Avalonia.Media.Colors.DarkRed ? "C" : "S"));
            // A 30 s interval keeps the clear timer from dropping receipts while this test runs.
            ClearTimer(vm).Interval = 30000;
            Send(false, false);
            await Until(() => Shows(vm, vm.VmStatus));
            Send(true);
            await Until(() => Receipts().EndsWith("SC"));
            // The first flash ends while the second still runs; a sale then arrives.
            await Until(() => Shows(vm, vm.VmSales));
            Send(false);
            // The new sale must show up within 4 s, and after another 4 s both it and the sales
            // view must still be there.
            await Until(() => Receipts().EndsWith("CS"), 4);
            await Task.Delay(4000);
            Assert.EndsWith("CS", Receipts());
            Assert.True(Shows(vm, vm.VmSales));
        }

        [AvaloniaFact]
        public async Task VengoAdsAreMixedInByTheRatio()
        {
            await Started();
            NewDatabase();
            using var backOffice = new BackOfficeStandIn();
            // The VAST answer's MediaFile points back to the same server's media/7, which answers
            // with the PNG bytes.
            backOffice.Answer("vast", $"<VAST version=\"3.0\"><Ad id=\"ad-7\"><InLine><Creatives><Creative id=\"cr-1\"><Linear><MediaFiles>"
                + $"<MediaFile id=\"media-7\" type=\"image/jpeg\">{backOffice.Url}media/7</MediaFile></MediaFiles></Linear></Creative></Creatives></InLine></Ad></VAST>");
            backOffice.Answer("media/7", Png);
            // The database is new and empty, so any two-pixel-wide bitmap shown can only come from
            // the Vengo media. VengoRatio 10 sets how often the Vengo source is used.
            var ads = new AdsViewModel(new SecondScreenConfiguration { ImageDisplayTime = 1, VengoEnabled = true, VengoRatio = 10, VengoURI = backOffice.Url + "vast" });
            ads.LoadContent();
            ads.DisplayLogo();
            var logo = ads.AdvertisementImage;
            await Until(() => ads.AdvertisementImage is Bitmap shown && shown != logo && shown.PixelSize.Width == 2);
            // The VAST request is sent with an org query parameter.
            await Until(() => backOffice.Requests.Any(r => r.StartsWith("GET /vast?org=")));
            using (var db = new SS.EFDBContext())
                Assert.Equal(Png, db.DataFiles.Find("media-7").Data);
            StopCycle(ads);
        }
    }
}
