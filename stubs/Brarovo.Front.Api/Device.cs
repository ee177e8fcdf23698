// Stand-in for the POS host's plug-in API: the device contract between the host and a cash register driver.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Enums;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
    public interface IDeviceFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
    }

    public interface ICashRegisterFactory : IDeviceFactory
    {
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface IDevice
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
    }

    public interface ICashRegister : IDevice
    {
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier);
        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        QueryInfoResult GetQueryInfo();
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        Stopped,
        Starting,
        Running
    }

    public sealed class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Enums
{
    public enum SupportedCommand
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public Guid? DeviceId { get; set; }
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public bool Autorun { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public sealed class CashRegisterSettings : DeviceSettings
    {
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public sealed class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Integer
    }

    public sealed class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    /// <summary>One tax rate that the fiscal register knows, as the host shows it for binding tax categories.</summary>
    public sealed class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isVat, bool isDefault, decimal taxPercent, string taxName)
        {
            TaxId = taxId;
            IsVat = isVat;
            IsDefault = isDefault;
            TaxPercent = taxPercent;
            TaxName = taxName;
        }

        public string TaxId { get; }
        public bool IsVat { get; }
        public bool IsDefault { get; }
        public decimal TaxPercent { get; }
        public string TaxName { get; }
    }

    public sealed class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int? sessionNumber, string serialNumber,
            int? documentNumber, int? saleNumber, DateTime? documentDate, string message)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            SessionNumber = sessionNumber;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            SaleNumber = saleNumber;
            DocumentDate = documentDate;
            Message = message;
        }

        public decimal? CashSum { get; }
        public decimal? TotalIncomeSum { get; }
        public int? SessionNumber { get; }
        public string SerialNumber { get; }
        public int? DocumentNumber { get; set; }
        public int? SaleNumber { get; set; }
        public DateTime? DocumentDate { get; }
        public string Message { get; }
    }

    public sealed class QueryInfoResult
    {
        public QueryInfoResult(List<SupportedCommand> supportedCommands, bool isDirectIoSupported)
        {
            SupportedCommands = supportedCommands;
            IsDirectIoSupported = isDirectIoSupported;
        }

        public List<SupportedCommand> SupportedCommands { get; }
        public bool IsDirectIoSupported { get; }
    }

    public sealed class CashRegisterStatus
    {
    }

    public sealed class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
        public bool PrintNonFiscalPrepayCheque { get; set; }
    }

    public sealed class DirectIoResult
    {
    }

    public sealed class CheckFfd12MarkingResult
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    /// <summary>One sold line: Amount is the quantity; discount and increase sums are absent when none applies.</summary>
    public sealed class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
    }

    public class BillTask
    {
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    public sealed class ChequeCardPaymentItem
    {
        public decimal Sum { get; set; }
    }

    public sealed class ChequeTask : BillTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public Guid CashierId { get; set; }
        public bool IsRefund { get; set; }
        public decimal CashPayment { get; set; }
        public decimal ResultSum { get; set; }
        public List<ChequeCardPaymentItem> CardPayments { get; set; } = new List<ChequeCardPaymentItem>();
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
    }

    public sealed class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public sealed class OpenSessionTask { }
    public sealed class XReportTask { }
    public sealed class ZReportTask { }
    public sealed class PrintTextTask { }
    public sealed class GetCashRegisterStatusTask { }
    public sealed class DirectIoTask { }
    public sealed class CheckFfd12MarkingTask { }
    public sealed class CustomerDisplayTextTask { }
}
