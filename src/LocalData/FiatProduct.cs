/*
 * A serializable product record holding an id, an amount, a display type and a sort order as
 * auto-properties.
 */
using System;

namespace ParseModule.LocalData
{
    [Serializable]
    public class FiatProduct
    {
        public FiatProduct()
        {
        }

        /// <summary>
        /// Arguments are in a different order from the assignments below; callers must pass
        /// productId first and order last.
        /// </summary>
        public FiatProduct(string productId, int amount, string displayType, int order)
        {
            DisplayType = displayType;
            Amount = amount;
            ProductId = productId;
            Order = order;
        }

        public string ProductId { get; set; }
        public int Amount { get; set; }
        public string DisplayType { get; set; }
        public int Order { get; set; }
    }
}
