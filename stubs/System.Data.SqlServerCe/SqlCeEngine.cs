// Stand-in for SQL Server Compact over SQLite (Mono.Data.Sqlite); only what LINQ to SQL and the local storage use.
using System.IO;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Creates the database file; LINQ to SQL calls it from DataContext.CreateDatabase.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        public string LocalConnectionString { get; set; }

        public SqlCeEngine()
        {
        }

        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        /// <summary>
        /// An empty file is an empty SQLite database; an existing file is an error, as in SQL Server
        /// Compact.
        /// </summary>
        public void CreateDatabase()
        {
            var path = SqlCeConnection.GetDataSource(LocalConnectionString);
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("The connection string has no Data Source.");
            if (File.Exists(path))
                throw new IOException($"The database file already exists: {path}");
            File.WriteAllBytes(path, new byte[0]);
        }

        public void Dispose()
        {
        }
    }
}
