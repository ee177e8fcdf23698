/*
 * Hooks order and item deletion notifications from the front API and records each one as an audit
 * event through the service. SubscribeOnOrderChanges registers five handlers in one composite, so
 * disposing its result detaches them all. Each handler logs the order number and ID, then sends
 * the user, the order number and either the order's open time or the deleted product's number and
 * name. It also offers money and quantity formatting in the invariant culture, and order helpers
 * that find the restaurant section and a display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    internal static class OrderHelpers
    {
        private const string BillKey = "EfstaSkBill";

        /// <summary>
        /// The callers pass a full message, so the text they supply is logged in place of the
        /// caller's name.
        /// </summary>
        private static void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(OrderHelpers)}.{methodName}");
        }

        /// <summary>
        /// The order must have at least one table; the section is the one in the current terminal
        /// group containing its first table, and SingleOrDefault throws if more than one section
        /// contains it.
        /// </summary>
        internal static IRestaurantSection GetFirstSectionOrDefault(this IOrder order) =>
            (order == null) ? throw new ArgumentNullException(nameof(order)) :
                             PluginContext.Operations.GetTerminalsGroupRestaurantSections(RestaurantHelpers.CurrentGroup)
                                                     .SingleOrDefault(s => s.Tables.Contains(order.Tables[0]));

        public static string GetFriendlyName(this IOrder order)
        {
            return order is IDeliveryOrder
                ? EfstaSkResources.Delivery
                : EfstaSkResources.Order;
        }

        /// <summary>
        /// A compound item is identified by its primary component's product, and a service item by
        /// its service.
        /// </summary>
        private static IProduct GetProduct(this IOrderRootItem item)
        {
            switch (item)
            {
                case IOrderCompoundItem compoundOrderItem:
                    return compoundOrderItem.PrimaryComponent.Product;
                case IOrderProductItem productOrderItem:
                    return productOrderItem.Product;
                case IOrderServiceItem serviceOrderItem:
                    return serviceOrderItem.Service;
                default:
                    // A null item also falls to this branch, where GetType throws a
                    // NullReferenceException.
                    throw new ArgumentOutOfRangeException(nameof(item), item.GetType().FullName,
                                                          "Order item type is not supported.");
            }
        }

        public static string ToMoneyString(this decimal value)
        {
            // Always two decimals with a '.' separator: 12.5m becomes "12.50".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static decimal FromMoneyStringToDecimal(this string value)
        {
            // NumberStyles.Number accepts a sign and ',' group separators, so "1,234.50" gives
            // 1234.50; other text throws FormatException.
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static string ToQuantityString(this decimal value)
        {
            // Always three decimals: 2m becomes "2.000".
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The caller owns the returned disposable; until it is disposed, every handler below stays
        /// attached.
        /// </summary>
        public static IDisposable SubscribeOnOrderChanges()
        {
            var res = new CompositeDisposable();

            res.Add(PluginContext.Notifications.OrderBillCancelled.Subscribe(OrderBillCancelled));
            res.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(BeforeDeleteOrder));
            res.Add(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters));

            res.Add(PluginContext.Notifications.BeforeDeletePrintedItems.Subscribe(BeforeDeletePrintedItem));
            res.Add(PluginContext.Notifications.BeforeDeleteNonPrintedItems.Subscribe(BeforeDeleteNonPrintedItem));

            return res;
        }

        private static void OrderBillCancelled((IOrder order, IUser user) x)
        {
            LogMethodInfo($"{nameof(OrderBillCancelled)}. Order #{x.order.Number} ({x.order.Id}).");
            EfstaSkService.RegisterAudit(AuditEvent.BillChequeCanceled, x.user, x.order.Number,
                                         x.order.OpenTime.ToCustomString());
        }

        private static void BeforeDeleteOrder((IOrder order, IUser user, IViewManager viewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeleteOrder)}. Order #{x.order.Number} ({x.order.Id}).");
            EfstaSkService.RegisterAudit(AuditEvent.OrderDeleted, x.user, x.order.Number, x.order.OpenTime.ToCustomString());
        }

        private static void OrderSplittedByCashRegisters((IOrder order, Guid[] cashSessionIds, IUser user) x)
        {
            LogMethodInfo($"{nameof(OrderSplittedByCashRegisters)}. Order #{x.order.Number} ({x.order.Id}).");
            // A split across cash registers is audited with the same event as a deleted order.
            EfstaSkService.RegisterAudit(AuditEvent.OrderDeleted, x.user, x.order.Number, x.order.OpenTime.ToCustomString());
        }

        private static void BeforeDeleteNonPrintedItem((IOrder order, IReadOnlyCollection<IOrderRootItem> items,
                                                        IReadOnlyCollection<IOrderModifierItem> modifiers, IUser user,
                                                        IViewManager viewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeleteNonPrintedItem)}. Order #{x.order.Number} ({x.order.Id}).");

            // One audit entry is written per deleted root item; the modifiers in the notification
            // are not audited.
            foreach (var item in x.items)
            {
                IProduct product = GetProduct(item);
                EfstaSkService.RegisterAudit(AuditEvent.OrderItemDeleted, x.user, product.Number, product.Name,
                                             x.order.Number);
            }
        }

        private static void BeforeDeletePrintedItem((IOrder order, IReadOnlyCollection<IOrderRootItem> items,
                                                     IReadOnlyCollection<IOrderModifierItem> modifiers,
                                                     IDeletionMethod deletionMethod, IUser user, IViewManager viewManager) x)
        {
            LogMethodInfo($"{nameof(BeforeDeletePrintedItem)}. Order #{x.order.Number} ({x.order.Id}).");

            // Printed items are audited exactly as non-printed ones: one OrderItemDeleted entry
            // per root item.
            foreach (var item in x.items)
            {
                IProduct product = GetProduct(item);
                EfstaSkService.RegisterAudit(AuditEvent.OrderItemDeleted, x.user, product.Number, product.Name,
                                             x.order.Number);
            }
        }
    }
}
