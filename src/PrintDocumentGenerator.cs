/*
 * Builds printable receipt and bill documents as an XML markup tree for one transaction and order.
 * Store details come from RestaurantHelpers and the app version from ConfigService. Each public
 * method wraps a "doc" root around a lazily yielded sequence: a centred store header, a title
 * block, table/order/operator pairs, a sales table, totals, and a footer that both documents
 * share. The receipt adds payments and tax tables and a tax-group column in the sales table. The
 * bill leaves these out and takes its grand total from the order instead of the completion data.
 * The class keeps no state of its own, so its methods may be called in any order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.EfstaSk
{
    ///<summary>
    /// Generator for print documents.
    ///</summary>
    internal static class PrintDocumentGenerator
    {
        ///<summary>
        /// Generates document for receipt.
        ///</summary>
        [NotNull]
        public static Document GenerateReceiptDocument(
            [NotNull] Transaction tra,
            [NotNull] RootTransactionCompletion trac,
            [NotNull] IOrder order)
        {
            // The XElement constructor walks the yielded sequence at once, so the whole tree is
            // built here. Any exception from a helper, such as an unsupported position type or an
            // unparsable receipt time, is thrown from this call.
            return new Document
            {
                Markup = new XElement("doc", GenerateReceiptDocElements(tra, trac, order))
            };
        }

        /// <summary>
        /// Yields the receipt's top-level elements in print order, with a "line" element between
        /// the sections.
        /// </summary>
        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GenerateReceiptDocElements(
            [NotNull]Transaction tra,
            [NotNull]RootTransactionCompletion trac,
            [NotNull]IOrder order)
        {
            yield return new XElement("center", RestaurantHelpers.GetCompanyName());
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddress);
            // When LegalAddressDetailed is null, both parts become null and the concatenation
            // still prints a line holding a single space.
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode + " " + RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City);
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country);
            yield return new XElement("np");
            yield return new XElement("center", new XElement("f1", "PREDAJ VSTUPENKA"));
            yield return new XElement("center", new XElement("f1", "(NF525)"));
            yield return new XElement("np");

            // order.Tables must hold at least one entry; only the first table number is printed,
            // even when the order spans several.
            yield return new XElement("pair", new XAttribute("left", EfstaSkResources.Table + ":"),
                new XAttribute("right", order.Tables[0].Number));
            yield return new XElement("pair", new XAttribute("left", OrderHelpers.GetFriendlyName(order) + ":"),
                new XAttribute("right", order.Number));
            // A null operator name prints as an empty right-hand value instead of leaving the
            // attribute out.
            yield return new XElement("pair", new XAttribute("left", "Operátor:"),
                new XAttribute("right", tra.SimpleReceipt.OperatorName ?? string.Empty));
            yield return new XElement("line");

            // sales table
            yield return new XElement("table",
                new XElement("columns",
                    new XElement("column"), // description
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")), // qty
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")), // price
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")), // total amount
                    new XElement("column", 
                        new XAttribute("width", 1))), // empty width-filling column
                new XElement("cells",
                    new XElement("ct", "Úžitok"),
                    new XElement("ct", "Množ"),
                    new XElement("ct", "Cena"),
                    new XElement("ct", "Celkom"),
                    new XElement("ct"),
                    new XElement("linecell"),
                    GetSalePositions(tra, false)));

            yield return new XElement("line");

            // totals table
            yield return GetReceiptTotalsTable(tra, trac);
            yield return new XElement("line");

            // payments table
            yield return GetReceiptPaymentsTable(tra);
            yield return new XElement("line");

            // taxes table
            yield return GetTaxesTable(trac);
            yield return new XElement("line");

            // footer
            foreach (var footerItem in GetFooterItems(tra, trac))
                yield return footerItem;
            yield return new XElement("np");
        }

        /// <summary>
        /// Yields sales cells in receipt position order with no row wrapper, so each row must fill
        /// exactly the table's column count: five when skipTaxes is false (receipt) and four when
        /// it is true (bill). For example, a Pos row gives description, quantity, price and amount,
        /// plus the tax group on the receipt; a Lin row spans 3 + 2 = 5 or 3 + 1 = 4 columns.
        /// </summary>
        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GetSalePositions([NotNull]Transaction tra, bool skipTaxes)
        {
            foreach (var sale in tra.SimpleReceipt.Positions)
            {
                switch (sale.Type)
                {
                    case PositionType.Pos:
                        yield return new XElement("ct", sale.Description);
                        // Quantity is shown with a trailing " X", so a quantity of 2 prints as "2
                        // X".
                        yield return new XElement("ct", sale.Quantity + " X");
                        yield return new XElement("ct", sale.Price);
                        yield return new XElement("ct", sale.Amount);
                        if (!skipTaxes)
                        {
                            yield return new XElement("ct", sale.TaxGroup);
                        }
                        break;
                    case PositionType.Mod:
                        // Modifier rows get a leading space to set them off from the item above.
                        // Their quantity cell stays empty, and the price column shows the percent,
                        // for example "10%".
                        yield return new XElement("ct", " " + sale.Description);
                        yield return new XElement("ct");
                        yield return new XElement("ct", sale.Percent + "%");
                        yield return new XElement("ct", sale.Amount);
                        if (!skipTaxes)
                        {
                            // An empty cell keeps the modifier row in line with the tax-group
                            // column of Pos rows.
                            yield return new XElement("ct");
                        }
                        break;
                    case PositionType.Lin:
                        // A Lin row merges the first three columns for its description and gives
                        // its amount the remaining columns, so its width still matches the column
                        // count.
                        yield return new XElement("c",
                            sale.Description,
                            new XAttribute("colspan", 3));
                        yield return new XElement("c",
                            sale.Amount,
                            new XAttribute("colspan", skipTaxes ? 1 : 2));
                        break;
                    default:
                        // Any position type other than Pos, Mod or Lin stops generation of the
                        // whole document.
                        throw new NotSupportedException("Unsupported PositionLine: " + sale.Type + ".");
                }
            }
        }

        [NotNull]
        private static XElement GetReceiptTotalsTable([NotNull]Transaction tra, [NotNull]RootTransactionCompletion trac)
        {
            // Two-column table whose cells come in label/value pairs from GetTotals.
            return new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("align", "right")), // description (with count)
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))), // total amount
                new XElement("cells",
                    GetTotals(tra, trac)));
        }

        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GetTotals([NotNull] Transaction tra, [NotNull] RootTransactionCompletion trac)
        {
            // The grand total comes from the completion data, not from the transaction's
            // positions; a null total prints as an empty cell.
            yield return new XElement("ct", "CELKOM (" + RestaurantHelpers.GetCurrencySymbol() + ")");
            yield return new XElement("ct", trac.TraC.SimpleReceipt.Total ?? "");

            yield return new XElement("ct", string.Format(EfstaSkResources.TotalWithoutTax, RestaurantHelpers.GetCurrencySymbol()));
            // The net total sums every tax entry's excluding-tax amount, each parsed from its
            // money string and formatted back. For example, entries of 8.33 and 4.17 sum to 12.50
            // before formatting.
            yield return new XElement("ct", OrderHelpers.ToMoneyString(trac.TraC.SimpleReceipt.TaxArray.Sum(t => OrderHelpers.FromMoneyStringToDecimal(t.ExcludingTaxAmount))));

            // Adds the amounts of all modifier positions of the transaction, so reductions and
            // surcharges net out against each other.
            var discountSum = tra.SimpleReceipt.Positions.Where(p => p.Type == PositionType.Mod).Sum(p => OrderHelpers.FromMoneyStringToDecimal(p.Amount));
            // A zero or negative sum picks the discount label and a positive one the increase
            // label. For example, modifiers of -1.50 and -0.50 sum to -2.00 and select the
            // discount label.
            var discountTextFormat = discountSum <= 0 ? EfstaSkResources.TotalDiscount : EfstaSkResources.TotalIncrease;
            // A minus sign is added only for a void transaction with a non-zero sum, so a zero sum
            // never carries a sign.
            var sign = tra.SimpleReceipt.VoidTransaction && discountSum != decimal.Zero ? "-" : string.Empty;

            yield return new XElement("ct", string.Format(discountTextFormat, RestaurantHelpers.GetCurrencySymbol()));
            // The absolute value is printed, so the label and not the number shows whether the
            // total went down or up. In the example, -2.00 prints as 2.00, or with a leading minus
            // on a void transaction.
            yield return new XElement("ct", sign + OrderHelpers.ToMoneyString(Math.Abs(discountSum)));
        }

        [NotNull]
        private static XElement GetReceiptPaymentsTable([NotNull]Transaction tra)
        {
            // Left-aligned payment name beside a right-aligned amount, one row per payment; a
            // transaction with no payments gives a table with no cells.
            return new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("align", "left")), // description
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))), // paid
                new XElement("cells",
                    GetPayments(tra)));
        }

        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GetPayments([NotNull] Transaction tra)
        {
            // On a void transaction, every payment amount string gets a leading minus, for example
            // "12.00" becomes "-12.00"; otherwise the amount text is printed as given.
            var sign = tra.SimpleReceipt.VoidTransaction ? "-" : string.Empty;
            foreach (var pay in tra.SimpleReceipt.Payments)
            {
                yield return new XElement("ct", pay.Description);
                yield return new XElement("ct", sign + pay.Amount);
            }
        }

        [NotNull]
        private static XElement GetTaxesTable([NotNull]RootTransactionCompletion trac)
        {
            // Six columns: a first column of width 1 holding the tax group, four right-aligned
            // amount columns and a trailing empty column. The header and each tax row both supply
            // six cells.
            return new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("width", 1)),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                    new XElement("column")),
                new XElement("cells",
                    new XElement("ct"),
                    new XElement("ct", "Ohodnotiť"),
                    new XElement("ct", "Bez dane"),
                    new XElement("ct", "DPH"),
                    new XElement("ct", "Celkom"),
                    new XElement("ct"),
                    new XElement("linecell"),
                    GetTaxes(trac)));
        }

        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GetTaxes([NotNull] RootTransactionCompletion trac)
        {
            // One row per tax entry of the completion data, each ending with an empty cell for the
            // last column.
            foreach (var tax in trac.TraC.SimpleReceipt.TaxArray)
            {
                yield return new XElement("ct", tax.TaxGroup);
                // The rate gets a trailing percent sign, so 20 prints as "20%".
                yield return new XElement("ct", tax.Percent + "%");
                yield return new XElement("ct", tax.ExcludingTaxAmount);
                yield return new XElement("ct", tax.TaxAmount);
                yield return new XElement("ct", tax.IncludingTaxAmount);
                yield return new XElement("ct");
            }
        }

        ///<summary>
        /// Generates document for bill.
        ///</summary>
        [NotNull]
        public static Document GenerateBillDocument(
            [NotNull] Transaction tra,
            [NotNull] RootTransactionCompletion trac,
            [NotNull] IOrder order)
        {
            return new Document
            {
                Markup = new XElement("doc", GenerateBillDocElements(tra, trac, order))
            };
        }

        /// <summary>
        /// Reuses the receipt's header and footer but adds a centred notice between separators
        /// after the order pairs. It calls GetSalePositions with skipTaxes true to match its four
        /// sales columns and has no payments or tax tables.
        /// </summary>
        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GenerateBillDocElements(
            [NotNull] Transaction tra,
            [NotNull] RootTransactionCompletion trac,
            [NotNull] IOrder order)
        {
            yield return new XElement("center", RestaurantHelpers.GetCompanyName());
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddress);
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode + " " + RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City);
            yield return new XElement("center", RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country);
            yield return new XElement("np");
            yield return new XElement("center", new XElement("f1", "Návrh dokumentu"));
            yield return new XElement("center", new XElement("f1", "POZNÁMKA"));
            yield return new XElement("center", new XElement("f1", "(NF525)"));
            yield return new XElement("np");

            // As on the receipt, the order must carry at least one table.
            yield return new XElement("pair", new XAttribute("left", EfstaSkResources.Table + ":"),
                new XAttribute("right", order.Tables[0].Number));
            yield return new XElement("pair", new XAttribute("left", OrderHelpers.GetFriendlyName(order) + ":"),
                new XAttribute("right", order.Number));
            yield return new XElement("pair", new XAttribute("left", "Operátor:"),
                new XAttribute("right", tra.SimpleReceipt.OperatorName ?? string.Empty));
            yield return new XElement("line");
            yield return new XElement("center", "Neplatí na inkaso");
            yield return new XElement("line");

            // sales table
            yield return new XElement("table",
                new XElement("columns",
                    new XElement("column"), // description
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")), // qty
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")), // price
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))), // total amount
                new XElement("cells",
                    new XElement("ct", "Úžitok"),
                    new XElement("ct", "Množ"),
                    new XElement("ct", "Cena"),
                    new XElement("ct", "Celkom"),
                    new XElement("linecell"),
                    GetSalePositions(tra, true)));

            yield return new XElement("line");

            // totals table
            yield return GetBillTotalsTable(order);
            yield return new XElement("line");

            // footer
            foreach (var footerItem in GetFooterItems(tra, trac))
                yield return footerItem;
            yield return new XElement("np");
        }

        /// <summary>
        /// The bill total is the order's ResultSum, formatted through string.Format with the
        /// current culture, so no completion data is read here.
        /// </summary>
        [NotNull]
        private static XElement GetBillTotalsTable([NotNull] IOrder order)
        {
            return new XElement("table",
                new XElement("columns",
                    new XElement("column", new XAttribute("align", "right")), // description (with count)
                    new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))), // total amount
                new XElement("cells",
                    new XElement("ct", "CELKOM (" + RestaurantHelpers.GetCurrencySymbol() + ")"),
                    new XElement("ct", string.Format("{0}", order.ResultSum))));
        }

        /// <summary>
        /// Footer pairs shared by receipt and bill. The time and position count come from the
        /// transaction; the version comes from configuration; the rest comes from the current
        /// restaurant as read at generation time.
        /// </summary>
        [NotNull, ItemNotNull]
        private static IEnumerable<XElement> GetFooterItems([NotNull] Transaction tra, [NotNull] RootTransactionCompletion trac)
        {
            // The receipt time must match the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss) under the
            // invariant culture. Any other shape throws FormatException and aborts the whole
            // document.
            yield return new XElement("pair",
                new XAttribute("left", "Dátum/hodina:"), new XAttribute("right",
                    DateTime
                        .ParseExact(tra.SimpleReceipt.DateTime, "s", CultureInfo.InvariantCulture)
                        .ToCustomString()));
            yield return new XElement("pair", new XAttribute("left", "Verzia:"), new XAttribute("right", ConfigService.Config.LastAppVersion));
            yield return new XElement("pair", new XAttribute("left", "Siretové číslo:"), new XAttribute("right", RestaurantHelpers.CurrentRestaurant.RegistrationNumber));
            yield return new XElement("pair", new XAttribute("left", "Kód NAF:"), new XAttribute("right", RestaurantHelpers.CurrentRestaurant.AccountingReasonCode));
            yield return new XElement("pair", new XAttribute("left", "DPH vo vnútri:"), new XAttribute("right", RestaurantHelpers.CurrentRestaurant.TaxId));
            // Prints the count the transaction reports, not a count taken from its positions list.
            yield return new XElement("pair", new XAttribute("left", EfstaSkResources.PositionLinesCount), new XAttribute("right", tra.SimpleReceipt.PositionsCount));
        }
    }
}
