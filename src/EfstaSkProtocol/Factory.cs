/*
 * Builds the protocol objects sent to the fiscal service: audit records, the store and terminal
 * configuration, and transactions for shift open and close, payments, X reports, bills, cheques,
 * voids, duplicates and refunds. Most receipt builders share one path: GetBillPrototype turns each
 * sale of the task into numbered position lines through GetPositionLines and GetOrderEntryLines,
 * then totals them, and the public builders add payments, tax rows, a marker or reference fields
 * on top. Tax groups come from the current device's tax-category bindings, while GetTaxArray reads
 * rates from the default tax items. Money and quantities travel as strings, so derived sums parse
 * them back to decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Brarovo.Front.Api.EfstaSk.Resources;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    internal static class Factory
    {
        /// <summary>
        /// The event's description is a composite format string filled from descriptionParams; a
        /// null user leaves both operator fields null.
        /// </summary>
        public static Audit CreateAudit(AuditEvent auditEvent, IUser user, params object[] descriptionParams)
        {
            return new Audit()
            {
                Code = auditEvent.Code,
                Title = auditEvent.Title,
                Dsc = string.Format(auditEvent.Description, descriptionParams),
                DateTime = auditEvent.DateTime,
                OperatorId = user?.Code,
                OperatorName = user?.Name
            };
        }

        /// <summary>
        /// Reads everything from the current restaurant; when the detailed legal address is
        /// missing, country, postcode and city stay null instead of failing.
        /// </summary>
        public static Configuration CreateConfiguration()
        {
            return new Configuration()
            {
                Company = new Company()
                {
                    Name = RestaurantHelpers.GetCompanyName(),
                    Country = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country,
                    TaxId = RestaurantHelpers.CurrentRestaurant.TaxId,
                    CodeNaf = RestaurantHelpers.CurrentRestaurant.AccountingReasonCode
                },
                Store = new Location()
                {
                    TransactionLocation = RestaurantHelpers.TransactionLocation,
                    Address = RestaurantHelpers.CurrentRestaurant.LegalAddress,
                    Postcode = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode,
                    City = RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City,
                    NumberSiret = RestaurantHelpers.CurrentRestaurant.RegistrationNumber,
                },
                Terminal = new Terminal()
                {
                    TransactionTerminal = RestaurantHelpers.TransactionTerminal,
                    SoftwareAndVersion = "TalrodexPOS v. " + ConfigService.Config.LastAppVersion
                }
            };
        }

        /// <summary>
        /// Non-fiscal start-of-shift receipt stamped with the current local time; with no cashier
        /// the operator fields stay null.
        /// </summary>
        public static Transaction CreateCafeSessionOpenedTransaction(IUser cashier)
        {
            return new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    NonFiscal = "Start of Shift",
                    DateTime = DateTimeExtensions.ToSortableString(DateTime.Now),
                    OperatorId = cashier?.Code,
                    OperatorName = cashier?.Name
                }
            };
        }

        /// <summary>
        /// Carries only the signed non-fiscal marker, with no time, operator or amounts.
        /// </summary>
        public static Transaction CreateCafeSessionClosedTransaction()
        {
            return new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    NonFiscalSigned = "Z"
                }
            };
        }

        /// <summary>
        /// A single cash payment of the given amount under the signed payment marker, formatted as
        /// a money string.
        /// </summary>
        public static Transaction CreatePaymentTransaction(decimal paymentAmount)
        {
            return new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    NonFiscalSigned = "Pay",
                    Payments = new List<Payment>()
                    {
                        new Payment()
                        {
                            Description = "Cash",
                            Amount = OrderHelpers.ToMoneyString(paymentAmount)
                        }
                    }
                }

            };
        }

        /// <summary>
        /// Создает транзакцию с данными из заказа
        /// </summary>
        public static Transaction CreateOrderTransaction(ChequeTask chequeTask, IOrder order)
        {
            // Positions, total, header and footer come from the prototype; only the payments are
            // added here.
            var transaction = GetBillPrototype(order, chequeTask);

            // Deleted and voided payments are dropped before change is worked out, so they neither
            // count toward the sum nor appear on the receipt.
            var paymentItems = order.Payments.Where(p => p.Status != PaymentStatus.Deleted && p.Status != PaymentStatus.Voided).ToList();
            // Change is what was paid beyond the order's result sum, e.g. 50.00 paid on a 42.00
            // order gives 8.00; zero or less means no change is deducted.
            var changeSum = paymentItems.Sum(p => p.Sum) - order.ResultSum;

            var paymentWithChange = default(IPaymentItem);
            if (changeSum > 0)
            {
                // Exactly one payment must absorb the change: not a prepayment, of a type that can
                // show change, not processed externally, and at least as large as the change.
                // Single throws when none or more than one qualifies, e.g. one cash item of 50.00
                // works for 8.00 change, two qualifying cash items would throw.
                paymentWithChange = paymentItems.Single(p => !p.IsPrepay
                                                             && p.Type.CanDisplayChange
                                                             && !p.IsProcessedExternally
                                                             && p.Sum >= changeSum);

                Log.Info($"Payment item ({paymentWithChange.Id}) sum after deducting change: {paymentWithChange.Sum} - {changeSum} = {paymentWithChange.Sum - changeSum}");
            }

            // Reference equality singles out that one item, so only it is reduced; in the example
            // cash goes out as 42.00 and every other payment at its full sum.
            transaction.SimpleReceipt.Payments = paymentItems.Select(p => new Payment()
            {
                Description = p.Type.Name,
                Amount = ReferenceEquals(p, paymentWithChange) ? (p.Sum - changeSum).ToMoneyString() : p.Sum.ToMoneyString()
            }).ToList();

            return transaction;
        }

        public static Transaction CreateOrderTransactionVoid(ChequeTask chequeTask, IOrder order, 
            TransactionInfo transactionInfo, string reason)
        {
            // The void repeats the full order transaction, positions and payments included, then
            // points it at the original through the reference fields.
            Transaction transaction = CreateOrderTransaction(chequeTask, order);

            transaction.SimpleReceipt.VoidTransaction = true;
            transaction.SimpleReceipt.RefDateTime = transactionInfo.DateTime;
            transaction.SimpleReceipt.RefTransactionLocation = transactionInfo.TransactionLocation;
            transaction.SimpleReceipt.RefTransactionTerminal = transactionInfo.TransactionTerminal;
            transaction.SimpleReceipt.RefTransactionNumber = transactionInfo.TransactionNumber;
            transaction.SimpleReceipt.RefFiscalNumber = transactionInfo.FiscalNumber;
            // Every position also carries the original fiscal number, not only the receipt itself.
            transaction.SimpleReceipt.Positions.ForEach(p => p.RefFiscalNumber = transactionInfo.FiscalNumber);
            transaction.SimpleReceipt.Reason = reason;

            return transaction;
        }

        private static string GetTaxGroup(IProduct product)
        {
            // The group depends on which cash register this plugin is registered as, so one
            // product can map to different groups on different devices.
            var deviceId = EfstaSkFactory.Register.DeviceId;
            var cashRegInfo = PluginContext.Operations.GetCashRegisterInfoById(deviceId);
            //get fractional tax id from tax categories binding
            var taxInfo = cashRegInfo.TaxCategoryToFiscalRegisterTaxItems.Where(t =>
                t.TaxCategoryId == product.TaxCategory?.Id).SingleOrDefault();
            // No binding for the product's tax category ends here with an exception naming the
            // category; more than one binding makes SingleOrDefault throw first.
            if (taxInfo == default)
            {
                throw new InvalidOperationException(string.Format(
                    EfstaSkResources.UnknownTaxRateFormat, product.TaxCategory));
            }

            return taxInfo.TaxId;
        }

        /// <summary>
        /// Sales are numbered from 1 in task order, and a sale shares its number with its discount
        /// and increase lines, which GetTaxArray relies on to find their group.
        /// </summary>
        private static List<PositionLine> GetPositionLines(BillTask billTask)
        {
            var positions = new List<PositionLine>();

            var lineIndex = 0;
            foreach (var sale in billTask.Sales)
            {
                lineIndex++;

                // The iterator is lazy, but AddRange runs it at once, so product lookups and
                // missing tax bindings throw here and not later.
                var orderEntryLines = GetOrderEntryLines(sale, lineIndex);
                positions.AddRange(orderEntryLines);
            }

            return positions;
        }

        private static IEnumerable<PositionLine> GetOrderEntryLines(ChequeSale sale, int lineIndex)
        {
            var product = PluginContext.Operations.GetProductById(sale.ProductId);
            // Amount is null when either price or quantity is missing; quantity and price each go
            // null only when their own value is.
            yield return new PositionLine()
            {
                Type = PositionType.Pos,
                PositionNumber = lineIndex.ToString(),
                Description = sale.Name,
                Amount = (sale.Price * sale.Amount)?.ToMoneyString(),
                Quantity = sale.Amount?.ToQuantityString(),
                Price = sale.Price?.ToMoneyString(),
                TaxGroup = GetTaxGroup(product)
            };

            var discountSum = sale.DiscountSum ?? 0;
            var increase = sale.IncreaseSum ?? 0;
            // In that missing-value case the cost is zero, and it is this cost that a modifier
            // line's percent is taken against.
            var cost = (sale.Price * sale.Amount) ?? 0;

            // A missing sum counts as zero, and a zero sum adds no line. The increase goes in
            // negated, so it is labelled an increase and sent as a positive amount.
            if (discountSum != 0)
            {
                yield return CreateDiscountLine(lineIndex, discountSum, cost);
            }

            if (increase != 0)
            {
                yield return CreateDiscountLine(lineIndex, -increase, cost);
            }
        }

        /// <summary>
        /// A positive sum is labelled a discount and sent as a negative amount; the percent is
        /// taken against the line's cost, e.g. 1.00 off 10.00 gives -10.00.
        /// </summary>
        private static PositionLine CreateDiscountLine(int lineIndex, decimal discountSum, decimal orderEntryCost)
        {
            // An increase of 0.50, passed in as -0.50, goes out labelled an increase with amount
            // 0.50 and percent 5.00 on a 10.00 cost.
            return new PositionLine()
            {
                Type = PositionType.Mod,
                PositionNumber = lineIndex.ToString(),
                Description = discountSum > 0 ? EfstaSkResources.Discount : EfstaSkResources.Increase,
                Amount = (-discountSum).ToMoneyString(),
                Percent = ((-discountSum / orderEntryCost) * 100).ToMoneyString()
            };
        }

        /// <summary>
        /// Создает транзакцию с данными счета без оплат
        /// </summary>
        private static Transaction GetBillPrototype(IOrder order,
            BillTask billTask)
        {
            // Positions come first because the total and the position count are derived from them.
            var positions = GetPositionLines(billTask);
            // The total sums every position, modifier lines included, so a 10.00 sale with a 1.00
            // discount totals 9.00, while the count takes sale lines only. Header and footer are
            // null unless their configured text is non-empty.
            var transaction = new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    DateTime = DateTime.Now.ToSortableString(),
                    ParagonNumber = order.Number.ToString(),
                    Total = positions.Sum(p => p.Amount.FromMoneyStringToDecimal()).ToMoneyString(),
                    TransactionPoint = $"{order.GetFriendlyName()} {order.Number}",
                    Positions = positions,
                    PositionsCount = positions.Count(p => p.Type == PositionType.Pos),
                    Header = !string.IsNullOrEmpty(EfstaSkCfg.Default.HeaderText) ? new InfoText() {Text = EfstaSkCfg.Default.HeaderText} : null,
                    Footer = !string.IsNullOrEmpty(EfstaSkCfg.Default.FooterText) ? new InfoText() {Text = EfstaSkCfg.Default.FooterText} : null
                }
            };

            return transaction;
        }

        /// <summary>
        /// A bill is the prototype with the signed non-fiscal marker, without payments or tax rows.
        /// </summary>
        public static Transaction CreateOrderBill(IOrder order, BillTask billTask)
        {
            var transaction = GetBillPrototype(order, billTask);
            transaction.SimpleReceipt.NonFiscalSigned = "BILL";

            return transaction;
        }

        public static Transaction CreateOrderCheque(IOrder order, BillTask billTask)
        {
            var transaction = GetBillPrototype(order, billTask);

            // Unlike CreateOrderTransaction, this keeps every payment, whatever its status, with
            // no change deduction.
            transaction.SimpleReceipt.Payments = order.Payments.Select(p => new Payment()
            {
                Amount = p.Sum.ToMoneyString(),
                Description = p.Type.Name
            }).ToList();
            // The tax array is built per position; a discount line is taxed in its sale line's
            // group.
            transaction.SimpleReceipt.TaxArray = GetTaxArray(transaction.SimpleReceipt.Positions);

            return transaction;
        }

        /// <summary>
        /// Rebuilds the positions from the task and ties each to the original sale's fiscal number,
        /// read as JSON from the order's external data stored under extOrderKey.
        /// </summary>
        public static Transaction CreateRefundBill(IOrder order, string extOrderKey,
            BillTask billTask)
        {
            var orderCreationInfo = PluginContext.Operations.TryGetOrderExternalDataByKey(order, extOrderKey);
            var fiscalData = JsonConvert.DeserializeObject<FiscalData>(orderCreationInfo);
            var positions = GetPositionLines(billTask);

            // Each amount and quantity changes sign, so a negative discount line turns positive.
            positions.ForEach(p =>
            {
                // E.g. a line of 2 at 5.00 goes out as -10.00 with quantity -2; null amounts and
                // quantities stay null, and price and percent keep their sign.
                p.Amount = (-p.Amount?.FromMoneyStringToDecimal())?.ToMoneyString();
                p.RefFiscalNumber = fiscalData.FiscalNumber;
                p.Quantity = (-p.Quantity?.FromMoneyStringToDecimal())?.ToQuantityString();
            });

            // Unlike the other receipts it sets no time, total, count, header or footer, and every
            // payment, whatever its status, is sent negated.
            var transaction = new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    Positions = positions,
                    Payments = order.Payments.Select(p => new Payment()
                    {
                        Amount = (-p.Sum).ToMoneyString(),
                        Description = p.Type.Name
                    }).ToList()
                }
            };

            return transaction;
        }

        /// <summary>
        /// An X report carries only its marker, the current time and the cashier.
        /// </summary>
        public static Transaction CreateXReportTransaction(IUser cashier)
        {
            var transaction = new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    NonFiscalSigned = "X",
                    DateTime = DateTime.Now.ToSortableString(),
                    OperatorId = cashier?.Code,
                    OperatorName = cashier?.Name
                }
            };

            return transaction;
        }

        /// <summary>
        /// A duplicate has no positions or payments; it names the order and refers to the original
        /// through the stored transaction info, with the given reason.
        /// </summary>
        public static Transaction CreateOrderBillDuplicate(IOrder order, IUser user, TransactionInfo transactionInfo,
            string reason)
        {
            var transaction = new Transaction()
            {
                SimpleReceipt = new SimpleReceipt()
                {
                    NonFiscalSigned = "DUP",
                    DateTime = DateTime.Now.ToSortableString(),
                    TransactionPoint = $"{order.GetFriendlyName()} {order.Number}",
                    OperatorId = user?.Code,
                    OperatorName = user?.Name,
                    RefDateTime = transactionInfo.DateTime,
                    RefTransactionLocation = transactionInfo.TransactionLocation,
                    RefTransactionTerminal = transactionInfo.TransactionTerminal,
                    RefTransactionNumber = transactionInfo.TransactionNumber,
                    RefFiscalNumber = transactionInfo.FiscalNumber,
                    Reason = reason
                }
            };

            return transaction;
        }

        /// <summary>
        /// Tax is backed out of a gross amount: at 20 % on 12.00, tax is 20*12/120 = 2.00 and net
        /// is 10.00. A tax group missing from the defaults throws.
        /// </summary>
        private static List<Tax> GetTaxArray(List<PositionLine> positions)
        {
            // One tax row per position, not per group, so rows of the same group are not merged.
            return positions
                .Select(i =>
                {
                    // Sale lines carry their own group; a modifier line has none and takes the
                    // first position with its number, which is its sale line because that line is
                    // added first.
                    var taxGroup = i.TaxGroup ?? positions.First(p => p.PositionNumber == i.PositionNumber).TaxGroup;
                    var taxItem = SettingsHelpers.DefaultTaxItems.FirstOrDefault(t => t.TaxId == taxGroup) ??
                                  throw new InvalidOperationException(EfstaSkResources.InvalidTaxConfig);
                    // Amounts are gross and keep their sign, so a -1.00 discount line at 20 %
                    // gives tax of -0.1666… before formatting and a net of about -0.83.
                    var totalAmount = i.Amount.FromMoneyStringToDecimal();
                    var taxAmount = taxItem.TaxPercent * totalAmount / (100 + taxItem.TaxPercent);

                    return new Tax()
                    {
                        Percent = taxItem.TaxPercent.ToString(),
                        TaxAmount = taxAmount.ToMoneyString(),
                        ExcludingTaxAmount = (totalAmount - taxAmount).ToMoneyString(),
                        IncludingTaxAmount = totalAmount.ToMoneyString(),
                        TaxGroup = taxGroup
                    };
                })
                .ToList();
        }
    }
}
