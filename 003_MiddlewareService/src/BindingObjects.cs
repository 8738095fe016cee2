/*
 * Declares plain data classes that hold only auto-implemented properties and no logic, so each is
 * a set of values that callers fill and read. Several nest: MessageDTO carries DataFileDTO
 * attachments and a SaleDTO, SaleDTO holds a list of SaleItemDTO, PlanogramDTO holds
 * PlanogramSlotDTO entries and DisplayogramDTO an array of DisplayogramSelectionDTO. Unset
 * strings, arrays and lists stay null, and unset bools and numbers are false and zero.
 */
using System;
using System.Collections.Generic;

namespace MiddlewareService
{
    /// <summary>
    /// Describes a data file by DataFileGuid, MimeType, MD5Hash and Filename without carrying its
    /// bytes; DataFileDTO shares those fields and adds Data.
    /// </summary>
    public class AdvertisementDTO
    {
        public int Id { get; set; }
        public int PlacementType { get; set; }
        public string? PlacementTypeName { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// Both dates are nullable, so a missing bound stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// The explicit false initializers equal the bool default, so removing them would not
        /// change behaviour.
        /// </summary>
        public bool ScreenSaver { get; set; } = false;
        public bool HomeScreen { get; set; } = false;
        public bool FullScreen { get; set; } = false;
        public bool ShowTitle { get; set; } = false;
        /// <summary>
        /// LastUpdated is not nullable and reads as DateTime.MinValue when never set.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        public Guid DataFileGuid { get; set; }
        public string? MimeType { get; set; }
        /// <summary>
        /// EncryptionTools.GetMd5Hash returns lowercase hex for strings and uppercase hex for byte
        /// arrays, so any comparison against this value must allow for letter case.
        /// </summary>
        public string? MD5Hash { get; set; }
        public string? Filename { get; set; }
        public string? ProductId { get; set; }

    }

    public class BadgeDTO
    {
        public string? BadgeNum { get; set; }
        /// <summary>
        /// The explicit 0 equals the int default.
        /// </summary>
        public int VendLimit { get; set; } = 0;
    }

    public class CollectionDTO
    {
        public DateTime CollectionDate { get; set; }
        public decimal Denomination { get; set; }
        public int Quantity { get; set; } = 0;
        /// <summary>
        /// Nullable, so an unset value stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? ProcessedDate { get; set; }

    }

    public class DataFileDTO
    {
        public string? Filename { get; set; }
        public Guid DataFileGuid { get; set; }
        /// <summary>
        /// Stays null when unset, and GetMd5Hash(byte[]) throws on a null array, so check this
        /// before hashing.
        /// </summary>
        public byte[]? Data { get; set; }
        public string? MimeType { get; set; }
        public string? MD5Hash { get; set; }
    }
    public class DisplayogramDTO
    {
        public string? Days { get; set; }
        public bool Default { get; set; }
        /// <summary>
        /// StartTime and EndTime are full DateTime values, not TimeSpan or time-only values.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public DisplayogramSelectionDTO[]? Selections { get; set; }
    }

    public class DisplayogramSelectionDTO
    {
        public string? AlternateName { get; set; }
        public string? ProductCode { get; set; }
        public int Row { get; set; }
        public int Position { get; set; }
    }

    public class MessageDTO
    {
        public int MessageType {  get; set; } 
        public DateTime MessageTime { get; set; }
        public string? Receipient { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
        /// <summary>
        /// Attachments reuse DataFileDTO, so each one can carry its bytes, MIME type and hash.
        /// </summary>
        public DataFileDTO[]? Attachments { get; set; }
        public SaleDTO? Sale { get; set; }
        /// <summary>
        /// Unlike the nullable ProcessedDate on SaleDTO and CollectionDTO, this one is non-nullable
        /// and reads as DateTime.MinValue when unset.
        /// </summary>
        public DateTime ProcessedDate { get; set; }
    }

    public class MetadataDTO
    {
        /// <summary>
        /// With default System.Text.Json or Newtonsoft.Json settings these lowercase names are
        /// serialized exactly as spelled, so renaming a property changes the field name on the
        /// wire.
        /// </summary>
        public string? teamViewerId { get; set; }
        public string? version { get; set; }
        public string? version2 { get; set; }
        public string? version3 { get; set; }
        public string? version4 { get; set; }
        public string? version5 { get; set; }
        public string? version6 { get; set; }

        public string? macAddress { get; set; }
        public string? tag { get; set; }
        public string? temperatures { get; set; }
        
        public string? modemIdentifier { get; set; }
        public string? simiccid { get; set; }
    }

    public class PlanogramDTO
    {
        public DateTime Created { get; set; }
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public List<PlanogramSlotDTO> Slots { get; set; }
    }

    public class PlanogramSlotDTO
    {
        /// <summary>
        /// The slot carries both a numeric ProductId and a string ProductCode, and nothing here
        /// ties the two together.
        /// </summary>
        public int ProductId { get; set; }
        public string? ProductCode { get; set; }
        public int SlotNum { get; set; }
        public int Par { get; set; }
    }

    public class ProductBarcodeDTO
    {
        public string? Barcode { get; set; }
    }

    public class ProductDTO
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string?  Selection { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Tax fields come in four numbered groups of ID, name, amount and rate; SaleItemDTO
        /// repeats the same four groups without the names.
        /// </summary>
        public string? TaxID1 { get; set; }
        public string? TaxName1 { get; set; }
        public decimal Tax1 { get; set; }
        public decimal TaxRate1 { get; set; }
        public string? TaxID2 { get; set; }
        public string? TaxName2 { get; set; }
        public decimal Tax2 { get; set; }
        public decimal TaxRate2 { get; set; }
        public string? TaxID3 { get; set; }
        public string? TaxName3 { get; set; }
        public decimal Tax3 { get; set; }
        public decimal TaxRate3 { get; set; }
        public string? TaxID4 { get; set; }
        public string? TaxName4 { get; set; }
        public decimal Tax4 { get; set; }
        public decimal TaxRate4 { get; set; }
        public decimal Deposit { get; set; }
        public decimal Fee { get; set; }
        public decimal Discount { get; set; }
        public int CatalogID { get; set; }
        public string? Area { get; set; }
        public string? CategoryCode { get; set; }
        public string? Category { get; set; }
        public string? HotButton { get; set; }
        /// <summary>
        /// Holds plain barcode strings; ProductBarcodeDTO wraps a single barcode separately.
        /// </summary>
        public virtual string[]?  Barcodes { get; set; }
    }

    public class ProductImageDTO
    {
        public byte[]? Data { get; set; }
        /// <summary>
        /// A string here, whereas AdvertisementDTO and DataFileDTO use Guid, so moving values
        /// between them needs Guid parsing or formatting.
        /// </summary>
        public string? DataFileGuid { get; set; }
        public int ProductId { get; set; }
        public string? ProductCode { get; set; }
        public string? ImageType {  get; set; }
        public string? MimeType { get; set; }
        public DateTime LastUpdated { get; set; }
        public string? MD5Hash { get; set; }
        public string? FileName { get; set; }
    }



    public class ProvisionRequestDTO
    {
        /// <summary>
        /// Lowercase names like MetadataDTO, so serialized field names match them as written.
        /// </summary>
        public int equipmentTypeId { get; set; }
        public string? tag { get; set; }
        public string? teamViewerId { get; set; }
    }

    public class ProvisionResponseDTO
    {
        public string? activationCode { get; set; }
        public string? apiKey { get; set; }
        public string? name { get; set; }
    }

    public class ReloadDTO
    {
        public string? TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal ReloadAmount { get; set; }
        public int PaymentTypeId { get; set; }
        public string? PaymentTransactionId { get; set; }

    }

    public class SaleDTO
    {
        public string? TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountTax { get; set; }
        public decimal Fee { get; set; }
        public decimal FeeTax { get; set; }
        /// <summary>
        /// GrandTotal is stored, not derived; nothing in this class sums SaleItems, Discount or Fee
        /// into it.
        /// </summary>
        public decimal GrandTotal { get; set; }
        public string? BadgeNum { get; set; }
        public bool TieredPricing { get; set; }
        public int PaymentTypeId { get; set; }

        public DateTime? ProcessedDate { get; set; }

        /// <summary>
        /// Nullable, so a sale without items may carry null instead of an empty list.
        /// </summary>
        public virtual List<SaleItemDTO>? SaleItems { get; set; }
     }

    public class SaleItemDTO
    {
        public string? ProductCode { get; set; }
        public string? ProductName { get; set; }
        /// <summary>
        /// Quantity and Price are separate values, and nothing here multiplies them.
        /// </summary>
        public int  Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Tax1 { get; set; }
        public decimal TaxRate1 { get; set; }
        public string? TaxID1 { get; set; }
        public decimal Tax2 { get; set; }
        public decimal TaxRate2 { get; set; }
        public string? TaxID2 { get; set; }
        public decimal Tax3 { get; set; }
        public decimal TaxRate3 { get; set; }
        public string? TaxID3 { get; set; }
        public decimal Tax4 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string? TaxID4 { get; set; }
        public decimal Fee { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }

        public string? ScannedBarcode { get; set; }
    }

    public class WeatherDTO
    {
        public string? Icon { get; set; }
        /// <summary>
        /// An int, so only whole-number temperatures are held.
        /// </summary>
        public int Temperature { get; set; }
    }
}
