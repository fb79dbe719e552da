// Stand-in for Dasync.Collections: ParallelForEachAsync, an async body run over a collection with bounded parallelism.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ParallelForEachExtensions
    {
        /// <summary>
        /// Runs the body for each item on the thread pool, at most maxDegreeOfParallelism at once.
        /// After the first failure or the cancellation no further item starts; the running ones are
        /// awaited, then the first exception is rethrown as it was thrown (an OperationCanceledException
        /// from the body stays one), or OperationCanceledException is thrown when cancelled.
        /// </summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction, int maxDegreeOfParallelism, CancellationToken cancellationToken = default)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }

            var gate = new object();
            Exception firstException = null;

            using var enumerator = collection.GetEnumerator();

            async Task Worker()
            {
                while (true)
                {
                    T item;
                    lock (gate)
                    {
                        if (firstException != null || cancellationToken.IsCancellationRequested || !enumerator.MoveNext())
                        {
                            return;
                        }
                        item = enumerator.Current;
                    }

                    try
                    {
                        await asyncItemAction(item).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        lock (gate)
                        {
                            firstException ??= ex;
                        }
                        return;
                    }
                }
            }

            var workers = Enumerable.Range(0, maxDegreeOfParallelism).Select(_ => Task.Run(Worker)).ToArray();
            await Task.WhenAll(workers).ConfigureAwait(false);

            if (firstException != null)
            {
                ExceptionDispatchInfo.Capture(firstException).Throw();
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
