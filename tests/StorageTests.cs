/*
 * Checks that the local SQL Server Compact store keeps register totals, payment transactions and
 * the queue of operations when it is opened again, and that it rebuilds a table dropped from
 * outside. The host's data folder points at a new temp folder for the test, so it starts from an
 * empty store, and is put back before the assertions.
 */
using System;
using System.IO;
using System.Data.SqlServerCe;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Xunit;

namespace EfstaSk.Tests
{
    public class StorageTests : TestHost
    {
        [Fact]
        public void TheStoreKeepsTotalsSalesAndTheQueueAcrossReopening()
        {
            var dataFolder = Host.DataFolder;
            Host.DataFolder = Path.Combine(Path.GetTempPath(), "efstask-storage-" + Guid.NewGuid().ToString("N"));
            var storage = new Storage();
            var orderId = Guid.NewGuid();

            storage.CreateOrUpdateCacheRegisterState(1, 10.50m, 10.50m);
            // The amount is added to the session's cash rather than replacing it: 10.50 plus -0.50
            // gives 10.00.
            storage.CreateOrUpdateCacheRegisterState(1, -0.50m, 2.00m);
            // Asking for session 2 before it has a state gives the cash carried over from session
            // 1, while the last stored state still belongs to session 1.
            Assert.Equal(10.00m, storage.GetCacheRegisterState(2).Cache);
            Assert.Equal(1, storage.GetCacheLastRegisterState().Session);
            storage.CreateOrUpdateCacheRegisterState(2, 1.00m, 1.00m);
            storage.CreatePaymentTransaction(orderId, "{\"FN\":\"1\"}");
            storage.CreatePaymentTransaction(Guid.NewGuid(), "{\"FN\":\"2\"}");
            storage.CacheOperation(Factory.CreateAudit(AuditEvent.SyncStarted, null));
            storage.CacheOperation(Factory.CreateConfiguration());
            var reopened = new Storage();
            // Read through a second Storage instance opened on the same file.
            var second = reopened.GetCacheRegisterState(2);
            // Dropping the table from outside makes the next Storage recreate it empty, so new
            // states start from zero cash.
            using (var connection = new SqlCeConnection($"Data Source = {Path.Combine(Host.DataFolder, "Storage.sdf")}"))
            {
                connection.Open();
                var drop = connection.CreateCommand();
                drop.CommandText = "DROP TABLE CacheRegisterState";
                drop.ExecuteNonQuery();
            }
            var rebuilt = new Storage();
            Host.DataFolder = dataFolder;

            // Cash keeps adding across sessions, 10.00 plus 1.00 giving 11.00, while total income
            // starts over with session 2.
            Assert.Equal((11.00m, 1.00m), (second.Cache, second.TotalIncome));
            Assert.Equal("{\"FN\":\"1\"}", reopened.TryGetPaymentTransaction(orderId).TransactionInfo);
            reopened.RemovePaymentTransaction(orderId);
            Assert.Null(reopened.TryGetPaymentTransaction(orderId));
            var first = reopened.TryGetFirstCachedOperation();
            Assert.Equal(CachedOperationType.Audit, first.OperationType);
            reopened.RemoveCachedOperation(first.Index);
            // Removing the first queued item by its Index makes the configuration queued after it
            // first.
            Assert.Equal(CachedOperationType.Configuration, reopened.TryGetFirstCachedOperation().OperationType);
            Assert.Equal(0m, rebuilt.GetCacheLastRegisterState().Cache);
            Assert.Equal(5.00m, rebuilt.CreateOrUpdateCacheRegisterState(3, 5.00m, 5.00m).Cache);
        }
    }
}
