using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    /// <summary>
    /// A serialized operation waiting to be sent; the database-generated index orders the queue.
    /// </summary>
    [Table(Name = "CachedOperations")]
    internal sealed class CachedOperationEntityItem
    {
        /// <summary>
        /// Assigned by the database on insert and read back into the item by SubmitChanges.
        /// </summary>
        [Column(Name = "Index", DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, CanBeNull = false)]
        public int Index { get; set; }

        [Column(Name = "OperationType", DbType = "Int NOT NULL", CanBeNull = false)]
        public CachedOperationType OperationType { get; set; }

        /// <summary>
        /// JSON of the operation; NText, because it can be longer than an NVarChar column holds.
        /// </summary>
        [Column(Name = "Operation", DbType = "NText NOT NULL", CanBeNull = false, UpdateCheck = UpdateCheck.Never)]
        public string Operation { get; set; }

        /// <summary>
        /// Used by LINQ to SQL when it materializes a row.
        /// </summary>
        public CachedOperationEntityItem()
        {
        }

        public CachedOperationEntityItem(CachedOperationType type, string operation)
        {
            OperationType = type;
            Operation = operation;
        }
    }
}
