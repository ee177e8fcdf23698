// Stand-in for the POS host itself: one plain in-memory host that a test, a try or the start program fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public sealed class InMemoryHost : IOperationService
    {
        public HostTerminalSettings TerminalSettings { get; set; } = new HostTerminalSettings();
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public ITerminal CurrentTerminal { get; set; }
        public List<IRestaurantSection> Sections { get; } = new List<IRestaurantSection>();
        public List<User> Users { get; } = new List<User>();
        public List<IProduct> Products { get; } = new List<IProduct>();
        public List<IOrder> Orders { get; } = new List<IOrder>();
        public List<ICashRegisterInfo> CashRegisters { get; } = new List<ICashRegisterInfo>();
        /// <summary>The open cafe sessions; the host removes a session when it closes it.</summary>
        public List<ICafeSession> CafeSessions { get; } = new List<ICafeSession>();
        public Dictionary<(Guid orderId, string key), string> OrderExternalData { get; } = new Dictionary<(Guid, string), string>();
        public Printer ReceiptPrinter { get; set; }
        public Printer ReportPrinter { get; set; }
        public string DataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "efstask-host-" + Guid.NewGuid().ToString("N"));

        public HostNotifications Notifications { get; } = new HostNotifications();
        public HostLog Log { get; } = new HostLog();
        public List<(string caption, Action<(IViewManager, IReceiptPrinter)> callback)> PluginsMenu { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public List<(IPrinterQueueRef printer, Document document)> Printed { get; } = new List<(IPrinterQueueRef, Document)>();
        public List<string> SentToGroupTerminals { get; } = new List<string>();
        public ManualResetEventSlim ShutdownRequested { get; } = new ManualResetEventSlim();

        public string GetDataStorageDirectoryPath() => DataFolder;

        public void Shutdown(string reason)
        {
            Log.Info("Plug-in asked to be shut down" + (reason == null ? "." : ": " + reason));
            ShutdownRequested.Set();
        }

        public HostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        /// <summary>
        /// The host checks the plug-in's licence module first. The licence server is not here, so
        /// every module is refused.
        /// </summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            var moduleId = factory.GetType().Assembly.GetTypes()
                .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                .FirstOrDefault(a => a != null)?.ModuleId;
            throw new LicenseRestrictionException($"No licence for module {moduleId}: the licence server can't be reached.");
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            PluginsMenu.Add(button);
            return Disposable.Create(() => PluginsMenu.Remove(button));
        }

        public IRestaurant GetRestaurantInformation() => Restaurant;

        public IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => Sections;

        public IUser GetUserById(Guid id) => Users.Single(u => u.Id == id);

        public ICredentials AuthenticateByPin(string pin) =>
            Users.SingleOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("No user has this pin.");

        public IOrder GetOrderById(Guid id) => Orders.Single(o => o.Id == id);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            OrderExternalData.TryGetValue((order.Id, key), out var data) ? data : null;

        public IProduct GetProductById(Guid id) => Products.Single(p => p.Id == id);

        public ICashRegisterInfo GetCashRegisterInfoById(Guid id) => CashRegisters.Single(c => c.Id == id);

        public ICashRegisterInfo TryGetCashRegisterInfoById(Guid id) => CashRegisters.SingleOrDefault(c => c.Id == id);

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) =>
            CafeSessions.LastOrDefault(s => s.CashRegister.Id == cashRegister.Id);

        /// <summary>The host's own report: its title, the cash register and its open session.</summary>
        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister) => new Document
        {
            Markup = new XElement("doc",
                new XElement("center", new XElement("f1", reportId)),
                new XElement("pair", new XAttribute("left", "Cash register"), new XAttribute("right", cashRegister.Name ?? "")),
                new XElement("pair", new XAttribute("left", "Session"), new XAttribute("right", TryGetCafeSessionByCashRegister(cashRegister)?.Number.ToString() ?? "-")),
                new XElement("pair", new XAttribute("left", "Printed"), new XAttribute("right", DateTime.Now.ToString("s"))))
        };

        public IPrinterQueueRef GetReportPrinter() => ReportPrinter;

        public IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool useDefault) => section?.BillPrinter;

        public IPrinterQueueRef TryGetReceiptChequePrinter() => ReceiptPrinter;

        /// <summary>Records the document and writes its markup out; a missing or unavailable printer fails.</summary>
        public bool Print(IPrinterQueueRef printer, Document document)
        {
            if (!(printer is Printer p) || !p.Available)
                return false;
            Printed.Add((printer, document));
            Console.WriteLine($"--- printed on {p.Name} ---{Environment.NewLine}{document.Markup}");
            return true;
        }

        public void SendMessageToGroupTerminals(string message) => SentToGroupTerminals.Add(message);
    }

    /// <summary>The host's events; a caller raises one with OnNext.</summary>
    public sealed class HostNotifications
    {
        public Subject<IUser> CurrentUserChanged { get; } = new Subject<IUser>();
        public Subject<IRestaurant> RestaurantChanged { get; } = new Subject<IRestaurant>();
        public Subject<EntityChangedEventArgs<ITerminal>> TerminalChanged { get; } = new Subject<EntityChangedEventArgs<ITerminal>>();
        public Subject<(IOrder order, IUser user)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser)>();
        public Subject<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder { get; } = new Subject<(IOrder, IUser, IViewManager)>();
        public Subject<(IOrder order, Guid[] cashSessionIds, IUser user)> OrderSplittedByCashRegisters { get; } = new Subject<(IOrder, Guid[], IUser)>();
        public Subject<(IOrder order, IReadOnlyCollection<IOrderRootItem> items, IReadOnlyCollection<IOrderModifierItem> modifiers, IDeletionMethod deletionMethod, IUser user, IViewManager viewManager)> BeforeDeletePrintedItems { get; } =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IDeletionMethod, IUser, IViewManager)>();
        public Subject<(IOrder order, IReadOnlyCollection<IOrderRootItem> items, IReadOnlyCollection<IOrderModifierItem> modifiers, IUser user, IViewManager viewManager)> BeforeDeleteNonPrintedItems { get; } =
            new Subject<(IOrder, IReadOnlyCollection<IOrderRootItem>, IReadOnlyCollection<IOrderModifierItem>, IUser, IViewManager)>();
        /// <summary>A message that another terminal of the group sent with SendMessageToGroupTerminals.</summary>
        public Subject<string> GroupTerminalMessageReceived { get; } = new Subject<string>();
    }

    /// <summary>The host's log: kept in memory and written to the console.</summary>
    public sealed class HostLog
    {
        private readonly List<string> lines = new List<string>();

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception e) => Write("ERROR", message + " " + e);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            lock (lines)
                lines.Add(line);
            Console.WriteLine(line);
        }
    }

    /// <summary>The host's dialogs: answers come from queues that a caller fills; popups are recorded.</summary>
    public sealed class ViewManager : IViewManager
    {
        public Queue<string> KeyboardAnswers { get; } = new Queue<string>();
        public Queue<bool> YesNoAnswers { get; } = new Queue<bool>();
        public List<string> Shown { get; } = new List<string>();

        public string ShowKeyboard(string title, string initialText, bool isPassword)
        {
            Shown.Add(title);
            return KeyboardAnswers.Dequeue();
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            Shown.Add(title + ": " + message);
            return YesNoAnswers.Dequeue();
        }

        public void ShowOkPopup(string title, string message) => Shown.Add(title + ": " + message);
    }
}
