// Stand-in for the POS host's plug-in API: the host's data as the plug-in reads it, with plain classes that fill it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntityRef<out T>
    {
        T Into();
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }

    /// <summary>Data that a plug-in keeps with one host operation and gets back when the host retries it.</summary>
    public interface IOperationDataContext
    {
        string GetCustomData();
        void SetCustomData(string data);
    }

    public sealed class OperationDataContext : IOperationDataContext
    {
        private string data;
        public string GetCustomData() => data;
        public void SetCustomData(string value) => data = value;
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string Code { get; }
    }

    public interface ICredentials
    {
        IUser User { get; }
    }

    public sealed class User : IUser, ICredentials
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Code { get; set; }
        public string Pin { get; set; }
        IUser ICredentials.User => this;
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string LegalName { get; }
        string LegalAddress { get; }
        Address LegalAddressDetailed { get; }
        string TaxId { get; }
        string AccountingReasonCode { get; }
        string DepartmentCode { get; }
        string RegistrationNumber { get; }
        Currency Currency { get; }
    }

    public sealed class Restaurant : IRestaurant
    {
        public string LegalName { get; set; }
        public string LegalAddress { get; set; }
        public Address LegalAddressDetailed { get; set; }
        public string TaxId { get; set; }
        public string AccountingReasonCode { get; set; }
        public string DepartmentCode { get; set; }
        public string RegistrationNumber { get; set; }
        public Currency Currency { get; set; } = new Currency();
    }

    public sealed class Address
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
    }

    public sealed class Currency
    {
        public NumberFormatInfo FormatInfo { get; set; } = new NumberFormatInfo { CurrencySymbol = "€" };
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup, IEntityRef<ITerminalsGroup>
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public ITerminalsGroup Into() => this;
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
        IEntityRef<ITerminalsGroup> TerminalGroup { get; }
    }

    /// <summary>Terminals are equal by id: a change notification carries a new copy of the same terminal.</summary>
    public sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public IEntityRef<ITerminalsGroup> TerminalGroup { get; set; }
        public override bool Equals(object obj) => obj is ITerminal other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        string Name { get; }
        int Number { get; }
        IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; }
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Number { get; set; }
        public IReadOnlyList<TaxCategoryToFiscalRegisterTaxItem> TaxCategoryToFiscalRegisterTaxItems { get; set; } = new TaxCategoryToFiscalRegisterTaxItem[0];
    }

    /// <summary>Binds one of the host's tax categories to a tax id of the fiscal register.</summary>
    public sealed class TaxCategoryToFiscalRegisterTaxItem
    {
        public Guid? TaxCategoryId { get; set; }
        public string TaxId { get; set; }
    }

    public interface ICafeSession
    {
        int Number { get; }
        DateTime OpenTime { get; }
        ICashRegisterInfo CashRegister { get; }
    }

    public sealed class CafeSession : ICafeSession
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public ICashRegisterInfo CashRegister { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        IReadOnlyList<Orders.ITable> Tables { get; }
        IPrinterQueueRef BillPrinter { get; }
    }

    public sealed class RestaurantSection : IRestaurantSection
    {
        public IReadOnlyList<Orders.ITable> Tables { get; set; } = new Orders.ITable[0];
        public IPrinterQueueRef BillPrinter { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface ITaxCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public sealed class TaxCategory : ITaxCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        ITaxCategory TaxCategory { get; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Number { get; set; }
        public string Name { get; set; }
        public ITaxCategory TaxCategory { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentStatus
    {
        Processed,
        Deleted,
        Voided
    }

    public interface IPaymentType
    {
        string Name { get; }
        bool CanDisplayChange { get; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public bool CanDisplayChange { get; set; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        IPaymentType Type { get; }
        bool IsPrepay { get; }
        bool IsProcessedExternally { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public IPaymentType Type { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public interface ITable
    {
        int Number { get; }
    }

    public sealed class Table : ITable
    {
        public int Number { get; set; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        decimal ResultSum { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public decimal ResultSum { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new ITable[0];
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public interface IOrderRootItem
    {
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
    }

    public sealed class OrderProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
    }

    public interface IOrderModifierItem
    {
    }

    public interface IDeletionMethod
    {
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public sealed class Document
    {
        public XElement Markup { get; set; }
    }

    public interface IPrinterQueueRef
    {
        string Name { get; }
    }

    /// <summary>A printer of the in-memory host; one that is not available fails every print.</summary>
    public sealed class Printer : IPrinterQueueRef
    {
        public string Name { get; set; }
        public bool Available { get; set; } = true;
    }
}
