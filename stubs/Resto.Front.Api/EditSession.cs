// STAND-IN for iikoFront (see Api.cs): edit sessions. A session only records its changes; SubmitChanges applies
// them in order on copies of what they touch (Work), and the till saves the copies only if none is refused.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.StandIn
{
    /// <summary>One change being applied: the copies it has touched and what it has created.</summary>
    internal sealed class Work
    {
        public Work(Till till, User? user) { Till = till; User = user; }
        public Till Till { get; }
        public User? User { get; }
        public Dictionary<Guid, Order> Orders { get; } = new();
        public Dictionary<Guid, Reserve> Reserves { get; } = new();
        public List<Client> Clients { get; } = new();

        /// <summary>
        /// The order to change. An order read before must still be at the revision it was read at, and a closed
        /// or deleted order takes no changes.
        /// </summary>
        public Order Order(IEntity order)
        {
            if (Orders.TryGetValue(order.Id, out var copy)) return copy;
            var live = Till.LiveOrder(order.Id);
            if (order is IOrder read && read.Revision != live.Revision)
                throw new EntityModifiedException($"Order {live.Number} has been changed since it was read");
            if (live.Status is OrderStatus.Closed or OrderStatus.Deleted)
                throw new ConstraintViolationException($"Order {live.Number} is closed");
            return Orders[order.Id] = live.Copy();
        }

        public void New(Order order) => Orders[order.Id] = order;

        public Reserve Reserve(Guid id) =>
            Reserves.TryGetValue(id, out var copy) ? copy : Reserves[id] = Till.LiveReserve(id).Copy();

        public Client Client(IEntity client) =>
            Clients.FirstOrDefault(c => c.Id == client.Id) ?? (Client)Till.GetClientById(client.Id);

        public void NeedManager(string what)
        {
            if (User is not { Manager: true })
                throw new PermissionDeniedException($"{what} needs a manager's right, {User?.Name} has none");
        }
    }

    internal static class OrderLines
    {
        public static ProductItem Item(this Order order, Guid id) =>
            order.Items.FirstOrDefault(i => i.Id == id && !i.Deleted) ?? throw new ConstraintViolationException($"Item {id} has been deleted");

        public static Guest Guest(this Order order, Guid id) =>
            order.Guests.FirstOrDefault(g => g.Id == id) ?? throw new ConstraintViolationException($"Order {order.Number} doesn't have guest {id}");
    }

    internal sealed class EditSession : IEditSession
    {
        private readonly Till _till;
        private readonly List<Action<Work>> _changes = new();

        public EditSession(Till till) => _till = till;

        public void Apply(Work work)
        {
            foreach (var change in _changes) change(work);
        }

        private TStub Add<TStub>(TStub stub, Action<Work> change)
        {
            _changes.Add(change);
            return stub;
        }

        private void Add(Action<Work> change) => _changes.Add(change);

        private TOrder NewOrder<TOrder>(TOrder order, IEnumerable<ITable> tables, IUser? waiter) where TOrder : Order
        {
            order.Number = _till.NextNumber();
            order.OpenTime = DateTime.Now;
            order.Tables = tables.Select(t => _till.TableById(t.Id)).ToList();
            order.Waiter = waiter is null ? null : _till.UserById(waiter.Id);
            return order;
        }

        /// <summary>
        /// iikoFront uses priceCategoryFromTable to take the order's price category from its table
        /// and isBanquetOrder to make a banquet order, but this stub ignores both arguments and
        /// always creates a plain Order with no price category.
        /// </summary>
        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, bool? priceCategoryFromTable, bool isBanquetOrder, IUser? waiter)
        {
            var stub = new Stub();
            return Add(stub, w => w.New(NewOrder(new Order(_till) { Id = stub.Id }, tables, waiter)));
        }

        public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var stub = new Stub();
            return Add(stub, w =>
            {
                var o = w.Order(order);
                o.Guests.Add(new Guest { Id = stub.Id, Name = name, Rank = o.Guests.Count });
            });
        }

        public void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order) => Add(w => w.Order(order).EstimatedGuestsCount = count);

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub? guest, IProductSize? size, OrderItemCourse course, decimal? price) =>
            AddOrderProductItem(Guid.NewGuid(), amount, product, order, guest, size, course, price);

        public IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub? guest, IProductSize? size, OrderItemCourse course, decimal? price) =>
            Add(new Stub(id), w =>
            {
                var o = w.Order(order);
                var p = (Product)product;
                if (!p.IsActive) throw new CannotAddInactiveProductException($"Product {p.Name} is not on sale");
                if (p.CanSetOpenPrice && price is null) throw new ConstraintViolationException($"Product {p.Name} needs a price");
                o.Items.Add(new ProductItem
                {
                    Id = id, Product = p, Size = (Size?)size, Guest = guest is null ? null : o.Guest(guest.Id), Amount = amount,
                    Price = price ?? _till.GetPrice(p, size, null, DateTime.Now), IsPricePredefined = price != null, Course = course,
                });
            });

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup? group, IOrderStub order, IOrderProductItemStub item, IOrderGuestItemStub? guest, decimal? price) =>
            Add(w => w.Order(order).Item(item.Id).AssignedModifiers.Add(new ModifierItem
            {
                Product = product, ProductGroup = group, Amount = amount, Price = price ?? product.Price,
            }));

        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderProductItemStub item) =>
            Add(w => w.Order(order).Item(item.Id).Comment = new ItemComment(comment));

        public void ChangeOrderItemMarkingCode(string code, IOrderStub order, IOrderProductItem item) =>
            Add(w => w.Order(order).Item(item.Id).CommodityMark = code.Length == 0 ? null : code);

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrderStub order) =>
            Add(w => w.Order(order).Item(item.Id).Amount = amount);

        public void ChangeOrderCookingItemCourse(OrderItemCourse course, IOrderCookingItem item, IOrderStub order) =>
            Add(w => w.Order(order).Item(item.Id).Course = course);

        public void ServeOrderCookingItem(IOrderCookingItem item, IOrderStub order) =>
            Add(w =>
            {
                var line = w.Order(order).Item(item.Id);
                if (line.Status == OrderItemStatus.NotPrinted) throw new ConstraintViolationException($"Item {line.Product.Name} isn't printed");
                line.Status = OrderItemStatus.Served;
            });

        public void DeleteOrderItem(IOrderStub order, IOrderItem item) =>
            Add(w =>
            {
                var line = w.Order(order).Item(item.Id);
                if (line.Status != OrderItemStatus.NotPrinted)
                    throw new ConstraintViolationException($"Item {line.Product.Name} is printed: remove it with a removal type");
                line.Deleted = true;
            });

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoff, IOrderStub order, IEnumerable<IOrderItem> items) =>
            Add(w =>
            {
                w.NeedManager("Removal of printed items");
                if (writeoff.RemovalType.CommentRequired && string.IsNullOrWhiteSpace(comment))
                    throw new ConstraintViolationException($"Removal type {writeoff.RemovalType.Name} needs a comment");
                var o = w.Order(order);
                foreach (var item in items) o.Item(item.Id).Deleted = true;
            });

        public void MoveOrderItemToAnotherGuest(IOrderItem item, IOrderGuestItemStub guest, IOrderStub order) =>
            Add(w =>
            {
                var o = w.Order(order);
                o.Item(item.Id).Guest = o.Guest(guest.Id);
            });

        public void MoveOrderItemToAnotherOrder(IOrderItem item, IOrder source, IOrderGuestItemStub guest, IOrderStub target) =>
            Add(w =>
            {
                var from = w.Order(source);
                var to = w.Order(target);
                var line = from.Item(item.Id);
                from.Items.Remove(line);
                line.Guest = to.Guest(guest.Id);
                to.Items.Add(line);
            });

        public void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables) =>
            Add(w => w.Order(order).Tables = tables.Select(t => _till.TableById(t.Id)).ToList());

        public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => Add(w => w.Order(order).Waiter = _till.UserById(waiter.Id));

        public void ChangeOrderComment(string comment, IOrderStub order) => Add(w => w.Order(order).Comment = comment.Length == 0 ? null : comment);

        public void AddDiscount(IDiscountType discountType, IOrderStub order) =>
            Add(w => w.Order(order).Discounts.Add(new DiscountItem { DiscountType = (DiscountType)discountType }));

        public void DeleteDiscount(IDiscountItem discount, IOrderStub order) => Add(w => w.Order(order).Discounts.RemoveAll(d => d.Id == discount.Id));

        public void ChangePriceCategory(IPriceCategory category, IOrderStub order) =>
            Add(w =>
            {
                w.NeedManager("Price category change");
                w.Order(order).PriceCategory = category;
            });

        public void ResetPriceCategory(IOrderStub order) =>
            Add(w =>
            {
                w.NeedManager("Price category change");
                w.Order(order).PriceCategory = null;
            });

        public void AddPaymentItem(decimal sum, string? additionalData, IPaymentType type, IOrderStub order, IUser? cashier) =>
            Add(w =>
            {
                if (((PaymentType)type).NotForOrders)
                    throw new EntityUsingException($"Payment type {type.Id} ({type.Name}) can't pay orders");
                w.Order(order).Payments.Add(new PaymentItem { Type = type, Sum = sum });
            });

        public void DeletePaymentItem(IPaymentItem payment, IOrderStub order) => Add(w => w.Order(order).Payments.RemoveAll(p => p.Id == payment.Id));

        public INewClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string? cardNumber, DateTime created) =>
            Add(new Stub(id), w => w.Clients.Add(new Client
            {
                Id = id, Name = name, CardNumber = cardNumber,
                Phones = phones.OrderByDescending(p => p.IsMain).Select(p => p.PhoneValue).ToList(),
            }));

        /// <summary>
        /// iikoFront uses a given number for the new delivery order and takes orderType, duration
        /// and isSelfService into the order. This stub ignores all of them, along with created: the
        /// number always comes from the till's own counter, and OpenTime is the current time.
        /// </summary>
        public INewDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime created, string phone, AddressDto? address, DateTime expectedDeliverTime,
            IOrderType orderType, IClientStub client, IUser deliveryOperator, TimeSpan? duration, bool isSelfService)
        {
            var stub = new Stub();
            return Add(stub, w =>
            {
                var order = NewOrder(new DeliveryOrder(_till) { Id = stub.Id }, Array.Empty<ITable>(), null);
                order.Phone = phone;
                order.ExpectedDeliverTime = expectedDeliverTime;
                order.Client = w.Client(client);
                order.ClientName = order.Client.Name;
                order.DeliveryOperator = _till.UserById(deliveryOperator.Id);
                order.Address = address is null ? null : new Address
                {
                    Street = address.StreetId is { } street ? _till.StreetById(street) : null, Line1 = address.Line1,
                    House = address.House, Flat = address.Flat, Entrance = address.Entrance, Floor = address.Floor,
                };
                w.New(order);
            });
        }

        public void ChangeDeliveryComment(string comment, INewDeliveryOrderStub order) => Add(w => w.Order(order).Comment = comment);

        private IReserveStub NewReserve(bool banquet, DateTime start, string comment, IClientStub client, IEnumerable<ITable> tables, Guid id) =>
            Add(new Stub(id), w => w.Reserves[id] = new Reserve(_till)
            {
                Id = id, IsBanquet = banquet, EstimatedStartTime = start, Comment = comment.Length == 0 ? null : comment,
                Client = w.Client(client), Tables = tables.Select(t => _till.TableById(t.Id)).ToList(),
            });

        public IReserveStub CreateReserve(DateTime start, string comment, IClientStub client, IEnumerable<ITable> tables, Guid id) =>
            NewReserve(false, start, comment, client, tables, id);

        public IReserveStub CreateBanquet(DateTime start, string comment, IClientStub client, IEnumerable<ITable> tables, Guid id) =>
            NewReserve(true, start, comment, client, tables, id);

        public void ChangeReserveEstimatedStartTime(DateTime start, IReserveStub reserve) => Add(w => w.Reserve(reserve.Id).EstimatedStartTime = start);
        public void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve) => Add(w => w.Reserve(reserve.Id).Duration = duration);
        public void ChangeReserveGuestsCount(int count, IReserveStub reserve) => Add(w => w.Reserve(reserve.Id).GuestsCount = count);
        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve) =>
            Add(w => w.Reserve(reserve.Id).Tables = tables.Select(t => _till.TableById(t.Id)).ToList());
        public void ChangeReserveComment(string comment, IReserveStub reserve) => Add(w => w.Reserve(reserve.Id).Comment = comment);

        /// <summary>The guest has come: an order on the reserve's tables.</summary>
        public INewOrderStub ActivateReserve(IReserve reserve)
        {
            var stub = new Stub();
            return Add(stub, w =>
            {
                var r = w.Reserve(reserve.Id);
                if (r.Status != ReserveStatus.Expected) throw new ConstraintViolationException("The reserve is not expected any more");
                w.New(NewOrder(new Order(_till) { Id = stub.Id, ReserveId = r.Id }, r.Tables, null));
                r.Status = ReserveStatus.OrderCreated;
                r.OrderId = stub.Id;
            });
        }

        /// <summary>
        /// iikoFront assigns the waiter to the banquet's order when it starts, but this stub
        /// ignores the waiter argument and only changes the reserve's status.
        /// </summary>
        public void StartBanquet(IReserve reserve, IUser waiter) =>
            Add(w =>
            {
                var r = w.Reserve(reserve.Id);
                if (r.Status != ReserveStatus.Expected || r.OrderId is null) throw new ConstraintViolationException("The banquet has no order to start");
                r.Status = ReserveStatus.OrderCreated;
            });

        public void BindReserveToOrder(IReserve reserve, IOrderStub order) =>
            Add(w =>
            {
                var o = w.Order(order);
                var r = w.Reserve(reserve.Id);
                r.OrderId = o.Id;
                o.ReserveId = r.Id;
            });
    }
}
