using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileWaiter.Core;

/// <summary>
/// Забранные заказы. Хранит их до сорока дней — этого хватает и «вчера»,
/// и «неделе», и «месяцу», с запасом на разбор спорных счетов.
/// </summary>
public sealed class OrderJournal
{
    private readonly object _lock = new();
    private readonly Dictionary<Guid, ClosedOrder> _orders = new();

    /// <summary>
    /// Unlike Merge, a repeated Id here replaces the earlier record.
    /// </summary>
    public OrderJournal(IEnumerable<ClosedOrder>? known = null)
    {
        if (known is null) return;

        foreach (var o in known)
            _orders[o.Id] = o;
    }

    /// <summary>Добавлены новые заказы.</summary>
    public event Action<IReadOnlyList<ClosedOrder>>? Added;

    public int Count { get { lock (_lock) return _orders.Count; } }

    /// <summary>
    /// Добавить пришедшие записи. Уже известные не трогаются: заказ
    /// закрывается один раз. Вернуть добавленные.
    /// </summary>
    public IReadOnlyList<ClosedOrder> Merge(IEnumerable<ClosedOrder> orders)
    {
        var added = new List<ClosedOrder>();

        // Duplicates inside one batch are also skipped, because the first copy is already in the
        // dictionary when the second is checked.
        lock (_lock)
            foreach (var o in orders)
                if (!_orders.ContainsKey(o.Id))
                {
                    _orders[o.Id] = o;
                    added.Add(o);
                }

        // Raised outside the lock and only when something was added, so a slow handler does not
        // block other readers.
        if (added.Count > 0)
            Added?.Invoke(added);

        return added;
    }

    /// <summary>
    /// Выбросить заказы, закрытые раньше периода хранения. Вернуть, менялось
    /// ли содержимое: пересохранять список незачем, пока ничего не ушло.
    /// </summary>
    public bool Prune(DateTime utcNow)
    {
        lock (_lock)
        {
            // The cutoff is utcNow minus 40 days. An order closed exactly at the cutoff is kept.
            var stale = _orders.Values.Where(o => o.ClosedAt < utcNow - Keep)
                .Select(o => o.Id).ToList();

            foreach (var id in stale)
                _orders.Remove(id);

            return stale.Count > 0;
        }
    }

    /// <summary>Всё, независимо от даты.</summary>
    public IReadOnlyList<ClosedOrder> All()
    {
        // A new list, so callers iterate it without the lock. The order objects themselves are
        // shared.
        lock (_lock) return _orders.Values.ToList();
    }

    /// <summary>Заказ по идентификатору или null.</summary>
    public ClosedOrder? Find(Guid id)
    {
        lock (_lock) return _orders.TryGetValue(id, out var o) ? o : null;
    }

    /// <summary>Заказы, закрытые в локальном полуинтервале [from, to), новые сначала.</summary>
    public IReadOnlyList<ClosedOrder> Between(DateTime fromLocal, DateTime toLocal)
    {
        lock (_lock)
            return _orders.Values
                .Where(o => { var c = o.ClosedAt.ToLocalTime(); return c >= fromLocal && c < toLocal; })
                .OrderByDescending(o => o.ClosedAt).ToList();
    }

    /// <summary>Время закрытия самого раннего сохранённого заказа.</summary>
    public DateTime? Earliest()
    {
        // Min throws on an empty sequence, hence the explicit null.
        lock (_lock) return _orders.Count == 0 ? null : _orders.Values.Min(o => o.ClosedAt);
    }

    // — Статистика ——————————————————————————————————————————————————————

    /// <summary>
    /// Статистика официанта за период: его заказы, выручка, средний чек,
    /// гости, чаевые, пять самых ходовых блюд и, по запросу, рейтинг зала.
    /// </summary>
    public static WaiterStats Stats(IReadOnlyList<ClosedOrder> period, Guid me,
        string periodName, DateTime from, DateTime to, bool rating, DateTime? knownSince)
    {
        // period must already be limited to the date range. Only the waiter is filtered here.
        var mine = period.Where(o => o.WaiterId == me).ToList();
        var revenue = mine.Sum(o => o.Total);

        var items = mine.SelectMany(o => o.Items);

        // AvgCheck is 0 with no orders and is rounded to whole units, midpoint away from zero:
        // 2501 / 2 = 1250.5 gives 1251. At most five top dishes, ties broken by Sum. The rating
        // uses all of period, not just mine.
        return new()
        {
            Period = periodName,
            From = from,
            To = to,
            Orders = mine.Count,
            Revenue = revenue,
            AvgCheck = mine.Count == 0 ? 0m : Math.Round(revenue / mine.Count, 0, MidpointRounding.AwayFromZero),
            Guests = mine.Sum(o => o.GuestsCount),
            Tips = mine.Sum(o => o.Tips),
            TopItems = items.GroupBy(i => i.Name).Select(g => new TopItem
            {
                Name = g.Key,
                Amount = g.Sum(i => i.Amount),
                Sum = g.Sum(i => i.Sum),
            }).OrderByDescending(i => i.Amount).ThenByDescending(i => i.Sum).Take(5).ToList(),
            Rating = rating ? Rating(period, me) : null,
            KnownSince = knownSince,
        };
    }

    /// <summary>
    /// Лидеры считаются по всем официантам, что есть в истории: закрыл
    /// заказ — уже в зачёт. Заказы без официанта в рейтинг не идут.
    /// </summary>
    private static IReadOnlyList<RatingRow> Rating(IReadOnlyList<ClosedOrder> period, Guid me) =>
        period.Where(o => o.WaiterId is not null)
            .GroupBy(o => o.WaiterId!.Value)
            .Select(g => (g.Key, Name: g.OrderByDescending(o => o.ClosedAt).First().WaiterName,
                          Orders: g.Count(), Revenue: g.Sum(o => o.Total)))
            .OrderByDescending(r => r.Revenue).ThenByDescending(r => r.Orders).ThenBy(r => r.Name)
            .Select((r, i) => new RatingRow { Place = i + 1, Name = r.Name, Orders = r.Orders, Revenue = r.Revenue, IsMe = r.Key == me }).ToList();

    /// <summary>Сколько хранить заказы: хватит и «месяцу», с запасом на разбор спорных счетов.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(40);
}
