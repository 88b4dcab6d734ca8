/*
 * Keeps waiter sessions in memory, keyed by a random token and tied to one device key and one
 * staff user. Open sweeps idle sessions, drops the user's earlier sessions and issues a fresh
 * token. Touch checks token, device key and idle time on each request and slides LastActivity
 * forward. Close, which CloseAllForDevice and ExpireIdle both go through, tells the POS gateway to
 * forget the user only once that user has no session left.
 */
using System.Collections.Concurrent;

namespace MobileWaiter.Core;

/// <summary>
/// Сессия — в памяти, не в файле: при перезапуске службы все переподключатся.
/// Привязана к устройству (по ключу устройства).
/// </summary>
public sealed class WaiterSession
{
    public string Token { get; init; } = "";
    public string DeviceKey { get; init; } = "";
    public Model.StaffUser User { get; init; } = new Model.StaffUser();
    public DateTime LastActivity { get; set; }
}

public sealed class SessionStore
{
    private readonly IClock _clock;
    private readonly IPosGateway _pos;
    private readonly ConcurrentDictionary<string, WaiterSession> _sessions = new();

    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromHours(1);

    public SessionStore(IClock clock, IPosGateway pos) { _clock = clock; _pos = pos; }

    public IReadOnlyList<WaiterSession> Active => _sessions.Values.ToList();

    public WaiterSession Open(Model.StaffUser user, string deviceKey)
    {
        // Idle sessions are swept on each login; each expired one goes through Close, so the
        // gateway can still forget its user.
        ExpireIdle();
        // Официант входит повторно — старые сессии закрываем.
        foreach (var old in _sessions.Values.Where(s => s.User.Id == user.Id).ToList())
            _sessions.TryRemove(old.Token, out _);

        var session = new WaiterSession
        {
            Token = Tokens.New(),
            DeviceKey = deviceKey,
            User = user,
            LastActivity = _clock.UtcNow,
        };
        _sessions[session.Token] = session;
        return session;
    }

    /// <summary>
    /// Любой запрос от устройства: должен прийти этот токен и этот ключ устройства.
    /// Нет — сессия истекла; чужой токен — считается неавторизованным.
    /// </summary>
    public WaiterSession Touch(string? token, string? deviceKey)
    {
        if (token is null || !_sessions.TryGetValue(token, out var session))
            throw WaiterError.Unauthorized();
        // A valid token sent with a different device key is rejected, and the key is compared in
        // constant time.
        if (deviceKey is null || !Tokens.SafeEquals(deviceKey, session.DeviceKey))
            throw WaiterError.Unauthorized();
        // With a one-hour timeout and last activity at 10:00, a request at 11:00:01 closes the
        // session and gets 401. One at exactly 11:00 passes, since the check is strict.
        if (_clock.UtcNow - session.LastActivity > IdleTimeout)
        {
            Close(token);
            throw WaiterError.Unauthorized();
        }
        session.LastActivity = _clock.UtcNow;
        return session;
    }

    public void Close(string token)
    {
        // If TryRemove fails because the session is already gone, nothing else happens; otherwise
        // the gateway forgets the user only when no other session of theirs remains.
        if (_sessions.TryRemove(token, out var session)
            && _sessions.Values.All(s => s.User.Id != session.User.Id))
            _pos.ForgetUser(session.User.Id);
    }

    /// <summary>Отозвали устройство — все его сессии разрываем.</summary>
    public void CloseAllForDevice(string deviceKey)
    {
        // Snapshotting with ToList lets Close remove entries while the loop runs.
        foreach (var s in _sessions.Values.Where(x => x.DeviceKey == deviceKey).ToList())
            Close(s.Token);
    }

    public void ExpireIdle()
    {
        var now = _clock.UtcNow;
        foreach (var s in _sessions.Values.Where(s => now - s.LastActivity > IdleTimeout).ToList())
            Close(s.Token);
    }
}
