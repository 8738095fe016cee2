/*
 * One product in a sale: its name, its count, and its price kept as text.
 */
namespace UDPMessagesHub
{
    public class ProductData
    {
        public int Count { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
    }
}
