/*
 * Runs index ranges in parallel under a thread budget that flows with the async execution context.
 * Limit narrows the budget for a scope, and For either runs the range inline or hands it to
 * Parallel.For. The outermost parallel For creates a ConcurrentExclusiveSchedulerPair and stores
 * it in async-local state. For calls nested inside its actions then queue onto the same concurrent
 * scheduler, so the whole tree shares one concurrency cap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Core
{
    public static class IwParallelWorkBudget
    {
        /// <summary>
        /// AsyncLocal keeps each flow's limit separate and carries it into tasks and awaits started
        /// inside a Limit scope.
        /// </summary>
        private static readonly AsyncLocal<int?> threadLimit = new AsyncLocal<int?>();
        private static readonly AsyncLocal<ConcurrentExclusiveSchedulerPair?> batchScheduler =
            new AsyncLocal<ConcurrentExclusiveSchedulerPair?>();

        public static int AvailableThreads => threadLimit.Value ?? Math.Max(1, Environment.ProcessorCount);

        /// <summary>
        /// Limits only shrink: under a budget of 4, Limit(16) still gives 4. Scopes should be
        /// disposed innermost first, because each one restores the value it saw.
        /// </summary>
        public static IDisposable Limit(int threads)
        {
            if (threads < 1) throw new ArgumentOutOfRangeException(nameof(threads));
            return new BudgetScope(Math.Min(threads, AvailableThreads));
        }

        /// <summary>
        /// Returns 3 for 3 items on 8 threads, and 0 for zero items.
        /// </summary>
        public static int WorkerCount(int itemCount)
        {
            if (itemCount < 0) throw new ArgumentOutOfRangeException(nameof(itemCount));
            return Math.Min(itemCount, AvailableThreads);
        }

        public static void For(int itemCount, Action<int> action)
        {
            For(0, itemCount, new ParallelOptions { MaxDegreeOfParallelism = AvailableThreads }, action);
        }

        public static void For(int fromInclusive, int toExclusive,
            ParallelOptions options, Action<int> action)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(action);
            if (toExclusive < fromInclusive)
                throw new ArgumentOutOfRangeException(nameof(toExclusive));
            // Cancellation is checked even when the range is empty.
            options.CancellationToken.ThrowIfCancellationRequested();
            if (toExclusive == fromInclusive) return;

            // A negative degree, which is the ParallelOptions default, means the full budget is
            // used.
            int degree = options.MaxDegreeOfParallelism < 0 ? AvailableThreads :
                Math.Min(AvailableThreads, options.MaxDegreeOfParallelism);
            // Single-range work is executed inline, so kernels never queue a
            // nested leaf For. This keeps nested algorithms independent of
            // TaskScheduler's internal work-stealing order.
            if (degree == 1 || toExclusive - fromInclusive == 1)
            {
                for (int index = fromInclusive; index < toExclusive; index++)
                {
                    options.CancellationToken.ThrowIfCancellationRequested();
                    action(index);
                }
                return;
            }

            ConcurrentExclusiveSchedulerPair? scheduler = batchScheduler.Value;
            // Only the call that created the pair clears and completes it. Nested calls find it
            // already set and leave it alone.
            bool owner = scheduler is null;
            // The pair's cap is fixed at the budget the outermost call saw.
            scheduler ??= new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, AvailableThreads);
            batchScheduler.Value = scheduler;
            try
            {
                Parallel.For(fromInclusive, toExclusive, new ParallelOptions
                {
                    MaxDegreeOfParallelism = degree,
                    CancellationToken = options.CancellationToken,
                    TaskScheduler = scheduler.ConcurrentScheduler
                }, action);
            }
            finally
            {
                if (owner)
                {
                    batchScheduler.Value = null;
                    scheduler.Complete();
                }
            }
        }

        private sealed class BudgetScope : IDisposable
        {
            private readonly int? previous;
            private bool disposed;
            /// <summary>
            /// Captures the current limit so that Dispose can restore it.
            /// </summary>
            internal BudgetScope(int threads) { previous = threadLimit.Value; threadLimit.Value = threads; }
            public void Dispose()
            {
                // Repeated calls are ignored, so the limit is restored only once.
                if (disposed) return;
                threadLimit.Value = previous;
                disposed = true;
            }
        }
    }
}
