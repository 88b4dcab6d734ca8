/*
 * Sets out what the Core asks of the till: reading halls, the menu, the stop list, orders,
 * reserves and deliveries, and changing them on behalf of an employee found by PIN. Nearly every
 * change takes that employee as its first argument and returns an Order, so the caller gets the
 * order to show from the same call that changed it. Device slots are a separate set of calls keyed
 * by device id. A slot is taken with TryAcquireDeviceSlot, checked with HasDeviceSlot and given
 * back with ReleaseDeviceSlot.
 */
using MobileWaiter.Core.Model;

namespace MobileWaiter.Core;

/// <summary>
/// Касса глазами Core: чтение зала, меню и заказов и действия от имени сотрудника.
/// Реализация — плагин кассы; Core о ней не знает.
/// </summary>
public interface IPosGateway
{
    string TerminalName { get; }

    /// <summary>
    /// Both lookups may return null, so a caller has to check the result before passing it as the
    /// StaffUser of any change below.
    /// </summary>
    StaffUser? FindUserByPin(string pin);
    StaffUser? FindApprover(string pin);
    void ForgetUser(Guid userId);

    /// <summary>
    /// A false result means this device got no slot. The same device id is later passed to
    /// HasDeviceSlot and ReleaseDeviceSlot.
    /// </summary>
    bool TryAcquireDeviceSlot(Guid deviceId);
    void ReleaseDeviceSlot(Guid deviceId);
    bool HasDeviceSlot(Guid deviceId);

    IReadOnlyList<Hall> GetHalls();
    Menu GetMenu();
    MenuImage? GetMenuImage(Guid id);
    IReadOnlyList<StopListEntry> GetStopList();

    IReadOnlyList<Order> GetOpenOrders();
    IReadOnlyList<ClosedOrder> GetClosedOrders();
    /// <summary>
    /// Only this lookup may give null for an order id. The changes below take an order id and
    /// return a non-null Order.
    /// </summary>
    Order? FindOrder(Guid orderId);

    /// <summary>
    /// The order starts from a table id and a guest count. Later table changes go through
    /// ChangeTable, and later guests are added one at a time with AddGuest.
    /// </summary>
    Order CreateOrder(StaffUser waiter, Guid tableId, int guestsCount);
    Order AddItems(StaffUser waiter, Guid orderId, IReadOnlyList<NewOrderItem> items);
    Order RemoveNewItem(StaffUser waiter, Guid orderId, Guid itemId);
    /// <summary>Печать новых позиций на кухню; null — все новые.</summary>
    Order SendToKitchen(StaffUser waiter, Guid orderId, IReadOnlyList<Guid>? itemIds);
    Order AddGuest(StaffUser waiter, Guid orderId);
    Order MoveItemToGuest(StaffUser waiter, Guid orderId, Guid itemId, Guid guestId);
    Order ChangeCourse(StaffUser waiter, Guid orderId, Guid itemId, int course);
    Order ServeItem(StaffUser waiter, Guid orderId, Guid itemId);
    Order SetComment(StaffUser waiter, Guid orderId, string? comment);
    Order ChangeTable(StaffUser waiter, Guid orderId, Guid tableId);
    Order ChangeWaiter(StaffUser waiter, Guid orderId, Guid newWaiterId);
    IReadOnlyList<Colleague> GetColleaguesOnShift();

    bool CanSkipMarks { get; }
    Order SetMarkingCode(StaffUser waiter, Guid orderId, Guid itemId, string? code);
    Order SkipMark(StaffUser waiter, Guid orderId, Guid itemId);

    Order SplitOrder(StaffUser waiter, Guid orderId, IReadOnlyList<Guid> itemIds);
    /// <summary>
    /// The target order is named by its id, and newGuestName may be null.
    /// </summary>
    Order MoveItemsToOrder(StaffUser waiter, Guid sourceOrderId, IReadOnlyList<Guid> itemIds, Guid targetOrderId, string? newGuestName);
    void DeleteOrder(StaffUser waiter, Guid orderId);
    IReadOnlyList<RemovalReason> GetRemovalReasons();
    /// <summary>
    /// The reason id and the optional comment pair with the RemovalReason list from
    /// GetRemovalReasons, which carries Id and CommentRequired.
    /// </summary>
    Order DeletePrintedItems(StaffUser actor, Guid orderId, IReadOnlyList<Guid> itemIds, Guid reasonId, string? comment);

    IReadOnlyList<DiscountType> GetDiscountTypes();
    IReadOnlyList<PriceCategory> GetPriceCategories();
    Order AddDiscount(StaffUser actor, Guid orderId, Guid discountTypeId);
    Order RemoveDiscount(StaffUser actor, Guid orderId, Guid discountTypeId);
    /// <summary>
    /// Here a null id is an accepted argument, unlike the non-nullable ids of the other changes.
    /// </summary>
    Order SetPriceCategory(StaffUser actor, Guid orderId, Guid? priceCategoryId);

    Order PrintBill(StaffUser waiter, Guid orderId);
    Order CancelBill(StaffUser actor, Guid orderId);
    IReadOnlyList<PaymentType> GetPaymentTypes();
    /// <summary>
    /// Pay takes a list of parts, each a payment type id and a sum, so one payment can be spread
    /// over several PaymentType entries.
    /// </summary>
    Order Pay(StaffUser waiter, Guid orderId, IReadOnlyList<NewPayment> payments);

    IReadOnlyList<Customer> SearchCustomers(StaffUser waiter, string query);
    Customer CreateCustomer(StaffUser waiter, string? name, string? phone, string? cardNumber);
    Order AddCustomer(StaffUser waiter, Guid orderId, Guid customerId);
    Order RemoveCustomer(StaffUser waiter, Guid orderId, Guid customerId);

    IReadOnlyList<Reserve> GetReserves();
    Reserve CreateReserve(StaffUser actor, NewReserve r);
    Reserve ChangeReserve(StaffUser actor, Guid reserveId, ReserveChange c);
    void CancelReserve(StaffUser actor, Guid reserveId, ReserveCancelReason reason);
    Order OpenReserve(StaffUser waiter, Guid reserveId);
    Order GetOrCreateReserveOrder(StaffUser waiter, Guid reserveId);

    /// <summary>
    /// The caller is passed in, and each DeliverySummary in the answer carries its own IsMine flag.
    /// </summary>
    DeliveryList GetDeliveries(StaffUser me);
    IReadOnlyList<Street> GetStreets();
    /// <summary>
    /// A delivery is created in one call from a NewDelivery, including its optional first items,
    /// and comes back as a full Order.
    /// </summary>
    Order CreateDelivery(StaffUser actor, NewDelivery d);
}
