/*
 * Carries one promotion: its advertisement type, an optional identifier and its raw content bytes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SecondScreen.Database;

namespace SecondScreen.Models
{
    public class PromotionData
    {
        public AdvertisementTypes PromotionType { get; set; }
        public string? ID { get; set; }
        public byte[]? Data { get; set; }
    }
}
