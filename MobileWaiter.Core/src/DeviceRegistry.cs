using System.Collections.Concurrent;
using MobileWaiter.Core.Model;

namespace MobileWaiter.Core;

public sealed class DeviceRegistry
{
    public TimeSpan PairingCodeLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Сколько неверных вводов терпим прежде, чем код на смене сгорит. Иначе шестизначный
    /// код можно было бы подобрать перебором.
    /// </summary>
    public const int MaxPairingFailures = 5;

    private readonly IClock _clock;
    private readonly ConcurrentDictionary<string, PairedDevice> _devices = new();
    private readonly object _codeLock = new();
    private string? _pairingCode;
    private DateTime _pairingCodeExpires;
    private int _pairingFailures;

    public DeviceRegistry(IClock clock, IEnumerable<PairedDevice>? known = null)
    {
        _clock = clock;
        // Старые записи без id получают детерминированный — по ключу, чтобы не менялся
        // при каждом запуске и пуш-токен не уезжал за новым id.
        if (known is not null)
            foreach (var d in known)
            {
                // Loaded devices keep the Key they were saved with. An empty Id is rebuilt from
                // it.
                if (d.Id == Guid.Empty) d.Id = IdFromKey(d.Key);
                _devices[d.Key] = d;
            }
    }

    /// <summary>Когда смена подключила новый телефон — чтобы сохранить список и пуштокены.</summary>
    public event Action? Changed;

    /// <summary>
    /// A sorted copy. Callers can iterate it while devices are added or removed.
    /// </summary>
    public IReadOnlyList<PairedDevice> Devices
        => _devices.Values.OrderBy(d => d.PairedAt).ToList();

    /// <summary>
    /// Текущий код подключения. Живёт до первого успешного ввода или до истечения срока:
    /// экран открывают и закрывают, и код на нём должен стоять.
    /// </summary>
    public string GetPairingCode()
    {
        lock (_codeLock)
        {
            // A new code also resets the failure count, so each code gets its own five attempts.
            if (_pairingCode is null || _clock.UtcNow >= _pairingCodeExpires)
            {
                _pairingCode = Tokens.Digits(6);
                _pairingFailures = 0;
                _pairingCodeExpires = _clock.UtcNow + PairingCodeLifetime;
            }
            return _pairingCode;
        }
    }

    /// <summary>
    /// Подключить телефон: проверить код и выдать устройству ключ.
    /// Код одноразовый — после успеха сменится, чтобы чужой не подключился по тому же коду.
    /// </summary>
    public PairedDevice Pair(string code, string deviceName)
    {
        lock (_codeLock)
        {
            // An expired but not yet replaced code still counts a failure here.
            if (_pairingCode is null || _clock.UtcNow >= _pairingCodeExpires
                || !Tokens.SafeEquals(Tokens.NormalizeCode(code), Tokens.NormalizeCode(_pairingCode)))
            {
                // Показываемый на экране код мы не трогаем — иначе опечатка мешала бы всем сразу,
                // а неверный ввод превращался бы в отказ в обслуживании. Ограничиваем только
                // сохранённый код: столько попыток подбора за его жизнь не даём.
                if (_pairingCode is not null && ++_pairingFailures >= MaxPairingFailures)
                    _pairingCode = null;
                throw new WaiterError("pairing_code_invalid",
                    "Код подключения неверный или устарел. Посмотрите код на кассе ещё раз", 403);
            }
            _pairingCode = null;                 // следующее подключение — с новым кодом
        }

        // The key is made outside the lock. The code is already consumed, so a second caller
        // cannot reuse it.
        var key = Tokens.New();
        var device = new PairedDevice
        {
            Id = IdFromKey(key),
            Key = key,
            Name = string.IsNullOrWhiteSpace(deviceName) ? "Телефон" : deviceName.Trim(),
            PairedAt = _clock.UtcNow,
        };
        _devices[device.Key] = device;
        Changed?.Invoke();
        return device;
    }

    /// <summary>Детерминированный id устройства из ключа. Одинаковый после любого перезапуска.</summary>
    private static Guid IdFromKey(string key)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        // MD5 yields exactly 16 bytes, the size the Guid constructor needs. The "device:" prefix
        // is part of the id, so changing it changes every id.
        return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("device:" + key)));
    }

    /// <summary>
    /// Привязать телефон к официанту: куда слать оповещения и чьи заказы на нём важны.
    /// Повторный вход с того же устройства на другого человека перезаписывает обе вещи —
    /// токен в платформе один, и чужие уведомления туда сыпаться не должны.
    /// </summary>
    public void SetPush(string key, string token, Guid? userId)
    {
        // An unknown key is ignored silently.
        if (!_devices.TryGetValue(key, out var device)) return;
        // No change means no Changed event and no needless save.
        if (device.PushToken == token && device.PushUserId == userId) return;

        // Токен мог числиться за другим устройством: дважды пушить на один телефон нельзя.
        if (token != null)
            foreach (var other in _devices.Values.Where(d => d.Key != key && d.PushToken == token))
                other.PushToken = null;

        // A null token keeps the user binding, but TokensOf skips this device.
        device.PushToken = token;
        device.PushUserId = userId;
        Changed?.Invoke();
    }

    /// <summary>Выход с телефона — пуши этому устройству с этой минуты больше не уйдут.</summary>
    public void ClearPushUser(string key)
    {
        if (_devices.TryGetValue(key, out var d) && d.PushUserId is not null)
        {
            d.PushUserId = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Убрать токен, который платформа объявила недействительным.</summary>
    public void DropPushToken(string token)
    {
        var changed = false;
        // Several devices can share a dropped token. All of them are cleared with one Changed
        // event.
        foreach (var d in _devices.Values.Where(d => d.PushToken == token))
        {
            d.PushToken = null;
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Устройство по ключу. <c>null</c> — ключ неизвестен: телефона нет или его списали.
    /// </summary>
    public PairedDevice? Find(string key)
        => key is not null && _devices.TryGetValue(key, out var d) ? d : null;

    /// <summary>Отозвать телефон: его ключ сразу перестанет пускать.</summary>
    public bool Revoke(string key)
    {
        // Only the device is removed. Its sessions live in SessionStore and are closed by
        // CloseAllForDevice.
        var removed = _devices.TryRemove(key, out _);
        if (removed) Changed?.Invoke();
        return removed;
    }
}

public sealed class PairedDevice
{
    /// <summary>
    /// Постоянный идентификатор устройства. Детерминированно выводится из <see cref="Key"/>,
    /// поэтому живёт и после перезапуска.
    /// Устройства, подключённые до появления id, получают его при следующей загрузке
    /// (в сохранённый список он попадает при следующем изменении реестра).
    /// </summary>
    public Guid Id { get; set; }

    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTime PairedAt { get; init; }

    /// <summary>
    /// Куда слать оповещения (FCM registration token).
    /// Вынесен на устройство, а не в сессию: обычный телефон меняет учётку сессия за сессией,
    /// и пуши ушли бы на прошлого человека. <c>null</c> — оповещений не просили.
    /// </summary>
    public string? PushToken { get; set; }

    /// <summary>
    /// Чьи именно заказы слать на это устройство: id пользователя POS, вошедшего на телефоне.
    /// <c>null</c> — никто не вошёл, оповещения не уходят.
    /// </summary>
    public Guid? PushUserId { get; set; }
}
