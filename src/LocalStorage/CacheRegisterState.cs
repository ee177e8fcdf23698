using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    /// <summary>
    /// Cash and total income of one cafe session; the row is keyed by the session number.
    /// </summary>
    [Table(Name = "CacheRegisterState")]
    internal sealed class CacheRegisterState
    {
        [Column(Name = "Session", DbType = "Int NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
        public int Session { get; set; }

        /// <summary>
        /// Cash in the drawer at the end of the last stored operation of the session.
        /// </summary>
        [Column(Name = "Cache", DbType = "Numeric(18,4) NOT NULL", CanBeNull = false)]
        public decimal Cache { get; set; }

        [Column(Name = "TotalIncome", DbType = "Numeric(18,4) NOT NULL", CanBeNull = false)]
        public decimal TotalIncome { get; set; }
    }
}
