using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    /// A back office on loopback that the test controls: answers by path, records every request.
    /// </summary>
    public sealed class FakeBackOffice : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public ConcurrentDictionary<string, object> Answers = new ConcurrentDictionary<string, object>();
        public ConcurrentQueue<(string Method, string PathAndQuery, string Body)> Requests = new ConcurrentQueue<(string, string, string)>();
        public string Url { get; }

        public FakeBackOffice()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.Url.PathAndQuery, body));
                    var path = context.Request.Url.AbsolutePath.Trim('/');
                    if (context.Request.HttpMethod == "POST")
                        Answers.TryAdd(path, "{}");
                    if (Answers.TryGetValue(path, out var answer))
                    {
                        var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public IEnumerable<T> Posted<T>(string path) =>
            Requests.Where(r => r.Method == "POST" && r.PathAndQuery == "/" + path).Select(r => JsonConvert.DeserializeObject<T>(r.Body));

        public void Dispose() => listener.Close();
    }

    [Collection("SecondScreenDb")]
    public class MiddlewareTests : IDisposable
    {
        readonly FakeBackOffice backOffice = new FakeBackOffice();
        readonly DeviceService.DeviceService device = new DeviceService.DeviceService();
        readonly MiddlewareService.MiddlewareService middleware;

        public MiddlewareTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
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
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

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
            backOffice.Answers["api/location"] = "\"Springfield\"";
            middleware.Start();
            WaitFor(() => backOffice.Requests.Any(r => r.PathAndQuery == "/api/heartbeat"));
            WaitFor(() => backOffice.Requests.Any(r => r.PathAndQuery == "/api/products")
                && backOffice.Requests.Any(r => r.PathAndQuery == "/api/advertisements")
                && backOffice.Requests.Any(r => r.PathAndQuery.StartsWith("/api/weather")));
            Assert.DoesNotContain(backOffice.Requests, r => r.PathAndQuery == "/api/sales" || r.PathAndQuery == "/api/badges");
            Assert.NotNull(middleware.APIConnectionState);
            Assert.True(updates >= 1);
            middleware.Stop();
            Thread.Sleep(300);
            var count = backOffice.Requests.Count;
            Thread.Sleep(300);
            Assert.Equal(count, backOffice.Requests.Count);
        }

        [Fact]
        public void UnreachableBackOfficeLeavesOnlineFalseAndThrowsNothing()
        {
            var offline = new MiddlewareService.MiddlewareService(device, new SecondScreenConfiguration { BackOfficeUrl = $"http://127.0.0.1:{FakeBackOffice.FreePort()}/" });
            offline.UpdateProducts();
            offline.UpdateAdvertisements();
            Assert.False(offline.Online);
            backOffice.Answers["api/products"] = new ProductDTO[0];
            backOffice.Answers["api/productimages"] = new ProductImageDTO[0];
            middleware.UpdateProducts();
            Assert.True(middleware.Online);
            middleware.UpdatePlanograms();
            Assert.False(middleware.Online);
            Assert.Equal(HttpStatusCode.NotFound, middleware.APIConnectionState.StatusCode);
        }

        [Fact]
        public void HeartbeatPostsTheDeviceDetails()
        {
            middleware.RunHeartbeat(TimeSpan.FromMinutes(10));
            WaitFor(() => backOffice.Posted<MetadataDTO>("api/heartbeat").Any());
            var metadata = backOffice.Posted<MetadataDTO>("api/heartbeat").First();
            Assert.Equal(device.GetMacAddress(), metadata.macAddress);
            Assert.Equal(device.GetTeamViewerId(), metadata.teamViewerId);
            Assert.Equal(device.GetRuntimeVersion(), metadata.version2);
        }

        [Fact]
        public void ProductsAreAddedOrUpdatedAndImagesStored()
        {
            using (var db = new SS.EFDBContext())
            {
                db.Products.Add(new SS.Product { Id = 1, Code = "COLA", Name = "Cola", Price = 1.50m });
                db.SaveChanges();
            }
            var image = File("png bytes");
            backOffice.Answers["api/products"] = new[] { new ProductDTO { Id = 1, Code = "COLA", Name = "Cola", Price = 1.75m }, new ProductDTO { Id = 2, Code = "WATER", Name = "Water", Price = 1m } };
            backOffice.Answers["api/productimages"] = new[] {
                new ProductImageDTO { ProductId = 2, DataFileGuid = "img-2", ImageType = "main", Data = image.Data, MD5Hash = image.Md5 },
                new ProductImageDTO { ProductId = 1, DataFileGuid = "img-1", ImageType = "main", Data = image.Data, MD5Hash = "0000" } };
            int updates = 0;
            middleware.ProductUpdate += (s, e) => updates++;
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
            using (var vdb = new V.EFDBContext())
                middleware.AddOrUpdateProductImage(vdb, new ProductImageDTO { ProductId = 1, ImageType = "main", Data = image.Data, MD5Hash = image.Md5 }, fileName);
            Assert.Equal(image.Data, System.IO.File.ReadAllBytes(fileName));

            var csv = Path.Combine(Path.GetDirectoryName(V.EFDBContext.DbPath), "products.csv");
            System.IO.File.WriteAllText(csv, "Id,Code,Name,Selection,Price\n1,COLA,Cola,3,2.00\n3,TEA,Tea,4,1.25\n");
            middleware.OfflineProductFile = csv;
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
            backOffice.Answers["api/advertisements"] = new[] {
                new AdvertisementDTO { Id = 1, Title = "Image", MimeType = "image/png", DataFileGuid = goodGuid, MD5Hash = good.Md5 },
                new AdvertisementDTO { Id = 2, Title = "Video", MimeType = "video/mp4", DataFileGuid = badGuid, MD5Hash = good.Md5 } };
            backOffice.Answers[$"api/datafiles/{goodGuid}"] = new DataFileDTO { DataFileGuid = goodGuid, Data = good.Data, MD5Hash = good.Md5 };
            backOffice.Answers[$"api/datafiles/{badGuid}"] = new DataFileDTO { DataFileGuid = badGuid, Data = bad.Data, MD5Hash = good.Md5 };
            int updates = 0;
            middleware.AdvertisementUpdate += (s, e) => updates++;
            middleware.UpdateAdvertisements();
            middleware.UpdateAdvertisements();
            Assert.Equal(1, updates);
            Assert.NotEqual(default, middleware.LastAdvertisementUpdate);
            Assert.Single(backOffice.Requests, r => r.PathAndQuery == $"/api/datafiles/{goodGuid}");
            using var db = new SS.EFDBContext();
            var ad = Assert.Single(db.Advertisements);
            Assert.Equal((SS.AdvertisementTypes.Image, goodGuid.ToString()), (ad.AdvertisementType, ad.DataFileGuid));
            Assert.Equal(good.Data, Assert.Single(db.DataFiles).Data);
        }

        [Fact]
        public void PlanogramSlotsFollowTheImport()
        {
            using (var db = new V.EFDBContext())
            {
                db.PlanogramSlots.AddRange(new V.PlanogramSlot { SlotNum = 1, Par = 5 }, new V.PlanogramSlot { SlotNum = 9, Par = 5 });
                db.SaveChanges();
            }
            backOffice.Answers["api/planogram"] = new PlanogramDTO { Slots = new List<PlanogramSlotDTO> { new PlanogramSlotDTO { SlotNum = 1, ProductCode = "COLA", Par = 8 }, new PlanogramSlotDTO { SlotNum = 2, ProductCode = "TEA", Par = 4 } } };
            middleware.UpdatePlanograms();
            using (var db = new V.EFDBContext())
                Assert.Equal(new[] { (1, "COLA", 8), (2, "TEA", 4) }, db.PlanogramSlots.OrderBy(s => s.SlotNum).AsEnumerable().Select(s => (s.SlotNum, s.ProductCode, s.Par)));
        }

        [Fact]
        public void UnpostedSalesCollectionsAndMessagesArePostedOnceAndMarked()
        {
            using (var db = new V.EFDBContext())
            {
                db.Sales.Add(new V.Sale { TransactionId = "T1", GrandTotal = 1.75m, SaleItems = { new V.SaleItem { ProductCode = "COLA", Quantity = 1, Price = 1.75m } } });
                db.Sales.Add(new V.Sale { TransactionId = "T0", ProcessedDate = DateTime.Now });
                db.Collections.Add(new V.Collection { CollectionDate = new DateTime(2026, 12, 1), Denomination = 1m, Quantity = 4 });
                db.Messages.Add(new V.Message { Subject = "Door open" });
                db.SaveChanges();
            }
            middleware.RunSales(TimeSpan.FromMinutes(10));
            WaitFor(() => middleware.LastSalePosted != default);
            var sale = Assert.Single(backOffice.Posted<List<SaleDTO>>("api/sales").Single());
            Assert.Equal(("T1", "COLA"), (sale.TransactionId, sale.SaleItems.Single().ProductCode));

            middleware.PostCollection();
            middleware.PostCollection();
            Assert.Equal(4, backOffice.Posted<List<CollectionDTO>>("api/collections").Single().Single().Quantity);
            Assert.Equal(new DateTime(2026, 12, 1), middleware.LastCollection);

            middleware.PostMessages();
            middleware.PostMessages();
            Assert.Equal("Door open", backOffice.Posted<List<MessageDTO>>("api/messages").Single().Single().Subject);
            using var check = new V.EFDBContext();
            Assert.DoesNotContain(check.Sales, s => s.ProcessedDate == null);
            Assert.DoesNotContain(check.Collections, c => c.ProcessedDate == null);
            Assert.DoesNotContain(check.Messages, m => m.ProcessedDate == null);
        }

        [Fact]
        public void WeatherAndLocationAndBadgesComeFromTheBackOffice()
        {
            backOffice.Answers["api/location"] = "\"Spring field\"";
            backOffice.Answers["api/weather"] = new WeatherDTO { Icon = "sunny", Temperature = 72 };
            backOffice.Answers["api/badges"] = new[] { new BadgeDTO { BadgeNum = "B1", VendLimit = 3 } };
            middleware.RunUpdateWeather(TimeSpan.FromMinutes(10));
            middleware.RunUpdateBadges(TimeSpan.FromMinutes(10));
            WaitFor(() => middleware.Weather != null);
            Assert.Equal(("Spring field", 72), (middleware.Location, middleware.Weather.Temperature));
            Assert.Contains(backOffice.Requests, r => r.PathAndQuery == "/api/weather?location=Spring%20field");
            WaitFor(() => { using var db = new V.EFDBContext(); return db.Badges.Find("B1")?.VendLimit == 3; });
        }
    }
}
