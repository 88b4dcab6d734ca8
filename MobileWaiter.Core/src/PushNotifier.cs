using MobileWaiter.Core.Model;

namespace MobileWaiter.Core;

/// <summary>
/// Считает, какие уведомления стоит отправить сейчас. Чистая логика: состояние снимков в памяти,
/// отправка отдельно — поэтому тестируется на чистых объектах без кассы и сети.
///
/// Кому слать ready и приходящие брони — по назначению на заказ: `PushUserId` устройства равен id
/// пользователя POS этой смены.
/// </summary>
public sealed class PushNotifier
{
    /// <summary>За сколько минут до резерва шлём «хозяин скоро придёт» — оставляет время накрыть.</summary>
    public static readonly TimeSpan ReserveLead = TimeSpan.FromMinutes(15);

    private readonly IPosGateway _pos;
    private readonly DeviceRegistry _devices;
    private readonly IPushSender _sender;
    private readonly IClock _clock;

    private bool _primed;
    private readonly HashSet<Guid> _readySeen = new();
    private readonly HashSet<Guid> _reservesSeen = new();

    public PushNotifier(IPosGateway pos, DeviceRegistry devices,
                        IPushSender sender, IClock clock)
    {
        _pos = pos;
        _devices = devices;
        _sender = sender;
        _clock = clock;
    }

    /// <summary>
    /// Один проход: снять снимки, сравнить с уже виденным, разослать новое.
    /// Возвращает сообщения — чтобы можно было проверить без сети.
    /// </summary>
    public IReadOnlyList<PushMessage> Tick()
    {
        // Без устройств с разрешением на пуши нет и смысла спрашивать кассу — не дёргаем её зря.
        if (!_devices.Devices.Any(d => d.PushToken != null && d.PushUserId.HasValue))
        {
            // Когда устройство подключится, первый проход снова только запомнит текущее —
            // старые резервы и готовые блюда не вывалятся на него разом.
            _primed = false;
            return Array.Empty<PushMessage>();
        }

        var orders = _pos.GetOpenOrders();
        var reserves = _pos.GetReserves();
        // ToDictionary throws if two halls list the same table id, so a table id must be unique
        // across all halls.
        var tables = _pos.GetHalls().SelectMany(h => h.Tables).ToDictionary(t => t.Id, t => t);

        // Local time, because reserve start times are compared against it below. The window is
        // only right if Start is local too.
        var now = _clock.UtcNow.ToLocalTime();
        var messages = new List<PushMessage>();
        var readyNow = new HashSet<Guid>();

        foreach (var o in orders)
        {
            // The same filter as OrderSummary.ReadyItems: the push and the screen must agree on
            // what counts as ready.
            var ready = o.Items.Where(i => i.Status == OrderItemStatus.Sent && i.Kitchen == "ready")
                              .ToList();
            // Every ready item is recorded, even on the first pass and for orders with no waiter.
            // That way priming still memorises them.
            foreach (var i in ready) readyNow.Add(i.Id);

            // Новое — то, что не видели с прошлого прохода. Первый проход только запоминает:
            // иначе каждый официант при подключении получил бы горсть уже старых уведомлений.
            var fresh = ready.Where(i => !_readySeen.Contains(i.Id)).ToList();
            // Nothing is sent on the unprimed pass, but readyNow was already filled above.
            if (!_primed || fresh.Count == 0) continue;

            // Заказ без официанта (продажа через кассу) — уведомлять некого.
            if (o.WaiterId == null) continue;

            var title = $"{TableName(o, tables)} · готово";
            // With six fresh items the body lists the first four names and then " и ещё 2".
            var body = fresh.Count == 1
                ? $"{fresh[0].Name} — можно подавать"
                : string.Join(", ", fresh.Take(4).Select(i => i.Name))
                  + (fresh.Count > 4 ? $" и ещё {fresh.Count - 4}" : "") + " — можно подавать";
            // A waiter with no device holding a token gets nothing. The items still count as seen
            // and are not sent later.
            foreach (var token in TokensOf(d => d.PushUserId == o.WaiterId))
                messages.Add(new PushMessage
                {
                    To = token, Title = title, Body = body, Kind = "ready", OrderId = o.Id,
                });
        }
        // The seen set is replaced, not extended. An item that leaves "ready" and comes back is
        // announced again.
        _readySeen.Clear();
        _readySeen.UnionWith(readyNow);

        // Резервы на приближении — их слушает весь зал: бронь делает hostess, нести еду всё равно
        // официанту. Случайный не поднимет телефон, а упущенный гость в банкетном зале стоит дороже.
        var dueReserves = reserves.Where(r => r.Status == ReserveStatus.New
                                              && r.Start > now
                                              && r.Start - now <= ReserveLead)
                                      .ToList();
        foreach (var r in dueReserves)
        {
            // Add returns false for a reserve already recorded. Each reserve is announced once
            // while it stays in the POS list.
            if (!_reservesSeen.Add(r.Id)) continue;
            // Первый проход старые резервы не озвучивает — иначе тихий вечер прилетит зудом на всех.
            if (!_primed) continue;

            var tableName = string.Join(", ", r.TableIds.Select(id => tables.TryGetValue(id, out var t) ? t.Name : "стол"));
            var title = $"{(r.IsBanquet ? "Банкет" : "Бронь")} в {r.Start:HH:mm} · {tableName}";
            var body = $"{r.Customer?.Name ?? "Гость"}, {r.GuestsCount} гост."
                       + (string.IsNullOrEmpty(r.Comment) ? "" : $" · {r.Comment}");
            foreach (var token in TokensOf(d => d.PushUserId != null))
                messages.Add(new PushMessage
                {
                    To = token, Title = title, Body = body, Kind = "reserve", ReserveId = r.Id,
                });
        }
        if (!_primed)
            foreach (var r in dueReserves) _reservesSeen.Add(r.Id);

        // Закрытые резервы забываем — иначе памяти прибавится навсегда.
        _reservesSeen.IntersectWith(reserves.Select(r => r.Id));

        // Primed is set before sending. An empty hall resets it at the top of Tick.
        _primed = true;
        if (messages.Count > 0)
            foreach (var token in _sender.Send(messages))
                _devices.DropPushToken(token);
        return messages;
    }

    /// <summary>Уникальные не-нулевые токены устройств по условию.</summary>
    private IEnumerable<string> TokensOf(Func<PairedDevice, bool> who)
        => _devices.Devices.Where(d => d.PushToken is { } && who(d)).Select(d => d.PushToken!).Distinct();

    /// <summary>
    /// Falls back to the order number when the order has no table, or its table is in no hall.
    /// </summary>
    private static string TableName(Order o, IDictionary<Guid, Table> tables)
        => o.TableId != null && tables.TryGetValue(o.TableId.Value, out var t) ? t.Name : $"Заказ №{o.Number}";
}
