/*
 * Serializable receipt line, either a sale position or a modifier line tied to one by its number,
 * with short JSON keys and every string field left out when null.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    public sealed class PositionLine
    {
        /// <summary>
        /// Written even at its default value, since it tells a sale line from a modifier line.
        /// </summary>
        [JsonProperty("_")]
        public PositionType Type { get; set; }

        /// <summary>
        /// A sale line and its modifier lines share this value; tax lookup matches them through it.
        /// </summary>
        [JsonProperty("PN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PositionNumber { get; set; }

        [JsonProperty("Dsc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>
        /// Money and quantity values are preformatted strings, and refunds parse and negate them in
        /// place.
        /// </summary>
        [JsonProperty("Amt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Amount { get; set; }

        [JsonProperty("Qty", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Quantity { get; set; }

        [JsonProperty("Pri", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Price { get; set; }

        /// <summary>
        /// Set only on modifier lines, as the amount's share of the sale line's cost.
        /// </summary>
        [JsonProperty("Prc", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Percent { get; set; }

        [JsonProperty("TaxG", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TaxGroup { get; set; }

        [JsonProperty("RFN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RefFiscalNumber { get; set; }

        /// <summary>
        /// As an enum this is left out whenever it holds its default member, because Ignore
        /// compares against the type's default value.
        /// </summary>
        [JsonProperty("SK_SellerIdType", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public SellerIdType SellerIdType { get; set; }

        [JsonProperty("SK_SellerId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SellerId { get; set; }

        [JsonProperty("SK_SpecialRegulation", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SpecialRegulation { get; set; }

        [JsonProperty("SK_InvoiceNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string InvoiceNumber { get; set; }

        private void GetSellerTaxData()
        {
            var restaurant = RestaurantHelpers.CurrentRestaurant;

            if (!string.IsNullOrEmpty(restaurant.TaxId) &&
                restaurant.TaxId.StartsWith("SK", StringComparison.InvariantCultureIgnoreCase))
            {
                SellerId = restaurant.TaxId;
                SellerIdType = SellerIdType.IC_DPH;
            }
            else
            {
                if (string.IsNullOrEmpty(restaurant.TaxId)
                    && string.IsNullOrEmpty(restaurant.RegistrationNumber))
                {
                    throw new ArgumentNullException("SellerTaxData", "TaxId and RegistrationNumber not set");
                }

                // An empty TaxId gives way to the registration number.
                SellerId = string.IsNullOrEmpty(restaurant.TaxId) ? restaurant.RegistrationNumber : restaurant.TaxId;
                SellerIdType = SellerIdType.DIC;
            }
        }
    }
}
