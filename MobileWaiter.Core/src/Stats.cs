using System;
using System.Collections.Generic;

namespace MobileWaiter.Core;

/// <summary>
/// Статистика официанта за период — готовая для клиента: итоги, топ блюд
/// и рейтинг, без сырых заказов.
/// </summary>
public sealed class WaiterStats
{
    /// <summary>today, yesterday, week, month — <see cref="StatPeriods" />.</summary>
    public string Period { get; init; } = StatPeriods.Today;

    /// <summary>
    /// From and To form a half-open local range [From, To).
    /// </summary>
    public DateTime From { get; init; }
    public DateTime To { get; init; }

    /// <summary>
    /// Only this waiter's orders. The rating covers everyone.
    /// </summary>
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal AvgCheck { get; init; }
    public int Guests { get; init; }
    public decimal Tips { get; init; }
    /// <summary>
    /// At most five, by quantity and then by sum.
    /// </summary>
    public IReadOnlyList<TopItem> TopItems { get; init; } = [];

    /// <summary>Рейтинг зала по выручке; null, если его не запрашивали.</summary>
    public IReadOnlyList<RatingRow>? Rating { get; init; }

    /// <summary>Время самого раннего сохранённого заказа.</summary>
    public DateTime? KnownSince { get; init; }
}

/// <summary>
/// Окна статистики. «Сегодня» и «вчера» — календарные дни, «неделя» — с
/// понедельника, «месяц» — с первого числа; обе по сегодня включительно.
/// </summary>
public static class StatPeriods
{
    public const string Today = "today";
    public const string Yesterday = "yesterday";
    public const string Week = "week";
    public const string Month = "month";

    /// <summary>
    /// Unknown, null or differently cased values fall back to Today.
    /// </summary>
    public static string Normalize(string? p) => p is Yesterday or Week or Month ? p : Today;

    /// <summary>Полуинтервал [from, to) в локальном времени.</summary>
    public static (DateTime from, DateTime to) Range(string period, DateTime localNow)
    {
        // Only the date is kept. The time of day never shifts the window.
        var today = localNow.Date;

        // ((int)DayOfWeek + 6) % 7 counts days since Monday: Monday 0, Wednesday 2, Sunday 6. Week
        // and month end at tomorrow's midnight, so today is included.
        return Normalize(period) switch
        {
            Yesterday => (today.AddDays(-1), today),
            Week => (today.AddDays(-((int)today.DayOfWeek + 6) % 7), today.AddDays(1)),
            Month => (new DateTime(today.Year, today.Month, 1), today.AddDays(1)),
            _ => (today, today.AddDays(1)),
        };
    }
}

public sealed class TopItem
{
    public string Name { get; init; } = "";
    public decimal Amount { get; init; }
    public decimal Sum { get; init; }
}

public sealed class RatingRow
{
    public int Place { get; init; }
    public string Name { get; init; } = "";
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public bool IsMe { get; init; }
}
