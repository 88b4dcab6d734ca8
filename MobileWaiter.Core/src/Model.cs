/*
 * Defines the shapes that cross between till and phone: staff, halls and tables, orders with
 * guests, items, modifiers and discounts, the menu with sizes and modifier groups, payment and
 * discount lookups, customers, reserves and deliveries. It also defines the request shapes the
 * phone sends back: the New* classes and ReserveChange. Every property is init-only, so an object
 * is fixed once built, and a changed order has to come as a new Order. Lists default to empty
 * arrays rather than null, so readers can enumerate them without checks; a property typed as
 * nullable is one where null carries a meaning. The only logic is MenuProduct.AvailableIn,
 * Reserve.End and PhoneQuery.Variants.
 */
namespace MobileWaiter.Core.Model;

// Модель кассы глазами официанта. Её заполняет касса (IPosGateway), а телефон получает как JSON.

/// <summary>Сотрудник кассы, вошедший по PIN.</summary>
public sealed class StaffUser
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public bool CanEditForeignOrders { get; init; }
}

public sealed class Colleague
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}

// ---------------- зал ----------------

public sealed class Hall
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<Table> Tables { get; init; } = Array.Empty<Table>();
}

public sealed class Table
{
    public Guid Id { get; init; }
    public Guid HallId { get; init; }
    public int Number { get; init; }
    public string Name { get; init; } = "";
    public int Seats { get; init; }
}

public enum TableState { Free, Mine, Busy, Reserved }

// ---------------- заказ ----------------

public enum OrderStatus { New, Bill, Closed, Deleted }

/// <summary>New — ещё не на кухне, Sent — напечатано на кухню.</summary>
public enum OrderItemStatus { New, Sent, Deleted }

public sealed class Order
{
    public Guid Id { get; init; }
    public int Number { get; init; }
    public Guid? TableId { get; init; }
    /// <summary>
    /// Both a single nullable table id and a list of table ids are kept; neither is derived from
    /// the other here.
    /// </summary>
    public IReadOnlyList<Guid> TableIds { get; init; } = Array.Empty<Guid>();
    public Guid? WaiterId { get; init; }
    public string WaiterName { get; init; } = "";
    public OrderStatus Status { get; init; }
    public DateTime OpenedAt { get; init; }
    public int GuestsCount { get; init; }
    public IReadOnlyList<OrderGuest> Guests { get; init; } = Array.Empty<OrderGuest>();
    public IReadOnlyList<OrderItem> Items { get; init; } = Array.Empty<OrderItem>();
    public decimal Total { get; init; }
    public decimal FullSum { get; init; }
    public IReadOnlyList<OrderDiscount> Discounts { get; init; } = Array.Empty<OrderDiscount>();
    public Guid? PriceCategoryId { get; init; }
    public string? PriceCategoryName { get; init; }
    public string? Comment { get; init; }
    public IReadOnlyList<Customer> Customers { get; init; } = Array.Empty<Customer>();
    public Guid? ReserveId { get; init; }
    /// <summary>
    /// Both stay null when the till sends nothing for them.
    /// </summary>
    public OrderLoyalty? Loyalty { get; init; }
    public DeliveryInfo? Delivery { get; init; }
    /// <summary>Версия заказа на кассе: правка с устаревшей версией отклоняется.</summary>
    public string Revision { get; init; } = "";
}

public sealed class OrderGuest
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}

public sealed class OrderItem
{
    public Guid Id { get; init; }
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public Guid? SizeId { get; init; }
    public string? SizeName { get; init; }
    /// <summary>
    /// Null leaves the item without a guest, so Guests need not cover every item.
    /// </summary>
    public Guid? GuestId { get; init; }
    /// <summary>
    /// The amount is decimal, so a fractional amount such as 0.35 fits. Modifier amounts below are
    /// whole numbers.
    /// </summary>
    public decimal Amount { get; init; }
    public decimal Price { get; init; }
    public decimal Sum { get; init; }
    public int Course { get; init; }
    public string? Comment { get; init; }
    public bool Marked { get; init; }
    public bool MarkOptional { get; init; }
    /// <summary>Хвост привязанной марки; null — марки нет.</summary>
    public string? MarkTail { get; init; }
    public bool MarkSkipped { get; init; }
    public OrderItemStatus Status { get; init; }
    /// <summary>Состояние на кухне: cooking, ready, served, printed; null — не отправлено.</summary>
    public string? Kitchen { get; init; }
    public IReadOnlyList<OrderItemModifier> Modifiers { get; init; } = Array.Empty<OrderItemModifier>();
}

public sealed class OrderItemModifier
{
    public Guid ProductId { get; init; }
    public Guid? GroupId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// This is an int, unlike OrderItem.Amount, so a modifier counts whole portions only.
    /// </summary>
    public int Amount { get; init; }
    public decimal Price { get; init; }
}

public sealed class OrderDiscount
{
    public Guid TypeId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Null leaves the discount without a sum of its own.
    /// </summary>
    public decimal? Sum { get; init; }
}

/// <summary>Бонусы гостя по заказу.</summary>
public sealed class OrderLoyalty
{
}

public sealed class DeliveryInfo
{
    public bool IsPickup { get; init; }
    public string Status { get; init; } = "";
    public string? ClientName { get; init; }
    public string? Phone { get; init; }
    public string? Address { get; init; }
    /// <summary>
    /// This is non-nullable, unlike NewDelivery.ExpectedTime, so a DeliveryInfo always carries some
    /// time value.
    /// </summary>
    public DateTime ExpectedTime { get; init; }
    public string? Comment { get; init; }
    public string? CourierName { get; init; }
}

/// <summary>Позиция, которую телефон добавляет в заказ. Неприсланное — как у позиции по умолчанию.</summary>
public sealed class NewOrderItem
{
    public Guid ProductId { get; init; }
    public Guid? SizeId { get; init; }
    /// <summary>
    /// When a request sends only ProductId, the item gets Amount 1, Course 1, no guest, no comment
    /// and no modifiers.
    /// </summary>
    public decimal Amount { get; init; } = 1;
    public int Course { get; init; } = 1;
    public string? Comment { get; init; }
    public Guid? GuestId { get; init; }
    /// <summary>Только для блюда со свободной ценой.</summary>
    public decimal? Price { get; init; }
    public IReadOnlyList<NewOrderModifier> Modifiers { get; init; } = Array.Empty<NewOrderModifier>();
}

public sealed class NewOrderModifier
{
    public Guid ProductId { get; init; }
    /// <summary>null — простой модификатор без группы.</summary>
    public Guid? GroupId { get; init; }
    /// <summary>
    /// A modifier sent without an amount counts as one.
    /// </summary>
    public int Amount { get; init; } = 1;
}

// ---------------- меню ----------------

public sealed class Menu
{
    public string Version { get; init; } = "";
    public IReadOnlyList<MenuGroup> Groups { get; init; } = Array.Empty<MenuGroup>();
    public IReadOnlyList<MenuProduct> Products { get; init; } = Array.Empty<MenuProduct>();
}

public sealed class MenuGroup
{
    public Guid Id { get; init; }
    public Guid? ParentId { get; init; }
    public string Name { get; init; } = "";
    public int Order { get; init; }
    public string? Color { get; init; }
    public bool HasImage { get; init; }
}

public sealed class MenuProduct
{
    public Guid Id { get; init; }
    /// <summary>
    /// A product may sit outside any group.
    /// </summary>
    public Guid? GroupId { get; init; }
    public string Name { get; init; } = "";
    public string? Code { get; init; }
    public string? Description { get; init; }
    public decimal Price { get; init; }
    public string? Color { get; init; }
    public bool HasImage { get; init; }
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();
    public bool ByWeight { get; init; }
    public bool OpenPrice { get; init; }
    public bool Marked { get; init; }
    public bool MarkOptional { get; init; }
    /// <summary>Залы, в меню которых есть блюдо; null — во всех.</summary>
    public IReadOnlyList<Guid>? HallIds { get; init; }
    public IReadOnlyList<ProductSize> Sizes { get; init; } = Array.Empty<ProductSize>();
    public IReadOnlyList<ModifierGroup> ModifierGroups { get; init; } = Array.Empty<ModifierGroup>();
    public int Order { get; init; }

    /// <summary>Есть ли блюдо в меню зала. Зал не известен (доставка) — есть.</summary>
    public bool AvailableIn(Guid? hallId) => HallIds is null || hallId is null || HallIds.Contains(hallId.Value);
}

public sealed class ProductSize
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    /// <summary>
    /// IsDefault marks the size to preselect, and each size carries its own Price next to the
    /// product's Price.
    /// </summary>
    public bool IsDefault { get; init; }
}

/// <summary>Группа модификаторов блюда; Id null — простые модификаторы без группы.</summary>
public sealed class ModifierGroup
{
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Limits apply per group here, while each ModifierOption also carries its own Min, Max and
    /// Default amounts.
    /// </summary>
    public int MinAmount { get; init; }
    /// <summary>0 — без ограничения.</summary>
    public int MaxAmount { get; init; }
    public IReadOnlyList<ModifierOption> Options { get; init; } = Array.Empty<ModifierOption>();
}

public sealed class ModifierOption
{
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public int MinAmount { get; init; }
    public int MaxAmount { get; init; }
    public int DefaultAmount { get; init; }
}

public sealed class MenuImage
{
    /// <summary>
    /// An empty array is the default, so a missing image reads as zero bytes, not null.
    /// </summary>
    public byte[] Data { get; init; } = Array.Empty<byte>();
    public string ContentType { get; init; } = "";
}

public sealed class StopListEntry
{
    public Guid ProductId { get; init; }
    /// <summary>null — остаток на блюдо целиком.</summary>
    public Guid? SizeId { get; init; }
    /// <summary>
    /// Remaining is decimal, like OrderItem.Amount, so it can hold fractional stock.
    /// </summary>
    public decimal Remaining { get; init; }
}

// ---------------- расчёт, скидки, удаление ----------------

public enum PaymentKind { Cash, Card, External }

public sealed class PaymentType
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public PaymentKind Kind { get; init; }
    public bool Combinable { get; init; }
}

public sealed class NewPayment
{
    public Guid TypeId { get; init; }
    public decimal Sum { get; init; }
}

public sealed class PaymentResult
{
    public Order Order { get; init; } = new Order();
    public decimal Change { get; init; }
}

public sealed class DiscountType
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}

public sealed class PriceCategory
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
}

public sealed class RemovalReason
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// When this is true, DeletePrintedItems is expected to get a comment with this reason.
    /// </summary>
    public bool CommentRequired { get; init; }
}

// ---------------- гости ----------------

public sealed class Customer
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string? Phone { get; init; }
    public string? CardNumber { get; init; }
}

/// <summary>Запись телефона, по которой касса может хранить гостя.</summary>
public static class PhoneQuery
{
    /// <summary>
    /// Варианты записи номера: «+79161234567», «79161234567», «89161234567», «9161234567».
    /// В запросе меньше десяти цифр — это не телефон, вариантов нет.
    /// </summary>
    public static IReadOnlyList<string> Variants(string? query)
    {
        // A null query is read as empty. Only digits are kept, so "+7 (916) 123-45-67" becomes
        // "79161234567".
        var digits = new string((query ?? "").Where(char.IsDigit).ToArray());
        // Fewer than 10 digits, or more than 15, gives an empty list, so the search runs with no
        // phone variants.
        if (digits.Length is < 10 or > 15) return Array.Empty<string>();
        // Российский номер: 10 цифр или 11 с семёркой или восьмёркой в начале.
        var local = digits.Length == 10 ? digits
            : digits.Length == 11 && digits[0] is '7' or '8' ? digits.Substring(1) : null;
        // A local number yields four forms: "+7", "7" and "8" before it, and the bare ten digits.
        // Another number, such as 12 digits "380441234567", yields only "+380441234567" and
        // "380441234567".
        return local is null
            ? new[] { "+" + digits, digits }
            : new[] { "+7" + local, "7" + local, "8" + local, local };
    }
}

// ---------------- брони ----------------

/// <summary>New — ждём гостя, Started — гость пришёл (заказ открыт), Closed — бронь закрыта.</summary>
public enum ReserveStatus { New, Started, Closed }

public enum ReserveCancelReason { NoResponse, DidNotCome, ClientRefused }

public sealed class Reserve
{
    public Guid Id { get; init; }
    public bool IsBanquet { get; init; }
    public ReserveStatus Status { get; init; }
    public DateTime Start { get; init; }
    public int DurationMinutes { get; init; }
    /// <summary>
    /// End is computed on each read, so a Start of 19:00 with 90 minutes gives 20:30.
    /// </summary>
    public DateTime End => Start.AddMinutes(DurationMinutes);
    public int GuestsCount { get; init; }
    public IReadOnlyList<Guid> TableIds { get; init; } = Array.Empty<Guid>();
    public Customer? Customer { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// Null means no order is bound to the reserve yet.
    /// </summary>
    public Guid? OrderId { get; init; }
}

public sealed class NewReserve
{
    public bool IsBanquet { get; init; }
    public DateTime Start { get; init; }
    public int DurationMinutes { get; init; }
    public int GuestsCount { get; init; }
    /// <summary>
    /// This may be null in a request, while Reserve.TableIds is always a list.
    /// </summary>
    public IReadOnlyList<Guid>? TableIds { get; init; }
    /// <summary>Гость из базы; null — новый гость по имени и телефону.</summary>
    public Guid? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public string? Phone { get; init; }
    public string? Comment { get; init; }
}

/// <summary>Изменение брони: null — поле не меняется.</summary>
public sealed class ReserveChange
{
    public DateTime? Start { get; init; }
    public int? DurationMinutes { get; init; }
    public int? GuestsCount { get; init; }
    public IReadOnlyList<Guid>? TableIds { get; init; }
    public string? Comment { get; init; }
}

// ---------------- доставка ----------------

public sealed class DeliveryList
{
    /// <summary>
    /// These flags say which kinds of delivery the till allows and whether a street list exists for
    /// GetStreets, so the phone can hide what it cannot create.
    /// </summary>
    public bool Enabled { get; init; }
    public bool CourierAllowed { get; init; }
    public bool PickupAllowed { get; init; }
    public bool HasStreets { get; init; }
    public IReadOnlyList<DeliverySummary> Orders { get; init; } = Array.Empty<DeliverySummary>();
}

public sealed class DeliverySummary
{
    public Guid Id { get; init; }
    public int Number { get; init; }
    public DeliveryInfo Delivery { get; init; } = new DeliveryInfo();
    public decimal Total { get; init; }
    /// <summary>
    /// This is worked out for the StaffUser passed to IPosGateway.GetDeliveries.
    /// </summary>
    public bool IsMine { get; init; }
    public int ItemsCount { get; init; }
    /// <summary>
    /// This counts the order's items with status New, a subset of ItemsCount.
    /// </summary>
    public int NewItemsCount { get; init; }
}

public sealed class Street
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string? City { get; init; }
}

public sealed class NewDelivery
{
    public bool IsPickup { get; init; }
    public string? Phone { get; init; }
    public Guid? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    public Guid? StreetId { get; init; }
    /// <summary>
    /// The address is sent in parts: a street id from GetStreets, and free-text line, house, flat,
    /// entrance and floor.
    /// </summary>
    public string? AddressLine { get; init; }
    public string? House { get; init; }
    public string? Flat { get; init; }
    public string? Entrance { get; init; }
    public string? Floor { get; init; }
    /// <summary>null — ближайшее время по настройкам доставки кассы.</summary>
    public DateTime? ExpectedTime { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// Null or empty creates the delivery without items.
    /// </summary>
    public IReadOnlyList<NewOrderItem>? Items { get; init; }
}
