// Stand-in for the POS host's plug-in API: the entry points, attributes and exceptions that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>The plug-in's door to its host: here one in-memory host for the whole process.</summary>
    public static class PluginContext
    {
        public static InMemoryHost Host { get; } = new InMemoryHost();
        public static IOperationService Operations => Host;
        public static HostNotifications Notifications => Host.Notifications;
        public static HostLog Log => Host.Log;
        public static InMemoryHost Integration => Host;
        public static void Shutdown(string reason) => Host.Shutdown(reason);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        ITerminal CurrentTerminal { get; }
        HostTerminalSettings GetHostTerminalSettings();
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IRestaurant GetRestaurantInformation();
        IEnumerable<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        IUser GetUserById(Guid id);
        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IProduct GetProductById(Guid id);
        ICashRegisterInfo GetCashRegisterInfoById(Guid id);
        ICashRegisterInfo TryGetCashRegisterInfoById(Guid id);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister);
        IPrinterQueueRef GetReportPrinter();
        IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool useDefault);
        IPrinterQueueRef TryGetReceiptChequePrinter();
        bool Print(IPrinterQueueRef printer, Document document);
        /// <summary>Delivers the message to the other terminals of this terminal's group.</summary>
        void SendMessageToGroupTerminals(string message);
    }

    public sealed class HostTerminalSettings
    {
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public bool IsMainTerminal { get; set; } = true;
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ItemNotNullAttribute : Attribute
    {
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public sealed class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public sealed class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    /// <summary>A device error shown to the user; the message is a format filled with the arguments.</summary>
    public class DeviceException : Exception
    {
        public DeviceException(string message, params object[] args)
            : base(args.Length == 0 ? message : string.Format(message, args)) { }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        string ShowKeyboard(string title, string initialText, bool isPassword);
        bool ShowYesNoPopup(string title, string message);
        void ShowOkPopup(string title, string message);
    }

    public interface IReceiptPrinter
    {
    }
}
