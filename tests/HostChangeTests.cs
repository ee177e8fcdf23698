/*
 * Drives the host's restaurant, terminal and order notification streams through the helper
 * subscriptions and checks what reaches the plugin. Each test opens its subscriptions in using
 * blocks so they end before the assertions run. The restaurant and terminal tests push the host's
 * original entity back as their last notification, so the shared state is as before for the tests
 * that follow. Audits are read back from the EFR replacement by taking a mark before the
 * notifications and reading only what arrived after it.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Xunit;

namespace EfstaSk.Tests
{
    public class HostChangeTests : TestHost
    {
        [Fact]
        public void OnlyChangesOfTheWatchedRestaurantFieldsReplaceTheRestaurant()
        {
            // Kept both to build copies from and to push back at the end, which restores the
            // shared current restaurant.
            var original = (Restaurant)RestaurantHelpers.CurrentRestaurant;
            var seen = new List<IRestaurant>();
            // Builds a restaurant equal to the original in every copied field except the legal
            // name; Currency is always a fresh object, so the first notification shows that a
            // difference there alone is not treated as a change.
            Restaurant Copy(string legalName) => new Restaurant
            {
                LegalName = legalName, LegalAddress = original.LegalAddress, LegalAddressDetailed = original.LegalAddressDetailed,
                TaxId = original.TaxId, AccountingReasonCode = original.AccountingReasonCode, DepartmentCode = original.DepartmentCode,
                RegistrationNumber = original.RegistrationNumber, Currency = new Currency()
            };
            var renamed = Copy("Bistro Dunaj a.s.");

            using (RestaurantHelpers.SubscribeRestaurantChanges())
            using (RestaurantHelpers.RestaurantPropertiesChanged.Subscribe(seen.Add))
            {
                // Equal in the watched fields, so neither the current restaurant nor seen changes.
                Host.Notifications.RestaurantChanged.OnNext(Copy(original.LegalName));
                Host.Notifications.RestaurantChanged.OnNext(renamed);
                Assert.Same(renamed, RestaurantHelpers.CurrentRestaurant);
                // Differs from the renamed copy in its legal name, so it is published too and
                // makes the original current again.
                Host.Notifications.RestaurantChanged.OnNext(original);
            }

            Assert.Equal(new IRestaurant[] { renamed, original }, seen);
        }

        [Fact]
        public void OnlyARenameOfThisTerminalReplacesTheTerminal()
        {
            var original = RestaurantHelpers.CurrentTerminal;
            var seen = new List<ITerminal>();

            using (RestaurantHelpers.SubscribeTerminalChanges())
            using (RestaurantHelpers.TerminalPropertiesChanged.Subscribe(seen.Add))
            {
                // A terminal with another Id is ignored even though its name differs, and the
                // unchanged name under this Id is ignored as well, so only real renames of this
                // terminal reach seen.
                Host.Notifications.TerminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(new Terminal { Name = "POS 9" }));
                Host.Notifications.TerminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(new Terminal { Id = original.Id, Name = "POS 1" }));
                Host.Notifications.TerminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(new Terminal { Id = original.Id, Name = "Bar/2" }));
                // The transaction terminal is the terminal name with the slash dropped, so Bar/2
                // gives Bar2.
                Assert.Equal("Bar2", RestaurantHelpers.TransactionTerminal);
                // Pushing the original back restores the current terminal and, being a rename from
                // Bar/2, is the second entry in seen.
                Host.Notifications.TerminalChanged.OnNext(new EntityChangedEventArgs<ITerminal>(original));
            }

            Assert.Equal(new[] { "Bar/2", "POS 1" }, seen.ConvertAll(t => t.Name));
        }

        [Fact]
        public void OrderChangesAreAudited()
        {
            var order = new Order { Number = 12, OpenTime = new DateTime(2026, 12, 15, 9, 30, 0) };
            var items = new IOrderRootItem[] { new OrderProductItem { Product = Beer }, new OrderProductItem { Product = Soup } };
            var mark = Mark;

            using (OrderHelpers.SubscribeOnOrderChanges())
            {
                Host.Notifications.OrderBillCancelled.OnNext((order, Cashier));
                Host.Notifications.BeforeDeleteOrder.OnNext((order, Cashier, null));
                Host.Notifications.OrderSplittedByCashRegisters.OnNext((order, new Guid[0], Cashier));
                Host.Notifications.BeforeDeleteNonPrintedItems.OnNext((order, items, new IOrderModifierItem[0], Cashier, null));
                Host.Notifications.BeforeDeletePrintedItems.OnNext((order, items, new IOrderModifierItem[0], null, Cashier, null));
            }

            // Five notifications give seven audits because each item deletion sends one audit per
            // item: two items deleted twice make four, the last naming the second item by its
            // number and product.
            Assert.Equal(new[] { 324, 320, 320, 323, 323, 323, 323 }, AuditsSince(mark));
            var audits = Array.ConvertAll(Since(mark), b => (string)b["RootAuditC"]["Dsc"]);
            Assert.Equal("Guest bill cancellation on order #12 created on 15-12-2026 09:30:00", audits[0]);
            Assert.Equal("Order #12 created on 15-12-2026 09:30:00 deleted", audits[1]);
            Assert.Equal("Item 2 Soup deleted from the order #12", audits[6]);
            // The operator name comes from the cashier passed with each notification.
            Assert.Equal("Anna", (string)LastAudit["OprN"]);
        }
    }
}
