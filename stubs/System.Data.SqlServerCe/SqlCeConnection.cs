// Stand-in for SQL Server Compact over SQLite (Mono.Data.Sqlite); only what LINQ to SQL and the local storage use.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A connection to the SQLite file named by the connection string's Data Source; every other
    /// SQL Server Compact key (file mode, lock timeout, flush interval...) is ignored.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString = string.Empty;

        internal SqliteConnection Inner { get; } = new SqliteConnection();

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = "Data Source=" + GetDataSource(connectionString) + ";Version=3";
            }
        }

        /// <summary>
        /// The file path from a SQL Server Compact connection string ("Data Source = path; ...").
        /// </summary>
        internal static string GetDataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            return builder.TryGetValue("Data Source", out var value) ? Convert.ToString(value) : string.Empty;
        }

        public override string Database => string.Empty;
        public override string DataSource => GetDataSource(connectionString);
        public override string ServerVersion => "04.00.0000";
        public override ConnectionState State => Inner.State;

        /// <summary>
        /// SQL Server Compact's lock timeout (milliseconds, 2000 by default) becomes SQLite's busy
        /// timeout, so a file locked by another connection is waited on as long.
        /// </summary>
        public override void Open()
        {
            Inner.Open();
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var timeout = builder.TryGetValue("SSCE:Default Lock Timeout", out var value) ? Convert.ToInt32(value) : 2000;
            using (var command = Inner.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = " + timeout;
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new SqlCeTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

        public new SqlCeTransaction BeginTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, Inner.BeginTransaction());

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            BeginTransaction(isolationLevel);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
