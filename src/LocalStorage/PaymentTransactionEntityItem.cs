using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    /// <summary>
    /// The serialized <see cref="TransactionInfo"/> of a completed payment, one row per order.
    /// </summary>
    [Table(Name = "PaymentTransactions")]
    internal sealed class PaymentTransactionEntityItem
    {
        [Column(Name = "OrderId", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
        public Guid OrderId { get; set; }

        /// <summary>
        /// JSON of the transaction; NText, because it can be longer than an NVarChar column holds.
        /// </summary>
        [Column(Name = "TransactionInfo", DbType = "NText NOT NULL", CanBeNull = false, UpdateCheck = UpdateCheck.Never)]
        public string TransactionInfo { get; set; }

        /// <summary>
        /// Used by LINQ to SQL when it materializes a row.
        /// </summary>
        public PaymentTransactionEntityItem()
        {
        }

        public PaymentTransactionEntityItem(Guid orderId, string transactionInfo)
        {
            OrderId = orderId;
            TransactionInfo = transactionInfo;
        }
    }
}
