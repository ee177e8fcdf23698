/*
 * Keeps the plugin's local state in a SQL Server Compact file in the integration's data directory.
 * The constructor builds the file path and connection string, recreates the database when the file
 * is missing, and then ensures the cash register state table exists. Every public method opens its
 * own context on a new connection and disposes both before returning. Through that context it
 * reads or changes per-session register totals, payment transactions keyed by order ID and a queue
 * of operations serialized to JSON.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    internal sealed class Storage
    {
        /// <summary>
        /// The SQL Server Compact settings cap the file at 2048 MB, wait up to 300000 ms (five
        /// minutes) for locks and flush to disk every second.
        /// </summary>
        private const string ConnectionStringFormat =
            "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

        private const string DbFileName = "Storage.sdf";


        private readonly string connectionString;
        private string DatabaseFileFullPath { get; }

        /// <summary>
        /// Read on each access, so the path is whatever the integration reports at that moment.
        /// </summary>
        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        public Storage()
        {
            DatabaseFileFullPath = Path.Combine(RootFolderName, DbFileName);
            Log.Info("Path to db: " + DatabaseFileFullPath);
            connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            Log.Info("Connection string: " + connectionString);
            Log.Info("Check and open db..");
            // Must run before the table check, because the check opens the database file.
            CheckStorageFolder();
            CreateCacheRegisterStateTableIfMissing();
            Log.Info("Db opened");
        }

        private void CreateCacheRegisterStateTableIfMissing()
        {
            using (var context = GetDataContext())
            {
                // The table counts as present when INFORMATION_SCHEMA lists at least one column
                // for it.
                var exists = context.ExecuteQuery<int>("SELECT count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CacheRegisterState'").FirstOrDefault() > 0;
                if (!exists)
                {
                    // Session is the primary key, so there is at most one row per session number.
                    context.ExecuteCommand(@"CREATE TABLE [CacheRegisterState] (
                        	Session INT PRIMARY KEY NOT NULL,
	                        Cache NUMERIC(18, 4) NOT NULL,
	                        TotalIncome NUMERIC(18, 4) NOT NULL
                        );");
                }
            }
        }

        /// <summary>
        /// Each context gets a fresh connection, which StorageDataContext disposes along with
        /// itself.
        /// </summary>
        private StorageDataContext GetDataContext() => 
            GetDataContext(new SqlCeConnection(connectionString));

        private static StorageDataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            return new StorageDataContext(connection);
        }

        /// <summary>
        /// Adds the deltas to the session's row, creating it first if needed, and returns the saved
        /// state.
        /// </summary>
        public CacheRegisterState CreateOrUpdateCacheRegisterState(int sessionNumber, decimal deltaCache, decimal deltaTotalIncome)
        {
            using (var context = GetDataContext())
                return context.CreateOrUpdateRegisterState(sessionNumber, deltaCache, deltaTotalIncome);
        }

        /// <summary>
        /// A missing session comes back as a new, unsaved row; it is discarded when the context is
        /// disposed.
        /// </summary>
        public CacheRegisterState GetCacheRegisterState(int sessionNumber)
        {
            using (var context = GetDataContext())
                return context.TryGetRegisterState(sessionNumber);
        }

        public CacheRegisterState GetCacheLastRegisterState()
        {
            using (var context = GetDataContext())
                return context.TryGetLastRegisterState();
        }

        public PaymentTransactionEntityItem TryGetPaymentTransaction(Guid orderId)
        {
            using (var context = GetDataContext())
                return context.TryGetPaymentTransaction(orderId);
        }

        public void CreatePaymentTransaction(Guid orderId, string transactionInfo)
        {
            using (var context = GetDataContext())
                context.CreatePaymentTransaction(orderId, transactionInfo);
        }

        public void RemovePaymentTransaction(Guid orderId)
        {
            using (var context = GetDataContext())
                context.RemovePaymentTransaction(orderId);
        }

        public void CacheOperation<T>(T operation) where T : class
        {
            using (var context = GetDataContext())
            {
                // The branch is chosen by the generic argument, not by the runtime type, so an
                // object passed as a type derived from Audit or Configuration throws
                // NotSupportedException.
                if (typeof(T) == typeof(Audit))
                {
                    // The operation is stored as JSON without logging its content.
                    context.CacheOperation(CachedOperationType.Audit,
                                           JsonHelper.SerializeToJson(operation, logJson: false));
                }
                else if (typeof(T) == typeof(Configuration))
                {
                    context.CacheOperation(CachedOperationType.Configuration,
                                           JsonHelper.SerializeToJson(operation, logJson: false));
                }
                else
                {
                    throw new NotSupportedException($"Type {typeof(T)} is not supported.");
                }
            }
        }

        public bool ContainsCachedOperations()
        {
            using (var context = GetDataContext())
                return context.ContainsCachedOperations();
        }

        public CachedOperationEntityItem TryGetFirstCachedOperation()
        {
            using (var context = GetDataContext())
                return context.TryGetFirstCachedOperation();
        }

        public void RemoveCachedOperation(int index)
        {
            using (var context = GetDataContext())
                context.RemoveCachedOperation(index);
        }



        private void CheckStorageFolder()
        {
            // An existing file is kept as is; only a missing one triggers creation.
            if (File.Exists(DatabaseFileFullPath))
                return;
            // Try to restore database if it wasn't found by the specified path.
            Directory.CreateDirectory(RootFolderName);
            RecreateDatabase();
        }

        private void RecreateDatabase()
        {
            Log.Info("Started restoring DB.");

            using (var context = GetDataContext(new SqlCeConnection(connectionString)))
            {
                Log.Info("Creating clean DB.");
                // The connection is closed first so the database file is not held open while it is
                // deleted and recreated.
                context.Connection.Close();
                context.DeleteDatabase();
                context.CreateDatabase();
            }
        }
    }
}
