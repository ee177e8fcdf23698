// Stand-in for SQL Server Compact over SQLite (Mono.Data.Sqlite); only what LINQ to SQL and the local storage use.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Reads SQLite rows as SQL Server Compact would return them: each value is converted to the
    /// type of its declared column (Int, Numeric, UniqueIdentifier...), so a Numeric stored by
    /// SQLite as a double reads as a decimal and an integer as an int.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read() => inner.Read();
        public override bool NextResult() => inner.NextResult();
        public override void Close() => inner.Close();
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>
        /// The CLR type of the declared column type; an expression without one (count(*),
        /// last_insert_rowid()) is an Int, as those are in SQL Server Compact.
        /// </summary>
        public override Type GetFieldType(int ordinal)
        {
            var name = (inner.GetDataTypeName(ordinal) ?? string.Empty).ToUpperInvariant();
            if (name.Contains("BIGINT"))
                return typeof(long);
            if (name.Contains("TINYINT"))
                return typeof(byte);
            if (name.Contains("SMALLINT"))
                return typeof(short);
            if (name.Contains("INT"))
                return typeof(int);
            if (name.Contains("NUMERIC") || name.Contains("DECIMAL") || name.Contains("MONEY"))
                return typeof(decimal);
            if (name.Contains("UNIQUEIDENTIFIER") || name.Contains("GUID"))
                return typeof(Guid);
            if (name.Contains("BIT") || name.Contains("BOOL"))
                return typeof(bool);
            if (name.Contains("REAL") || name.Contains("FLOA") || name.Contains("DOUB"))
                return typeof(double);
            if (name.Contains("DATE") || name.Contains("TIME"))
                return typeof(DateTime);
            if (name.Contains("BINARY") || name.Contains("IMAGE") || name.Contains("BLOB"))
                return typeof(byte[]);
            return typeof(string);
        }

        public override object GetValue(int ordinal) => ConvertTo(inner.GetValue(ordinal), GetFieldType(ordinal));

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);
        public override byte GetByte(int ordinal) => Get<byte>(ordinal);
        public override char GetChar(int ordinal) => Get<char>(ordinal);
        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);
        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);
        public override double GetDouble(int ordinal) => Get<double>(ordinal);
        public override float GetFloat(int ordinal) => Get<float>(ordinal);
        public override Guid GetGuid(int ordinal) => Get<Guid>(ordinal);
        public override short GetInt16(int ordinal) => Get<short>(ordinal);
        public override int GetInt32(int ordinal) => Get<int>(ordinal);
        public override long GetInt64(int ordinal) => Get<long>(ordinal);
        public override string GetString(int ordinal) => Get<string>(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        /// <summary>
        /// Every typed getter converts the stored value with Convert.ChangeType, so for example
        /// GetInt32 on a text or decimal column succeeds here. SQL Server Compact performs no such
        /// conversion and throws InvalidCastException.
        /// </summary>
        private T Get<T>(int ordinal) => (T)ConvertTo(inner.GetValue(ordinal), typeof(T));

        private static object ConvertTo(object value, Type type)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Guid))
                return value is byte[] bytes ? new Guid(bytes) : new Guid(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(string) && value is byte[] text)
                return Text.Encoding.UTF8.GetString(text);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
