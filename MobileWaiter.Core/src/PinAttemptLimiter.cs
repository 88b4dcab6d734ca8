using System.Collections.Concurrent;

namespace MobileWaiter.Core;

/// <summary>
/// Считает неверные вводы PIN по устройству: после <see cref="MaxFails"/> подряд устройство
/// на <see cref="LockTime"/> запирается. Без этого короткий PIN легко перебрать.
/// </summary>
public sealed class PinAttemptLimiter
{
    public int MaxFails { get; set; } = 5;
    public TimeSpan LockTime { get; set; } = TimeSpan.FromMinutes(1);

    private readonly IClock _clock;
    private readonly ConcurrentDictionary<string, (int fails, DateTime until)> _state = new();

    public PinAttemptLimiter(IClock clock) => _clock = clock;

    /// <summary>
    /// Бросает <c>pin_locked</c>, пока устройство заперто после череды неверных попыток.
    /// </summary>
    public void EnsureAllowed(string deviceKey)
    {
        // A device with no failures, or whose lock has passed, is allowed.
        if (_state.TryGetValue(deviceKey, out var s) && s.until > _clock.UtcNow)
        {
            // Rounded up, so 0.2 s left shows as 1 s rather than 0.
            var left = (int)Math.Ceiling((s.until - _clock.UtcNow).TotalSeconds);
            throw new WaiterError("pin_locked", $"Слишком много попыток. Подождите {left} с", 429);
        }
    }
    public void Fail(string deviceKey)
        => _state.AddOrUpdate(deviceKey, _ => (1, DateTime.MinValue), (_, s) =>
        {
            var fails = s.fails + 1;
            // On the fifth failure the count returns to 0 and the device is locked for LockTime.
            // After that, five more tries are allowed.
            return fails < MaxFails ? (fails, s.until) : (0, _clock.UtcNow + LockTime);
        });

    /// <summary>Верный PIN сбрасывает счёт неудач.</summary>
    public void Success(string deviceKey) => _state.TryRemove(deviceKey, out _);
}
