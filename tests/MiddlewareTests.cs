using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MiddlewareService;
using MiddlewareService.Extensions;
using Newtonsoft.Json;
using SecondScreen.Configuration;
using Xunit;
using SS = SecondScreen.Database;
using V = Venture2020.Database;

namespace Tests
{
    /// <summary>
    /// The back-office stand-in (stubs/BackOffice) on a free port with a temporary data folder:
    /// answers are files placed there, requests are the lines it prints, posts are in posted/.
    /// </summary>
    public sealed class BackOfficeStandIn : IDisposable
    {
        readonly Process process;
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        public string Data { get; } = Path.Combine(Path.GetTempPath(), "bo-" + Guid.NewGuid());
        public string Url { get; }

        public BackOfficeStandIn()
        {
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root, "stubs/BackOffice/bin", configuration, "net10.0/BackOffice.dll"));
            start.ArgumentList.Add(port.ToString());
            start.ArgumentList.Add(Data);
            process = Process.Start(start);
            // Every printed line is queued from the output event, and the first is the start-up
            // banner.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            for (int i = 0; i < 400 && lines.IsEmpty; i++)
                Thread.Sleep(50);
        }

        public static int FreePort()
        {
            // Listening on port 0 makes the system choose a free port; the probe is stopped right
            // away and only the number is kept.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Serves the bytes, text or JSON of the object at the path.
        /// </summary>
        public void Answer(string path, object answer)
        {
            var file = Path.Combine(Data, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            System.IO.File.WriteAllBytes(file, answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer)));
        }

        /// <summary>
        /// "METHOD /path?query" of each request answered so far.
        /// </summary>
        public List<string> Requests => lines.Skip(1).Select(l => string.Join(" ", l.Split(' ').Take(2))).ToList();

        /// <summary>
        /// Post bodies are stored under the path with its slashes turned to underscores, a dash and
        /// a millisecond timestamp. Sorting the names therefore sorts the posts by arrival, and
        /// each is read back as T.
        /// </summary>
        public IEnumerable<T> Posted<T>(string path) =>
            Directory.EnumerateFiles(Path.Combine(Data, "posted"), path.Replace('/', '_') + "-*.json").OrderBy(f => f).Select(f => JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(f)));

        public void Dispose()
        {
            // The process is waited on before its data folder is deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another. The constructor sets the static
    /// DbPath of both database contexts, which every context in the process reads.
    /// </summary>
    [Collection("SecondScreenDb")]
    public class MiddlewareTests : IDisposable
    {
        readonly BackOfficeStandIn backOffice = new BackOfficeStandIn();
        readonly DeviceService.DeviceService device = new DeviceService.DeviceService();
        readonly MiddlewareService.MiddlewareService middleware;

        public MiddlewareTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Each test points both databases at new files in its own temporary folder before the
            // middleware is built.
            SS.EFDBContext.DbPath = Path.Combine(folder, "ss.db");
            V.EFDBContext.DbPath = Path.Combine(folder, "v.db");
            using (var db = new SS.EFDBContext())
                db.RunInitializer();
            middleware = new MiddlewareService.MiddlewareService(device, new SecondScreenConfiguration { BackOfficeUrl = backOffice.Url });
        }

        public void Dispose()
        {
            middleware.Stop();
            backOffice.Dispose();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms (five seconds), then asserts once more, so a
            // condition that is never met fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Returns the text as UTF-8 bytes with their MD5 from the middleware's own extension, for
        /// answers whose hash should match their data.
        /// </summary>
        static (byte[] Data, string Md5) File(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            return (data, data.GetMd5Hash());
        }

        [Fact]
        public void StartRunsTheSecondScreenTasksAndTracksTheConnection()
        {
            int updates = 0;
            middleware.APIConnectionUpdated += (s, e) => updates++;
            // The location is answered as a JSON string, which the weather request then carries in
            // its query.
            backOffice.Answer("api/location", "\"Springfield\"");
            var image = File("image bytes");
            var imageGuid = Guid.NewGuid();
            backOffice.Answer("api/advertisements", new[] { new AdvertisementDTO { Id = 1, Title = "Image", MimeType = "image/png", DataFileGuid = imageGuid, MD5Hash = image.Md5 } });
            backOffice.Answer($"api/datafiles/{imageGuid}", new DataFileDTO { DataFileGuid = imageGuid, Data = image.Data, MD5Hash = image.Md5 });
            middleware.Start();
            WaitFor(() => backOffice.Requests.Contains("POST /api/heartbeat"));
            // Expects exactly one heartbeat post, carrying this machine's MAC address and
            // TeamViewer id as the device service reports them.
            var metadata = backOffice.Posted<MetadataDTO>("api/heartbeat").Single();
            Assert.Equal((device.GetMacAddress(), device.GetTeamViewerId()), (metadata.macAddress, metadata.teamViewerId));
            WaitFor(() => backOffice.Requests.Contains("GET /api/products") && backOffice.Requests.Contains("GET /api/advertisements")
                && backOffice.Requests.Contains("GET /api/weather?location=Springfield"));
            // Start is expected to leave sales and badges alone.
            Assert.DoesNotContain(backOffice.Requests, r => r.EndsWith("/api/sales") || r.EndsWith("/api/badges"));
            WaitFor(() => { using (var db = new SS.EFDBContext()) { return db.Advertisements.Any(a => a.DataFileGuid == imageGuid.ToString()); } });
            Assert.NotNull(middleware.APIConnectionState);
            Assert.True(updates >= 1);
            middleware.Stop();
            // After Stop, the request count must hold still over 300 ms, so no timed task keeps
            // calling the back office.
            Thread.Sleep(300);
            var count = backOffice.Requests.Count;
            Thread.Sleep(300);
            Assert.Equal(count, backOffice.Requests.Count);
        }

        [Fact]
        public void UnreachableBackOfficeLeavesOnlineFalseAndThrowsNothing()
        {
            // Nothing listens on this new port, so every call fails to connect; the update methods
            // are expected to absorb that and leave Online false.
            var offline = new MiddlewareService.MiddlewareService(device, new SecondScreenConfiguration { BackOfficeUrl = $"http://127.0.0.1:{BackOfficeStandIn.FreePort()}/" });
            offline.UpdateProducts();
            offline.UpdateAdvertisements();
            Assert.False(offline.Online);
            backOffice.Answer("api/products", new ProductDTO[0]);
            backOffice.Answer("api/productimages", new ProductImageDTO[0]);
            // Online follows the latest call. It is true after products and images are answered,
            // then false after the unanswered planogram request, whose 404 is kept in
            // APIConnectionState.
            middleware.UpdateProducts();
            Assert.True(middleware.Online);
            middleware.UpdatePlanograms();
            Assert.False(middleware.Online);
            Assert.Equal(HttpStatusCode.NotFound, middleware.APIConnectionState.StatusCode);
        }

        [Fact]
        public void ProductsAreAddedOrUpdatedAndImagesStored()
        {
            using (var db = new SS.EFDBContext())
            {
                // Product 1 exists beforehand at 1.50, so the import must raise it to 1.75 and add
                // product 2.
                db.Products.Add(new SS.Product { Id = 1, Code = "COLA", Name = "Cola", Price = 1.50m });
                db.SaveChanges();
            }
            var image = File("png bytes");
            backOffice.Answer("api/products", new[] { new ProductDTO { Id = 1, Code = "COLA", Name = "Cola", Price = 1.75m }, new ProductDTO { Id = 2, Code = "WATER", Name = "Water", Price = 1m } });
            // Product 2's image matches its hash and is stored as data file img-2. Product 1's
            // hash 0000 does not match its data, so that image is dropped and the product keeps a
            // null ImageGuid.
            backOffice.Answer("api/productimages", new[] {
                new ProductImageDTO { ProductId = 2, DataFileGuid = "img-2", ImageType = "main", Data = image.Data, MD5Hash = image.Md5 },
                new ProductImageDTO { ProductId = 1, DataFileGuid = "img-1", ImageType = "main", Data = image.Data, MD5Hash = "0000" } });
            int updates = 0;
            middleware.ProductUpdate += (s, e) => updates++;
            // The second import brings nothing new and is expected to raise no ProductUpdate, so
            // the count stays at 1.
            middleware.UpdateProducts();
            middleware.UpdateProducts();
            Assert.Equal(1, updates);
            Assert.NotEqual(default, middleware.LastProductUpdate);
            using (var db = new SS.EFDBContext())
            {
                Assert.Equal(new[] { (1, 1.75m, (string)null), (2, 1m, "img-2") }, db.Products.OrderBy(p => p.Id).Select(p => new { p.Id, p.Price, p.ImageGuid }).AsEnumerable().Select(p => (p.Id, p.Price, p.ImageGuid)));
                Assert.Equal(new[] { "img-2" }, db.DataFiles.Select(f => f.Id));
            }

            var fileName = Path.Combine(Path.GetDirectoryName(V.EFDBContext.DbPath), "cola.png");
            // Given a vending database context and a file name, the image data is written to that
            // file.
            using (var vdb = new V.EFDBContext())
                middleware.AddOrUpdateProductImage(vdb, new ProductImageDTO { ProductId = 1, ImageType = "main", Data = image.Data, MD5Hash = image.Md5 }, fileName);
            Assert.Equal(image.Data, System.IO.File.ReadAllBytes(fileName));

            // The offline file is products.csv beside the program.
            System.IO.File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "products.csv"), "Id,Code,Name,Selection,Price\n1,COLA,Cola,3,2.00\n3,TEA,Tea,4,1.25\n");
            // From the CSV, COLA goes to 2.00 and TEA is added as product 3. Product 2, absent
            // from the file, keeps its price of 1. The change raises a second ProductUpdate.
            middleware.OfflineProductUpdate();
            Assert.Equal(2, updates);
            using (var db = new SS.EFDBContext())
                Assert.Equal(new[] { 2.00m, 1m, 1.25m }, db.Products.OrderBy(p => p.Id).Select(p => p.Price).ToArray());
        }

        [Fact]
        public void AdvertisementsAreStoredWithTheirCheckedDataFiles()
        {
            var good = File("image bytes");
            var bad = File("other bytes");
            var goodGuid = Guid.NewGuid();
            var badGuid = Guid.NewGuid();
            // The second ad claims the good file's hash, but its data file holds other bytes, so
            // it must be rejected.
            backOffice.Answer("api/advertisements", new[] {
                new AdvertisementDTO { Id = 1, Title = "Image", MimeType = "image/png", DataFileGuid = goodGuid, MD5Hash = good.Md5 },
                new AdvertisementDTO { Id = 2, Title = "Video", MimeType = "video/mp4", DataFileGuid = badGuid, MD5Hash = good.Md5 } });
            backOffice.Answer($"api/datafiles/{goodGuid}", new DataFileDTO { DataFileGuid = goodGuid, Data = good.Data, MD5Hash = good.Md5 });
            backOffice.Answer($"api/datafiles/{badGuid}", new DataFileDTO { DataFileGuid = badGuid, Data = bad.Data, MD5Hash = good.Md5 });
            int updates = 0;
            middleware.AdvertisementUpdate += (s, e) => updates++;
            // Two runs must give one AdvertisementUpdate and a single fetch of the good data file,
            // because the second run finds it already stored.
            middleware.UpdateAdvertisements();
            middleware.UpdateAdvertisements();
            Assert.Equal(1, updates);
            Assert.NotEqual(default, middleware.LastAdvertisementUpdate);
            WaitFor(() => backOffice.Requests.Count(r => r == "GET /api/advertisements") == 2);
            Assert.Single(backOffice.Requests, r => r == $"GET /api/datafiles/{goodGuid}");
            using var db = new SS.EFDBContext();
            var ad = Assert.Single(db.Advertisements);
            // image/png gives the Image type; only the ad whose data matched its hash is kept.
            Assert.Equal((SS.AdvertisementTypes.Image, goodGuid.ToString()), (ad.AdvertisementType, ad.DataFileGuid));
            Assert.Equal(good.Data, Assert.Single(db.DataFiles).Data);
        }

        [Fact]
        public void PlanogramSlotsFollowTheImport()
        {
            using (var db = new V.EFDBContext())
            {
                // Slot 9 is not in the import and should be removed; slot 1 is updated to COLA
                // with par 8, and slot 2 is added.
                db.PlanogramSlots.AddRange(new V.PlanogramSlot { SlotNum = 1, Par = 5 }, new V.PlanogramSlot { SlotNum = 9, Par = 5 });
                db.SaveChanges();
            }
            backOffice.Answer("api/planogram", new PlanogramDTO { Slots = new List<PlanogramSlotDTO> { new PlanogramSlotDTO { SlotNum = 1, ProductCode = "COLA", Par = 8 }, new PlanogramSlotDTO { SlotNum = 2, ProductCode = "TEA", Par = 4 } } });
            middleware.UpdatePlanograms();
            using (var db = new V.EFDBContext())
                Assert.Equal(new[] { (1, "COLA", 8), (2, "TEA", 4) }, db.PlanogramSlots.OrderBy(s => s.SlotNum).AsEnumerable().Select(s => (s.SlotNum, s.ProductCode, s.Par)));
        }

        [Fact]
        public void UnpostedSalesCollectionsAndMessagesArePostedOnceAndMarked()
        {
            using (var db = new V.EFDBContext())
            {
                // T1 has no ProcessedDate and must be posted; T0 is already processed and must not
                // be.
                db.Sales.Add(new V.Sale { TransactionId = "T1", GrandTotal = 1.75m, SaleItems = { new V.SaleItem { ProductCode = "COLA", Quantity = 1, Price = 1.75m } } });
                db.Sales.Add(new V.Sale { TransactionId = "T0", ProcessedDate = DateTime.Now });
                db.Collections.Add(new V.Collection { CollectionDate = new DateTime(2026, 12, 1), Denomination = 1m, Quantity = 4 });
                db.Messages.Add(new V.Message { Subject = "Door open" });
                db.SaveChanges();
            }
            // The test waits only five seconds, so it expects the first run well before the
            // ten-minute interval.
            middleware.RunSales(TimeSpan.FromMinutes(10));
            WaitFor(() => middleware.LastSalePosted != default);
            // One post holding a list with only T1 and its item.
            var sale = Assert.Single(backOffice.Posted<List<SaleDTO>>("api/sales").Single());
            Assert.Equal(("T1", "COLA"), (sale.TransactionId, sale.SaleItems.Single().ProductCode));

            // Called twice, yet only one post is stored, because the first call marks the
            // collection processed; LastCollection takes the collection's date.
            middleware.PostCollection();
            middleware.PostCollection();
            Assert.Equal(4, backOffice.Posted<List<CollectionDTO>>("api/collections").Single().Single().Quantity);
            Assert.Equal(new DateTime(2026, 12, 1), middleware.LastCollection);

            middleware.PostMessages();
            middleware.PostMessages();
            Assert.Equal("Door open", backOffice.Posted<List<MessageDTO>>("api/messages").Single().Single().Subject);
            using var check = new V.EFDBContext();
            // Every sale, collection and message ends up with a ProcessedDate, T0 included.
            Assert.DoesNotContain(check.Sales, s => s.ProcessedDate == null);
            Assert.DoesNotContain(check.Collections, c => c.ProcessedDate == null);
            Assert.DoesNotContain(check.Messages, m => m.ProcessedDate == null);
        }

        [Fact]
        public void WeatherAndLocationAndBadgesComeFromTheBackOffice()
        {
            backOffice.Answer("api/location", "\"Spring field\"");
            backOffice.Answer("api/weather", new WeatherDTO { Icon = "sunny", Temperature = 72 });
            backOffice.Answer("api/badges", new[] { new BadgeDTO { BadgeNum = "B1", VendLimit = 3 } });
            // Both timed tasks are expected to run promptly once started; the badges end up in the
            // vending database with their vend limits.
            middleware.RunUpdateWeather(TimeSpan.FromMinutes(10));
            middleware.RunUpdateBadges(TimeSpan.FromMinutes(10));
            WaitFor(() => middleware.Weather != null);
            Assert.Equal(("Spring field", 72), (middleware.Location, middleware.Weather.Temperature));
            WaitFor(() => backOffice.Requests.Contains("GET /api/weather?location=Spring%20field"));
            WaitFor(() => { using var db = new V.EFDBContext(); return db.Badges.Find("B1")?.VendLimit == 3; });
        }
    }
}
