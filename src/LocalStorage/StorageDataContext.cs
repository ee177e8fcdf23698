/*
 * Maps the local database's three tables through LINQ to SQL and exposes queries and changes on
 * them. Each public method runs inside ExecuteDatabaseOperation, which logs any failure and
 * rethrows it. Only the cash register reads add rows in memory without saving them;
 * CreateOrUpdateRegisterState builds on them and saves. The context takes ownership of the
 * connection it is given and disposes it.
 */
using System;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    internal sealed class StorageDataContext : DataContext
    {
        /// <summary>
        /// GetTable hands back the context's table for the entity type on every access.
        /// </summary>
        private Table<PaymentTransactionEntityItem> PaymentTransactions => GetTable<PaymentTransactionEntityItem>();
        private Table<CachedOperationEntityItem> CachedOperations => GetTable<CachedOperationEntityItem>();

        private Table<CacheRegisterState> CacheRegisterStates => GetTable<CacheRegisterState>();

        private readonly SqlCeConnection connection;

        public StorageDataContext(SqlCeConnection fileOrServerOrConnection)
            : base(fileOrServerOrConnection)
        {
            connection = fileOrServerOrConnection;
        }

        /// <summary>
        /// The base context leaves a connection handed to it to its owner; this context is handed
        /// a new connection of its own, so it disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                connection.Dispose();
        }

        /// <summary>
        /// A missing row is first staged by TryGetRegisterState, so one SubmitChanges saves both
        /// the insert and the new totals: session 5 missing, last session 4 with Cache 100, deltas
        /// 20 and 20 give Cache 120 and TotalIncome 20.
        /// </summary>
        public CacheRegisterState CreateOrUpdateRegisterState(int sessionNumber, decimal deltaCache, decimal deltaTotalIncome) => ExecuteDatabaseOperation(() =>
        {
            var res = TryGetRegisterState(sessionNumber);
            res.Cache += deltaCache;
            res.TotalIncome += deltaTotalIncome;
            SubmitChanges();
            return res;
        });

        public CacheRegisterState TryGetRegisterState(int sessionNumber) => ExecuteDatabaseOperation(() =>
        {
            // The session number is unique by the table's primary key, so at most one row matches.
            var result = CacheRegisterStates.FirstOrDefault(x => x.Session == sessionNumber);
            if (result == null)
            {
                var lastState = TryGetLastRegisterState();
                // A new session carries the previous session's cash forward but starts TotalIncome
                // at its default of zero.
                result = new CacheRegisterState
                {
                    Session = sessionNumber,
                    Cache = lastState?.Cache ?? 0.0M,
                };
                // Only staged here; the row is written only if SubmitChanges runs on this same
                // context.
                CacheRegisterStates.InsertOnSubmit(result);
            }
            return result;
        });


        public CacheRegisterState TryGetLastRegisterState() => ExecuteDatabaseOperation(() =>
        {
            // The highest session number counts as the latest.
            var item = CacheRegisterStates.OrderByDescending(s => s.Session).FirstOrDefault();
            if (item == null)
            {
                // An empty table yields an unsaved zero state whose Session keeps its default
                // value.
                item = new CacheRegisterState();
                item.Cache = 0.0M;
                item.TotalIncome = 0.0M;
            }
            return item;
        });

        public void CreatePaymentTransaction(Guid orderId, string transactionInfo)
        {
            ExecuteDatabaseOperation(() =>
                {
                    var item = new PaymentTransactionEntityItem(orderId, transactionInfo);

                    PaymentTransactions.InsertOnSubmit(item);
                    SubmitChanges();
                });
        }

        public PaymentTransactionEntityItem TryGetPaymentTransaction(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
                (from item in PaymentTransactions
                where item.OrderId == orderId
                select item).SingleOrDefault());
        }

        public void RemovePaymentTransaction(Guid orderId)
        {
            ExecuteDatabaseOperation(() =>
                {
                    var item = (from i in PaymentTransactions where i.OrderId == orderId select i).SingleOrDefault();

                    // Removing an order without a stored transaction is a no-op.
                    if (item == null)
                        return;
                    PaymentTransactions.DeleteOnSubmit(item);
                    SubmitChanges();
                });
        }

        public void CacheOperation(CachedOperationType operationType, string operation)
        {
            ExecuteDatabaseOperation(() =>
                {
                    var cachedOperation = new CachedOperationEntityItem(operationType, operation);

                    CachedOperations.InsertOnSubmit(cachedOperation);
                    SubmitChanges();
                });
        }

        public bool ContainsCachedOperations()
        {
            return ExecuteDatabaseOperation(() => CachedOperations.Any());
        }

        public CachedOperationEntityItem TryGetFirstCachedOperation()
        {
            // The cached operation with the lowest Index is returned first.
            return ExecuteDatabaseOperation(() => CachedOperations.OrderBy(item => item.Index).FirstOrDefault());
        }

        public void RemoveCachedOperation(int index)
        {
            ExecuteDatabaseOperation(() =>
                {
                    var item = CachedOperations.FirstOrDefault(i => i.Index == index);

                    // An unknown index is ignored without error.
                    if (item == null)
                        return;

                    CachedOperations.DeleteOnSubmit(item);
                    SubmitChanges();
                });
        }

        /// <summary>
        /// Failures are logged and rethrown with their original stack trace, so callers still see
        /// the exception.
        /// </summary>
        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception exc)
            {
                EfstaSk.Log.Error("Database operation failed.", exc);
                throw;
            }
        }

        private static void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exc)
            {
                EfstaSk.Log.Error("Database operation failed.", exc);
                throw;
            }
        }
    }
}
