/*
 * Sets up, once per test run, the shared host and a local EFR replacement that every test class
 * inherits, and gives them helpers to read back what the EFR received and to build cash-register
 * tasks. The static constructor fills the host with a restaurant, terminal, users, products and a
 * cash register. It then starts the EFR on a free port, points the config at it, shortens the
 * cache retry delay and installs the cache service, so all of it is ready before a test first
 * touches TestHost. Tests read requests by index: Mark takes the received count, and Since and
 * AuditsSince skip that many.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Efr;
using Newtonsoft.Json.Linq;

namespace EfstaSk.Tests
{
    /// <summary>
    /// The one in-memory host of the test run, filled as a restaurant's host would be, with the EFR
    /// replacement on a free port of this machine.
    /// </summary>
    public abstract class TestHost
    {
        public static InMemoryHost Host => PluginContext.Host;
        private static readonly StringWriter JournalWriter = new StringWriter();
        /// <summary>
        /// The Synchronized wrapper makes writes to the shared journal thread-safe.
        /// </summary>
        public static readonly EfrServer EfrService = new EfrServer(FreePort(), TextWriter.Synchronized(JournalWriter));
        public static readonly User Cashier = new User { Name = "Anna", Code = "7", Pin = "1111" };
        /// <summary>
        /// A second user carrying the plugin's PIN constant, added to the host's users alongside
        /// the cashier.
        /// </summary>
        public static readonly User PluginUser = new User { Name = "EFSTA", Code = "99", Pin = EfstaSkCashRegister.PluginPin };
        public static readonly TaxCategory Vat20 = new TaxCategory { Name = "VAT 20" };
        public static readonly TaxCategory Vat10 = new TaxCategory { Name = "VAT 10" };
        public static readonly Product Beer = new Product { Number = "1", Name = "Beer", TaxCategory = Vat20 };
        public static readonly Product Soup = new Product { Number = "2", Name = "Soup", TaxCategory = Vat10 };
        /// <summary>
        /// Tea's tax category has no row in the cash register's mapping below, unlike Beer and
        /// Soup.
        /// </summary>
        public static readonly Product Tea = new Product { Number = "3", Name = "Tea", TaxCategory = new TaxCategory { Name = "Unbound" } };
        /// <summary>
        /// Maps each bound tax category to a fiscal tax letter by the category's Id.
        /// </summary>
        public static readonly CashRegisterInfo CashRegister = new CashRegisterInfo
        {
            Name = "Kasa 1",
            Number = 1,
            TaxCategoryToFiscalRegisterTaxItems = new[]
            {
                new TaxCategoryToFiscalRegisterTaxItem { TaxCategoryId = Vat20.Id, TaxId = "A" },
                new TaxCategoryToFiscalRegisterTaxItem { TaxCategoryId = Vat10.Id, TaxId = "B" }
            }
        };
        public static readonly Table Table = new Table { Number = 5 };
        public static readonly Printer BillPrinter = new Printer { Name = "Bar" };
        public static readonly PaymentType Cash = new PaymentType { Name = "Cash", CanDisplayChange = true };
        public static readonly PaymentType Card = new PaymentType { Name = "Card" };
        public static readonly CafeSession Session = new CafeSession { Number = 1, CashRegister = CashRegister };
        /// <summary>
        /// Each Sale increments this before use, so orders are numbered from 101 upward and none
        /// repeats within the run.
        /// </summary>
        private static int orderNumber = 100;

        static TestHost()
        {
            // The culture and the main-terminal flag are set first; the plugin tests check the
            // culture and the server synchronization test runs as the main terminal.
            Host.TerminalSettings = new HostTerminalSettings { Culture = CultureInfo.GetCultureInfo("sk-SK"), IsMainTerminal = true };
            Host.Restaurant = new Restaurant
            {
                LegalName = "Bistro Dunaj s.r.o.",
                LegalAddress = "Hlavná 12",
                LegalAddressDetailed = new Address { Country = "SK", City = "Bratislava", ZipCode = "81101" },
                TaxId = "SK2020123456",
                AccountingReasonCode = "56101",
                DepartmentCode = "BA-01",
                RegistrationNumber = "47123456"
            };
            Host.CurrentTerminal = new Terminal { Name = "POS 1", TerminalGroup = new TerminalsGroup() };
            Host.Sections.Add(new RestaurantSection { Tables = new[] { Table }, BillPrinter = BillPrinter });
            Host.Users.AddRange(new[] { Cashier, PluginUser });
            Host.Products.AddRange(new[] { Beer, Soup, Tea });
            Host.CashRegisters.Add(CashRegister);
            Host.CafeSessions.Add(Session);
            Host.ReportPrinter = new Printer { Name = "Office" };
            // The EFR is started and its address stored before the cache service and the version
            // check are created or run, since both send to it.
            EfrService.Start();
            ConfigService.UpdateEfrAddress("localhost", EfrService.Port, "tests");
            // A short retry delay keeps the queue tests' waits short.
            CacheService.RetryDelay = TimeSpan.FromMilliseconds(100);
            EfstaSkPlugin.CacheService = new CacheService();
            ConfigService.CheckVersions();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a free loopback port; the listener is
        /// stopped at once so the EFR replacement can bind that port.
        /// </summary>
        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Splits the journal text into lines, dropping empty ones.
        /// </summary>
        public static string[] Journal => JournalWriter.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// The count of requests received so far; passing it to Since or AuditsSince shows only the
        /// requests that came after.
        /// </summary>
        public static int Mark => EfrService.Received().Length;

        /// <summary>The bodies the EFR got at the path since the mark.</summary>
        public static JObject[] Since(int mark, string path = "/register") =>
            EfrService.Received().Skip(mark).Where(r => r.Path == path).Select(r => r.Body).ToArray();

        /// <summary>The codes of the audits the EFR got since the mark, in order.</summary>
        public static int[] AuditsSince(int mark) =>
            Since(mark).Where(b => b["RootAuditC"] != null).Select(b => (int)b["RootAuditC"]["Code"]).ToArray();

        /// <summary>
        /// The newest audit body of the whole run, read across all register requests rather than
        /// since a mark.
        /// </summary>
        public static JObject LastAudit => (JObject)Since(0).Last(b => b["RootAuditC"] != null)["RootAuditC"];

        /// <summary>
        /// Polls every 50 ms up to 300 times, about 15 seconds, then asserts the condition once
        /// more so a timeout fails the test.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(50);
            Xunit.Assert.True(condition());
        }

        /// <summary>
        /// Device settings naming the local EFR host and the given port; autorun is off unless
        /// asked for.
        /// </summary>
        public static CashRegisterSettings Settings(int port, bool autorun = false) => new CashRegisterSettings
        {
            DeviceId = CashRegister.Id,
            Autorun = autorun,
            Settings = { new DeviceStringSetting { Name = "Host", Value = "localhost" }, new DeviceNumberSetting { Name = "Port", Value = port } },
            FiscalRegisterTaxItems = SettingsHelpers.DefaultTaxItems
        };

        /// <summary>A started cash register, created as the host creates it.</summary>
        public static EfstaSkCashRegister Register()
        {
            // Built through the factory with the EFR's port, as the host would build it, and
            // started before it is returned.
            var register = (EfstaSkCashRegister)new EfstaSkFactory().Create(CashRegister.Id, Settings(EfrService.Port));
            register.Start();
            return register;
        }

        /// <summary>An order of the given lines at the table, with its payments, and the host's cheque task for it.</summary>
        public static ChequeTask Sale(PaymentItem[] payments, params ChequeSale[] sales)
        {
            var order = new Order
            {
                Number = ++orderNumber,
                ResultSum = Total(sales),
                Tables = new[] { Table },
                Payments = payments
            };
            // The order is added to the host's orders, and the task refers to it by Id and number.
            Host.Orders.Add(order);
            // The cash payment is the cash paid minus the change, the change being all payments
            // over the total; 20 in cash on a 15 total gives 20 - (20 - 15) = 15. Each non-cash
            // payment becomes one card payment of its full sum.
            return new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                CashierId = Cashier.Id,
                Sales = sales.ToList(),
                ResultSum = order.ResultSum,
                CashPayment = payments.Where(p => p.Type == Cash).Sum(p => p.Sum) - (payments.Sum(p => p.Sum) - order.ResultSum),
                CardPayments = payments.Where(p => p.Type != Cash).Select(p => new ChequeCardPaymentItem { Sum = p.Sum }).ToList()
            };
        }

        /// <summary>
        /// Pays exactly the total in one cash payment, so there is no change.
        /// </summary>
        public static ChequeTask Sale(params ChequeSale[] sales) =>
            Sale(new[] { new PaymentItem { Type = Cash, Sum = Total(sales) } }, sales);

        /// <summary>
        /// Each line counts as price times amount minus its discount plus its increase; 2 × 3.50
        /// with a 1.00 discount gives 6.00.
        /// </summary>
        private static decimal Total(ChequeSale[] sales) => sales.Sum(s => s.Price.Value * s.Amount.Value - (s.DiscountSum ?? 0) + (s.IncreaseSum ?? 0));

        /// <summary>
        /// The line takes the product's Id and name; the amount defaults to one.
        /// </summary>
        public static ChequeSale Line(Product product, decimal price, decimal amount = 1, decimal? discount = null, decimal? increase = null) =>
            new ChequeSale { ProductId = product.Id, Name = product.Name, Price = price, Amount = amount, DiscountSum = discount, IncreaseSum = increase };

        /// <summary>
        /// Copies the sale task with IsRefund set; Sales and CardPayments refer to the sale's own
        /// lists.
        /// </summary>
        public static ChequeTask Refund(ChequeTask sale) => new ChequeTask
        {
            OrderId = sale.OrderId,
            OrderNumber = sale.OrderNumber,
            CashierId = sale.CashierId,
            Sales = sale.Sales,
            ResultSum = sale.ResultSum,
            CashPayment = sale.CashPayment,
            CardPayments = sale.CardPayments,
            IsRefund = true
        };

        /// <summary>The cells of the last printed document, each between bars.</summary>
        public static string PrintedCells() => "|" + string.Join("|", Host.Printed.Last().document.Markup.Descendants("ct").Select(c => c.Value)) + "|";

        public static IOperationDataContext NewContext() => new OperationDataContext();
    }
}
