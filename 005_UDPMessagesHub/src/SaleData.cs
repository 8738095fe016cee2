/*
 * Describes a sale as its list of products, whether it was canceled, and when it was processed;
 * the constructor starts Products as an empty list, not null.
 */
using System;
using System.Collections.Generic;

namespace UDPMessagesHub
{
    public class SaleData
    {
        public bool Canceled { get; set; }
        public List<ProductData> Products { get; set; }
        public DateTime Processed { get; set; }

        /// <summary>
        /// Default constructor initializes the Products object
        /// </summary>
        public SaleData()
        {
            Products = new List<ProductData>();
        }
    }
}
