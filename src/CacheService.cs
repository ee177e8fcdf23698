using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;

namespace Brarovo.Front.Api.EfstaSk
{
    /// <summary>
    /// The offline queue of audits and configurations: once one of them fails to reach the EFR, it
    /// and every later one are queued in the local store, in order, and resent when the EFR answers
    /// again.
    /// </summary>
    internal sealed class CacheService : IDisposable
    {
        /// <summary>
        /// How long the resend waits before each try.
        /// </summary>
        internal static TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

        private readonly object sync = new object();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool resending;

        private static Storage Storage => EfstaSkPlugin.DataStorage;

        /// <summary>
        /// Items left from an earlier run are resent from the start.
        /// </summary>
        public CacheService()
        {
            if (Storage.ContainsCachedOperations())
                StartResend(null);
        }

        /// <summary>
        /// Queues the item behind the ones already waiting; false, and nothing queued, when none wait.
        /// </summary>
        public bool CacheIfNotEmpty<T>(T item) where T : class
        {
            lock (sync)
            {
                if (!Storage.ContainsCachedOperations())
                    return false;
                Storage.CacheOperation(item);
                return true;
            }
        }

        /// <summary>
        /// Queues an item that failed to reach the EFR; the first one marks the connection as lost
        /// and starts the resend.
        /// </summary>
        public void CacheAndDelayIfEmpty<T>(T item) where T : class
        {
            lock (sync)
            {
                var wasEmpty = !Storage.ContainsCachedOperations();
                Storage.CacheOperation(item);
                if (wasEmpty && !resending)
                    StartResend(Factory.CreateAudit(AuditEvent.ConnectionLost, null));
            }
        }

        public void Dispose()
        {
            cancellation.Cancel();
        }

        private void StartResend(Audit connectionLost)
        {
            Log.Warn("Connection to EFR lost. The queued data is resent when EFR answers again.");
            resending = true;
            Task.Run(() => Resend(connectionLost)).RethrowExceptionToMainThread();
        }

        /// <summary>
        /// Waits until the EFR answers, announces the reconnection, sends the queued items oldest
        /// first, removing each once sent, and ends with SyncEnded. A failure waits and goes on from
        /// where it stopped; items queued meanwhile are sent too.
        /// </summary>
        private void Resend(Audit connectionLost)
        {
            var announcements = new Queue<Audit>();
            if (connectionLost != null)
                announcements.Enqueue(connectionLost);
            var restored = false;
            while (!cancellation.Token.WaitHandle.WaitOne(RetryDelay))
            {
                try
                {
                    EfstaSkService.GetEfrState(false);
                    if (!restored)
                    {
                        announcements.Enqueue(Factory.CreateAudit(AuditEvent.ConnectionRestored, null));
                        announcements.Enqueue(Factory.CreateAudit(AuditEvent.SyncStarted, null));
                        restored = true;
                    }
                    for (; announcements.Count > 0; announcements.Dequeue())
                        Send(announcements.Peek());
                    CachedOperationEntityItem item;
                    while ((item = Storage.TryGetFirstCachedOperation()) != null)
                    {
                        Send(item);
                        Storage.RemoveCachedOperation(item.Index);
                    }
                    Send(Factory.CreateAudit(AuditEvent.SyncEnded, null));
                    lock (sync)
                    {
                        if (!Storage.ContainsCachedOperations())
                        {
                            resending = false;
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Couldn't resend the queued data to EFR. " + e.GetType().FullName + ": " + e.Message);
                }
            }
        }

        private static void Send(Audit audit)
        {
            EfstaSkService.CheckError(EfstaSkService.ResendAudit(audit).AuditC.Result);
        }

        private static void Send(CachedOperationEntityItem item)
        {
            if (item.OperationType == CachedOperationType.Audit)
                Send(JsonHelper.DeserializeFromJson<Audit>(item.Operation, logJson: false));
            else
                EfstaSkService.CheckError(EfstaSkService.Reconfigure(JsonHelper.DeserializeFromJson<Configuration>(item.Operation, logJson: false)).Result);
        }
    }
}
