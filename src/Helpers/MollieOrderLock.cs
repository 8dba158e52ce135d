using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MolliePayment.Helpers;

/// <summary>
/// Per-order async lock to serialize concurrent processing for the same order.
/// One semaphore per order GUID within the plugin lifetime.
/// </summary>
public static class MollieOrderLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Locks = new();

    /// <summary>
    /// Acquires an async lock for the given order GUID.
    /// Release with <see cref="IDisposable.Dispose"/>.
    /// Throws <see cref="TimeoutException"/> when the lock is not acquired in time.
    /// </summary>
    public static async Task<IDisposable> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        while (true)
        {
            var semaphore = Locks.GetOrAdd(orderGuid, _ => new SemaphoreSlim(1, 1));
            var acquired = await semaphore.WaitAsync(timeoutMs);
            if (!acquired)
                throw new TimeoutException($"The order {orderGuid} is still being processed by another request.");

            // A semaphore its last holder has removed is passed on: the waiter moves to the order's current one
            if (Locks.TryGetValue(orderGuid, out var current) && current == semaphore)
                return new LockHandle(orderGuid, semaphore, acquired);
            semaphore.Release();
        }
    }

    private sealed class LockHandle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly SemaphoreSlim _semaphore;
        private readonly bool _acquired;
        private bool _disposed;

        public LockHandle(Guid orderGuid, SemaphoreSlim semaphore, bool acquired)
        {
            _orderGuid = orderGuid;
            _semaphore = semaphore;
            _acquired = acquired;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // Clean up the semaphore while it is still held, so that no request can take it after its removal
            Locks.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(_orderGuid, _semaphore));

            if (_acquired)
                _semaphore.Release();
        }
    }
}
