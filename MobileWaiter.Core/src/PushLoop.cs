namespace MobileWaiter.Core;

/// <summary>
/// Гоняет <see cref="PushNotifier"/> по таймеру и не даёт двум проходам наложиться: если
/// предыдущий ещё не кончился (долгий запрос в 1С), следующий пропускается. Иначе один снимок
/// ушёл бы дважды — и на телефон упал бы дубль.
/// </summary>
public sealed class PushLoop : IDisposable
{
    private readonly Timer _timer;
    private int _busy;

    public PushLoop(PushNotifier notifier, TimeSpan every, Action<string> log)
    {
        // The first tick runs only after one full interval, not at construction.
        _timer = new Timer(_ =>
        {
            // Exchange returns the previous flag. A 1 means another tick still holds it.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            // Errors are logged and swallowed, so the timer keeps firing.
            try { notifier.Tick(); }
            catch (Exception ex) { log("Пуши: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }, null, every, every);
    }

    public void Dispose() => _timer.Dispose();
}
