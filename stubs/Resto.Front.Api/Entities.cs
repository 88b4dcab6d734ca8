// STAND-IN for iikoFront (see Api.cs): the in-memory till's entities. Reference data is read from till.json as is;
// an order or reserve, once saved, is never changed again: an edit saves a changed copy, so what a caller read
// stays as it was read, like a till's snapshot.
using System.Drawing;
using System.Text.Json.Serialization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.StandIn
{
    /// <summary>A stub of an edit session: the id of what the session will create.</summary>
    internal sealed class Stub : INewDeliveryOrderStub, IOrderGuestItemStub, IOrderProductItemStub, INewClientStub, IReserveStub
    {
        public Stub(Guid? id = null) => Id = id ?? Guid.NewGuid();
        public Guid Id { get; }
    }

    internal sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public List<Table> Tables { get; set; } = new();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    internal sealed class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; } = "";
        public int SeatingCapacity { get; set; }
        public bool IsActive { get; set; } = true;
    }

    internal sealed class User : IUser, ICredentials
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Pin { get; set; } = "";
        public bool IsSessionOpen { get; set; }
        /// <summary>May approve what needs a manager: removals of printed dishes, bill cancels, price categories, reserve cancels.</summary>
        public bool Manager { get; set; }
        public UserType Type { get; set; }
    }

    internal sealed class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; } = "";
        public int MenuIndex { get; set; }
        public string? Color { get; set; }
        /// <summary>Base64 picture.</summary>
        public string? Image { get; set; }
        Color? IProductGroup.BackgroundColor => Colors.Of(Color);
        bool IProductGroup.HasMenuImage => Image != null;
    }

    internal sealed class Product : IProduct, IOuterEconomicActivityNomenclatureCode
    {
        public Guid Id { get; set; }
        public Guid? GroupId { get; set; }
        public string Name { get; set; } = "";
        public string Number { get; set; } = "";
        public string? Description { get; set; }
        public ProductType Type { get; set; }
        public bool IsActive { get; set; } = true;
        public decimal Price { get; set; }
        public string MeasuringUnitName { get; set; } = "порц";
        public bool CanSetOpenPrice { get; set; }
        public int Course { get; set; } = 1;
        public int MenuIndex { get; set; }
        public string? Color { get; set; }
        public string? Image { get; set; }
        public List<string> Barcodes { get; set; } = new();
        /// <summary>Halls whose menu holds the product; null — every hall.</summary>
        public List<Guid>? Halls { get; set; }
        public List<Size> Sizes { get; set; } = new();
        public List<Modifier> Modifiers { get; set; } = new();
        public List<GroupModifier> GroupModifiers { get; set; } = new();
        /// <summary>Its goods code is of a marked kind: each unit needs its mark.</summary>
        public bool IsMarked { get; set; }
        public bool AllowSkipMarkScan { get; set; }

        OrderItemCourse IProduct.DefaultCourse => (OrderItemCourse)Course;
        Color? IProduct.BackgroundColor => Colors.Of(Color);
        bool IProduct.HasMenuImage => Image != null;
        IReadOnlyList<IBarcodeContainer>? IProduct.BarcodeContainers => Barcodes.Select(b => new Barcode(b)).ToList();
        IProductScale? IProduct.Scale => Sizes.Count == 0 ? null : new Scale(this);
        IOuterEconomicActivityNomenclatureCode? IProduct.OuterEconomicActivityNomenclatureCode => IsMarked ? this : null;

        private sealed class Barcode : IBarcodeContainer
        {
            public Barcode(string barcode) => this.barcode = barcode;
            private readonly string barcode;
            string IBarcodeContainer.Barcode => barcode;
        }
    }

    internal sealed class Scale : IProductScale
    {
        public Scale(Product product) => Product = product;
        public Product Product { get; }
        public Guid Id => Product.Id;
        public IProductSize? DefaultSize => Product.Sizes.FirstOrDefault(s => s.IsDefault);
    }

    internal sealed class Size : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public int MenuIndex { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>Switched off for its product.</summary>
        public bool Disabled { get; set; }
    }

    internal sealed class Modifier : ISimpleModifier
    {
        public Guid ProductId { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int DefaultAmount { get; set; }
        public int MenuIndex { get; set; }
        [JsonIgnore] public IProduct Product { get; set; } = null!;
    }

    internal sealed class GroupModifier : IGroupModifier
    {
        public Guid GroupId { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int MenuIndex { get; set; }
        public List<Modifier> Items { get; set; } = new();
        [JsonIgnore] public IProductGroup ProductGroup { get; set; } = null!;
        IReadOnlyList<IChildModifier> IGroupModifier.Items => Items;
    }

    internal sealed class StopEntry : IProductAndSize
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public decimal Remaining { get; set; }
        [JsonIgnore] public IProduct Product { get; set; } = null!;
        [JsonIgnore] public IProductSize? ProductSize { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public PaymentTypeKind Kind { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsHidden { get; set; }
        public bool IsCombinable { get; set; } = true;
        public bool PrintCheque { get; set; } = true;
        public bool ProcessAsDiscount { get; set; }
        public bool FiscalizeAsDiscount { get; set; }
        public bool CanBeExternalProcessed { get; set; }
        /// <summary>The till refuses it for orders.</summary>
        public bool NotForOrders { get; set; }
        public string? SystemKey { get; set; }
        IDiscountType? IPaymentType.DiscountType => null;
    }

    internal sealed class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public decimal Percent { get; set; }
        public bool Deleted { get; set; }
        public bool IsActive { get; set; } = true;
        public bool CanApplyManually { get; set; } = true;
        public bool IsAutomatic { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
    }

    internal sealed class PriceCategory : IPriceCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool Deleted { get; set; }
        public bool CanApplyManually { get; set; } = true;
    }

    internal sealed class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool CommentRequired { get; set; }
    }

    internal sealed class Client : IClient, INewClientStub
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string? Surname { get; set; }
        /// <summary>The first one is the main phone.</summary>
        public List<string> Phones { get; set; } = new();
        public string? CardNumber { get; set; }
        public bool InBlacklist { get; set; }
        public string? IikoBizId { get; set; }
        IReadOnlyList<IPhone>? IClient.Phones => Phones.Select((p, i) => (IPhone)new Phone(p, i == 0)).ToList();

        private sealed class Phone : IPhone
        {
            public Phone(string value, bool isMain) { Value = value; IsMain = isMain; }
            public string Value { get; }
            public bool IsMain { get; }
        }
    }

    internal sealed class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public OrderServiceTypes OrderServiceType { get; set; }
        public bool IsDefaultForServiceType { get; set; }
    }

    internal sealed class Street : IStreet, ICity
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string? City { get; set; }
        ICity? IStreet.City => City is null ? null : this;
        string ICity.Name => City ?? "";
    }

    internal sealed class DeliveryCancelCause : IDeliveryCancelCause
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    internal sealed class DeliverySettings : IDeliverySettings
    {
        public bool Active { get; set; }
        public DeliverySettingsServiceType ServiceType { get; set; }
        public int DeliveryMinutes { get; set; } = 60;
        public int SelfServiceMinutes { get; set; } = 20;
        TimeSpan IDeliverySettings.DefaultDeliveryDuration => TimeSpan.FromMinutes(DeliveryMinutes);
        TimeSpan IDeliverySettings.DefaultSelfServiceDeliveryDuration => TimeSpan.FromMinutes(SelfServiceMinutes);
    }

    internal static class Colors
    {
        public static Color? Of(string? html) => html is null ? null : ColorTranslator.FromHtml(html);
    }

    // ---------------- orders and reserves ----------------

    internal sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public int Rank { get; set; }
    }

    internal sealed class ItemComment : IOrderItemComment
    {
        public ItemComment(string comment) => Comment = comment;
        public string Comment { get; }
        public bool Deleted => false;
    }

    internal sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; } = null!;
        public IProductGroup? ProductGroup { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public bool Deleted => false;
    }

    internal sealed class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        public Product Product { get; set; } = null!;
        /// <summary>
        /// In this stub no line ever carries a custom name. iikoFront reports the name a line was
        /// entered under when it was given one.
        /// </summary>
        public string? ProductCustomName => null;
        public Size? Size { get; set; }
        public IOrderGuestItem? Guest { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public bool IsPricePredefined { get; set; }
        public decimal ResultSum { get; set; }
        public OrderItemCourse Course { get; set; }
        public OrderItemStatus Status { get; set; }
        public DateTime? PrintTime { get; set; }
        public bool Deleted { get; set; }
        public IOrderItemComment? Comment { get; set; }
        public string? CommodityMark { get; set; }
        public List<ModifierItem> AssignedModifiers { get; set; } = new();
        IProduct IOrderProductItem.Product => Product;
        IProductSize? IOrderProductItem.Size => Size;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;

        public ProductItem Copy()
        {
            var copy = (ProductItem)MemberwiseClone();
            copy.AssignedModifiers = AssignedModifiers.ToList();
            return copy;
        }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType? Type { get; set; }
        public decimal Sum { get; set; }
    }

    internal sealed class DiscountItem : IDiscountItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public DiscountType DiscountType { get; set; } = null!;
        public PaymentItem DiscountPaymentItem { get; } = new();
        IDiscountType? IDiscountItem.DiscountType => DiscountType;
        IPaymentItem? IDiscountItem.DiscountPaymentItem => DiscountPaymentItem;
    }

    internal sealed class Donation : IDonationItem
    {
        public decimal Sum { get; set; }
    }

    internal class Order : IOrder
    {
        public Order(Till till) => Till = till;
        protected Till Till { get; }
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public int Revision { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public List<Table> Tables { get; set; } = new();
        public User? Waiter { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public List<Guest> Guests { get; set; } = new();
        public List<ProductItem> Items { get; set; } = new();
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public List<DiscountItem> Discounts { get; set; } = new();
        public List<PaymentItem> Payments { get; set; } = new();
        public List<Donation> Donations { get; set; } = new();
        public IPriceCategory? PriceCategory { get; set; }
        public string? Comment { get; set; }
        public List<Guid> CustomerIds { get; set; } = new();
        public Guid? ReserveId { get; set; }
        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IUser? IOrder.Waiter => Waiter;
        IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<IDonationItem> IOrder.Donations => Donations;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        public IReserve? Reserve => ReserveId is { } id ? Till.FindReserve(id) : null;

        /// <summary>A copy to edit: its own lists and lines.</summary>
        public Order Copy()
        {
            var copy = (Order)MemberwiseClone();
            copy.Tables = Tables.ToList();
            copy.Guests = Guests.ToList();
            copy.Items = Items.Select(i => i.Copy()).ToList();
            copy.Discounts = Discounts.ToList();
            copy.Payments = Payments.ToList();
            copy.Donations = Donations.ToList();
            copy.CustomerIds = CustomerIds.ToList();
            return copy;
        }

        /// <summary>Line sums follow price and amount, with their modifiers per unit; discounts come off the total.</summary>
        public void Recalculate()
        {
            foreach (var item in Items.Where(i => !i.Deleted))
            {
                item.ResultSum = item.Price * item.Amount;
                foreach (var m in item.AssignedModifiers) m.ResultSum = m.Price * m.Amount * item.Amount;
            }
            FullSum = Items.Where(i => !i.Deleted).Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));
            foreach (var d in Discounts) d.DiscountPaymentItem.Sum = Math.Round(FullSum * d.DiscountType.Percent / 100, 2);
            ResultSum = Math.Max(0, FullSum - Discounts.Sum(d => d.DiscountPaymentItem.Sum));
        }
    }

    internal sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryOrder(Till till) : base(till) { }
        public DeliveryStatus DeliveryStatus { get; set; }
        public User? DeliveryOperator { get; set; }
        /// <summary>
        /// In this stub the courier is always null, whatever the delivery's status. In iikoFront a
        /// delivery reports the courier assigned to it once there is one.
        /// </summary>
        public IUser? Courier => null;
        public Client? Client { get; set; }
        public string? ClientName { get; set; }
        public string Phone { get; set; } = "";
        public IAddress? Address { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        IUser? IDeliveryOrder.DeliveryOperator => DeliveryOperator;
        IClient? IDeliveryOrder.Client => Client;
    }

    internal sealed class Address : IAddress
    {
        public IStreet? Street { get; set; }
        public string? Line1 { get; set; }
        public string? House { get; set; }
        /// <summary>
        /// In this stub Building is always null, and so is AdditionalInfo below it. iikoFront
        /// returns whatever the address holds in those fields.
        /// </summary>
        public string? Building => null;
        public string? Flat { get; set; }
        public string? Entrance { get; set; }
        public string? Floor { get; set; }
        public string? AdditionalInfo => null;
    }

    internal sealed class Reserve : IReserve
    {
        public Reserve(Till till) => Till = till;
        private Till Till { get; }
        public Guid Id { get; set; }
        public bool IsBanquet { get; set; }
        public ReserveStatus Status { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromHours(2);
        public int GuestsCount { get; set; }
        public List<Table> Tables { get; set; } = new();
        public IClient? Client { get; set; }
        public string? Comment { get; set; }
        public Guid? OrderId { get; set; }
        IReadOnlyList<ITable> IReserve.Tables => Tables;
        public IOrder? Order => OrderId is { } id ? Till.TryGetOrderById(id) : null;

        public Reserve Copy()
        {
            var copy = (Reserve)MemberwiseClone();
            copy.Tables = Tables.ToList();
            return copy;
        }
    }
}
