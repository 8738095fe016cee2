/*
 * Defines the service contract: four parameterless EventHandler events, read-only timestamps and
 * status, Start and Stop, Run methods that each take a TimeSpan interval, and import methods for
 * products, images, planogram slots and advertisements. Product, image and advertisement imports
 * are overloaded on Venture2020.Database and SecondScreen.Database contexts, while the
 * planogram-slot methods exist only for Venture2020. Because the events carry no payload,
 * subscribers must read the properties to learn what changed.
 */
using MiddlewareService.Model;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiddlewareService
{
    public interface iMiddlewareService
    {
        // Events //
        event EventHandler ProductUpdate;
        event EventHandler AdvertisementUpdate;
        event EventHandler SoftReboot;
        event EventHandler APIConnectionUpdated;

        // Properties //
        DateTime LastProductUpdate { get; }
        DateTime LastSalePosted { get; }
        DateTime LastCollectionPosted { get; }
        DateTime LastCollection { get; }
        DateTime LastLocationUpdate { get; }
        DateTime LastAdvertisementUpdate { get; }
        DateTime LastConfigurationUpdate { get; }

        bool Online { get;  }
        /// <summary>
        /// Exposes an HttpResponseMessage rather than a bool, so callers can read the status code
        /// and headers alongside Online.
        /// </summary>
        HttpResponseMessage APIConnectionState { get; }

        string Location { get; }
        WeatherDTO Weather { get; }

        // Public Methods //
        void Start();

        void Stop();

        void RunHeartbeat(TimeSpan interval);

        void UpdateProducts();

        // Product Methods //
        void AddOrUpdateProduct(Venture2020.Database.EFDBContext db, List<Venture2020.Database.Product> localProducts, ProductDTO importProduct);

        void AddOrUpdateProduct(SecondScreen.Database.EFDBContext db, List<SecondScreen.Database.Product> localProducts, ProductDTO importProduct);

        /// <summary>
        /// fileName is optional and defaults to null.
        /// </summary>
        void AddOrUpdateProductImage(Venture2020.Database.EFDBContext db, ProductImageDTO importProduct, string? fileName = null);

        void AddOrUpdateProductImage(SecondScreen.Database.EFDBContext db, ProductImageDTO importProduct, string? fileName = null);

        void OfflineProductUpdate();

        void UpdatePlanograms();

        // Planogram Methods //
        void AddOrUpdatePlanogramSlot(Venture2020.Database.EFDBContext db, PlanogramSlotDTO importPlanogramSlot, List<Venture2020.Database.PlanogramSlot> currentPOG);

        void RemovePlanogramSlot(Venture2020.Database.EFDBContext db, Venture2020.Database.PlanogramSlot item);

        void RunUpdateProducts(TimeSpan interval);

        void RunSales(TimeSpan interval);

        void PostCollection();

        void RunPostCollections(TimeSpan interval);

        void PostMessages();

        void RunPostMessages(TimeSpan interval);

        void RunUpdateWeather(TimeSpan interval);

        void UpdateAdvertisements();

        /// <summary>
        /// Advertisement imports take the local list and an optional fileName, mirroring the
        /// product-image overloads.
        /// </summary>
        void AddOrUpdateAdvertisement(Venture2020.Database.EFDBContext db, AdvertisementDTO importPromo, List<Venture2020.Database.Advertisement> localPromos, string? fileName = null);

        void AddOrUpdateAdvertisement(SecondScreen.Database.EFDBContext db, AdvertisementDTO importPromo, List<SecondScreen.Database.Advertisement> localPromos, string? fileName = null);

        void RunUpdateAdvertisements(TimeSpan interval);

        void RunUpdateBadges(TimeSpan interval);
    }
}
