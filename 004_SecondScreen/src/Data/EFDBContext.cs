/*
 * Entity Framework context for the second screen's SQLite file, with tables for settings,
 * advertisements, data files and products. RunInitializer creates the schema and gives each
 * configuration property a row holding its default as text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SecondScreen.Configuration;

namespace SecondScreen.Database
{
    /// <summary>
    /// The second screen's SQLite database, in a file beside the program.
    /// </summary>
    public class EFDBContext : DbContext
    {
        /// <summary>
        /// Static and settable, and read when each context is configured, so a new path must be set
        /// before contexts are created.
        /// </summary>
        public static string DbPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "SecondScreen.db");

        public DbSet<Setting> Settings { get; set; }
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Product> Products { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite($"Data Source={DbPath}");

        /// <summary>
        /// Creates the schema and seeds every setting that has no row yet with its default.
        /// </summary>
        public void RunInitializer()
        {
            // EnsureCreated makes the tables only when the database does not exist; it does not
            // alter an existing schema.
            Database.EnsureCreated();
            var defaults = new SecondScreenConfiguration();
            foreach (var property in typeof(SecondScreenConfiguration).GetProperties())
            {
                // Only missing names are added, so stored values survive. A null default becomes
                // an empty string, and numbers use invariant formatting, so 2.5 is stored as 2.5
                // in any culture.
                if (Settings.Find(property.Name) == null)
                    Settings.Add(new Setting { Name = property.Name, Value = Convert.ToString(property.GetValue(defaults), CultureInfo.InvariantCulture) });
            }
            SaveChanges();
        }
    }

    public class Setting
    {
        [Key]
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public enum AdvertisementTypes
    {
        Image,
        Video,
        QRCode
    }

    public class Advertisement
    {
        /// <summary>
        /// Ids come from the back office, so SQLite does not generate them.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public AdvertisementTypes AdvertisementType { get; set; }
        public string DataFileGuid { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class DataFile
    {
        /// <summary>
        /// String key: an advertisement's data file GUID, or a product image key built from product
        /// and image type.
        /// </summary>
        public string Id { get; set; }
        public string MD5Hash { get; set; }
        public byte[] Data { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastAccessed { get; set; }
    }

    public class Product
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Selection { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Id of the DataFile row that holds this product's image.
        /// </summary>
        public string ImageGuid { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
