// STAND-IN for iikoFront (see Api.cs): an in-memory till seeded from a JSON file (till.json beside it). It answers
// the plug-in's reads, applies its edit sessions all or nothing, prints to a kitchen that cooks printed dishes on
// a clock, raises change notifications, and keeps the plug-ins menu for the host. Its licence service always refuses.
using System.Text.Json;
using System.Text.Json.Serialization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.StandIn
{
    public sealed class Till : IOperationService, INotificationService, ILicensingService, ILog, ITerminal, ITerminalsGroup, IHierarchicalMenu
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly object _lock = new();
        private readonly TillData _data;
        private readonly Dictionary<Guid, Order> _orders = new();
        private readonly Dictionary<Guid, Reserve> _reserves = new();
        private readonly Dictionary<Guid, Client> _clients;
        private readonly List<KeyValuePair<string, Action>> _pluginsMenu = new();
        private readonly Subject<IOrder> _orderChanged = new();
        private readonly Subject<IReserve> _reserveChanged = new();
        private readonly Subject<IProduct> _productChanged = new();
        private readonly Timer _kitchen;
        private int _lastNumber;

        private Till(TillData data)
        {
            _data = data;
            CookingStartsAfter = TimeSpan.FromSeconds(data.CookingStartsAfterSeconds);
            ReadyAfter = TimeSpan.FromSeconds(data.ReadyAfterSeconds);
            _clients = data.Clients.ToDictionary(c => c.Id);
            foreach (var p in data.Products)
            {
                foreach (var m in p.Modifiers) m.Product = GetProductById(m.ProductId);
                foreach (var g in p.GroupModifiers)
                {
                    g.ProductGroup = GetProductGroupById(g.GroupId);
                    foreach (var m in g.Items) m.Product = GetProductById(m.ProductId);
                }
            }
            foreach (var e in data.StopList)
            {
                e.Product = GetProductById(e.ProductId);
                e.ProductSize = e.SizeId is { } size ? GetProductSizeById(size) : null;
            }
            var now = DateTime.Now;
            foreach (var r in data.Reserves)
                _reserves[r.Id] = new Reserve(this)
                {
                    Id = r.Id, IsBanquet = r.IsBanquet, EstimatedStartTime = now.AddMinutes(r.StartsInMinutes),
                    Duration = TimeSpan.FromMinutes(r.DurationMinutes), GuestsCount = r.GuestsCount, Tables = r.TableIds.Select(TableById).ToList(),
                    Client = r.ClientId is { } client ? GetClientById(client) : null, Comment = r.Comment,
                };
            foreach (var s in data.Orders) _orders[s.Id] = Seed(s, now);
            _kitchen = new Timer(_ => Cook(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>Loads the till's data file.</summary>
        public static Till Load(string path) =>
            new(JsonSerializer.Deserialize<TillData>(File.ReadAllText(path), Json) ?? throw new InvalidDataException(path));

        /// <summary>Hands this till to plug-ins, as the host does before creating them.</summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Licensing = this;
            PluginContext.Log = this;
        }

        /// <summary>The plug-ins menu: a caption and what its button runs.</summary>
        public IReadOnlyList<KeyValuePair<string, Action>> PluginsMenu { get { lock (_pluginsMenu) return _pluginsMenu.ToList(); } }

        /// <summary>The kitchen takes a printed dish into work after this, and has it ready after <see cref="ReadyAfter"/>.</summary>
        public TimeSpan CookingStartsAfter { get; set; }
        public TimeSpan ReadyAfter { get; set; }

        private Order Seed(OrderSeed s, DateTime now)
        {
            var order = new Order(this)
            {
                Id = s.Id, Number = s.Number, Status = s.Status, Revision = 1, OpenTime = now.AddMinutes(-s.OpenedMinutesAgo),
                CloseTime = s.Status == OrderStatus.Closed ? now.AddMinutes(-s.ClosedMinutesAgo) : null,
                Tables = s.TableIds.Select(TableById).ToList(), Waiter = s.WaiterId is { } w ? UserById(w) : null,
                EstimatedGuestsCount = s.Guests, Guests = Enumerable.Range(1, s.Guests).Select(i => new Guest { Name = "Гость " + i, Rank = i - 1 }).ToList(),
                Donations = s.Donation > 0 ? new List<Donation> { new() { Sum = s.Donation } } : new List<Donation>(),
                ReserveId = s.ReserveId,
            };
            foreach (var i in s.Items)
            {
                var product = (Product)GetProductById(i.ProductId);
                var size = product.Sizes.FirstOrDefault(z => z.Id == i.SizeId);
                order.Items.Add(new ProductItem
                {
                    Id = Guid.NewGuid(), Product = product, Size = size, Guest = order.Guests.ElementAtOrDefault(i.Guest), Amount = i.Amount,
                    Price = GetPrice(product, size, null, now), Course = (OrderItemCourse)product.Course,
                    Status = i.Status, PrintTime = i.Status == OrderItemStatus.NotPrinted ? null : order.OpenTime,
                    AssignedModifiers = i.Modifiers.Select(m =>
                    {
                        var modifier = GetProductById(m.ProductId);
                        return new ModifierItem { Product = modifier, ProductGroup = m.GroupId is { } g ? GetProductGroupById(g) : null, Amount = m.Amount, Price = modifier.Price };
                    }).ToList(),
                });
            }
            order.Recalculate();
            foreach (var p in s.Payments) order.Payments.Add(new PaymentItem { Type = GetPaymentTypeById(p.TypeId), Sum = p.Sum });
            _lastNumber = Math.Max(_lastNumber, s.Number);
            return order;
        }

        // ---------------- changes: all or nothing, then notifications ----------------

        /// <summary>
        /// Runs a change on copies of what it touches and saves them only when it ends without a refusal.
        /// Each saved order gets its sums recounted and a new revision.
        /// </summary>
        internal Work Change(User? user, Action<Work> change)
        {
            Work work;
            lock (_lock)
            {
                work = new Work(this, user);
                change(work);
                foreach (var o in work.Orders.Values)
                {
                    o.Recalculate();
                    o.Revision++;
                    _orders[o.Id] = o;
                }
                foreach (var r in work.Reserves.Values) _reserves[r.Id] = r;
                foreach (var c in work.Clients) _clients[c.Id] = c;
            }
            foreach (var o in work.Orders.Values) _orderChanged.Publish(o, this);
            foreach (var r in work.Reserves.Values) _reserveChanged.Publish(r, this);
            return work;
        }

        internal Order LiveOrder(Guid id) =>
            _orders.TryGetValue(id, out var o) ? o : throw new ConstraintViolationException($"Order {id} not found");

        internal Reserve LiveReserve(Guid id) =>
            _reserves.TryGetValue(id, out var r) ? r : throw new ConstraintViolationException($"Reserve {id} not found");

        internal int NextNumber() => ++_lastNumber;

        internal IReserve? FindReserve(Guid id) { lock (_lock) return _reserves.TryGetValue(id, out var r) ? r : null; }

        internal Table TableById(Guid id) =>
            _data.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == id) ?? throw new ConstraintViolationException($"Table {id} not found");

        internal User UserById(Guid id) => _data.Users.FirstOrDefault(u => u.Id == id) ?? throw new ConstraintViolationException($"User {id} not found");

        internal Street? StreetById(Guid id) => _data.Streets.FirstOrDefault(s => s.Id == id);

        /// <summary>The kitchen: printed dishes go into work, then are ready, each on its own print time.</summary>
        private void Cook()
        {
            var now = DateTime.Now;
            OrderItemStatus? Next(ProductItem i) =>
                i.Deleted || i.PrintTime is not { } printed ? null
                : i.Status == OrderItemStatus.Printed && now - printed >= CookingStartsAfter ? OrderItemStatus.CookingStarted
                : i.Status == OrderItemStatus.CookingStarted && now - printed >= ReadyAfter ? OrderItemStatus.CookingCompleted
                : null;
            try
            {
                Change(null, w =>
                {
                    foreach (var order in _orders.Values.Where(o => o.Status is OrderStatus.New or OrderStatus.Bill && o.Items.Any(i => Next(i) != null)).ToList())
                        foreach (var item in w.Order(order).Items)
                            if (Next(item) is { } status) item.Status = status;
                });
            }
            catch (Exception ex)
            {
                Error("Kitchen: " + ex.Message);
            }
        }

        // ---------------- the operations ----------------

        public ITerminal GetHostTerminal() => this;
        public ITerminalsGroup GetHostTerminalsGroup() => this;
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => _data.Sections;

        public IDisposable AddButtonToPluginsMenu(string caption, Action callback)
        {
            var button = new KeyValuePair<string, Action>(caption, callback);
            lock (_pluginsMenu) _pluginsMenu.Add(button);
            return new Disposable(() => { lock (_pluginsMenu) _pluginsMenu.Remove(button); });
        }

        public ICredentials AuthenticateByPin(string pin) =>
            _data.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Wrong PIN");

        public IUser GetUser(ICredentials credentials) => (User)credentials;
        public IUser GetUserById(Guid id) => UserById(id);
        /// <summary>
        /// This stub ignores includeDeleted and always returns every user in the data file.
        /// iikoFront leaves deleted users out when the flag is false.
        /// </summary>
        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => _data.Users;

        public IHierarchicalMenu GetHierarchicalMenu() => this;
        IReadOnlyList<IProductGroup> IHierarchicalMenu.ProductGroups => _data.Groups;
        IReadOnlyList<IProduct> IHierarchicalMenu.Products => _data.Products;
        public IReadOnlyList<IProduct>? TryGetChildProductsByProductGroup(IProductGroup group) => _data.Products.Where(p => p.GroupId == group.Id).ToList();
        public IReadOnlyList<IProductGroup>? TryGetChildGroupsByProductGroup(IProductGroup group) => _data.Groups.Where(g => g.ParentId == group.Id).ToList();
        public IProductGroup? TryGetParentByProductGroup(IProductGroup group) =>
            ((ProductGroup)group).ParentId is { } parent ? TryGetProductGroupById(parent) : null;
        public IReadOnlyList<IRestaurantSection>? GetIncludedInMenuSectionsByProduct(IProduct product) =>
            ((Product)product).Halls?.Select(id => _data.Sections.First(s => s.Id == id)).ToList();
        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => ((Scale)scale).Product.Sizes;
        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product) => ((Product)product).Sizes.Where(s => s.Disabled).ToList();
        /// <summary>
        /// This stub ignores the price category and the time. It gives the size's price, or the
        /// product's own price when there is no size. iikoFront prices an item by the price
        /// category and the moment passed in.
        /// </summary>
        public decimal GetPrice(IProduct product, IProductSize? size, IPriceCategory? priceCategory, DateTime time) => ((Size?)size)?.Price ?? product.Price;
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IProductSize? size) => ((Product)product).Modifiers;
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize? size) => ((Product)product).GroupModifiers;
        public IProduct GetProductById(Guid id) => TryGetProductById(id) ?? throw new ConstraintViolationException($"Product {id} not found");
        public IProduct? TryGetProductById(Guid id) => _data.Products.FirstOrDefault(p => p.Id == id);
        public IProductSize GetProductSizeById(Guid id) =>
            _data.Products.SelectMany(p => p.Sizes).FirstOrDefault(s => s.Id == id) ?? throw new ConstraintViolationException($"Size {id} not found");
        public IProductGroup GetProductGroupById(Guid id) => TryGetProductGroupById(id) ?? throw new ConstraintViolationException($"Product group {id} not found");
        public IProductGroup? TryGetProductGroupById(Guid id) => _data.Groups.FirstOrDefault(g => g.Id == id);
        public byte[]? TryGetProductMenuImage(IProduct product) => ((Product)product).Image is { } image ? Convert.FromBase64String(image) : null;
        public byte[]? TryGetProductGroupMenuImage(IProductGroup group) => ((ProductGroup)group).Image is { } image ? Convert.FromBase64String(image) : null;
        public IReadOnlyDictionary<IProductAndSize, decimal> GetStopListProductsRemainingAmounts() =>
            _data.StopList.ToDictionary(e => (IProductAndSize)e, e => e.Remaining);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen)
        {
            lock (_lock)
                return _orders.Values.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted)
                                                 && (!onlyOpen || o.Status is OrderStatus.New or OrderStatus.Bill)).ToList();
        }

        public IOrder GetOrderById(Guid id) { lock (_lock) return LiveOrder(id); }
        public IOrder? TryGetOrderById(Guid id) { lock (_lock) return _orders.TryGetValue(id, out var o) ? o : null; }
        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) =>
            GetOrders(includeDeleted, false).OfType<IDeliveryOrder>().ToList();

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials)
        {
            Change((User)credentials, w => ((EditSession)session).Apply(w));
            return new Submitted(this);
        }

        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderItem> items, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                var o = w.Order(order);
                foreach (var line in items.Select(i => o.Item(i.Id)).Where(i => i.Status == OrderItemStatus.NotPrinted))
                {
                    // A unit of a marked good carries its own mark, so it must stand on a line of its own.
                    if (line.Product.IsMarked && line.Amount > 1)
                        throw new ConstraintViolationException($"Product {line.Product.Name}, id {line.Product.Id} with commodity mark can be printed only one unit a line");
                    line.Status = OrderItemStatus.Printed;
                    line.PrintTime = DateTime.Now;
                }
            });

        public void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printer) =>
            Change((User)credentials, w =>
            {
                var o = w.Order(order);
                if (o.Items.All(i => i.Deleted)) throw new ConstraintViolationException($"Order {o.Number} doesn't have items");
                if (o.Items.FirstOrDefault(i => !i.Deleted && i.Product.IsMarked && i.CommodityMark is null) is { } unmarked)
                    throw new ConstraintViolationException($"Cannot print bill cheque with an unscanned product's mark ({unmarked.Product.Name} ({unmarked.Id}))");
                o.Status = OrderStatus.Bill;
            });

        public void CancelBill(IOrder order, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                w.NeedManager("Bill cheque cancel");
                var o = w.Order(order);
                if (o.Status != OrderStatus.Bill) throw new ConstraintViolationException($"Order {o.Number} has no bill cheque");
                o.Status = OrderStatus.New;
            });

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPaymentType? changeType) =>
            Change((User)credentials, w =>
            {
                var o = w.Order(order);
                var paid = o.Payments.Sum(p => p.Sum);
                if (paid < o.ResultSum)
                    throw new PaymentActionFailedException(PaymentActionFailedExceptionReason.Other, "Payments don't cover the order", $"Paid {paid} of {o.ResultSum}");
                o.Status = OrderStatus.Closed;
                o.CloseTime = DateTime.Now;
                if (o.ReserveId is { } reserve) w.Reserve(reserve).Status = ReserveStatus.Closed;
            });

        public void DeleteOrder(IOrder order, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                var o = w.Order(order);
                if (o.ReserveId != null) throw new EntityUsingException($"Order {o.Number} is binded to reserve");
                if (o.Items.Any(i => !i.Deleted && i.Status != OrderItemStatus.NotPrinted))
                    throw new ConstraintViolationException($"Order {o.Number} has printed items: remove them with a removal type");
                o.Status = OrderStatus.Deleted;
            });

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _data.DiscountTypes;
        public IDiscountType GetDiscountTypeById(Guid id) => _data.DiscountTypes.First(d => d.Id == id);
        public IReadOnlyList<IPriceCategory> GetPriceCategories() => _data.PriceCategories;
        public IPriceCategory GetPriceCategoryById(Guid id) => _data.PriceCategories.First(c => c.Id == id);
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => _data.RemovalTypes;
        public IRemovalType GetRemovalTypeById(Guid id) => _data.RemovalTypes.First(r => r.Id == id);
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _data.PaymentTypes;
        public IPaymentType GetPaymentTypeById(Guid id) => _data.PaymentTypes.First(t => t.Id == id);
        public string? GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).SystemKey;
        /// <summary>The stand-in has no fiscal registers.</summary>
        public IReadOnlyList<ICashRegisterInfo> GetCashRegisterInfos() => Array.Empty<ICashRegisterInfo>();

        public IReadOnlyList<IClient>? SearchClients(string query, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            bool Match(string? value) => string.Equals(value, query, StringComparison.OrdinalIgnoreCase);
            lock (_lock)
                return _clients.Values.Where(c => c.Phones.Any(Match)
                    || fields == ClientFields.All && (Match(c.Name) || Match(c.Surname) || Match(c.Name + " " + c.Surname) || Match(c.CardNumber))).ToList();
        }

        public IClient? TryGetClientByPhone(string phone, ICredentials credentials) { lock (_lock) return _clients.Values.FirstOrDefault(c => c.Phones.Contains(phone)); }
        public IClient GetClientById(Guid id) => TryGetClientById(id) ?? throw new ConstraintViolationException($"Client {id} not found");
        public IClient? TryGetClientById(Guid id) { lock (_lock) return _clients.TryGetValue(id, out var c) ? c : null; }

        /// <summary>False when the guest is in the order already: then the order is left as it was.</summary>
        public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                var ids = w.Order(order).CustomerIds;
                if (ids.Contains(client.Id)) w.Orders.Clear();
                else ids.Add(client.Id);
            }).Orders.Count > 0;

        /// <summary>False when the guest is not in the order: then the order is left as it was.</summary>
        public bool RemoveOrderClient(IOrder order, IClient client, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                if (!w.Order(order).CustomerIds.Remove(client.Id)) w.Orders.Clear();
            }).Orders.Count > 0;

        public IReadOnlyList<IReserve> GetReserves() { lock (_lock) return _reserves.Values.ToList(); }
        public IReserve GetReserveById(Guid id) { lock (_lock) return LiveReserve(id); }

        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                w.NeedManager("Reserve cancel");
                var r = w.Reserve(reserve.Id);
                if (r.Status != ReserveStatus.Expected) throw new ConstraintViolationException("Only an expected reserve can be cancelled");
                r.Status = ReserveStatus.Closed;
            });

        public bool IsDeliveryActive() => _data.Delivery.Active;
        public IDeliverySettings GetHostDeliverySettings() => _data.Delivery;
        public IReadOnlyList<IOrderType> GetOrderTypes() => _data.OrderTypes;
        public IReadOnlyList<IStreet> GetActiveStreets() => _data.Streets.Where(s => s.IsActive).ToList();
        public IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses() => _data.DeliveryCancelCauses;

        public void CancelNewDelivery(IDeliveryOrder order, IDeliveryCancelCause cause, string comment, ICredentials credentials) =>
            Change((User)credentials, w =>
            {
                var o = (DeliveryOrder)w.Order(order);
                if (o.DeliveryStatus is not (DeliveryStatus.New or DeliveryStatus.Unconfirmed))
                    throw new ConstraintViolationException($"Delivery {o.Number} is already on its way");
                o.DeliveryStatus = DeliveryStatus.Cancelled;
                o.Status = OrderStatus.Deleted;
                o.Comment = cause.Name + ": " + comment;
            });

        // ---------------- notifications, licensing, log, terminal ----------------

        public IObservable<IOrder> OrderChanged => _orderChanged;
        public IObservable<IReserve> ReserveChanged => _reserveChanged;
        public IObservable<IProduct> ProductChanged => _productChanged;

        /// <summary>Stands for iiko's licence server: there is none here, so every slot is refused.</summary>
        public IDisposable AcquireSlot(int moduleId, Guid clientId) =>
            throw new InsufficientLicenseException($"No free licence slot of module {moduleId}: the licence server refused");

        public void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
        public void Error(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}");

        Guid IEntity.Id => Guid.Empty;
        string ITerminal.Name => _data.Terminal;

        private sealed class Submitted : ISubmittedEntities
        {
            private readonly Till _till;
            public Submitted(Till till) => _till = till;
            public IEntity Get(IEntity stub) =>
                (IEntity?)_till.TryGetOrderById(stub.Id) ?? (IEntity?)_till.FindReserve(stub.Id) ?? _till.GetClientById(stub.Id);
        }
    }

    /// <summary>Observers of one kind of change; a failing observer is logged and the rest still hear it.</summary>
    internal sealed class Subject<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers) _observers.Add(observer);
            return new Disposable(() => { lock (_observers) _observers.Remove(observer); });
        }

        public void Publish(T value, ILog log)
        {
            List<IObserver<T>> observers;
            lock (_observers) observers = _observers.ToList();
            foreach (var o in observers)
                try { o.OnNext(value); }
                catch (Exception ex) { log.Error("Notification handler failed: " + ex.Message); }
        }
    }

    internal sealed class Disposable : IDisposable
    {
        private Action? _dispose;
        public Disposable(Action dispose) => _dispose = dispose;
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    // ---------------- the data file ----------------

    internal sealed class TillData
    {
        public string Terminal { get; set; } = "";
        public int CookingStartsAfterSeconds { get; set; } = 20;
        public int ReadyAfterSeconds { get; set; } = 60;
        public List<Section> Sections { get; set; } = new();
        public List<ProductGroup> Groups { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<StopEntry> StopList { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<PaymentType> PaymentTypes { get; set; } = new();
        public List<DiscountType> DiscountTypes { get; set; } = new();
        public List<PriceCategory> PriceCategories { get; set; } = new();
        public List<RemovalType> RemovalTypes { get; set; } = new();
        public List<Client> Clients { get; set; } = new();
        public List<OrderType> OrderTypes { get; set; } = new();
        public DeliverySettings Delivery { get; set; } = new();
        public List<Street> Streets { get; set; } = new();
        public List<DeliveryCancelCause> DeliveryCancelCauses { get; set; } = new();
        public List<ReserveSeed> Reserves { get; set; } = new();
        public List<OrderSeed> Orders { get; set; } = new();
    }

    /// <summary>A reserve of the data file; its time counts from the till's start.</summary>
    internal sealed class ReserveSeed
    {
        public Guid Id { get; set; }
        public bool IsBanquet { get; set; }
        public int StartsInMinutes { get; set; }
        public int DurationMinutes { get; set; } = 120;
        public int GuestsCount { get; set; }
        public List<Guid> TableIds { get; set; } = new();
        public Guid? ClientId { get; set; }
        public string? Comment { get; set; }
    }

    /// <summary>An order of the data file; its times count back from the till's start.</summary>
    internal sealed class OrderSeed
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<Guid> TableIds { get; set; } = new();
        public Guid? WaiterId { get; set; }
        public int Guests { get; set; } = 1;
        public int OpenedMinutesAgo { get; set; }
        public int ClosedMinutesAgo { get; set; }
        public List<ItemSeed> Items { get; set; } = new();
        public List<PaymentSeed> Payments { get; set; } = new();
        public decimal Donation { get; set; }
        public Guid? ReserveId { get; set; }
    }

    internal sealed class ItemSeed
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public decimal Amount { get; set; } = 1;
        /// <summary>Index of the order's guest.</summary>
        public int Guest { get; set; }
        public OrderItemStatus Status { get; set; }
        public List<ModifierSeed> Modifiers { get; set; } = new();
    }

    internal sealed class ModifierSeed
    {
        public Guid ProductId { get; set; }
        public Guid? GroupId { get; set; }
        public int Amount { get; set; } = 1;
    }

    internal sealed class PaymentSeed
    {
        public Guid TypeId { get; set; }
        public decimal Sum { get; set; }
    }
}
