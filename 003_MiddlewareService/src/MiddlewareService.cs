/*
 * Pulls products, advertisements, weather and badge limits from the back office into local
 * databases on timers, and pushes unposted sales, collections and messages back; planograms update
 * on demand. Every request goes through Send, which blocks on HttpClient and keeps Online and
 * APIConnectionState current, while Get and Post turn its string answer into a typed value or a
 * success flag. The timed jobs share one cancellation source, so Stop ends them all at once. The
 * store steps set per-kind changed flags, which decide whether ProductUpdate or
 * AdvertisementUpdate is raised after a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using DeviceService;
using Microsoft.EntityFrameworkCore;
using MiddlewareService.Extensions;
using Newtonsoft.Json;
using NLog;
using SecondScreen.Configuration;
using SS = SecondScreen.Database;
using V = Venture2020.Database;

namespace MiddlewareService
{
    /// <summary>
    /// Syncs with the back office over HTTP. Products and advertisements land in the second
    /// screen's database; the Venture-side calls use the vending application's one.
    /// </summary>
    public class MiddlewareService : iMiddlewareService
    {
        // This is a class-wide instance of the NLog
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised after a product store in which at least one product or image was added or
        /// changed.
        /// </summary>
        public event EventHandler ProductUpdate;
        public event EventHandler AdvertisementUpdate;
        public event EventHandler SoftReboot;
        /// <summary>
        /// Raised from Send only when Online flips, not on every request.
        /// </summary>
        public event EventHandler APIConnectionUpdated;

        public DateTime LastProductUpdate { get; private set; }
        public DateTime LastSalePosted { get; private set; }
        public DateTime LastCollectionPosted { get; private set; }
        public DateTime LastCollection { get; private set; }
        public DateTime LastLocationUpdate { get; private set; }
        public DateTime LastAdvertisementUpdate { get; private set; }
        public DateTime LastConfigurationUpdate { get; private set; }
        /// <summary>
        /// True after a success status, false after an error status or an exception.
        /// </summary>
        public bool Online { get; private set; }
        /// <summary>
        /// The last response received; an exception leaves the previous one in place.
        /// </summary>
        public HttpResponseMessage APIConnectionState { get; private set; }
        public string Location { get; private set; }
        public WeatherDTO Weather { get; private set; }

        /// <summary>
        /// The CSV file OfflineProductUpdate reads, beside the program, with a header row of
        /// ProductDTO's names.
        /// </summary>
        private readonly string offlineProductFile = Path.Combine(AppContext.BaseDirectory, "products.csv");

        /// <summary>
        /// Used by the heartbeat for the device details.
        /// </summary>
        private readonly iDeviceService deviceService;
        private readonly HttpClient http;
        /// <summary>
        /// Shared by every task started through Repeat and replaced only once cancelled, so Stop
        /// ends them together and a later Start gets a fresh source.
        /// </summary>
        private CancellationTokenSource cts;
        // Products and advertisements sync on separate threads, so each has its own flag.
        private bool productsChanged;
        private bool advertisementsChanged;

        /// <summary>
        /// The second screen's middleware: the back office is at its BackOfficeUrl setting.
        /// </summary>
        public MiddlewareService(iDeviceService deviceService, SecondScreenConfiguration configuration)
        {
            this.deviceService = deviceService;
            // BackOfficeUrl must be an absolute URI or the Uri constructor throws. Request paths
            // such as api/products are relative and resolve against it, and a base with a path
            // keeps that path only when it ends with a slash. A call taking over 30 seconds fails
            // and counts as offline.
            http = new HttpClient { BaseAddress = new Uri(configuration.BackOfficeUrl), Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Starts the second screen's periodic tasks: heartbeat, products, advertisements and weather.
        /// </summary>
        public void Start()
        {
            // Sales, collections, messages and badges are not started here; their Run methods must
            // be called separately.
            RunHeartbeat(TimeSpan.FromMinutes(5));
            RunUpdateProducts(TimeSpan.FromMinutes(15));
            RunUpdateAdvertisements(TimeSpan.FromMinutes(15));
            RunUpdateWeather(TimeSpan.FromMinutes(30));
        }

        /// <summary>
        /// Ends every periodic task.
        /// </summary>
        public void Stop()
        {
            // A task in the middle of its work finishes that run first; its wait then returns at
            // once and the loop ends.
            cts?.Cancel();
        }

        /// <summary>
        /// Runs the work now and then every interval until Stop.
        /// </summary>
        private void Repeat(TimeSpan interval, string name, Action work)
        {
            // This also lets Start run again after Stop, since a cancelled source would end new
            // tasks at once.
            if (cts == null || cts.IsCancellationRequested)
            {
                cts = new CancellationTokenSource();
            }

            var token = cts.Token;

            // Each task waits on its own thread, so the waits take no thread-pool threads.
            Task.Factory.StartNew(() =>
            {
                // The wait starts only after the work ends, so with a 15-minute interval and a
                // 2-minute run, runs start about 17 minutes apart.
                do
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        // Logging and going on keeps one failed run from ending the task.
                        logger.Error(ex, $"An unhandled exception has occurred while attempting to run the {name} task");
                    }
                }
                while (!token.WaitHandle.WaitOne(interval));
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        #region HTTP

        /// <summary>
        /// Sends the request and returns the answer's body, or null when the back office cannot be
        /// reached or does not answer with success. Online and APIConnectionState follow the answer.
        /// </summary>
        private string Send(HttpMethod method, string path, object body = null)
        {
            // Taken before the call so the check below can tell whether Online flipped.
            var wasOnline = Online;
            string answer = null;

            try
            {
                using (var request = new HttpRequestMessage(method, path))
                {
                    if (body != null)
                    {
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    }

                    // Blocks the calling thread until the answer comes or the 30-second timeout
                    // passes.
                    var response = http.SendAsync(request).GetAwaiter().GetResult();
                    APIConnectionState = response;
                    Online = response.IsSuccessStatusCode;

                    // Error bodies are not read, so callers see null just as when there is no
                    // connection.
                    if (response.IsSuccessStatusCode)
                    {
                        answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                    else
                    {
                        logger.Warn($"The back office answered {(int)response.StatusCode} to {method} {path}");
                    }
                }
            }
            catch (Exception ex)
            {
                Online = false;
                logger.Error(ex, $"An unhandled exception has occurred while attempting to {method} {path}");
            }

            // Example: Online starts false, so the first 200 answer fires the event once and a
            // second 200 fires nothing.
            if (wasOnline != Online)
            {
                APIConnectionUpdated?.Invoke(this, EventArgs.Empty);
            }

            return answer;
        }

        /// <summary>
        /// The answer to a GET, or the type's default when there is none.
        /// </summary>
        private T Get<T>(string path)
        {
            // A body holding the JSON literal null also gives null; a body that does not parse
            // throws to the caller.
            var answer = Send(HttpMethod.Get, path);

            if (answer == null)
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(answer);
        }

        /// <summary>
        /// True when the back office took the posted body.
        /// </summary>
        private bool Post(string path, object body)
        {
            // An empty success body is an empty string, not null, so it still counts as taken.
            return Send(HttpMethod.Post, path, body) != null;
        }

        #endregion

        /// <summary>
        /// Posts the device's details every interval.
        /// </summary>
        public void RunHeartbeat(TimeSpan interval)
        {
            Repeat(interval, "Heartbeat", () =>
            {
                // The answer is ignored; a failed heartbeat shows only in Online. version is null
                // when the assembly has no version.
                Post("api/heartbeat", new MetadataDTO
                {
                    teamViewerId = deviceService.GetTeamViewerId(),
                    version = typeof(MiddlewareService).Assembly.GetName().Version?.ToString(),
                    version2 = deviceService.GetRuntimeVersion(),
                    macAddress = deviceService.GetMacAddress()
                });
            });
        }

        #region Products

        public void RunUpdateProducts(TimeSpan interval)
        {
            Repeat(interval, "Products", UpdateProducts);
        }

        /// <summary>
        /// Stores the back office's products and product images.
        /// </summary>
        public void UpdateProducts()
        {
            // A failed products request leaves the database alone; a failed images request still
            // stores the products, with no images.
            var products = Get<List<ProductDTO>>("api/products");

            if (products == null)
            {
                return;
            }

            StoreProducts(products, Get<List<ProductImageDTO>>("api/productimages") ?? new List<ProductImageDTO>());
        }

        /// <summary>
        /// Stores the products of the offline CSV file.
        /// </summary>
        public void OfflineProductUpdate()
        {
            // A missing file throws, and the exception reaches the caller.
            using (var reader = new StreamReader(offlineProductFile))
            {
                // With these handlers set to null, headers are not validated and missing cells do
                // not throw, so absent columns leave their properties at the default.
                using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { HeaderValidated = null, MissingFieldFound = null }))
                {
                    csv.Context.RegisterClassMap<ProductCsvMap>();
                    StoreProducts(csv.GetRecords<ProductDTO>().ToList(), new List<ProductImageDTO>());
                }
            }
        }

        /// <summary>
        /// ProductDTO's columns, without the barcode list, which a CSV cell cannot hold.
        /// </summary>
        private sealed class ProductCsvMap : ClassMap<ProductDTO>
        {
            public ProductCsvMap()
            {
                AutoMap(CultureInfo.InvariantCulture);
                Map(m => m.Barcodes).Ignore();
            }
        }

        /// <summary>
        /// Adds or updates the products and their images in the second screen's database, and
        /// raises ProductUpdate when anything changed.
        /// </summary>
        private void StoreProducts(List<ProductDTO> products, List<ProductImageDTO> images)
        {
            // Reset before each store; the AddOrUpdate steps set it when something differs.
            productsChanged = false;

            using (var db = new SS.EFDBContext())
            {
                // Loaded once so products match in memory; new rows join this list, so a repeat
                // within one batch updates that row rather than adding a second.
                var local = db.Products.ToList();
                products.ForEach(p => AddOrUpdateProduct(db, local, p));
                // Products are saved before images, so they stay written when an image step
                // throws.
                db.SaveChanges();
                images.ForEach(i => AddOrUpdateProductImage(db, i));
            }

            LastProductUpdate = DateTime.Now;

            if (productsChanged)
            {
                ProductUpdate?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddOrUpdateProduct(V.EFDBContext db, List<V.Product> localProducts, ProductDTO importProduct)
        {
            // Matches by Id, or by Code when the import has one. Example: a local row with Id 5
            // and Code A1 and an import with Id 9 and Code A1 update the Id 5 row, which keeps Id
            // 5.
            var product = localProducts.FirstOrDefault(p => p.Id == importProduct.Id || (importProduct.Code != null && p.Code == importProduct.Code));

            if (product == null)
            {
                product = new V.Product { Id = importProduct.Id };
                localProducts.Add(product);
                db.Products.Add(product);
            }
            else if (product.Code == importProduct.Code && product.Name == importProduct.Name && product.Selection == importProduct.Selection
                && product.Price == importProduct.Price && product.Category == importProduct.Category)
            {
                // Only these five fields count as a change; when they all match, barcodes and
                // LastUpdated are left as they are.
                return;
            }

            product.Code = importProduct.Code;
            product.Name = importProduct.Name;
            product.Selection = importProduct.Selection;
            product.Price = importProduct.Price;
            product.Category = importProduct.Category;
            // The barcode list is kept as one semicolon-joined string, so A and B become A;B.
            product.Barcodes = importProduct.Barcodes == null ? null : string.Join(";", importProduct.Barcodes);
            product.LastUpdated = DateTime.Now;
            productsChanged = true;
        }

        public void AddOrUpdateProduct(SS.EFDBContext db, List<SS.Product> localProducts, ProductDTO importProduct)
        {
            // Same matching as the vending overload, but only four fields are compared and no
            // category or barcodes are kept.
            var product = localProducts.FirstOrDefault(p => p.Id == importProduct.Id || (importProduct.Code != null && p.Code == importProduct.Code));

            if (product == null)
            {
                product = new SS.Product { Id = importProduct.Id };
                localProducts.Add(product);
                db.Products.Add(product);
            }
            else if (product.Code == importProduct.Code && product.Name == importProduct.Name && product.Selection == importProduct.Selection
                && product.Price == importProduct.Price)
            {
                return;
            }

            product.Code = importProduct.Code;
            product.Name = importProduct.Name;
            product.Selection = importProduct.Selection;
            product.Price = importProduct.Price;
            product.LastUpdated = DateTime.Now;
            productsChanged = true;
        }

        /// <summary>
        /// True when the bytes are there and match the MD5 hash sent with them (when one is sent).
        /// </summary>
        private static bool Matches(byte[] data, string md5Hash)
        {
            // A null or empty hash accepts any bytes, the comparison ignores case, and null data
            // always fails.
            if (data == null || (!string.IsNullOrEmpty(md5Hash) && !string.Equals(data.GetMd5Hash(), md5Hash, StringComparison.OrdinalIgnoreCase)))
            {
                logger.Warn($"A data file does not match its MD5 hash {md5Hash} and is not stored");
                return false;
            }

            return true;
        }

        public void AddOrUpdateProductImage(V.EFDBContext db, ProductImageDTO importProduct, string? fileName = null)
        {
            if (!Matches(importProduct.Data, importProduct.MD5Hash))
            {
                return;
            }

            // One image row per product and image type.
            var image = db.ProductImages.FirstOrDefault(i => i.ProductId == importProduct.ProductId && i.ImageType == importProduct.ImageType);

            if (image == null)
            {
                image = new V.ProductImage { ProductId = importProduct.ProductId, ImageType = importProduct.ImageType };
                db.ProductImages.Add(image);
            }

            // A change is flagged only on a new hash or missing data, though every field is
            // rewritten each time.
            if (image.MD5Hash != importProduct.MD5Hash || image.Data == null)
            {
                productsChanged = true;
            }

            image.ProductCode = importProduct.ProductCode;
            image.DataFileGuid = importProduct.DataFileGuid;
            image.MimeType = importProduct.MimeType;
            image.MD5Hash = importProduct.MD5Hash;
            // A given fileName replaces the import's file name, and after the save the bytes are
            // also written to that path.
            image.FileName = fileName ?? importProduct.FileName;
            image.Data = importProduct.Data;
            image.LastUpdated = importProduct.LastUpdated;
            db.SaveChanges();

            if (fileName != null)
            {
                File.WriteAllBytes(fileName, importProduct.Data);
            }
        }

        public void AddOrUpdateProductImage(SS.EFDBContext db, ProductImageDTO importProduct, string? fileName = null)
        {
            if (!Matches(importProduct.Data, importProduct.MD5Hash))
            {
                return;
            }

            // Without a data file GUID the key is built from the product and image type, so
            // product 12 gives product-12- followed by the image type.
            var id = importProduct.DataFileGuid ?? $"product-{importProduct.ProductId}-{importProduct.ImageType}";
            var file = db.DataFiles.Find(id);

            if (file == null)
            {
                file = new SS.DataFile { Id = id, Created = DateTime.Now };
                db.DataFiles.Add(file);
            }

            if (file.MD5Hash != importProduct.MD5Hash || file.Data == null)
            {
                productsChanged = true;
            }

            file.MD5Hash = importProduct.MD5Hash;
            file.Data = importProduct.Data;

            // When the product row exists it points at this data file through ImageGuid; otherwise
            // the file is stored unlinked.
            var product = db.Products.Find(importProduct.ProductId);

            if (product != null)
            {
                product.ImageGuid = id;
            }

            db.SaveChanges();

            if (fileName != null)
            {
                File.WriteAllBytes(fileName, importProduct.Data);
            }
        }

        #endregion

        #region Advertisements

        public void RunUpdateAdvertisements(TimeSpan interval)
        {
            Repeat(interval, "Advertisements", UpdateAdvertisements);
        }

        /// <summary>
        /// Stores the back office's advertisements and their data files in the second screen's
        /// database, and raises AdvertisementUpdate when anything changed.
        /// </summary>
        public void UpdateAdvertisements()
        {
            var promos = Get<List<AdvertisementDTO>>("api/advertisements");

            // A failed request leaves the flag and LastAdvertisementUpdate as they were.
            if (promos == null)
            {
                return;
            }

            advertisementsChanged = false;

            // Each advertisement is saved on its own, so ones stored before an exception stay
            // stored.
            using (var db = new SS.EFDBContext())
            {
                var local = db.Advertisements.ToList();
                promos.ForEach(p => AddOrUpdateAdvertisement(db, p, local));
            }

            LastAdvertisementUpdate = DateTime.Now;

            if (advertisementsChanged)
            {
                AdvertisementUpdate?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The advertisement's data file from the back office, or null when it cannot be had or its
        /// bytes do not match the advertisement's MD5 hash.
        /// </summary>
        private DataFileDTO FetchDataFile(AdvertisementDTO importPromo)
        {
            // Called only when the stored copy is missing or its hash differs.
            var file = Get<DataFileDTO>($"api/datafiles/{importPromo.DataFileGuid}");

            if (file == null || !Matches(file.Data, importPromo.MD5Hash))
            {
                return null;
            }

            return file;
        }

        /// <summary>
        /// QR codes by their placement type, videos by their MIME type, images otherwise.
        /// </summary>
        private static SS.AdvertisementTypes TypeOf(AdvertisementDTO promo)
        {
            // Placement is checked first, so a QR code placement with a video MIME type is still a
            // QR code.
            if (string.Equals(promo.PlacementTypeName, "QRCode", StringComparison.OrdinalIgnoreCase))
            {
                return SS.AdvertisementTypes.QRCode;
            }

            if (promo.MimeType != null && promo.MimeType.StartsWith("video", StringComparison.OrdinalIgnoreCase))
            {
                return SS.AdvertisementTypes.Video;
            }

            return SS.AdvertisementTypes.Image;
        }

        public void AddOrUpdateAdvertisement(V.EFDBContext db, AdvertisementDTO importPromo, List<V.Advertisement> localPromos, string? fileName = null)
        {
            // The data file row is keyed by the GUID's string form, which the advertisement also
            // stores as DataFileGuid.
            var guid = importPromo.DataFileGuid.ToString();
            var promo = localPromos.FirstOrDefault(p => p.Id == importPromo.Id);
            var file = db.DataFiles.Find(guid);

            // The file is fetched only when there is no row or the stored hash differs from the
            // advertisement's.
            if (file == null || file.MD5Hash != importPromo.MD5Hash)
            {
                var fetched = FetchDataFile(importPromo);

                // Returning here leaves the advertisement unadded or unchanged until a later run
                // gets its file.
                if (fetched == null)
                {
                    return;
                }

                if (file == null)
                {
                    file = new V.DataFile { Id = guid, Created = DateTime.Now };
                    db.DataFiles.Add(file);
                }

                file.Data = fetched.Data;
                file.MD5Hash = importPromo.MD5Hash;
                file.MimeType = importPromo.MimeType;
                file.Filename = importPromo.Filename;
                advertisementsChanged = true;
            }

            if (promo == null)
            {
                promo = new V.Advertisement { Id = importPromo.Id };
                localPromos.Add(promo);
                db.Advertisements.Add(promo);
                advertisementsChanged = true;
            }

            // A different LastUpdated alone marks a change, even when the other fields are the
            // same.
            advertisementsChanged |= promo.LastUpdated != importPromo.LastUpdated;
            promo.Title = importPromo.Title;
            promo.Description = importPromo.Description;
            promo.StartDate = importPromo.StartDate;
            promo.EndDate = importPromo.EndDate;
            promo.FullScreen = importPromo.FullScreen;
            promo.DataFileGuid = guid;
            promo.MimeType = importPromo.MimeType;
            promo.MD5Hash = importPromo.MD5Hash;
            promo.Filename = importPromo.Filename;
            promo.LastUpdated = importPromo.LastUpdated;
            db.SaveChanges();

            // file.Data holds the stored or just fetched bytes.
            if (fileName != null)
            {
                File.WriteAllBytes(fileName, file.Data);
            }
        }

        public void AddOrUpdateAdvertisement(SS.EFDBContext db, AdvertisementDTO importPromo, List<SS.Advertisement> localPromos, string? fileName = null)
        {
            var guid = importPromo.DataFileGuid.ToString();
            var promo = localPromos.FirstOrDefault(p => p.Id == importPromo.Id);
            var file = db.DataFiles.Find(guid);

            if (file == null || file.MD5Hash != importPromo.MD5Hash)
            {
                var fetched = FetchDataFile(importPromo);

                if (fetched == null)
                {
                    return;
                }

                if (file == null)
                {
                    // LastAccessed starts at the creation time in the second screen's table.
                    file = new SS.DataFile { Id = guid, Created = DateTime.Now, LastAccessed = DateTime.Now };
                    db.DataFiles.Add(file);
                }

                file.Data = fetched.Data;
                file.MD5Hash = importPromo.MD5Hash;
                advertisementsChanged = true;
            }

            if (promo == null)
            {
                promo = new SS.Advertisement { Id = importPromo.Id };
                localPromos.Add(promo);
                db.Advertisements.Add(promo);
                advertisementsChanged = true;
            }

            advertisementsChanged |= promo.LastUpdated != importPromo.LastUpdated;
            // Only type, file and LastUpdated are stored here; this table has no title, dates or
            // description.
            promo.AdvertisementType = TypeOf(importPromo);
            promo.DataFileGuid = guid;
            promo.LastUpdated = importPromo.LastUpdated;
            db.SaveChanges();

            if (fileName != null)
            {
                File.WriteAllBytes(fileName, file.Data);
            }
        }

        #endregion

        #region Planograms

        /// <summary>
        /// Makes the vending application's planogram slots those of the back office's planogram.
        /// </summary>
        public void UpdatePlanograms()
        {
            var planogram = Get<PlanogramDTO>("api/planogram");

            // A missing answer or slot list changes nothing, but an empty list removes every slot.
            if (planogram?.Slots == null)
            {
                return;
            }

            using (var db = new V.EFDBContext())
            {
                var current = db.PlanogramSlots.ToList();
                // Slots are matched by SlotNum; product, code and par are overwritten each time.
                planogram.Slots.ForEach(s => AddOrUpdatePlanogramSlot(db, s, current));

                // Local slots whose SlotNum the back office no longer lists are deleted.
                foreach (var slot in current.Where(c => !planogram.Slots.Any(s => s.SlotNum == c.SlotNum)).ToList())
                {
                    RemovePlanogramSlot(db, slot);
                }

                // One save, so adds, updates and deletions are written together.
                db.SaveChanges();
            }
        }

        public void AddOrUpdatePlanogramSlot(V.EFDBContext db, PlanogramSlotDTO importPlanogramSlot, List<V.PlanogramSlot> currentPOG)
        {
            var slot = currentPOG.FirstOrDefault(s => s.SlotNum == importPlanogramSlot.SlotNum);

            if (slot == null)
            {
                slot = new V.PlanogramSlot { SlotNum = importPlanogramSlot.SlotNum };
                currentPOG.Add(slot);
                db.PlanogramSlots.Add(slot);
            }

            slot.ProductId = importPlanogramSlot.ProductId;
            slot.ProductCode = importPlanogramSlot.ProductCode;
            slot.Par = importPlanogramSlot.Par;
        }

        public void RemovePlanogramSlot(V.EFDBContext db, V.PlanogramSlot item)
        {
            db.PlanogramSlots.Remove(item);
        }

        #endregion

        #region Sales, collections, messages

        /// <summary>
        /// Posts the unposted sales every interval and marks them posted.
        /// </summary>
        public void RunSales(TimeSpan interval)
        {
            Repeat(interval, "Sales", () =>
            {
                using (var db = new V.EFDBContext())
                {
                    // Unposted means no ProcessedDate; each sale's items are loaded with it for
                    // the posted copy.
                    var sales = db.Sales.Include(s => s.SaleItems).Where(s => s.ProcessedDate == null).ToList();

                    if (!sales.Any())
                    {
                        // Ends this run only; the loop still waits and runs again.
                        return;
                    }

                    var posted = sales.Select(s => new SaleDTO
                    {
                        TransactionId = s.TransactionId,
                        TransactionDate = s.TransactionDate,
                        GrandTotal = s.GrandTotal,
                        BadgeNum = s.BadgeNum,
                        PaymentTypeId = s.PaymentTypeId,
                        SaleItems = s.SaleItems.Select(i => new SaleItemDTO { ProductCode = i.ProductCode, ProductName = i.ProductName, Quantity = i.Quantity, Price = i.Price }).ToList()
                    }).ToList();

                    // The whole batch goes in one request, so a failure leaves every sale unposted
                    // and all are sent again next run.
                    if (Post("api/sales", posted))
                    {
                        sales.ForEach(s => s.ProcessedDate = DateTime.Now);
                        db.SaveChanges();
                        LastSalePosted = DateTime.Now;
                    }
                }
            });
        }

        public void PostCollection()
        {
            using (var db = new V.EFDBContext())
            {
                var collections = db.Collections.Where(c => c.ProcessedDate == null).ToList();

                if (!collections.Any())
                {
                    return;
                }

                var posted = collections.Select(c => new CollectionDTO { CollectionDate = c.CollectionDate, Denomination = c.Denomination, Quantity = c.Quantity }).ToList();

                // As with sales, a failed post leaves the whole batch to be sent again.
                if (Post("api/collections", posted))
                {
                    collections.ForEach(c => c.ProcessedDate = DateTime.Now);
                    db.SaveChanges();
                    LastCollectionPosted = DateTime.Now;
                    // The newest CollectionDate of this batch: two collections on different days
                    // give the later day.
                    LastCollection = collections.Max(c => c.CollectionDate);
                }
            }
        }

        public void RunPostCollections(TimeSpan interval)
        {
            Repeat(interval, "Collections", PostCollection);
        }

        public void PostMessages()
        {
            using (var db = new V.EFDBContext())
            {
                var messages = db.Messages.Where(m => m.ProcessedDate == null).ToList();

                if (!messages.Any())
                {
                    return;
                }

                var posted = messages.Select(m => new MessageDTO { MessageType = m.MessageType, MessageTime = m.MessageTime, Receipient = m.Receipient, Subject = m.Subject, Body = m.Body }).ToList();

                if (Post("api/messages", posted))
                {
                    messages.ForEach(m => m.ProcessedDate = DateTime.Now);
                    db.SaveChanges();
                }
            }
        }

        public void RunPostMessages(TimeSpan interval)
        {
            Repeat(interval, "Messages", PostMessages);
        }

        #endregion

        /// <summary>
        /// Reads the location and then its weather from the back office every interval.
        /// </summary>
        public void RunUpdateWeather(TimeSpan interval)
        {
            Repeat(interval, "Weather", () =>
            {
                // The body is read as a JSON string; null means no answer or no location, and
                // nothing changes.
                var location = Get<string>("api/location");

                if (location == null)
                {
                    return;
                }

                Location = location;
                LastLocationUpdate = DateTime.Now;
                // The location goes into the query through ToQueryString, and a failed weather
                // request keeps the previous weather.
                Weather = Get<WeatherDTO>("api/weather" + new Dictionary<string, string> { { "location", location } }.ToQueryString()) ?? Weather;
            });
        }

        /// <summary>
        /// Stores the back office's badge vend limits every interval.
        /// </summary>
        public void RunUpdateBadges(TimeSpan interval)
        {
            Repeat(interval, "Badges", () =>
            {
                var badges = Get<List<BadgeDTO>>("api/badges");

                if (badges == null)
                {
                    return;
                }

                using (var db = new V.EFDBContext())
                {
                    // Badges without a number are skipped, since that number is the key Find looks
                    // up.
                    foreach (var badge in badges.Where(b => b.BadgeNum != null))
                    {
                        var local = db.Badges.Find(badge.BadgeNum);

                        if (local == null)
                        {
                            local = new V.Badge { BadgeNum = badge.BadgeNum };
                            db.Badges.Add(local);
                        }

                        // Only the vend limit is set; badges absent from the answer keep their
                        // stored rows.
                        local.VendLimit = badge.VendLimit;
                    }

                    db.SaveChanges();
                }
            });
        }
    }
}
