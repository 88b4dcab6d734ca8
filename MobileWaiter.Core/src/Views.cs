/*
 * Read-only shapes for the tablet: halls hold table views, and each table view carries its layout,
 * state, reservation and order cards. OrderSummary.From condenses one order for a given user id
 * into counts, ready items and a short preview.
 */
using MobileWaiter.Core.Model;

namespace MobileWaiter.Core;

/// <summary>Стол для планшета: макет + состояние + короткие карточки по его заказам.</summary>
public sealed class TableView
{
    public Table Table { get; init; } = new Table();
    public TableState State { get; init; }
    public Reserve? Reserve { get; init; }
    public IReadOnlyList<OrderSummary> Orders { get; init; } = Array.Empty<OrderSummary>();
}

public sealed class HallView
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<TableView> Tables { get; init; } = Array.Empty<TableView>();
}

/// <summary>Карточка заказа для списка — без машинных строк и полного состава.</summary>
public sealed class OrderSummary
{
    public Guid Id { get; init; }
    public int Number { get; init; }
    public Guid? TableId { get; init; }
    public string WaiterName { get; init; } = "";
    /// <summary>
    /// An order with no waiter is never mine, because a null WaiterId never equals a Guid.
    /// </summary>
    public bool IsMine { get; init; }
    public OrderStatus Status { get; init; }
    public int GuestsCount { get; init; }
    public decimal Total { get; init; }
    public int NewItemsCount { get; init; }
    /// <summary>Отправленные на кухню позиции, которые кухня отметила готовыми.</summary>
    public IReadOnlyList<ReadyItem> ReadyItems { get; init; } = Array.Empty<ReadyItem>();
    public DateTime OpenedAt { get; init; }

    /// <summary>Первые три неудалённые позиции: «Пицца», «Чай ×2» и т.п.</summary>
    public IReadOnlyList<string> Preview { get; init; } = Array.Empty<string>();
    public int ItemsCount { get; init; }

    public static OrderSummary From(Order o, Guid me) => new()
    {
        Id = o.Id,
        Number = o.Number,
        TableId = o.TableId,
        WaiterName = o.WaiterName,
        IsMine = o.WaiterId == me,
        Status = o.Status,
        GuestsCount = o.GuestsCount,
        Total = o.Total,
        NewItemsCount = o.Items.Count(i => i.Status == OrderItemStatus.New),
        ReadyItems = o.Items.Where(i => i.Status == OrderItemStatus.Sent && i.Kitchen == "ready")
            .Select(i => new ReadyItem { Id = i.Id, Name = i.Name }).ToList(),
        OpenedAt = o.OpenedAt,
        Preview = o.Items.Where(i => i.Status != OrderItemStatus.Deleted)
            .Take(3)
            .Select(i => i.Amount == 1 ? i.Name : $"{i.Name} ×{i.Amount:0.###}")
            .ToList(),
        ItemsCount = o.Items.Count(i => i.Status != OrderItemStatus.Deleted),
    };
}

public sealed class ReadyItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}
