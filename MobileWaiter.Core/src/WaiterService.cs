/*
 * Wraps an IPosGateway with the rules a waiter's phone must follow. Most public calls check
 * settings switches, input ranges and order ownership, then hand the change to the gateway and
 * return its result. Pairing and PIN login share a license-slot loop that evicts the oldest-paired
 * device holding a slot. Login and manager approval share one PinAttemptLimiter, keyed by device
 * or by a manager-prefixed user id. Order edits go through EditableOrder, which checks ownership,
 * open status, the printed-bill state and an optional revision before any change. Stats and
 * history calls first merge the gateway's closed orders into the OrderJournal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileWaiter.Core.Model;

namespace MobileWaiter.Core
{
    /// <summary>
    /// Бизнес-логика глазами официанта. Без HTTP, без БД, без iiko — это Core, и гонять его
    /// на тестах можно без Windows и без кассы.
    /// </summary>
    public sealed class WaiterService
    {
        /// <summary>
        /// Every read and write of halls, orders, reserves, users and device slots goes through
        /// this gateway. Open orders and reserves are fetched again on each call rather than kept
        /// here.
        /// </summary>
        private readonly IPosGateway _pos;
        /// <summary>
        /// Shared by Login and Approver. Login uses the device key and manager PINs use "manager:"
        /// plus the user id, so the two kinds of attempts are counted under different keys.
        /// </summary>
        private readonly PinAttemptLimiter _pinLimiter;
        /// <summary>
        /// Only source of time here; LocalNow converts its UTC value to local time for reserve,
        /// delivery and stats windows.
        /// </summary>
        private readonly IClock _clock;

        /// <summary>
        /// Passed in by the caller, unlike Sessions, which the constructor builds from the same
        /// clock and gateway.
        /// </summary>
        public DeviceRegistry Devices { get; }
        public SessionStore Sessions { get; }

        /// <summary>Настройки из панели. До первого успешного подключения — дефолт из Core.</summary>
        public PosSettings Settings { get; private set; } = new PosSettings();
        /// <summary>
        /// Stores the result of settings.Copy() rather than the argument itself; a null argument
        /// throws NullReferenceException.
        /// </summary>
        public void ApplySettings(PosSettings settings) => Settings = settings.Copy();

        /// <summary>Что изменилось в заказах и столах. Служба подаёт это телефонам.</summary>
        public ChangeFeed Changes { get; } = new ChangeFeed();

        /// <summary>
        /// With no journal given, a new OrderJournal is used, so stats and history hold only what
        /// SyncJournal merges from the first request onward.
        /// </summary>
        public WaiterService(IPosGateway pos, IClock clock, DeviceRegistry devices, OrderJournal? journal = null)
        {
            _pos = pos;
            _clock = clock;
            Journal = journal ?? new OrderJournal();
            Devices = devices;
            Sessions = new SessionStore(clock, pos);
            _pinLimiter = new PinAttemptLimiter(clock);
        }

        /// <summary>
        /// Guard for settings switches: a false flag becomes a 403 WaiterError with the given code
        /// and message, and true does nothing.
        /// </summary>
        private static void Off(bool allowed, string code, string text)
        {
            if (!allowed) throw new WaiterError(code, text, 403);
        }

        public string TerminalName => _pos.TerminalName;

        /// <summary>
        /// Raised at the end of Evict, after the device's sessions, slot and pairing are gone.
        /// Evict runs inside _slotLock, so handlers run while that lock is held.
        /// </summary>
        public event Action<PairedDevice>? DeviceEvicted;

        /// <summary>
        /// Makes the acquire-or-evict loop in EnsureSlot run for one caller at a time.
        /// </summary>
        private readonly object _slotLock = new object();

        /// <summary>
        /// Нет мест в лицензии — сначала отзывает телефоны, подключённые раньше всех,
        /// и только потом занимает место. Отзывать некого — отказ.
        /// </summary>
        public PairedDevice Pair(string code, string deviceName)
        {
            // The pairing is recorded first so EnsureSlot can leave this device out by key. If no
            // slot can be freed, the pairing is revoked before the license error is thrown.
            var device = Devices.Pair(code, deviceName);
            if (!EnsureSlot(device)) { Devices.Revoke(device.Key); throw NoLicense(); }
            return device;
        }

        /// <summary>
        /// Shared by Pair and Login, so both report the same 403 no_license error.
        /// </summary>
        private static WaiterError NoLicense() =>
            new("no_license", "В лицензии iiko нет мест для QuaveNix. Обратитесь к поставщику", 403);

        /// <summary>
        /// Loops until the gateway grants a slot for device.Id. After each refusal it evicts the
        /// device with the earliest PairedAt among the other devices that hold a slot, then
        /// retries. Example: two slots are held by phones paired at 09:00 and 10:00 and a third
        /// phone asks. The 09:00 phone is evicted first, and if the next attempt still fails the
        /// 10:00 phone goes. When no candidate remains, the method returns false.
        /// </summary>
        private bool EnsureSlot(PairedDevice device)
        {
            lock (_slotLock)
            {
                while (!_pos.TryAcquireDeviceSlot(device.Id))
                {
                    // HasDeviceSlot is checked for each device, so a paired phone that never took
                    // a slot is never chosen for eviction.
                    var victim = Devices.Devices
                        .Where(d => d.Key != device.Key && _pos.HasDeviceSlot(d.Id))
                        .OrderBy(d => d.PairedAt)
                        .FirstOrDefault();
                    if (victim == null) return false;
                    Evict(victim);
                }
                return true;
            }
        }

        /// <summary>
        /// Steps run in this order: close the device's sessions, release its slot, revoke its
        /// pairing, then notify subscribers.
        /// </summary>
        private void Evict(PairedDevice device)
        {
            Sessions.CloseAllForDevice(device.Key);
            _pos.ReleaseDeviceSlot(device.Id);
            Devices.Revoke(device.Key);
            DeviceEvicted?.Invoke(device);
        }

        /// <summary>
        /// Checks run in this order: the device is paired, the limiter allows the device key, the
        /// PIN matches a user, a license slot is secured, and the pairing is checked again. Only
        /// then does a session open.
        /// </summary>
        public WaiterSession Login(string deviceKey, string pin)
        {
            var device = Devices.Find(deviceKey)
                         ?? throw new WaiterError("device_not_paired",
                             "Этот телефон отключён от кассы. Отсканируйте QR на кассе снова", 401);

            // EnsureAllowed runs before the PIN lookup, so the limiter can refuse the device
            // before any PIN is tried.
            _pinLimiter.EnsureAllowed(device.Key);

            // A null or whitespace-only PIN becomes empty and skips the gateway lookup, but it
            // still counts as a failed attempt below.
            var normalized = (pin ?? "").Trim();
            var user = normalized.Length == 0 ? null : _pos.FindUserByPin(normalized);
            if (user == null)
            {
                _pinLimiter.Fail(device.Key);
                throw new WaiterError("pin_invalid", "Неверный PIN", 401);
            }

            // The successful PIN is reported to the limiter before the slot check, so a no_license
            // failure after it is not recorded as a PIN failure.
            _pinLimiter.Success(device.Key);
            if (!EnsureSlot(device)) throw NoLicense();

            // Телефон могли отключить в паузе между проверкой лицензии и входом
            if (Devices.Find(device.Key) == null)
                throw new WaiterError("device_not_paired",
                    "Этот телефон отключён от кассы. Отсканируйте QR на кассе снова", 401);

            // If the phone already has a push token, the token is re-bound below to the user who
            // just logged in.
            var session = Sessions.Open(user, device.Key);
            // Вошёл другой официант — пуш прежнему не нужен
            if (device.PushToken != null)
                Devices.SetPush(device.Key, device.PushToken, user.Id);
            return session;
        }

        /// <summary>
        /// A null or whitespace token clears the push binding. Any other token is trimmed, must be
        /// at most 200 characters, and must start with one of the two accepted prefixes, compared
        /// case-sensitively.
        /// </summary>
        public void RegisterPush(WaiterSession s, string? token)
        {
            var clean = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            if (clean != null && (clean.Length > 200
                || (!clean.StartsWith("ExponentPushToken[", StringComparison.Ordinal)
                    && !clean.StartsWith("ExpoPushToken[", StringComparison.Ordinal))))
                throw new WaiterError("push_token_invalid", "Неверный токен уведомлений", 400);
            // A user id is stored only together with a real token, so clearing the token also
            // leaves no user bound to the device.
            Devices.SetPush(s.DeviceKey, clean, clean != null ? s.User.Id : (Guid?)null);
        }

        public void Logout(WaiterSession s)
        {
            // Closes the session by its token; the device itself stays paired.
            Sessions.Close(s.Token);
            // Телефон остался на кассе, но пуш больше не этому официанту
            Devices.ClearPushUser(s.DeviceKey);
        }

        /// <summary>
        /// Converts the clock's UTC instant with the machine's local time zone. Reserve starts and
        /// delivery times are compared against this local value.
        /// </summary>
        private DateTime LocalNow => _clock.UtcNow.ToLocalTime();

        /// <summary>
        /// Takes the reserve list as an argument so callers that already fetched reserves reuse it.
        /// Example: a New reserve with OrderId X hides order X; once that reserve is Started, X is
        /// listed like any other open order.
        /// </summary>
        private IReadOnlyList<Order> ActiveOrders(IReadOnlyList<Reserve> reserves)
        {
            // Предзаказ новой брони в открытые заказы не попадает — его видно в самой брони
            var preorders = new HashSet<Guid>(reserves
                .Where(r => r.Status == ReserveStatus.New && r.OrderId.HasValue)
                .Select(r => r.OrderId!.Value));
            return _pos.GetOpenOrders().Where(o => !preorders.Contains(o.Id)).ToList();
        }

        /// <summary>
        /// For each hall, lists its tables sorted by number. Each table gets its active orders, the
        /// nearest upcoming New reserve and a derived state.
        /// </summary>
        public IReadOnlyList<HallView> GetHalls(StaffUser me)
        {
            var reserves = _pos.GetReserves();
            var orders = ActiveOrders(reserves);
            var now = LocalNow;
            // Keeps New reserves that have not ended yet and start within the next 24 hours,
            // earliest first, so FirstOrDefault per table picks the nearest one.
            var upcoming = reserves
                .Where(r => r.Status == ReserveStatus.New && r.End > now && r.Start < now.AddDays(1))
                .OrderBy(r => r.Start).ToList();

            return _pos.GetHalls().Select(h => new HallView
            {
                Id = h.Id,
                Name = h.Name,
                Tables = h.Tables.OrderBy(t => t.Number).Select(t =>
                {
                    // An order belongs to a table when the table is in its TableIds or is its
                    // TableId, so a multi-table order shows on each of its tables.
                    var tableOrders = orders
                        .Where(o => o.TableIds.Contains(t.Id) || o.TableId == t.Id)
                        .OrderBy(o => o.OpenedAt)
                        .Select(o => OrderSummary.From(o, me.Id)).ToList();
                    var reserve = upcoming.FirstOrDefault(r => r.TableIds.Contains(t.Id));
                    // With orders present, the table is Mine if any of them is the caller's, else
                    // Busy. With no orders, a reserve makes it Reserved only from ReserveHold
                    // before its start. Example: a 19:00 reserve at 17:30 gives 17:00 ≤ 17:30, so
                    // Reserved; at 16:30 the table is still Free, though the reserve is attached.
                    var state = tableOrders.Count > 0
                        ? (tableOrders.Any(o => o.IsMine) ? TableState.Mine : TableState.Busy)
                        : reserve != null && reserve.Start - ReserveHold <= now ? TableState.Reserved : TableState.Free;
                    return new TableView { Table = t, State = state, Orders = tableOrders, Reserve = reserve };
                }).ToList(),
            }).ToList();
        }

        /// <summary>
        /// onlyMine keeps orders whose WaiterId is the caller. Results are newest-opened first,
        /// with preorders of New reserves already removed by ActiveOrders.
        /// </summary>
        public IReadOnlyList<OrderSummary> GetOrders(StaffUser me, bool onlyMine) =>
            ActiveOrders(_pos.GetReserves())
                .Where(o => !onlyMine || o.WaiterId == me.Id)
                .OrderByDescending(o => o.OpenedAt)
                .Select(o => OrderSummary.From(o, me.Id)).ToList();

        // ---------------- история и статистика ----------------

        public OrderJournal Journal { get; }

        /// <summary>
        /// Merges the gateway's closed orders into the journal. Stats, history and closed-order
        /// reads all call it first.
        /// </summary>
        public void SyncJournal() => Journal.Merge(_pos.GetClosedOrders());

        /// <summary>
        /// Normalises the period key and turns it into a local from/to range around now. It passes
        /// the journal slice, the rating flag and the earliest journal time, after ToLocalTime, to
        /// OrderJournal.Stats.
        /// </summary>
        public WaiterStats GetStats(StaffUser me, string period)
        {
            SyncJournal();
            var key = StatPeriods.Normalize(period);
            var (from, to) = StatPeriods.Range(key, LocalNow);
            var closed = Journal.Between(from, to);
            return OrderJournal.Stats(closed, me.Id, key, from, to, Settings.ShowRating,
                Journal.Earliest()?.ToLocalTime());
        }

        /// <summary>
        /// Unlike GetStats, this is gated by AllowHistory and returns only the caller's closed
        /// orders within the range.
        /// </summary>
        public IReadOnlyList<ClosedOrderSummary> GetHistory(StaffUser me, string period)
        {
            Off(Settings.AllowHistory, "history_off", "История заказов выключена в настройках QuaveNix на кассе");
            SyncJournal();
            var (from, to) = StatPeriods.Range(StatPeriods.Normalize(period), LocalNow);
            return Journal.Between(from, to)
                .Where(o => o.WaiterId == me.Id)
                .Select(ClosedOrderSummary.From).ToList();
        }

        /// <summary>
        /// A closed order that belongs to another waiter gets the same NotFound error as a missing
        /// one.
        /// </summary>
        public ClosedOrder GetClosedOrder(StaffUser me, Guid id)
        {
            Off(Settings.AllowHistory, "history_off", "История заказов выключена в настройках QuaveNix на кассе");
            SyncJournal();
            var order = Journal.Find(id);
            if (order == null || order.WaiterId != me.Id) throw WaiterError.NotFound("Заказ");
            return order;
        }

        /// <summary>
        /// Has no ownership or settings check, so any waiter can read any order the gateway finds.
        /// Changes to an order go through EditableOrder instead.
        /// </summary>
        public Order GetOrder(StaffUser me, Guid orderId) =>
            _pos.FindOrder(orderId) ?? throw WaiterError.NotFound("Заказ");

        // ---------------- гости и бонусы ----------------

        public IReadOnlyList<Customer> SearchCustomers(StaffUser me, string query)
        {
            // A query shorter than 3 characters after trimming is refused, and at most the first
            // 30 gateway matches are returned.
            Off(Settings.AllowCustomers, "customers_off",
                "Гости и бонусы с телефона выключены в настройках QuaveNix на кассе");
            var q = (query ?? "").Trim();
            if (q.Length < 3)
                throw new WaiterError("query_too_short", "Введите хотя бы 3 символа: телефон, имя или номер карты", 400);
            return _pos.SearchCustomers(me, q).Take(30).ToList();
        }

        /// <summary>
        /// Needs both the customers switch and the new-customers switch. The phone is reduced to
        /// its digits and needs at least 10, with no upper limit here, and only the digits are
        /// passed on.
        /// </summary>
        public Customer CreateCustomer(StaffUser me, string name, string phone, string? cardNumber)
        {
            Off(Settings.AllowCustomers, "customers_off",
                "Гости и бонусы с телефона выключены в настройках QuaveNix на кассе");
            Off(Settings.AllowNewCustomers, "new_customers_off",
                "Новых гостей заводят на кассе. Включить можно в настройках QuaveNix");

            var card = string.IsNullOrWhiteSpace(cardNumber) ? null : cardNumber.Trim();
            var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length < 10)
                throw new WaiterError("customer_phone_required", "Укажите телефон гостя", 400);
            if (card != null && card.Length > 40)
                throw new WaiterError("card_too_long", "Слишком длинный номер карты", 400);

            // Одну карту на двоих не заводим
            if (card != null && _pos.SearchCustomers(me, card).Any(c => c.CardNumber == card))
                throw WaiterError.Conflict("card_taken", "Гость с этой картой уже есть — найдите его поиском");

            // A blank name falls back to a card-based label or a generic guest label. Names longer
            // than 100 characters are cut, not refused.
            var guestName = string.IsNullOrWhiteSpace(name)
                ? (card != null ? "Карта " + card : "Гость")
                : name.Trim();
            if (guestName.Length > 100) guestName = guestName.Substring(0, 100);

            return _pos.CreateCustomer(me, guestName, digits, card);
        }

        /// <summary>
        /// Works on orders with a printed bill. Adding a customer already on the order is refused
        /// before any gateway call.
        /// </summary>
        public Order AddCustomer(StaffUser me, Guid orderId, Guid customerId)
        {
            Off(Settings.AllowCustomers, "customers_off",
                "Гости и бонусы с телефона выключены в настройках QuaveNix на кассе");
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.Customers.Any(c => c.Id == customerId))
                throw new WaiterError("customer_already_added", "Этот гость уже привязан к заказу", 400);
            return _pos.AddCustomer(me, order.Id, customerId);
        }

        /// <summary>
        /// Works on orders with a printed bill. A customer not on the order gets NotFound before
        /// any gateway call.
        /// </summary>
        public Order RemoveCustomer(StaffUser me, Guid orderId, Guid customerId)
        {
            Off(Settings.AllowCustomers, "customers_off",
                "Гости и бонусы с телефона выключены в настройках QuaveNix на кассе");
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.Customers.All(c => c.Id != customerId))
                throw WaiterError.NotFound("Гость в заказе");
            return _pos.RemoveCustomer(me, order.Id, customerId);
        }

        // ---------------- брони ----------------

        public static readonly TimeSpan ReserveHold = TimeSpan.FromHours(2);

        /// <summary>
        /// Closed reserves are always dropped, and with no day every other reserve is returned.
        /// With a day, a reserve matches when it starts on that date, or when it is Started and the
        /// requested day is today. Example: a Started banquet that began yesterday evening is
        /// listed for yesterday's date and for today.
        /// </summary>
        public IReadOnlyList<Reserve> GetReserves(StaffUser me, DateTime? day = default)
        {
            // Идущий банкет виден на сегодня, даже если начался в другой день
            return _pos.GetReserves().Where(r => r.Status != ReserveStatus.Closed)
                .Where(r => !day.HasValue || r.Start.Date == day.Value.Date
                            || r.Status == ReserveStatus.Started && day.Value.Date == LocalNow.Date)
                .OrderBy(r => r.Start).ToList();
        }

        /// <summary>
        /// Unlike the changing reserve methods, this returns a reserve in any status, Closed
        /// included.
        /// </summary>
        public Reserve GetReserve(StaffUser me, Guid id) =>
            _pos.GetReserves().FirstOrDefault(r => r.Id == id) ?? throw WaiterError.NotFound("Бронь");

        /// <summary>
        /// Duplicate table ids are removed before validation, and that cleaned list is what the
        /// gateway receives.
        /// </summary>
        public Reserve CreateReserve(StaffUser me, NewReserve r)
        {
            var tableIds = (r.TableIds ?? Array.Empty<Guid>()).Distinct().ToList();
            ValidateReserve(r.Start, r.DurationMinutes, r.GuestsCount, tableIds, r.Comment, null);

            // Start times up to 30 minutes in the past are accepted: at 18:20 a 17:55 start passes
            // and a 17:45 start is refused.
            if (r.Start < LocalNow.AddMinutes(-30))
                throw new WaiterError("reserve_past", "Время брони уже прошло", 400);

            // A name and a phone of 10 to 15 digits are required only when no existing customer is
            // linked. With CustomerId set, both are passed through unchecked.
            if (r.CustomerId == null)
            {
                if (string.IsNullOrWhiteSpace(r.CustomerName))
                    throw new WaiterError("customer_required", "Укажите имя гостя", 400);
                var digits = new string((r.Phone ?? "").Where(char.IsDigit).ToArray());
                if (digits.Length is < 10 or > 15)
                    throw new WaiterError("phone_invalid", "Укажите телефон гостя полностью", 400);
            }

            // A new NewReserve is built, so the gateway gets trimmed strings, the de-duplicated
            // tables and null for a blank comment.
            return _pos.CreateReserve(me, new NewReserve
            {
                IsBanquet = r.IsBanquet, Start = r.Start, DurationMinutes = r.DurationMinutes,
                GuestsCount = r.GuestsCount, TableIds = tableIds,
                CustomerId = r.CustomerId, CustomerName = r.CustomerName?.Trim(), Phone = r.Phone?.Trim(),
                Comment = string.IsNullOrWhiteSpace(r.Comment) ? null : r.Comment.Trim(),
            });
        }

        /// <summary>
        /// Validation uses the merged values: each null field of the change falls back to the
        /// reserve's current value. The gateway gets only the fields that were set, with tables
        /// de-duplicated when given.
        /// </summary>
        public Reserve ChangeReserve(StaffUser me, Guid id, ReserveChange c)
        {
            // Only New reserves can be changed; Started and Closed ones fail in
            // OpenReserveOrThrow.
            var reserve = OpenReserveOrThrow(id);
            var tableIds = c.TableIds?.Distinct().ToList() ?? reserve.TableIds.ToList();
            var start = c.Start ?? reserve.Start;
            var duration = c.DurationMinutes ?? reserve.DurationMinutes;
            var guests = c.GuestsCount ?? reserve.GuestsCount;
            // The reserve's own id goes in as self, so its current booking does not count as a
            // clash with the new times.
            ValidateReserve(start, duration, guests, tableIds, c.Comment, reserve.Id);

            return _pos.ChangeReserve(me, id, new ReserveChange
            {
                Start = c.Start, DurationMinutes = c.DurationMinutes, GuestsCount = c.GuestsCount,
                TableIds = c.TableIds == null ? null : tableIds,
                Comment = c.Comment?.Trim(),
            });
        }

        /// <summary>
        /// Only New reserves can be cancelled. A non-empty manager PIN makes that manager the
        /// acting user for the gateway call.
        /// </summary>
        public void CancelReserve(StaffUser me, Guid id, ReserveCancelReason reason, string? managerPin)
        {
            OpenReserveOrThrow(id);
            _pos.CancelReserve(Approver(me, managerPin), id, reason);
        }

        /// <summary>
        /// Гость пришёл: заказ на столе брони. Обычная бронь откроет только свободный стол,
        /// банкет — со столом, за которым уже есть заказ.
        /// </summary>
        public Order OpenReserve(StaffUser me, Guid id)
        {
            // Looks for any active order other than the reserve's own preorder that sits on one of
            // the reserve's tables.
            var reserve = OpenReserveOrThrow(id);
            var busy = ActiveOrders(_pos.GetReserves()).FirstOrDefault(o =>
                o.Id != reserve.OrderId
                && reserve.TableIds.Any(t => o.TableIds.Contains(t) || o.TableId == t));
            // Such an order blocks only a regular reserve; a banquet opens even when its tables
            // are busy.
            if (busy != null && !reserve.IsBanquet)
                throw WaiterError.Conflict("table_busy", $"На столе уже есть заказ №{busy.Number}. Закройте или пересадите его");
            return _pos.OpenReserve(me, id);
        }

        /// <summary>Заказ брони — предзаказ, его же и открывают на приходе гостя.</summary>
        public Order GetReserveOrder(StaffUser me, Guid id)
        {
            // A non-banquet reserve passes only if it already has an OrderId; a banquet passes
            // either way before the gateway call.
            var reserve = OpenReserveOrThrow(id);
            if (!reserve.IsBanquet && reserve.OrderId == null)
                throw new WaiterError("not_banquet", "Предзаказ меню бывает только у банкета", 400);
            return _pos.GetOrCreateReserveOrder(me, id);
        }

        /// <summary>
        /// Fetches reserves fresh and requires status New. Started and Closed reserves get
        /// different conflict messages.
        /// </summary>
        private Reserve OpenReserveOrThrow(Guid id)
        {
            var reserve = _pos.GetReserves().FirstOrDefault(x => x.Id == id) ?? throw WaiterError.NotFound("Бронь");
            if (reserve.Status != ReserveStatus.New)
                throw WaiterError.Conflict("reserve_not_new",
                    reserve.Status == ReserveStatus.Started ? "Банкет уже идёт" : "Бронь закрыта");
            return reserve;
        }

        /// <summary>
        /// Checks run in this order: tables given and known, guest and duration ranges, comment
        /// length, then overlap. Two reserves clash when they share a table, the other is not
        /// Closed, and the periods overlap: start &lt; other end and other start &lt; end. Example:
        /// an 18:00–20:00 reserve and a new 20:00 start give 20:00 &lt; 20:00, which is false, so
        /// back-to-back bookings pass.
        /// </summary>
        private void ValidateReserve(DateTime start, int duration, int guests,
            IReadOnlyList<Guid> tableIds, string? comment, Guid? self)
        {
            if (tableIds.Count == 0) throw new WaiterError("tables_required", "Выберите стол", 400);
            var all = _pos.GetHalls().SelectMany(h => h.Tables).ToList();
            // Every requested id must match a table in some hall; otherwise NotFound.
            if (tableIds.Any(t => all.All(x => x.Id != t))) throw WaiterError.NotFound("Стол");

            // Guests 1–999 and duration 15–1440 minutes, both inclusive. CreateOrder uses a
            // narrower guest range of 1–99.
            if (guests is < 1 or > 999) throw new WaiterError("guests_invalid", "Количество гостей: от 1 до 999", 400);
            if (duration is < 15 or > 1440) throw new WaiterError("duration_invalid", "Длительность: от 15 минут до суток", 400);
            if (comment != null && comment.Length > 160) throw new WaiterError("comment_too_long", "Комментарий не длиннее 160 символов", 400);

            var end = start.AddMinutes(duration);
            // In CreateReserve, self is null, and r.Id != null holds for every reserve, so none is
            // excluded.
            var clash = _pos.GetReserves().FirstOrDefault(r => r.Id != self
                && r.Status != ReserveStatus.Closed
                && r.Start < end && start < r.End
                && r.TableIds.Any(t => tableIds.Contains(t)));
            if (clash != null)
            {
                // Picks the first shared table for the message. First always finds one, because
                // the clash was found through a shared table and every requested id passed the
                // known-table check.
                var table = all.First(t => clash.TableIds.Contains(t.Id) && tableIds.Contains(t.Id));
                throw WaiterError.Conflict("reserve_clash",
                    $"Стол {table.Number} уже забронирован на {clash.Start:HH:mm}–{clash.End:HH:mm}");
            }
        }

        // ---------------- доставки ----------------

        public DeliveryList GetDeliveries(StaffUser me) => _pos.GetDeliveries(me);

        /// <summary>
        /// An empty query returns the first 30 streets alphabetically. Otherwise case-insensitive
        /// substring matches are kept, prefix matches first, then by name, capped at 30. Example:
        /// for "park", "Park Lane" ranks before "Old Park Road".
        /// </summary>
        public IReadOnlyList<Street> SearchStreets(string? query)
        {
            var q = (query ?? "").Trim();
            var all = _pos.GetStreets();
            if (q.Length == 0) return all.OrderBy(x => x.Name).Take(30).ToList();
            // По началу слова выше, чем по середине
            return all.Where(x => x.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(x => x.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x.Name)
                .Take(30).ToList();
        }

        /// <summary>
        /// Delivery lists are fetched first because they carry the enable flags and HasStreets.
        /// Checks then cover the type, phone and name, the address, the time and comment, and
        /// finally the items.
        /// </summary>
        public Order CreateDelivery(StaffUser me, NewDelivery d)
        {
            var lists = _pos.GetDeliveries(me);
            if (!lists.Enabled)
                throw new WaiterError("delivery_off", "Доставка на кассе не включена", 400);
            // Pickup is checked against PickupAllowed and courier delivery against CourierAllowed.
            if (d.IsPickup ? !lists.PickupAllowed : !lists.CourierAllowed)
                throw new WaiterError("delivery_type_off",
                    d.IsPickup ? "Самовывоз на кассе выключен" : "Курьерская доставка на кассе выключена", 400);

            var digits = new string((d.Phone ?? "").Where(char.IsDigit).ToArray());
            // Unlike reserves, the phone is required here even when CustomerId is set.
            if (digits.Length is < 10 or > 15)
                throw new WaiterError("phone_invalid", "Укажите телефон гостя полностью", 400);
            if (d.CustomerId == null && string.IsNullOrWhiteSpace(d.CustomerName))
                throw new WaiterError("customer_required", "Укажите имя гостя", 400);

            // Address rules apply to courier orders only. They need a free-text line or a known
            // street id, and a chosen street also needs a house.
            if (!d.IsPickup)
            {
                if (d.StreetId == null && string.IsNullOrWhiteSpace(d.AddressLine))
                    throw new WaiterError("address_required", lists.HasStreets ? "Выберите улицу" : "Укажите адрес", 400);
                if (d.StreetId != null && _pos.GetStreets().All(x => x.Id != d.StreetId))
                    throw WaiterError.NotFound("Улица");
                if (d.StreetId != null && string.IsNullOrWhiteSpace(d.House))
                    throw new WaiterError("house_required", "Укажите дом", 400);
            }

            // An expected time may be up to 5 minutes in the past, and leaving it empty is
            // accepted.
            if (d.ExpectedTime is { } t && t < LocalNow.AddMinutes(-5))
                throw new WaiterError("time_past", "Время доставки уже прошло", 400);
            if ((d.Comment?.Length ?? 0) > 500)
                throw new WaiterError("comment_too_long", "Комментарий не длиннее 500 символов", 400);

            if (d.Items == null || d.Items.Count == 0)
                throw new WaiterError("items_empty", "Добавьте блюда в доставку", 400);
            // Passes an empty guest set, so any item with a GuestId fails ValidateItem. No hall id
            // is passed, so AvailableIn gets null.
            ValidateItems(d.Items, new HashSet<Guid>());

            return _pos.CreateDelivery(me, d);
        }

        /// <summary>
        /// Works with a printed bill, but any item in status Sent blocks deletion from the phone.
        /// </summary>
        public void DeleteOrder(StaffUser me, Guid orderId)
        {
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.Items.Any(i => i.Status == OrderItemStatus.Sent))
                throw WaiterError.Conflict("has_sent_items", "Блюда уже на кухне. Такой заказ удаляют на кассе с причиной списания");
            _pos.DeleteOrder(me, order.Id);
        }

        /// <summary>
        /// Needs a matching revision when one is given and no printed bill. Every id must be a
        /// non-deleted item, and at least one non-deleted item must stay. Example: with three
        /// active items, selecting all three gives split_all, while two of three passes.
        /// </summary>
        public Order SplitOrder(StaffUser me, Guid orderId, IReadOnlyList<Guid> itemIds, string? expectedRevision)
        {
            var order = EditableOrder(me, orderId, expectedRevision);
            var ids = (itemIds ?? Array.Empty<Guid>()).Distinct().ToList();
            if (ids.Count == 0) throw new WaiterError("items_empty", "Выберите блюда для отдельного счёта", 400);

            var active = order.Items.Where(i => i.Status != OrderItemStatus.Deleted).ToList();
            if (ids.Any(id => active.All(i => i.Id != id))) throw WaiterError.NotFound("Позиция");
            if (active.Count == ids.Count)
                throw new WaiterError("split_all", "Нельзя перенести все блюда: останется пустой заказ", 400);

            return _pos.SplitOrder(me, order.Id, ids);
        }

        /// <summary>
        /// Gate for order edits, checked in this order. The order must exist. The caller must own
        /// it, be allowed to edit others' orders, or it must be a delivery with no waiter. Its
        /// status must not be Closed or Deleted, or Bill unless allowBill is set. The revision must
        /// match when expectedRevision is given, and null skips that check.
        /// </summary>
        private Order EditableOrder(StaffUser me, Guid orderId, string? expectedRevision = null, bool allowBill = false)
        {
            var order = _pos.FindOrder(orderId) ?? throw WaiterError.NotFound("Заказ");
            if (order.WaiterId != me.Id && !me.CanEditForeignOrders
                // Доставку без официанта может взять любой
                && !(order.Delivery != null && order.WaiterId == null))
                throw WaiterError.Forbidden("Это заказ официанта " + order.WaiterName);
            if (order.Status is OrderStatus.Closed or OrderStatus.Deleted)
                throw WaiterError.Conflict("order_closed", "Заказ уже закрыт");
            if (order.Status == OrderStatus.Bill && !allowBill)
                throw WaiterError.Conflict("order_bill_printed",
                    "По заказу напечатан пречек. Чтобы добавить блюда, отмените пречек на кассе");
            if (expectedRevision != null && expectedRevision != order.Revision)
                throw WaiterError.Conflict("order_changed", "Заказ изменили на кассе. Проверьте и повторите");
            return order;
        }

        /// <summary>
        /// Удаление напечатанных блюд — с причиной удаления из списка кассы.
        /// </summary>
        public Order DeletePrintedItems(StaffUser me, Guid orderId,
            IReadOnlyList<Guid> itemIds, Guid reasonId, string? comment, string? managerPin)
        {
            // Every chosen item must be active and already Sent; New items go through
            // RemoveNewItem instead.
            var order = EditableOrder(me, orderId, allowBill: true);
            var ids = (itemIds ?? Array.Empty<Guid>()).Distinct().ToList();
            if (ids.Count == 0) throw new WaiterError("items_empty", "Выберите блюда для удаления", 400);

            foreach (var itemId in ids)
                if (ActiveItem(order, itemId).Status != OrderItemStatus.Sent)
                    throw new WaiterError("item_not_printed", "Ненапечатанные блюда удаляются без причины", 400);

            // The reason must be in the gateway's list, and its CommentRequired flag decides
            // whether a comment is needed.
            var reason = _pos.GetRemovalReasons().FirstOrDefault(r => r.Id == reasonId)
                         ?? throw WaiterError.NotFound("Причина удаления");
            var text = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
            if (reason.CommentRequired && text == null)
                throw new WaiterError("comment_required", "Для причины «" + reason.Name + "» нужен комментарий", 400);
            if (text != null && text.Length > 255)
                throw new WaiterError("comment_too_long", "Комментарий длиннее 255 символов", 400);

            // When a manager PIN was given, the manager rather than the caller is passed to the
            // gateway as the acting user.
            return _pos.DeletePrintedItems(Approver(me, managerPin), order.Id, ids, reason.Id, text);
        }

        /// <summary>
        /// Without allowBill, discounts cannot be added once a bill is printed. The discount type
        /// must exist and not already be on the order.
        /// </summary>
        public Order AddDiscount(StaffUser me, Guid orderId, Guid discountTypeId, string? managerPin)
        {
            Off(Settings.AllowDiscounts, "discounts_off", "Скидки с телефона выключены в настройках QuaveNix на кассе");
            var order = EditableOrder(me, orderId);
            if (_pos.GetDiscountTypes().All(d => d.Id != discountTypeId))
                throw WaiterError.NotFound("Скидка");
            if (order.Discounts.Any(d => d.TypeId == discountTypeId))
                throw new WaiterError("discount_already_added", "Эта скидка уже есть в заказе", 400);
            return _pos.AddDiscount(Approver(me, managerPin), order.Id, discountTypeId);
        }

        /// <summary>
        /// Also blocked by a printed bill; a type not on the order gets NotFound.
        /// </summary>
        public Order RemoveDiscount(StaffUser me, Guid orderId, Guid discountTypeId, string? managerPin)
        {
            Off(Settings.AllowDiscounts, "discounts_off", "Скидки с телефона выключены в настройках QuaveNix на кассе");
            var order = EditableOrder(me, orderId);
            if (order.Discounts.All(d => d.TypeId != discountTypeId))
                throw WaiterError.NotFound("Скидка в заказе");
            return _pos.RemoveDiscount(Approver(me, managerPin), order.Id, discountTypeId);
        }

        /// <summary>
        /// A null id clears the category and skips the existence check. If the category is already
        /// set, the order is returned with no gateway call and no manager PIN check.
        /// </summary>
        public Order SetPriceCategory(StaffUser me, Guid orderId, Guid? priceCategoryId, string? managerPin)
        {
            Off(Settings.AllowDiscounts, "discounts_off", "Скидки и ценовые категории с телефона выключены в настройках QuaveNix на кассе");
            var order = EditableOrder(me, orderId);
            if (priceCategoryId is { } id && _pos.GetPriceCategories().All(c => c.Id != id))
                throw WaiterError.NotFound("Ценовая категория");
            if (order.PriceCategoryId == priceCategoryId) return order;
            return _pos.SetPriceCategory(Approver(me, managerPin), order.Id, priceCategoryId);
        }

        /// <summary>
        /// Only Sent items can be served. An item whose Kitchen value is already "served" is
        /// returned unchanged, so repeating the call changes nothing.
        /// </summary>
        public Order ServeItem(StaffUser me, Guid orderId, Guid itemId)
        {
            var order = EditableOrder(me, orderId, null, allowBill: true);
            var item = ActiveItem(order, itemId);
            if (item.Status != OrderItemStatus.Sent)
                throw new WaiterError("item_not_printed", "Блюдо ещё не отправлено на кухню", 400);
            if (item.Kitchen == "served") return order;
            return _pos.ServeItem(me, order.Id, item.Id);
        }

        /// <summary>
        /// allowBill lets a Bill order load at all; the status check then refuses any order without
        /// a printed bill.
        /// </summary>
        public Order CancelBill(StaffUser me, Guid orderId, string? managerPin)
        {
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.Status != OrderStatus.Bill)
                throw new WaiterError("no_bill", "Пречек по заказу не печатали", 400);
            return _pos.CancelBill(Approver(me, managerPin), order.Id);
        }

        public IReadOnlyList<RemovalReason> GetRemovalReasons() => _pos.GetRemovalReasons();

        public IReadOnlyList<DiscountType> GetDiscountTypes() => _pos.GetDiscountTypes();

        public IReadOnlyList<PriceCategory> GetPriceCategories() => _pos.GetPriceCategories();

        /// <summary>
        /// An empty PIN means the caller acts for themselves, with no limiter involved. Otherwise
        /// the limiter key includes the caller's id, so one waiter's failed manager PINs are
        /// counted apart from another's.
        /// </summary>
        private StaffUser Approver(StaffUser me, string? managerPin)
        {
            var pin = (managerPin ?? "").Trim();
            if (pin.Length == 0) return me;

            // Тот же ограничитель попыток, что и на входе: иначе PIN менеджера
            // подбирают с телефона без лимита
            var key = "manager:" + me.Id;
            _pinLimiter.EnsureAllowed(key);
            var approver = _pos.FindApprover(pin);
            if (approver == null)
            {
                _pinLimiter.Fail(key);
                throw new WaiterError("manager_pin_invalid", "Неверный PIN менеджера", 403);
            }
            _pinLimiter.Success(key);
            return approver;
        }

        /// <summary>
        /// Deleted items count as absent and get the same NotFound as an unknown id.
        /// </summary>
        private static OrderItem ActiveItem(Order order, Guid itemId) =>
            order.Items.FirstOrDefault(i => i.Id == itemId && i.Status != OrderItemStatus.Deleted)
            ?? throw WaiterError.NotFound("Позиция");

        // ---------------- расчёт ----------------

        public Order PrintBill(StaffUser me, Guid orderId)
        {
            // Refused when every item is Deleted, which also covers an order with no items, or
            // when any item is still New.
            Off(Settings.AllowBill, "bill_off", "Пречек с телефона выключен в настройках QuaveNix. Напечатайте его на кассе");
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.Items.All(i => i.Status == OrderItemStatus.Deleted))
                throw new WaiterError("order_empty", "В заказе нет блюд", 400);
            if (order.Items.Any(i => i.Status == OrderItemStatus.New))
                throw new WaiterError("has_unsent_items", "Сначала отправьте новые блюда на кухню или удалите их", 400);
            return _pos.PrintBill(me, order.Id);
        }

        /// <summary>Способы оплаты, разрешённые iiko официанту. При выключенном расчёте — пусто.</summary>
        public IReadOnlyList<PaymentType> GetPaymentTypes() =>
            Settings.AllowPayment ? _pos.GetPaymentTypes() : Array.Empty<PaymentType>();

        public IReadOnlyList<Colleague> GetColleagues() => _pos.GetColleaguesOnShift();

        /// <summary>
        /// Checks run in this order: payment switch, editable order with matching revision, items
        /// present and none New, marks, payment count, each payment, total coverage, change limit.
        /// Only after all of them is the gateway asked to pay.
        /// </summary>
        public PaymentResult Pay(StaffUser me, Guid orderId, IReadOnlyList<NewPayment> payments,
            string? expectedRevision, bool skipMarks = false)
        {
            Off(Settings.AllowPayment, "payment_off",
                "Расчёт с телефона выключен в настройках QuaveNix. Рассчитайте гостя на кассе");
            var order = EditableOrder(me, orderId, expectedRevision, allowBill: true);
            if (order.Items.All(i => i.Status == OrderItemStatus.Deleted))
                throw new WaiterError("order_empty", "В заказе нет блюд", 400);
            if (order.Items.Any(i => i.Status == OrderItemStatus.New))
                throw new WaiterError("has_unsent_items", "Сначала отправьте новые блюда на кухню или удалите их", 400);

            // Без марки или отметки «Без марки» касса заказ не закроет
            var missing = order.Items.Where(i => i.Status != OrderItemStatus.Deleted
                                                 && i.Marked && i.MarkTail == null && !i.MarkSkipped).ToList();
            // Missing marks are grouped by item name, with a count in parentheses when a name
            // repeats. Example: two wines and one water give the wine name with 2 and then the
            // water name.
            if (missing.Count > 0)
                throw new WaiterError("marks_required", "Касса не закрывает заказ без марок. Отсканируйте или отметьте «Без марки»: " +
                    string.Join(", ", missing.GroupBy(i => i.Name).Select(g =>
                        g.Count() > 1 ? $"{g.Key} ({g.Count()} шт.)" : g.Key)), 400);

            // One to five payments per settlement.
            if (payments == null || payments.Count == 0)
                throw new WaiterError("payments_empty", "Выберите способ оплаты", 400);
            if (payments.Count > 5)
                throw new WaiterError("payments_too_many", "Не больше 5 способов оплаты в одном расчёте", 400);

            // Types are read from the gateway here, not through GetPaymentTypes, so AllowPayment
            // does not filter them. Duplicate type ids in the gateway list make ToDictionary
            // throw.
            var types = _pos.GetPaymentTypes().ToDictionary(t => t.Id);
            var used = new HashSet<Guid>();
            foreach (var p in payments)
            {
                if (!types.TryGetValue(p.TypeId, out var type))
                    throw new WaiterError("payment_type_unknown", "Такого способа оплаты нет на кассе", 400);
                // HashSet.Add returns false for a repeated type, so each type may appear only
                // once.
                if (!used.Add(p.TypeId))
                    throw new WaiterError("payment_type_twice", "«" + type.Name + "» указан дважды", 400);
                // A sum must be positive, at most one billion, and have no more than two decimal
                // places. 10.005 fails because rounding to two places changes it.
                if (p.Sum <= 0 || p.Sum > 1_000_000_000 || p.Sum != Math.Round(p.Sum, 2))
                    throw new WaiterError("payment_sum_invalid", "«" + type.Name + "»: неверная сумма", 400);
                // With several payments, every type must be Combinable; a single non-combinable
                // payment is fine.
                if (payments.Count > 1 && !type.Combinable)
                    throw new WaiterError("payment_not_combinable",
                        "«" + type.Name + "» нельзя сочетать с другими способами", 400);
            }

            var paid = payments.Sum(p => p.Sum);
            if (paid < order.Total)
                throw new WaiterError("payment_not_enough", $"Не хватает {order.Total - paid:0.##}", 400);

            // Overpayment is allowed only up to the cash part. Example: total 1000, card 800 and
            // cash 500 give paid 1300 and change 300, covered by 500 in cash. Card 1200 alone
            // gives change 200 with no cash and is refused.
            var change = paid - order.Total;
            if (change > 0)
            {
                var cash = payments.Where(p => types[p.TypeId].Kind == PaymentKind.Cash).Sum(p => p.Sum);
                if (change > cash)
                    throw new WaiterError("payment_too_much",
                        "Безналичными нельзя заплатить больше суммы заказа. Сдачу даём только с наличных", 400);
            }

            // Change is computed here and returned with the order the gateway gives back.
            var settled = _pos.Pay(me, order.Id, payments);
            return new PaymentResult { Order = settled, Change = change };
        }

        // ---------------- перенос заказа ----------------

        public Order ChangeTable(StaffUser me, Guid orderId, Guid tableId)
        {
            // The target table must exist in some hall and must not already be one of the order's
            // tables.
            var order = EditableOrder(me, orderId, allowBill: true);
            var table = _pos.GetHalls().SelectMany(h => h.Tables).FirstOrDefault(t => t.Id == tableId)
                        ?? throw WaiterError.NotFound("Стол");
            if (order.TableId == table.Id || order.TableIds.Contains(table.Id))
                throw new WaiterError("same_table", "Заказ уже на этом столе", 400);
            return _pos.ChangeTable(me, order.Id, table.Id);
        }

        /// <summary>
        /// Works with a printed bill. The target must differ from the current waiter and be among
        /// the gateway's colleagues on shift.
        /// </summary>
        public Order ChangeWaiter(StaffUser me, Guid orderId, Guid waiterId)
        {
            var order = EditableOrder(me, orderId, allowBill: true);
            if (order.WaiterId == waiterId) throw new WaiterError("same_waiter", "Заказ уже у этого официанта", 400);
            // Передать заказ можно только сотруднику на смене
            if (_pos.GetColleaguesOnShift().All(c => c.Id != waiterId))
                throw new WaiterError("waiter_not_on_shift", "Этот сотрудник сейчас не на смене", 400);
            return _pos.ChangeWaiter(me, order.Id, waiterId);
        }

        /// <summary>
        /// A blank comment is sent as null, which clears it; trimmed text over 255 characters is
        /// refused.
        /// </summary>
        public Order SetComment(StaffUser me, Guid orderId, string? comment)
        {
            var order = EditableOrder(me, orderId, allowBill: true);
            var text = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
            if (text != null && text.Length > 255)
                throw new WaiterError("comment_too_long", "Комментарий длиннее 255 символов", 400);
            return _pos.SetComment(me, order.Id, text);
        }

        // ---------------- новый заказ ----------------

        public Order CreateOrder(StaffUser me, Guid tableId, int guestsCount)
        {
            // 1 to 99 guests, and the table must exist in some hall.
            if (guestsCount < 1 || guestsCount > 99)
                throw new WaiterError("guests_invalid", "Количество гостей: от 1 до 99", 400);

            var table = _pos.GetHalls().SelectMany(h => h.Tables).FirstOrDefault(t => t.Id == tableId)
                        ?? throw WaiterError.NotFound("Стол");
            return _pos.CreateOrder(me, table.Id, guestsCount);
        }

        public Order AddItems(StaffUser me, Guid orderId, IReadOnlyList<NewOrderItem> items, string? expectedRevision)
        {
            // Items are checked against the order's guest ids and the hall of its TableId. A
            // revision match is needed when one is given, and a printed bill blocks the call.
            var order = EditableOrder(me, orderId, expectedRevision);
            ValidateItems(items, new HashSet<Guid>(order.Guests.Select(g => g.Id)), HallOf(order));
            return _pos.AddItems(me, order.Id, items);
        }

        /// <summary>
        /// For each item: the product is in the menu, it is available in the hall, and the item
        /// rules pass. Amounts are then summed per product and size and compared with the stop
        /// list. Example: lines of 2 and 3 of the same dish and size ask for 5, and a stop entry
        /// with 4 left rejects them, though each line alone fits.
        /// </summary>
        private void ValidateItems(IReadOnlyList<NewOrderItem> items, HashSet<Guid> guests, Guid? hallId = null)
        {
            if (items == null || items.Count == 0)
                throw new WaiterError("items_empty", "Нечего добавить", 400);
            if (items.Count > 200)
                throw new WaiterError("items_too_many", "Слишком много позиций за раз", 400);

            var menu = _pos.GetMenu().Products.ToDictionary(p => p.Id);
            // Стоп-лист проверяем по сумме всех позиций одного блюда и размера
            var stops = _pos.GetStopList();
            var asked = new Dictionary<(Guid, Guid?), decimal>();
            foreach (var item in items)
            {
                if (!menu.TryGetValue(item.ProductId, out var product))
                    throw new WaiterError("product_unknown", "Блюдо не найдено в меню. Обновите меню", 400);
                if (!product.AvailableIn(hallId))
                    throw new WaiterError("not_in_hall_menu", "«" + product.Name + "» нет в меню этого зала", 400);
                ValidateItem(product, item, guests);

                var key = (product.Id, item.SizeId);
                // The key pairs product id and size id, so different sizes of one dish are summed
                // apart.
                asked[key] = asked.TryGetValue(key, out var sum) ? sum + item.Amount : item.Amount;
            }

            foreach (var pair in asked)
            {
                var (productId, sizeId) = pair.Key;
                var wanted = pair.Value;
                // A stop entry with no SizeId covers every size of the product; the first matching
                // entry is used.
                var stop = stops.FirstOrDefault(s => s.ProductId == productId
                    && (s.SizeId == null || s.SizeId == sizeId));
                // Answers with 409, unlike the 400 of the other item errors. The message differs
                // when nothing is left at all.
                if (stop != null && stop.Remaining < wanted)
                    throw new WaiterError("stop_list",
                        stop.Remaining <= 0
                            ? "«" + menu[productId].Name + "» закончилось (стоп-лист)"
                            : $"«{menu[productId].Name}» осталось только {stop.Remaining:0.###}", 409);
            }
        }

        /// <summary>
        /// Unlike ActiveItem, this lookup does not skip Deleted items, and any status other than
        /// New gets the item_already_sent conflict.
        /// </summary>
        public Order RemoveNewItem(StaffUser me, Guid orderId, Guid itemId, string? expectedRevision)
        {
            var order = EditableOrder(me, orderId, expectedRevision);
            var item = order.Items.FirstOrDefault(i => i.Id == itemId) ?? throw WaiterError.NotFound("Позиция");
            if (item.Status != OrderItemStatus.New)
                throw WaiterError.Conflict("item_already_sent", "Блюдо уже на кухне. Удалить можно только на кассе");
            return _pos.RemoveNewItem(me, order.Id, item.Id);
        }

        /// <summary>
        /// Needs at least one New item. A null or empty list sends all new items by passing null to
        /// the gateway. Otherwise ids are de-duplicated and each must be one of the New items.
        /// </summary>
        public Order SendToKitchen(StaffUser me, Guid orderId, IReadOnlyList<Guid>? itemIds = null)
        {
            var order = EditableOrder(me, orderId);
            var fresh = order.Items.Where(i => i.Status == OrderItemStatus.New).Select(i => i.Id).ToList();
            if (fresh.Count == 0) throw new WaiterError("nothing_to_send", "Новых блюд нет", 400);

            if (itemIds == null || itemIds.Count == 0)
                return _pos.SendToKitchen(me, order.Id, null);

            var chosen = itemIds.Distinct().ToList();
            if (chosen.Any(id => !fresh.Contains(id)))
                throw new WaiterError("item_not_new", "Печатать можно только новые позиции", 400);
            return _pos.SendToKitchen(me, order.Id, chosen);
        }

        /// <summary>
        /// Refused once the order has 30 guests, so this method never takes the count past 30.
        /// </summary>
        public Order AddGuest(StaffUser me, Guid orderId)
        {
            var order = EditableOrder(me, orderId);
            if (order.Guests.Count >= 30)
                throw new WaiterError("too_many_guests", "Больше 30 гостей в заказе не бывает", 400);
            return _pos.AddGuest(me, order.Id);
        }

        /// <summary>
        /// Works with a printed bill. The guest must be on the order, and moving an item to its
        /// current guest returns the order unchanged.
        /// </summary>
        public Order MoveItemToGuest(StaffUser me, Guid orderId, Guid itemId, Guid guestId)
        {
            var order = EditableOrder(me, orderId, null, allowBill: true);
            var item = ActiveItem(order, itemId);
            if (order.Guests.All(g => g.Id != guestId)) throw WaiterError.NotFound("Гость");
            if (item.GuestId == guestId) return order;
            return _pos.MoveItemToGuest(me, order.Id, item.Id, guestId);
        }

        /// <summary>
        /// Only New items may change course, and that status check runs before the 1–9 range check.
        /// The same course returns the order without a gateway call.
        /// </summary>
        public Order ChangeCourse(StaffUser me, Guid orderId, Guid itemId, int course)
        {
            var order = EditableOrder(me, orderId);
            var item = ActiveItem(order, itemId);
            if (item.Status != OrderItemStatus.New)
                throw new WaiterError("item_already_sent", "Блюдо уже напечатано, курс не поменять", 400);
            if (course is < 1 or > 9)
                throw new WaiterError("course_invalid", "Курс подачи: от 1 до 9", 400);
            return item.Course == course ? order : _pos.ChangeCourse(me, order.Id, item.Id, course);
        }

        public bool CanSkipMarks => _pos.CanSkipMarks;

        /// <summary>
        /// Checks run in this order: the item is marked, the gateway supports skipping, and the
        /// item allows it. An item already skipped with no code is returned as is, while a skipped
        /// item that still has a code goes to the gateway.
        /// </summary>
        public Order SkipMark(StaffUser me, Guid orderId, Guid itemId)
        {
            var order = EditableOrder(me, orderId, null, allowBill: true);
            var item = ActiveItem(order, itemId);
            if (!item.Marked)
                throw new WaiterError("item_not_marked", "«" + item.Name + "» не маркированный товар, марка не нужна", 400);
            if (!_pos.CanSkipMarks)
                throw new WaiterError("mark_skip_unsupported",
                    "На этой версии iiko «без марки» отмечают только на самой кассе. С iikoFront 9.5 это можно делать и с телефона", 409);
            if (!item.MarkOptional)
                throw new WaiterError("mark_skip_forbidden",
                    "«" + item.Name + "»: в iiko для этого товара пропуск марки запрещён. Отсканируйте марку", 409);
            // Уже пропущено и марки нет — повторять незачем
            if (item.MarkSkipped && item.MarkTail == null) return order;
            return _pos.SkipMark(me, order.Id, item.Id);
        }

        /// <summary>
        /// A null result from MarkCode.Clean means remove, and the gateway is called only when a
        /// code is stored. A non-null code must pass LooksValid, and the item amount must be
        /// exactly 1.
        /// </summary>
        public Order SetMarkingCode(StaffUser me, Guid orderId, Guid itemId, string? code)
        {
            var order = EditableOrder(me, orderId, null, allowBill: true);
            var item = ActiveItem(order, itemId);
            if (!item.Marked)
                throw new WaiterError("item_not_marked", "«" + item.Name + "» не маркированный товар, марка не нужна", 400);

            var text = MarkCode.Clean(code);
            if (text == null)
            {
                if (item.MarkTail != null)
                    return _pos.SetMarkingCode(me, order.Id, item.Id, null);
                // Марки нет — убирать нечего
                return order;
            }
            if (!MarkCode.LooksValid(text))
                throw new WaiterError("mark_invalid",
                    "Это не код марки. Сканируйте квадратный код DataMatrix на упаковке, а не обычный штрихкод", 400);
            if (item.Amount != 1)
                throw new WaiterError("mark_amount",
                    "«" + item.Name + "»: марка привязывается к одной штуке. Разделите позицию по 1 шт.", 400);

            return _pos.SetMarkingCode(me, order.Id, item.Id, text);
        }

        /// <summary>
        /// Moves every non-deleted item of the source into the target through MoveItemsToOrder with
        /// a null guest name; an empty source is refused.
        /// </summary>
        public Order MergeOrders(StaffUser me, Guid sourceOrderId, Guid targetOrderId)
        {
            var (source, target) = TwoOrders(me, sourceOrderId, targetOrderId);
            var itemIds = source.Items.Where(i => i.Status != OrderItemStatus.Deleted).Select(i => i.Id).ToList();
            if (itemIds.Count == 0)
                throw new WaiterError("order_empty", "В заказе нет блюд — его можно просто удалить", 400);

            return _pos.MoveItemsToOrder(me, source.Id, itemIds, target.Id, null);
        }

        /// <summary>
        /// The guest must be on the source order and have at least one non-deleted item. Only those
        /// items move, and the guest's name is passed on, unlike MergeOrders.
        /// </summary>
        public Order MoveGuest(StaffUser me, Guid sourceOrderId, Guid guestId, Guid targetOrderId)
        {
            var (source, target) = TwoOrders(me, sourceOrderId, targetOrderId);
            var guest = source.Guests.FirstOrDefault(g => g.Id == guestId) ?? throw WaiterError.NotFound("Гость");
            var itemIds = source.Items
                .Where(i => i.Status != OrderItemStatus.Deleted && i.GuestId == guestId)
                .Select(i => i.Id).ToList();
            if (itemIds.Count == 0)
                throw new WaiterError("guest_empty", "У гостя «" + guest.Name + "» нет блюд", 400);

            return _pos.MoveItemsToOrder(me, source.Id, itemIds, target.Id, guest.Name);
        }

        /// <summary>
        /// The same id on both sides is refused first. Both orders then go through EditableOrder
        /// without allowBill, so a printed bill on either side blocks the move.
        /// </summary>
        private (Order source, Order target) TwoOrders(StaffUser me, Guid sourceOrderId, Guid targetOrderId)
        {
            if (sourceOrderId == targetOrderId) throw new WaiterError("same_order", "Выберите другой заказ", 400);
            return (EditableOrder(me, sourceOrderId), EditableOrder(me, targetOrderId));
        }

        /// <summary>
        /// Uses only TableId, not TableIds. No TableId, or a table found in no hall, gives null.
        /// </summary>
        private Guid? HallOf(Order order)
        {
            var table = order.TableId is { } id
                ? _pos.GetHalls().SelectMany(h => h.Tables).FirstOrDefault(t => t.Id == id)
                : null;
            return table?.HallId;
        }

        /// <summary>
        /// Without an order id, the full menu is returned. With one, a hall-specific menu is built
        /// only when the order's table has a hall and at least one product has HallIds set.
        /// </summary>
        public Menu GetMenu(StaffUser me, Guid? orderId = null)
        {
            var menu = _pos.GetMenu();
            if (orderId == null) return menu;
            var hall = HallOf(_pos.FindOrder(orderId.Value) ?? throw WaiterError.NotFound("Заказ"));
            // Всё меню в одном зале — версию не трогаем, телефон не перекачает список зря
            if (hall == null || menu.Products.All(p => p.HallIds == null)) return menu;
            // Example: version "42" and a hall id whose "N" form starts with 3f2a9c1b give
            // "42-3f2a9c1b"; the "N" format has no hyphens, so the suffix is 8 hex digits.
            return new Menu
            {
                // Та же версия, но своя в каждом зале: кэш телефона сбросится при переходе
                Version = menu.Version + "-" + hall.Value.ToString("N").Substring(0, 8),
                Groups = menu.Groups,
                Products = menu.Products.Where(p => p.AvailableIn(hall)).ToList(),
            };
        }

        public IReadOnlyList<StopListEntry> GetStopList() => _pos.GetStopList();

        public MenuImage GetMenuImage(Guid id) =>
            _pos.GetMenuImage(id) ?? throw WaiterError.NotFound("Картинка");

        /// <summary>
        /// Static, so it uses only its arguments; guests holds the guest ids valid for the order.
        /// The amount must be above 0 and at most 999, and whole unless ByWeight: 1.5 passes for a
        /// weighed product and fails for a piece product.
        /// </summary>
        internal static void ValidateItem(MenuProduct product, NewOrderItem item, ISet<Guid> guests)
        {
            if (item.Amount <= 0 || item.Amount > 999)
                throw new WaiterError("amount_invalid", "«" + product.Name + "»: неверное количество", 400);
            if (!product.ByWeight && item.Amount != Math.Floor(item.Amount))
                throw new WaiterError("amount_invalid", "«" + product.Name + "» продаётся поштучно", 400);

            // Course 1–9, comment up to 255 characters, and any GuestId must be in the given set.
            if (item.Course is < 1 or > 9)
                throw new WaiterError("course_invalid", "Курс подачи: от 1 до 9", 400);
            if (item.Comment != null && item.Comment.Length > 255)
                throw new WaiterError("comment_too_long", "Комментарий длиннее 255 символов", 400);
            if (item.GuestId is { } gid && !guests.Contains(gid))
                throw new WaiterError("guest_unknown", "Такого гостя в заказе нет", 400);

            // OpenPrice products need a price of zero or more; other products must send no price.
            if (product.OpenPrice)
            {
                if (item.Price is null or < 0)
                    throw new WaiterError("price_required", "«" + product.Name + "»: укажите цену", 400);
            }
            else if (item.Price != null)
                throw new WaiterError("price_not_allowed", "«" + product.Name + "»: цену менять нельзя", 400);

            // A product with sizes needs one of its own size ids; a product without sizes must
            // send none.
            if (product.Sizes.Count > 0)
            {
                if (item.SizeId == null || product.Sizes.All(s => s.Id != item.SizeId))
                    throw new WaiterError("size_required", "«" + product.Name + "»: выберите размер", 400);
            }
            else if (item.SizeId != null)
                throw new WaiterError("size_invalid", "«" + product.Name + "»: размеров нет", 400);

            ValidateModifiers(product, item.Modifiers ?? Array.Empty<NewOrderModifier>());
        }

        /// <summary>
        /// Two passes: each chosen modifier is first checked on its own, then every group of the
        /// product is checked against the summed amounts.
        /// </summary>
        private static void ValidateModifiers(MenuProduct product, IReadOnlyList<NewOrderModifier> chosen)
        {
            foreach (var m in chosen)
            {
                if (m.Amount < 1)
                    throw new WaiterError("modifier_invalid", "«" + product.Name + "»: неверное количество модификатора", 400);

                // Модификатор должен быть в своей группе у этого блюда
                var group = product.ModifierGroups.FirstOrDefault(g =>
                    g.Id == m.GroupId && g.Options.Any(o => o.ProductId == m.ProductId));
                if (group == null)
                    throw new WaiterError("modifier_invalid", "«" + product.Name + "»: такого модификатора нет", 400);

                var option = group.Options.First(o => o.ProductId == m.ProductId);
                // A MaxAmount of 0 means no per-option limit.
                if (option.MaxAmount > 0 && m.Amount > option.MaxAmount)
                    throw new WaiterError("modifier_invalid",
                        $"«{option.Name}»: не больше {option.MaxAmount}", 400);
            }

            foreach (var group in product.ModifierGroups)
            {
                // For the group with a null Id, each option's amount is summed across lines and
                // must reach that option's own MinAmount. No maximum is applied there.
                if (group.Id == null)
                {
                    // Модификаторы без группы проверяем по минимуму каждого
                    foreach (var option in group.Options)
                    {
                        var getting = chosen.Where(c => c.GroupId == null && c.ProductId == option.ProductId).Sum(c => c.Amount);
                        if (getting < option.MinAmount)
                            throw new WaiterError("modifier_required",
                                "«" + product.Name + "»: нужно выбрать «" + option.Name + "»", 400);
                    }
                    continue;
                }
                // Example: for a group with minimum 1 and maximum 2, two sauces of 1 each total 2
                // and pass. Three fail the maximum, and none fails the minimum.
                var total = chosen.Where(c => c.GroupId == group.Id).Sum(c => c.Amount);
                if (total < group.MinAmount)
                    throw new WaiterError("modifier_required",
                        $"«{product.Name}»: выберите «{group.Name}» (минимум {group.MinAmount})", 400);
                if (group.MaxAmount > 0 && total > group.MaxAmount)
                    throw new WaiterError("modifier_too_many",
                        $"«{product.Name}»: в «{group.Name}» не больше {group.MaxAmount}", 400);
            }
        }
    }
}
