using System;
using System.Threading;
using System.Threading.Tasks;

namespace MobileWaiter.Core;

/// <summary>
/// Номер, которого ещё не видели, и сигнал, когда он появится — тонкая
/// обёртка над TaskCompletionSource. Так долгое ожидание устройства
/// ждёт именно новое событие, а не гоняет пустые запросы.
/// </summary>
public sealed class ChangeFeed
{
    /// <summary>
    /// The sequence starts at 1, so a device that asks with since = 0 always differs from it and
    /// gets the current number at once.
    /// </summary>
    private long _seq = 1;                 // внутри номера 0 нет — 0 значит «с начала»
    private TaskCompletionSource<long> _next = NewTcs();

    public long Seq => Interlocked.Read(ref _seq);

    /// <summary>Отметить новые события и разбудить всех ждущих.</summary>
    public void Bump()
    {
        TaskCompletionSource<long> waiters;
        long current;

        lock (this)
        {
            // Increment and swap happen together under the lock. A waiter that read _next before
            // the swap gets this number, and any later waiter waits for the next Bump.
            current = ++_seq;
            waiters = _next;
            _next = NewTcs();              // ждуны следующего события получат его
        }

        // Set after the lock is released. Continuations run asynchronously, so no awaiting code
        // runs on the caller's thread.
        waiters.TrySetResult(current);
    }

    /// <summary>
    /// Номер сразу, если события уже есть (или его запросили с начала), иначе
    /// — ждать не дольше таймаута. Таймаут штатный: устройство просто
    /// переспрашивает и получает актуальный номер.
    /// </summary>
    public async Task<long> WaitAsync(long since, TimeSpan timeout, CancellationToken ct)
    {
        Task<long> next;

        lock (this)
        {
            // Any since that is not the current number returns at once, including stale ones.
            if (since != _seq) return _seq;   // «0» — запросили с начала, ждать нечего
            next = _next.Task;
        }

        // После bump новый запрос сразу получит «есть новое» — гонка окончания
        // таймаута и события безопасна: второй запрос подберёт второе событие.
        var timer = Task.Delay(timeout, ct);

        // On timeout or cancellation the timer task wins and the current Seq is returned, which
        // equals since if nothing changed. Cancellation never throws here.
        return await Task.WhenAny(next, timer).ConfigureAwait(false) == next ? next.Result : Seq;
    }

    private static TaskCompletionSource<long> NewTcs() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
