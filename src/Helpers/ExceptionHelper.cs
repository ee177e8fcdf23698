/*
 * Carries a faulted task's exception back to the plugin's main synchronization context and
 * rethrows it there, so a background failure is not silently lost.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    public static class ExceptionHelper
    {
        public static void RethrowExceptionToMainThread(this Task task)
        {
            // The continuation runs only when the task faults; successful or cancelled tasks do
            // nothing.
            task.ContinueWith(
                failedTask => RethrowExceptionToMainThread(failedTask.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void RethrowExceptionToMainThread(AggregateException aggregateException)
        {
            if (aggregateException == null)
                return;

            // GetBaseException unwraps the aggregate to the innermost cause, and Capture keeps its
            // original stack trace for the later Throw.
            var exceptionDispatchInfo = ExceptionDispatchInfo.Capture(aggregateException.GetBaseException());
            // Specify the original exception as the state object.
            EfstaSkPlugin.MainSynchronizationContext.Post(ex => ((ExceptionDispatchInfo) ex).Throw(),
                                                        exceptionDispatchInfo);
        }
    }
}
