// Stand-in for the vending application's database (Venture2020.Database), which is not in this
// repository: the tables and columns the parts read or write, on SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace Venture2020.Database
{
    public class EFDBContext : DbContext
    {
        /// <summary>
        /// The SQLite file; beside the program unless set.
        /// </summary>
        public static string DbPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Venture2020.db");

        /// <summary>
        /// The vending application creates its schema; this stand-in does it on first use.
        /// </summary>
        public EFDBContext()
        {
            lock (typeof(EFDBContext))
                Database.EnsureCreated();
        }

        public DbSet<Setting> Settings { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<ProductImage> ProductImages { get; set; }
        public DbSet<PlanogramSlot> PlanogramSlots { get; set; }
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }
        public DbSet<Collection> Collections { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<Badge> Badges { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite($"Data Source={DbPath}");
    }

    public class Setting
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Product
    {
        [System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Selection { get; set; }
        public decimal Price { get; set; }
        public string Category { get; set; }
        public string Barcodes { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class ProductImage
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public string DataFileGuid { get; set; }
        public string ImageType { get; set; }
        public string MimeType { get; set; }
        public string MD5Hash { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class PlanogramSlot
    {
        public int Id { get; set; }
        public int SlotNum { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public int Par { get; set; }
    }

    public class Advertisement
    {
        [System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool FullScreen { get; set; }
        public string DataFileGuid { get; set; }
        public string MimeType { get; set; }
        public string MD5Hash { get; set; }
        public string Filename { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class DataFile
    {
        public string Id { get; set; }
        public string Filename { get; set; }
        public string MimeType { get; set; }
        public string MD5Hash { get; set; }
        public byte[] Data { get; set; }
        public DateTime Created { get; set; }
    }

    public class Sale
    {
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal GrandTotal { get; set; }
        public string BadgeNum { get; set; }
        public int PaymentTypeId { get; set; }
        public DateTime? ProcessedDate { get; set; }
        public List<SaleItem> SaleItems { get; set; } = new List<SaleItem>();
    }

    public class SaleItem
    {
        public int Id { get; set; }
        public int SaleId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
    }

    public class Collection
    {
        public int Id { get; set; }
        public DateTime CollectionDate { get; set; }
        public decimal Denomination { get; set; }
        public int Quantity { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }

    public class Message
    {
        public int Id { get; set; }
        public int MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Receipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }

    public class Badge
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string BadgeNum { get; set; }
        public int VendLimit { get; set; }
    }
}
