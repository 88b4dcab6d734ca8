using System;
using System.Collections.Generic;

namespace MobileWaiter.Core;

/// <summary>
/// Заказ, которого больше нет на кассе. Запись забирается до закрытия
/// и живёт на устройстве: история заказов и официантская статистика.
/// </summary>
public sealed class ClosedOrder
{
    /// <summary>
    /// Key in OrderJournal: a second record with the same Id is ignored by Merge.
    /// </summary>
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string TableName { get; set; } = "";
    /// <summary>
    /// Orders with a null waiter count in no one's stats and are left out of the rating.
    /// </summary>
    public Guid? WaiterId { get; set; }
    public string WaiterName { get; set; } = "";

    public DateTime OpenedAt { get; set; }
    /// <summary>
    /// Treated as UTC: Prune compares it with utcNow, and Between converts it with ToLocalTime.
    /// </summary>
    public DateTime ClosedAt { get; set; }

    public int GuestsCount { get; set; }
    public decimal Total { get; set; }
    public decimal Tips { get; set; }

    public bool IsDelivery { get; set; }

    /// <summary>
    /// Top dishes group lines by Name, so equal names across orders add up.
    /// </summary>
    public List<ClosedItem> Items { get; set; } = new();
    public List<ClosedPayment> Payments { get; set; } = new();
}

/// <summary>
/// Позиция закрытого заказа. Amount — количество, Sum — сумма строки.
/// </summary>
public sealed class ClosedItem
{
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Sum { get; set; }
}

public sealed class ClosedPayment
{
    public string Name { get; set; } = "";
    public decimal Sum { get; set; }
}

/// <summary>
/// Строка списка истории: без позиций и платежей, только их число.
/// </summary>
public sealed class ClosedOrderSummary
{
    public Guid Id { get; init; }
    public int Number { get; init; }
    public string TableName { get; init; } = "";
    public DateTime OpenedAt { get; init; }
    public DateTime ClosedAt { get; init; }
    public int GuestsCount { get; init; }
    public decimal Total { get; init; }
    public decimal Tips { get; init; }
    /// <summary>
    /// Counts lines, not quantity: two lines of 3 portions each give 2.
    /// </summary>
    public int ItemsCount { get; init; }

    public static ClosedOrderSummary From(ClosedOrder o) => new()
    {
        Id = o.Id,
        Number = o.Number,
        TableName = o.TableName,
        OpenedAt = o.OpenedAt,
        ClosedAt = o.ClosedAt,
        GuestsCount = o.GuestsCount,
        Total = o.Total,
        Tips = o.Tips,
        ItemsCount = o.Items.Count,
    };
}
