// STAND-IN for iikoFront's plug-in API (Resto.Front.Api). The iiko SDK is not served and iikoFront, the host
// program, can't run here. Only the types and members that MobileWaiter's plug-in uses, written from its calls;
// behind them runs the in-memory till of Till.cs. The licence service always refuses.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    /// <summary>What the till hands to its plug-ins; set by the host before it creates a plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; } = null!;
        public static INotificationService Notifications { get; set; } = null!;
        public static ILicensingService Licensing { get; set; } = null!;
        public static ILog Log { get; set; } = null!;
    }

    /// <summary>A plug-in: the host creates it with its parameterless constructor and disposes it on exit.</summary>
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    public interface ILicensingService
    {
        /// <summary>A licence slot of the module for one client; disposing it gives the slot back.</summary>
        IDisposable AcquireSlot(int moduleId, Guid clientId);
    }

    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IObservable<IReserve> ReserveChanged { get; }
        IObservable<IProduct> ProductChanged { get; }
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        /// <summary>A button in the till's plug-ins menu; disposing it removes the button.</summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action callback);

        ICredentials AuthenticateByPin(string pin);
        IUser GetUser(ICredentials credentials);
        IUser GetUserById(Guid id);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);

        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<IProduct>? TryGetChildProductsByProductGroup(IProductGroup group);
        IReadOnlyList<IProductGroup>? TryGetChildGroupsByProductGroup(IProductGroup group);
        IProductGroup? TryGetParentByProductGroup(IProductGroup group);
        IReadOnlyList<IRestaurantSection>? GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        decimal GetPrice(IProduct product, IProductSize? size, IPriceCategory? priceCategory, DateTime time);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IProductSize? size);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize? size);
        IProduct GetProductById(Guid id);
        IProduct? TryGetProductById(Guid id);
        IProductSize GetProductSizeById(Guid id);
        IProductGroup GetProductGroupById(Guid id);
        IProductGroup? TryGetProductGroupById(Guid id);
        byte[]? TryGetProductMenuImage(IProduct product);
        byte[]? TryGetProductGroupMenuImage(IProductGroup group);
        IReadOnlyDictionary<IProductAndSize, decimal> GetStopListProductsRemainingAmounts();

        /// <summary>Orders of this till; deleted ones only when asked, closed ones unless only open ones are asked.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool onlyOpen);
        IOrder GetOrderById(Guid id);
        IOrder? TryGetOrderById(Guid id);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);

        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials);
        /// <summary>Prints the given new items of the order to the kitchen.</summary>
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderItem> items, ICredentials credentials);
        void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printer);
        void CancelBill(IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPaymentType? changeType);
        void DeleteOrder(IOrder order, ICredentials credentials);

        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDiscountType GetDiscountTypeById(Guid id);
        IReadOnlyList<IPriceCategory> GetPriceCategories();
        IPriceCategory GetPriceCategoryById(Guid id);
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IRemovalType GetRemovalTypeById(Guid id);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid id);
        string? GetPaymentSystemKey(IPaymentType paymentType);
        IReadOnlyList<ICashRegisterInfo> GetCashRegisterInfos();

        IReadOnlyList<IClient>? SearchClients(string query, ICredentials credentials, SearchType searchType, ClientFields fields);
        IClient? TryGetClientByPhone(string phone, ICredentials credentials);
        IClient GetClientById(Guid id);
        IClient? TryGetClientById(Guid id);
        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        bool RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);

        IReadOnlyList<IReserve> GetReserves();
        IReserve GetReserveById(Guid id);
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);

        bool IsDeliveryActive();
        IDeliverySettings GetHostDeliverySettings();
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IStreet> GetActiveStreets();
        IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses();
        void CancelNewDelivery(IDeliveryOrder order, IDeliveryCancelCause cause, string comment, ICredentials credentials);
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Collects changes; the till applies them all or none on SubmitChanges.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, bool? priceCategoryFromTable, bool isBanquetOrder, IUser? waiter);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub? guest, IProductSize? size, OrderItemCourse course, decimal? price);
        IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub? guest, IProductSize? size, OrderItemCourse course, decimal? price);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup? group, IOrderStub order, IOrderProductItemStub item, IOrderGuestItemStub? guest, decimal? price);
        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderProductItemStub item);
        void ChangeOrderItemMarkingCode(string code, IOrderStub order, IOrderProductItem item);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrderStub order);
        void ChangeOrderCookingItemCourse(OrderItemCourse course, IOrderCookingItem item, IOrderStub order);
        void ServeOrderCookingItem(IOrderCookingItem item, IOrderStub order);
        void DeleteOrderItem(IOrderStub order, IOrderItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoff, IOrderStub order, IEnumerable<IOrderItem> items);
        void MoveOrderItemToAnotherGuest(IOrderItem item, IOrderGuestItemStub guest, IOrderStub order);
        void MoveOrderItemToAnotherOrder(IOrderItem item, IOrder source, IOrderGuestItemStub guest, IOrderStub target);
        void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        void ChangeOrderComment(string comment, IOrderStub order);
        void AddDiscount(IDiscountType discountType, IOrderStub order);
        void DeleteDiscount(IDiscountItem discount, IOrderStub order);
        void ChangePriceCategory(IPriceCategory category, IOrderStub order);
        void ResetPriceCategory(IOrderStub order);
        void AddPaymentItem(decimal sum, string? additionalData, IPaymentType type, IOrderStub order, IUser? cashier);
        void DeletePaymentItem(IPaymentItem payment, IOrderStub order);

        INewClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string? cardNumber, DateTime created);
        INewDeliveryOrderStub CreateDeliveryOrder(int? number, DateTime created, string phone, AddressDto? address, DateTime expectedDeliverTime,
            IOrderType orderType, IClientStub client, IUser deliveryOperator, TimeSpan? duration, bool isSelfService);
        void ChangeDeliveryComment(string comment, INewDeliveryOrderStub order);

        IReserveStub CreateReserve(DateTime start, string comment, IClientStub client, IEnumerable<ITable> tables, Guid id);
        IReserveStub CreateBanquet(DateTime start, string comment, IClientStub client, IEnumerable<ITable> tables, Guid id);
        void ChangeReserveEstimatedStartTime(DateTime start, IReserveStub reserve);
        void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve);
        void ChangeReserveGuestsCount(int count, IReserveStub reserve);
        void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        INewOrderStub ActivateReserve(IReserve reserve);
        void StartBanquet(IReserve reserve, IUser waiter);
        void BindReserveToOrder(IReserve reserve, IOrderStub order);
    }

    /// <summary>What a submitted session created: the saved entity for each of its stubs.</summary>
    public interface ISubmittedEntities
    {
        IEntity Get(IEntity stub);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub : IEntity { }
    public interface INewOrderStub : IOrderStub { }
    public interface INewDeliveryOrderStub : INewOrderStub { }
    public interface IOrderGuestItemStub : IEntity { }
    public interface IOrderProductItemStub : IEntity { }
    public interface IClientStub : IEntity { }
    public interface INewClientStub : IClientStub { }
    public interface IReserveStub : IEntity { }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal : IEntity
    {
        string Name { get; }
    }

    public interface ITerminalsGroup : IEntity { }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection : IEntity
    {
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable : IEntity
    {
        int Number { get; }
        string Name { get; }
        int SeatingCapacity { get; }
        bool IsActive { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public enum UserType { Common }

    public interface IUser : IEntity
    {
        string Name { get; }
        bool IsSessionOpen { get; }
        UserType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Good, Modifier, Bottle, Beverage }

    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProductGroup> ProductGroups { get; }
        IReadOnlyList<IProduct> Products { get; }
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
        int MenuIndex { get; }
        System.Drawing.Color? BackgroundColor { get; }
        bool HasMenuImage { get; }
    }

    public interface IProduct : IEntity
    {
        string Name { get; }
        string Number { get; }
        string? Description { get; }
        ProductType Type { get; }
        bool IsActive { get; }
        decimal Price { get; }
        string MeasuringUnitName { get; }
        bool CanSetOpenPrice { get; }
        OrderItemCourse DefaultCourse { get; }
        int MenuIndex { get; }
        System.Drawing.Color? BackgroundColor { get; }
        bool HasMenuImage { get; }
        IReadOnlyList<IBarcodeContainer>? BarcodeContainers { get; }
        IProductScale? Scale { get; }
        /// <summary>Marking rules of the product's goods code; null — not a marked kind.</summary>
        IOuterEconomicActivityNomenclatureCode? OuterEconomicActivityNomenclatureCode { get; }
    }

    public interface IOuterEconomicActivityNomenclatureCode
    {
        bool IsMarked { get; }
        bool AllowSkipMarkScan { get; }
    }

    public interface IBarcodeContainer
    {
        string Barcode { get; }
    }

    public interface IProductScale : IEntity
    {
        IProductSize? DefaultSize { get; }
    }

    public interface IProductSize : IEntity
    {
        string Name { get; }
        int MenuIndex { get; }
    }

    public interface IProductAndSize
    {
        IProduct Product { get; }
        IProductSize? ProductSize { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int DefaultAmount { get; }
    }

    public interface ISimpleModifier : IChildModifier
    {
        int MenuIndex { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        int MenuIndex { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        IReadOnlyList<IChildModifier> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderItemStatus { NotPrinted, Printed, CookingStarted, CookingCompleted, Served }

    /// <summary>Course of serving: 1 to 20.</summary>
    public enum OrderItemCourse { First = 1 }

    public enum DeliveryStatus { New, Unconfirmed, WaitingDelivery, OnWay, Delivered, Closed, Cancelled }

    public enum OrderServiceTypes { Common, Delivery, SelfServiceDelivery }

    public enum DeliverySettingsServiceType { DeliveryAndSelfService, OnlyDelivery, OnlySelfService }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        int Revision { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<ITable> Tables { get; }
        IUser? Waiter { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDonationItem> Donations { get; }
        IPriceCategory? PriceCategory { get; }
        string? Comment { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReserve? Reserve { get; }
    }

    public interface IOrderGuestItem : IOrderGuestItemStub
    {
        string Name { get; }
        int Rank { get; }
    }

    public interface IOrderItem : IEntity
    {
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
        OrderItemStatus Status { get; }
        OrderItemCourse Course { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem, IOrderProductItemStub
    {
        IProduct Product { get; }
        string? ProductCustomName { get; }
        IProductSize? Size { get; }
        IOrderGuestItem? Guest { get; }
        decimal Price { get; }
        bool IsPricePredefined { get; }
        decimal ResultSum { get; }
        IOrderItemComment? Comment { get; }
        string? CommodityMark { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        IProductGroup? ProductGroup { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }

    public interface IDiscountItem : IEntity
    {
        IDiscountType? DiscountType { get; }
        IPaymentItem? DiscountPaymentItem { get; }
    }

    public interface IDonationItem
    {
        decimal Sum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        IUser? DeliveryOperator { get; }
        IUser? Courier { get; }
        IClient? Client { get; }
        string? ClientName { get; }
        string Phone { get; }
        IAddress? Address { get; }
        DateTime ExpectedDeliverTime { get; }
    }

    public interface IAddress
    {
        IStreet? Street { get; }
        string? Line1 { get; }
        string? House { get; }
        string? Building { get; }
        string? Flat { get; }
        string? Entrance { get; }
        string? Floor { get; }
        string? AdditionalInfo { get; }
    }

    public interface IStreet : IEntity
    {
        string Name { get; }
        bool IsActive { get; }
        ICity? City { get; }
    }

    public interface ICity : IEntity
    {
        string Name { get; }
    }

    public interface IOrderType : IEntity
    {
        string Name { get; }
        bool IsActive { get; }
        OrderServiceTypes OrderServiceType { get; }
        bool IsDefaultForServiceType { get; }
    }

    public interface IDeliverySettings
    {
        DeliverySettingsServiceType ServiceType { get; }
        TimeSpan DefaultDeliveryDuration { get; }
        TimeSpan DefaultSelfServiceDeliveryDuration { get; }
    }

    public interface IDeliveryCancelCause : IEntity
    {
        string Name { get; }
    }

    public interface IClient : IClientStub
    {
        string Name { get; }
        string? Surname { get; }
        IReadOnlyList<IPhone>? Phones { get; }
        string? CardNumber { get; }
        bool InBlacklist { get; }
        string? IikoBizId { get; }
    }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IDiscountType : IEntity
    {
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool CanApplyManually { get; }
        bool IsAutomatic { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IPriceCategory : IEntity
    {
        string Name { get; }
        bool Deleted { get; }
        bool CanApplyManually { get; }
    }

    public interface IRemovalType : IEntity
    {
        string Name { get; }
        bool CommentRequired { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum ReserveStatus { Expected, OrderCreated, Closed }

    public enum ReserveCancelReason { NoResponse, DidNotCome, ClientRefused }

    public interface IReserve : IReserveStub
    {
        bool IsBanquet { get; }
        ReserveStatus Status { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        int GuestsCount { get; }
        IReadOnlyList<ITable> Tables { get; }
        IClient? Client { get; }
        string? Comment { get; }
        IOrder? Order { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, External, IikoCredit, WriteOff, Certificate }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
        bool IsCombinable { get; }
        bool PrintCheque { get; }
        bool ProcessAsDiscount { get; }
        bool FiscalizeAsDiscount { get; }
        bool CanBeExternalProcessed { get; }
        IDiscountType? DiscountType { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType? Type { get; }
        decimal Sum { get; }
    }

    public interface ICashRegisterInfo
    {
        string Name { get; }
        bool IsVirtual { get; }
        IReadOnlyList<IPaymentTypeToFiscalRegisterPaymentType> PaymentTypeToFiscalRegisterPaymentTypeIds { get; }
    }

    public interface IPaymentTypeToFiscalRegisterPaymentType
    {
        IPaymentType PaymentType { get; }
        int FiscalRegisterPaymentTypeId { get; }
        bool IsDefaultNonCash { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public enum PrinterSelectionMode { Default }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { Equals }

    public enum ClientFields { All, Phone }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    public sealed class PhoneDto
    {
        public string PhoneValue { get; set; } = "";
        public bool IsMain { get; set; }
    }

    public sealed class AddressDto
    {
        public Guid? StreetId { get; set; }
        public string? Line1 { get; set; }
        public string? House { get; set; }
        public string? Flat { get; set; }
        public string? Entrance { get; set; }
        public string? Floor { get; set; }
    }

    /// <summary>How printed items are written off: the removal type and the user they go to.</summary>
    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType, IUser user) { RemovalType = removalType; User = user; }
        public IRemovalType RemovalType { get; }
        public IUser User { get; }
        public static WriteoffOptions Auto(IRemovalType removalType, IUser user) => new(removalType, user);
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>Every refusal of the till.</summary>
    public class FrontApiException : Exception
    {
        public FrontApiException(string message) : base(message) { }
    }

    public sealed class AuthenticationException : FrontApiException { public AuthenticationException(string m) : base(m) { } }
    public sealed class PermissionDeniedException : FrontApiException { public PermissionDeniedException(string m) : base(m) { } }
    public sealed class EntityModifiedException : FrontApiException { public EntityModifiedException(string m) : base(m) { } }
    public sealed class EntityAlreadyInUseException : FrontApiException { public EntityAlreadyInUseException(string m) : base(m) { } }
    public sealed class EntityUsingException : FrontApiException { public EntityUsingException(string m) : base(m) { } }
    public sealed class ConstraintViolationException : FrontApiException { public ConstraintViolationException(string m) : base(m) { } }
    public sealed class CannotAddInactiveProductException : FrontApiException { public CannotAddInactiveProductException(string m) : base(m) { } }
    public sealed class InsufficientLicenseException : FrontApiException { public InsufficientLicenseException(string m) : base(m) { } }
    public sealed class LicenseRestrictionException : FrontApiException { public LicenseRestrictionException(string m) : base(m) { } }
    public sealed class PaymentActionCancelledException : FrontApiException { public PaymentActionCancelledException(string m) : base(m) { } }

    public enum PaymentActionFailedExceptionReason
    {
        Other, EmployeeHasNoOpenCashShift, EmployeeCannotProcessPayments, EmployeeCannotCompleteGuestOrders,
        EmployeeCannotCompleteAnyOrders, PaymentSystemsAreNotCombinable, NotEnoughCashForChange, CashierShiftNotOpened,
        PaymentSystemsAreNotVirtuallyCombined, PrecheckNotExisting, OrderIsEditing
    }

    public sealed class PaymentActionFailedException : FrontApiException
    {
        public PaymentActionFailedException(PaymentActionFailedExceptionReason reason, string message, string? details = null)
            : base(message) { Reason = reason; Details = details; }
        public PaymentActionFailedExceptionReason Reason { get; }
        public string? Details { get; }
    }
}
