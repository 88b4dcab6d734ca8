/*
 * Adapts the iiko Front plugin operation service to the IPosGateway contract of the mobile waiter
 * app, turning iiko halls, menu, stop list, orders, reserves, deliveries, payment types and
 * clients into the app's model, and app commands into iiko edit sessions. A PIN login through
 * FindUserByPin or FindApprover stores that user's iiko credentials by user id, and every write
 * method looks them up first, so a login must come before any action for that user. Writes follow
 * one path: read the order, fill an edit session, submit it through Submit, whose Call wrapper
 * turns iiko exceptions into WaiterError, then read the order again and map it. The built menu is
 * cached for MenuCacheTime under a lock, thumbnails are cached per id, and license slots are held
 * per device until released or until Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MobileWaiter.Core;
using MobileWaiter.Core.Model;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Model = MobileWaiter.Core.Model;
using OrderStatus = Resto.Front.Api.Data.Orders.OrderStatus;
using OrderItemStatus = Resto.Front.Api.Data.Orders.OrderItemStatus;
using ReserveStatus = Resto.Front.Api.Data.Brd.ReserveStatus;
using ReserveCancelReason = MobileWaiter.Core.Model.ReserveCancelReason;

namespace MobileWaiter.IikoPlugin;

/// <summary>
/// Касса одного хоста через Plugin API iiko.
/// </summary>
internal sealed class IikoPos : IPosGateway, IDisposable
{
    /// <summary>
    /// Module id handed to every AcquireSlot call, so all device slots of this instance count
    /// against one license module.
    /// </summary>
    private readonly int _licenseModuleId;
    private readonly Action<string> _log;
    private Model.Menu? _menu;
    private DateTime _menuBuiltAt;
    /// <summary>
    /// Static copy of the log callback so static helpers such as Call, CallPayment and TryRemote
    /// can write to the journal; it stays null until an instance is constructed, which is why those
    /// helpers call it with ?.Invoke.
    /// </summary>
    private static Action<string>? _staticLog;

    public IikoPos(int licenseModuleId, Action<string> log)
    {
        _licenseModuleId = licenseModuleId;
        _log = log;
        // Each new instance overwrites the static callback, so static helpers log through the most
        // recently constructed instance.
        _staticLog = log;
    }

    /// <summary>
    /// Read from PluginContext.Operations on every use rather than stored in a field.
    /// </summary>
    private static IOperationService Os => PluginContext.Operations;

    public string TerminalName => Os.GetHostTerminal().Name;

    /// <summary>
    /// Returns null for a wrong PIN, throws shift_closed (403) when the user's personal session is
    /// not open, and otherwise stores the credentials under the user id, replacing any earlier ones
    /// for that user.
    /// </summary>
    public StaffUser? FindUserByPin(string pin)
    {
        ICredentials credentials;
        try
        {
            credentials = Os.AuthenticateByPin(pin);
        }
        catch (AuthenticationException)
        {
            return null;
        }

        // Личная смена обязательна: без неё касса не примет операции от имени официанта.
        var user = Os.GetUser(credentials);
        if (!user.IsSessionOpen)
            throw new WaiterError("shift_closed", "Личная смена не открыта. Откройте её на кассе", 403);

        // Credentials are stored only after the shift check passes, so a user rejected above never
        // gets credentials through this method.
        _credentials[user.Id] = credentials;
        return new StaffUser { Id = user.Id, Name = user.Name };
    }

    /// <summary>Лицензионный слот считается по устройству, а не по сессии: уже отведённый — сразу «да».
    /// Свободного нет — «нет» с сообщением iiko в журнале.</summary>
    public bool TryAcquireDeviceSlot(Guid deviceId)
    {
        // A device that already holds a slot is answered without a second AcquireSlot call, so
        // repeated logins from one device use one slot.
        if (_slots.ContainsKey(deviceId)) return true;
        try
        {
            // The returned IDisposable is the slot itself; ReleaseDeviceSlot and Dispose give it
            // back by disposing it.
            _slots[deviceId] = PluginContext.Licensing.AcquireSlot(_licenseModuleId, deviceId);
            return true;
        }
        catch (Exception ex) when (ex is InsufficientLicenseException or LicenseRestrictionException)
        {
            // Only the two license exceptions become false; any other exception from AcquireSlot
            // reaches the caller.
            _log("Нет свободного лицензионного слота: " + ex.Message);
            return false;
        }
    }

    /// <summary>Возвращает слот устройства, если он был отведён.</summary>
    public void ReleaseDeviceSlot(Guid deviceId)
    {
        // Removing before disposing means a second call for the same device finds nothing and
        // disposes nothing.
        if (_slots.TryRemove(deviceId, out var slot)) slot.Dispose();
    }

    public bool HasDeviceSlot(Guid deviceId) => _slots.ContainsKey(deviceId);

    /// <summary>
    /// After this every write for the user fails in CredentialsOf with Unauthorized until the next
    /// PIN login stores credentials again.
    /// </summary>
    public void ForgetUser(Guid userId) => _credentials.TryRemove(userId, out _);

    /// <summary>
    /// The single source of credentials for writes: throws Unauthorized when the user never passed
    /// FindUserByPin or FindApprover on this instance, or was dropped by ForgetUser.
    /// </summary>
    private ICredentials CredentialsOf(StaffUser user)
    {
        if (!_credentials.TryGetValue(user.Id, out var c))
            throw WaiterError.Unauthorized();
        return c;
    }

    /// <summary>
    /// Sections of the host terminal's group; GetHalls, the menu hall filter and every table lookup
    /// by id go through this list, so a table outside it is reported as not found.
    /// </summary>
    private IReadOnlyList<IRestaurantSection> Sections() =>
        Os.GetTerminalsGroupRestaurantSections(Os.GetHostTerminalsGroup());

    /// <summary>
    /// Inactive tables are dropped, and a hall left without active tables is dropped too; an
    /// unnamed table falls back to its number, so table 7 with a blank name is shown as "7".
    /// </summary>
    public IReadOnlyList<Hall> GetHalls() =>
        Sections().Select(s => new Hall
        {
            Id = s.Id,
            Name = s.Name,
            Tables = s.Tables.Where(t => t.IsActive).Select(t => new Table
            {
                Id = t.Id,
                HallId = s.Id,
                Number = t.Number,
                Name = string.IsNullOrWhiteSpace(t.Name) ? t.Number.ToString() : t.Name,
                Seats = t.SeatingCapacity
            }).ToList()
        }).Where(h => h.Tables.Count > 0).ToList();

    /// <summary>
    /// The menu is rebuilt when nothing is cached or the cached copy is older than MenuCacheTime;
    /// with the default of ten minutes a copy built nine minutes ago is returned as is, one built
    /// eleven minutes ago is replaced. The lock makes concurrent callers wait for one build instead
    /// of running several.
    /// </summary>
    public Model.Menu GetMenu()
    {
        lock (_menuLock)
        {
            // The timestamp is taken after BuildMenu returns, so the cache period counts from the
            // end of a slow build.
            if (_menu is null || DateTime.UtcNow - _menuBuiltAt > MenuCacheTime)
            {
                _menu = BuildMenu();
                _menuBuiltAt = DateTime.UtcNow;
            }

            return _menu;
        }
    }

    /// <summary>
    /// Clearing _menu forces the next GetMenu to rebuild; thumbnails are cleared as well so images
    /// are read again from iiko.
    /// </summary>
    public void InvalidateMenu()
    {
        lock (_menuLock)
        {
            _menu = null;
        }

        // Outside the lock because _images is a ConcurrentDictionary that needs no outer locking.
        _images.Clear();
    }

    /// <summary>
    /// Walks the iiko product-group tree to collect folders and (product, folder) candidates,
    /// appends the flat root product list, then keeps active products of sellable types that belong
    /// to our halls and maps each one; one summary line goes to the journal and a version string is
    /// derived from the result.
    /// </summary>
    private Model.Menu BuildMenu()
    {
        var h = Os.GetHierarchicalMenu();

        // Группы верхнего уровня — без родителя или с родителем вне полученного дерева.
        var treeIds = new HashSet<Guid>(h.ProductGroups.Select(g => g.Id));

        // Меню ведёт iiko: папки — дерево продуктовых групп, блюда — из каждой папки. Так папка верхнего
        // уровня в iiko оказывается папкой верхнего уровня и здесь.
        var groups = new List<MenuGroup>();
        // seenGroups stops a group from being added twice when it is reachable along several paths
        // or through a parent loop; candidates may still repeat a product, which the seen set
        // removes later.
        var seenGroups = new HashSet<Guid>();
        // Each candidate carries the folder it was found in, or null when it comes from the flat
        // root list.
        var candidates = new List<(IProduct Product, Guid? GroupId)>();

        void AddGroup(IProductGroup g, Guid? parentId, int depth)
        {
            // The depth cap of 12 ends recursion on very deep or looping trees; a group below that
            // depth and its products are left out of the menu.
            if (depth > 12 || !seenGroups.Add(g.Id)) return;
            groups.Add(new MenuGroup { Id = g.Id, ParentId = parentId, Name = g.Name, Order = g.MenuIndex, Color = Hex(g.BackgroundColor), HasImage = g.HasMenuImage });
            // Products of a folder are queued before its subfolders are walked, and the first
            // queued occurrence of a product decides its folder.
            foreach (var child in Os.TryGetChildProductsByProductGroup(g) ?? new List<IProduct>())
                candidates.Add((child, g.Id));
            // Subfolders are walked in MenuIndex order, so the groups list is depth-first with
            // siblings in iiko menu order.
            foreach (var child in (Os.TryGetChildGroupsByProductGroup(g) ?? new List<IProductGroup>()).OrderBy(x => x.MenuIndex))
                AddGroup(child, g.Id, depth + 1);
        }

        // Root pass: a group counts as top level when it has no parent or its parent is not among
        // the groups returned by GetHierarchicalMenu.
        foreach (var g in h.ProductGroups.Where(g => Os.TryGetParentByProductGroup(g) is not { } p || !treeIds.Contains(p.Id)))
            AddGroup(g, null, 0);

        // Second pass picks up groups no root reached, for example two groups that name each other
        // as parent; each such group becomes top level with a null ParentId and its unseen
        // subgroups hang below it.
        foreach (var g in h.ProductGroups.Where(g => !seenGroups.Contains(g.Id)))
            AddGroup(g, null, 0);

        // Блюда, лежащие прямо в корне, дерево групп не отдаёт: добираем из плоского меню без папки
        // (уже обойдённые выше пропускаются по id).
        foreach (var p in h.Products)
            candidates.Add((p, null));

        // Because folder candidates were queued first, a product listed both in a folder and in
        // h.Products keeps its folder, and the root copy is skipped by id.
        var products = new List<MenuProduct>();
        var halls = Sections().ToList();
        var ourHalls = new HashSet<Guid>(halls.Select(s => s.Id));   // Раз на построение, не в MapProduct на каждое блюдо.
        var ourHallNames = halls.Select(s => s.Name).ToList();   // Названия наших залов — для журнала.
        var skippedInactive = 0;
        var skippedTypes = new Dictionary<ProductType, int>();
        var skippedNames = new List<string>();
        // Every distinct product id lands here whatever happens to it next, so seen.Count in the
        // journal line is the number of distinct products looked at.
        var seen = new HashSet<Guid>();
        foreach (var (p, groupId) in candidates)
        {
            if (!seen.Add(p.Id)) continue;
            // Inactive products only increase a counter; next, any type outside SellableTypes is
            // tallied per type in skippedTypes and skipped before any mapping work is done.
            if (!p.IsActive) { skippedInactive++; continue; }   // В iiko блюдо снимают с продажи галочкой «Активен» — так и с телефона.
            // Частота типов — итог самодиагностики, не событие построчно: по журналу видно,
            // сколько позиций отсекается и какими типами.
            if (!SellableTypes.Contains(p.Type)) { skippedTypes[p.Type] = skippedTypes.TryGetValue(p.Type, out var n) ? n + 1 : 1; continue; }
            try
            {
                // В меню — только блюда наших залов.
                var product = MapProduct(p, ourHalls, groupId);
                // An empty HallIds list (not null) means the product is placed in menu sections
                // but none of them is ours; null means all our halls, as MapProduct decides.
                if (product.HallIds is { Count: 0 })
                {
                    // The sections are read again only to build the journal entry with the product
                    // name and the halls it is placed in.
                    var sections = Os.GetIncludedInMenuSectionsByProduct(p);
                    skippedNames.Add($"{p.Name} [{string.Join(", ", sections?.Select(x => x.Name) ?? Enumerable.Empty<string>())}]");
                    continue;   // Ни одного нашего зала — не в меню.
                }

                products.Add(product);
            }
            catch (FrontApiException ex)
            {
                // A FrontApiException while mapping drops only this product; the build continues
                // with the rest.
                _log($"Блюдо «{p.Name}» пропущено: {ex.Message}");
            }
        }

        // One line per build: folder count, distinct products, products sent to the app, inactive
        // count, per-type tally and at most 15 names of products kept out by the hall filter.
        _log($"Меню: папок {groups.Count}, позиций в iiko {seen.Count}, в приложении {products.Count}; " +
             $"неактивных {skippedInactive}; другие типы: {(skippedTypes.Count == 0 ? "нет" : string.Join(", ", skippedTypes.Select(kv => $"{kv.Key} {kv.Value}")))}; " +
             $"нет в меню наших залов ({string.Join(", ", ourHallNames)}): " +
             $"{skippedNames.Count}" + (skippedNames.Count == 0 ? "" : " — " + string.Join("; ", skippedNames.Take(15))));

        // Version is product count, group count and the hex sum over products of the price hash
        // XORed with the id hash, e.g. 120 products in 30 folders give "120-30-" plus that hex;
        // since only counts, prices and ids feed it, a rename alone leaves it unchanged.
        var version = $"{products.Count}-{groups.Count}-{products.Sum(x => (long)x.Price.GetHashCode() ^ x.Id.GetHashCode()):X}";
        return new Model.Menu { Version = version, Groups = groups, Products = products };
    }

    /// <summary>
    /// The id may name a product or a group; the product lookup is tried first. Whatever the
    /// factory returns, null included, stays cached per id until InvalidateMenu, so a missing image
    /// is not asked for again.
    /// </summary>
    public MenuImage? GetMenuImage(Guid id)
    {
        return _images.GetOrAdd(id, key =>
        {
            byte[]? raw = null;
            // A group id is looked up as a group only after the product lookup returned null.
            var product = Os.TryGetProductById(key);
            if (product is not null)
            {
                raw = Os.TryGetProductMenuImage(product);
            }
            else
            {
                var group = Os.TryGetProductGroupById(key);
                if (group is not null)
                    raw = Os.TryGetProductGroupMenuImage(group);
            }

            // Null or empty image bytes give a cached null instead of a thumbnail.
            return raw is { Length: > 0 } ? Thumbnail(raw) : null;
        });
    }

    /// <summary>
    /// Returns a JPEG at quality 80 whose longer side is at most 320 pixels, or null when the bytes
    /// cannot be decoded or encoded.
    /// </summary>
    private static MenuImage? Thumbnail(byte[] raw)
    {
        // JPEG, а не WebP: это встроенный кодировщик Windows, NuGet-пакет плагину не вставить.
        try
        {
            using var input = new System.IO.MemoryStream(raw);
            using var src = System.Drawing.Image.FromStream(input);
            // The scale never exceeds 1, so small images are not enlarged: 1280x960 gives 0.25 and
            // 320x240, while 200x100 stays 200x100.
            var scale = Math.Min(1.0, 320.0 / Math.Max(src.Width, src.Height));
            // The clamp keeps very thin images drawable: 3200x5 scales by 0.1 to 320x0.5, which
            // truncates to 0 and becomes 1.
            var w = Math.Max(1, (int)(src.Width * scale));
            var h = Math.Max(1, (int)(src.Height * scale));

            using var bmp = new System.Drawing.Bitmap(w, h);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            using var output = new System.IO.MemoryStream();
            // JPEG has no transparency, so the canvas is painted white first and transparent parts
            // of the source come out white.
            g.Clear(System.Drawing.Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);

            // First throws when Windows offers no JPEG encoder; the catch below turns that into
            // null.
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
            bmp.Save(output, codec, parameters);

            return new MenuImage { Data = output.ToArray(), ContentType = "image/jpeg" };
        }
        catch (Exception)
        {
            // The null is cached by GetMenuImage like any other result.
            return null;   // Картинка не читается — позиция остаётся без неё.
        }
    }

    /// <summary>
    /// Null, fully transparent or near-white colors give null; a color is near-white only when all
    /// three channels are above 245, so (250, 250, 250) gives null while (250, 250, 200) gives
    /// "#FAFAC8".
    /// </summary>
    private static string? Hex(System.Drawing.Color? c) =>
        c is { A: > 0 } v && (v.R <= 245 || v.G <= 245 || v.B <= 245) ? $"#{v.R:X2}{v.G:X2}{v.B:X2}" : null;   // Почти белый считается отсутствием цвета.

    private static string UnitName(IProduct p) => p.MeasuringUnitName;

    private static decimal Remaining(decimal v) => v;

    private static Guid? ReserveIdOf(IOrder o) => o.Reserve?.Id;

    /// <summary>
    /// Maps one iiko product with its hall list, enabled sizes with their own prices, modifier
    /// groups, barcodes, weight flag and marking flags. For our halls {A, B}: sections {A, C} give
    /// [A]; sections {A, B, C} or none at all give null; sections {C} give an empty list, which
    /// BuildMenu treats as not ours.
    /// </summary>
    private static MenuProduct MapProduct(IProduct p, ISet<Guid> ourHalls, Guid? groupId)
    {
        var sections = Os.GetIncludedInMenuSectionsByProduct(p);
        var ours = sections?.Select(s => s.Id).Where(ourHalls.Contains).ToList();
        // null — блюдо во всех наших залах (или включение в залы не задано).
        IReadOnlyList<Guid>? hallIds = sections is null || sections.Count == 0 || ours!.Count == ourHalls.Count ? null : ours;

        // Sizes stay empty for products without a scale; otherwise disabled sizes are removed, the
        // rest follow MenuIndex, each is priced through PriceOf, and IsDefault marks the scale's
        // default size.
        var sizes = new List<Model.ProductSize>();
        if (p.Scale is not null)
        {
            var disabled = new HashSet<Guid>(Os.GetDisabledSizesByProduct(p).Select(s => s.Id));
            foreach (var size in Os.GetProductScaleSizes(p.Scale).Where(s => !disabled.Contains(s.Id)).OrderBy(s => s.MenuIndex))
                sizes.Add(new Model.ProductSize
                {
                    Id = size.Id,
                    Name = size.Name,
                    Price = PriceOf(p, size),
                    IsDefault = p.Scale.DefaultSize?.Id == size.Id
                });
        }

        // Simple modifiers, if any, go first as one group with a null Id and a fixed name; group
        // modifiers follow, one per iiko modifier group.
        var modifierGroups = new List<Model.ModifierGroup>();
        // Options of this group are sorted by MenuIndex, while options of group modifiers below
        // keep the order of g.Items.
        var simple = Os.GetSimpleModifiers(p, null);
        if (simple.Count > 0)
            modifierGroups.Add(new Model.ModifierGroup
            {
                Id = null,
                Name = "Добавки",
                Options = simple.OrderBy(m => m.MenuIndex).Select(m => new Model.ModifierOption
                {
                    ProductId = m.Product.Id,
                    Name = m.Product.Name,
                    Price = m.Product.Price,
                    MinAmount = m.MinimumAmount,
                    MaxAmount = m.MaximumAmount,
                    DefaultAmount = m.DefaultAmount
                }).ToList()
            });

        // Group modifiers carry the iiko product group id and the group's minimum and maximum,
        // which the simple group does not set.
        foreach (var g in Os.GetGroupModifiers(p, null).OrderBy(g => g.MenuIndex))
            modifierGroups.Add(new Model.ModifierGroup
            {
                Id = g.ProductGroup.Id,
                Name = g.ProductGroup.Name,
                MinAmount = g.MinimumAmount,
                MaxAmount = g.MaximumAmount,
                Options = g.Items.Select(m => new Model.ModifierOption
                {
                    ProductId = m.Product.Id,
                    Name = m.Product.Name,
                    Price = m.Product.Price,
                    MinAmount = m.MinimumAmount,
                    MaxAmount = m.MaximumAmount,
                    DefaultAmount = m.DefaultAmount
                }).ToList()
            });

        // The unit is trimmed and lowercased before matching, so " КГ " becomes "кг" and the
        // product is marked ByWeight; any other unit, or none, leaves it false.
        var unit = UnitName(p)?.Trim().ToLowerInvariant();
        return new MenuProduct
        {
            Id = p.Id,
            GroupId = groupId,
            Color = Hex(p.BackgroundColor),
            HasImage = p.HasMenuImage,
            Barcodes = (p.BarcodeContainers ?? new List<IBarcodeContainer>())
                .Select(b => b.Barcode).Where(b => !string.IsNullOrWhiteSpace(b)).Distinct().ToList(),
            Name = p.Name,
            Code = p.Number,
            Price = PriceOf(p, null),
            Description = string.IsNullOrWhiteSpace(p.Description) ? null : p.Description,
            ByWeight = unit is "кг" or "kg" or "л" or "l",
            OpenPrice = p.CanSetOpenPrice,
            Marked = IsMarked(p),
            MarkOptional = p.OuterEconomicActivityNomenclatureCode?.AllowSkipMarkScan ?? false,
            HallIds = hallIds,
            Sizes = sizes,
            ModifierGroups = modifierGroups,
            Order = p.MenuIndex
        };
    }

    /// <summary>
    /// A product counts as marked when its nomenclature code says so or when SendToKitchen learned
    /// it from a cashier rejection; reading the nomenclature code may throw, and that is treated as
    /// not marked by that source.
    /// </summary>
    private static bool IsMarked(IProduct p)
    {
        try
        {
            if (p.OuterEconomicActivityNomenclatureCode?.IsMarked ?? false) return true;
        }
        catch { }

        // Fallback filled only by SendToKitchen, so a product can turn marked here during the
        // process's life even if its nomenclature code says nothing.
        return _markedProducts.ContainsKey(p.Id);
    }

    /// <summary>
    /// Asks iiko for the price valid now, for the given size and with no price category.
    /// </summary>
    private static decimal PriceOf(IProduct p, IProductSize? size)
    {
        try
        {
            return Os.GetPrice(p, size, null, DateTime.Now);
        }
        catch (FrontApiException)
        {
            // On a FrontApiException the base product price is used, which is the same for every
            // size.
            return p.Price;
        }
    }

    /// <summary>
    /// One entry per product and size key with the remaining amount iiko reports for it.
    /// </summary>
    public IReadOnlyList<StopListEntry> GetStopList() =>
        Os.GetStopListProductsRemainingAmounts()
            .Select(kv => new StopListEntry { ProductId = kv.Key.Product.Id, SizeId = kv.Key.ProductSize?.Id, Remaining = Remaining(kv.Value) })
            .ToList();

    /// <summary>
    /// Only orders in New or Bill status count as open; closed and deleted ones are filtered out.
    /// </summary>
    public IReadOnlyList<Model.Order> GetOpenOrders() =>
        Os.GetOrders(false, true)
            .Where(o => o.Status is OrderStatus.New or OrderStatus.Bill)
            .Select(Map)
            .ToList();

    /// <summary>
    /// Closed orders without a close time are skipped, which keeps the CloseTime!.Value in
    /// MapClosed from being read on a missing value.
    /// </summary>
    public IReadOnlyList<ClosedOrder> GetClosedOrders() =>
        Os.GetOrders(false, false)
            .Where(o => o.Status == OrderStatus.Closed && o.CloseTime.HasValue)
            .Select(MapClosed)
            .ToList();

    /// <summary>
    /// Table name: deliveries get a fixed label, an order without tables an empty name, an unnamed
    /// table a label with its number. Guest count is the larger of the estimate and the real
    /// guests. Each line sum adds its non-deleted modifiers: 300 plus modifiers of 50 and 20 gives
    /// 370.
    /// </summary>
    private static ClosedOrder MapClosed(IOrder o)
    {
        // Only the first table is shown even when the order spans several.
        var table = o.Tables.FirstOrDefault();
        var isDelivery = o is IDeliveryOrder;
        // For a delivery without a waiter the delivery operator is reported as the waiter.
        var waiter = o.Waiter ?? (o as IDeliveryOrder)?.DeliveryOperator;
        return new ClosedOrder
        {
            Id = o.Id,
            Number = o.Number,
            TableName = isDelivery ? "Доставка" : table is null ? "" : string.IsNullOrWhiteSpace(table.Name) ? $"Стол {table.Number}" : table.Name,
            WaiterId = waiter?.Id,
            WaiterName = waiter?.Name ?? "",
            OpenedAt = o.OpenTime.ToUniversalTime(),
            ClosedAt = DateTime.SpecifyKind(o.CloseTime!.Value.ToUniversalTime(), DateTimeKind.Utc),
            GuestsCount = Math.Max(o.EstimatedGuestsCount, o.Guests.Count),
            Total = o.ResultSum,
            Tips = o.Donations.Sum(d => d.Sum),
            IsDelivery = isDelivery,
            Items = o.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Select(i => new ClosedItem
            {
                Name = string.IsNullOrEmpty(i.ProductCustomName) ? i.Product.Name : i.ProductCustomName,
                Amount = i.Amount,
                Sum = i.ResultSum + i.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum)
            }).ToList(),
            Payments = o.Payments.Select(p => new ClosedPayment { Name = p.Type?.Name ?? "", Sum = p.Sum }).ToList()
        };
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public Model.Order? FindOrder(Guid orderId)
    {
        var order = Os.TryGetOrderById(orderId);
        return order is null ? null : Map(order);
    }

    /// <summary>
    /// Maps an iiko order to the app model; deleted lines and deleted modifiers are left out, and
    /// customers whose id no longer resolves to a client are dropped.
    /// </summary>
    private static Model.Order Map(IOrder o)
    {
        // Per line: course -1 or 0 becomes 1; Status is New only while not printed, and Kitchen
        // then refines Sent into a kitchen stage; MarkTail is filled only when a mark is bound,
        // MarkSkipped only when none is bound and the line id is in _markSkipped.
        var items = o.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Select(i => new Model.OrderItem
        {
            Id = i.Id,
            ProductId = i.Product.Id,
            Name = string.IsNullOrEmpty(i.ProductCustomName) ? i.Product.Name : i.ProductCustomName,
            SizeId = i.Size?.Id,
            SizeName = i.Size?.Name,
            GuestId = i.Guest?.Id,
            Amount = i.Amount,
            Price = i.Price,
            Sum = i.ResultSum + i.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum),
            Course = (int)i.Course is -1 or 0 ? 1 : (int)i.Course,
            Comment = i.Comment is { Deleted: false } comment ? comment.Comment : null,
            Marked = IsMarked(i.Product),
            MarkOptional = i.Product.OuterEconomicActivityNomenclatureCode?.AllowSkipMarkScan ?? false,
            MarkTail = string.IsNullOrEmpty(i.CommodityMark) ? null : MarkCode.Tail(i.CommodityMark),
            MarkSkipped = string.IsNullOrEmpty(i.CommodityMark) && _markSkipped.ContainsKey(i.Id),
            Status = i.Status == OrderItemStatus.NotPrinted ? Model.OrderItemStatus.New : Model.OrderItemStatus.Sent,
            Kitchen = i.Status switch
            {
                OrderItemStatus.NotPrinted => null,
                OrderItemStatus.CookingStarted => "cooking",
                OrderItemStatus.CookingCompleted => "ready",
                OrderItemStatus.Served => "served",
                _ => "printed"
            },
            Modifiers = i.AssignedModifiers.Where(m => !m.Deleted).Select(m => new Model.OrderItemModifier
            {
                ProductId = m.Product.Id,
                GroupId = m.ProductGroup?.Id,
                Name = m.Product.Name,
                Amount = (int)m.Amount,
                Price = m.Price
            }).ToList()
        }).ToList();

        // Order statuses other than Bill, Closed and Deleted map to New; Revision is passed on as
        // a string.
        return new Model.Order
        {
            Id = o.Id,
            Number = o.Number,
            TableId = o.Tables.FirstOrDefault()?.Id,
            TableIds = o.Tables.Select(t => t.Id).ToList(),
            WaiterId = o.Waiter?.Id ?? (o as IDeliveryOrder)?.DeliveryOperator?.Id,
            WaiterName = o.Waiter?.Name ?? (o as IDeliveryOrder)?.DeliveryOperator?.Name ?? "",
            Status = o.Status switch
            {
                OrderStatus.Bill => Model.OrderStatus.Bill,
                OrderStatus.Closed => Model.OrderStatus.Closed,
                OrderStatus.Deleted => Model.OrderStatus.Deleted,
                _ => Model.OrderStatus.New
            },
            OpenedAt = o.OpenTime.ToUniversalTime(),
            GuestsCount = Math.Max(o.EstimatedGuestsCount, o.Guests.Count),
            Guests = o.Guests.OrderBy(g => g.Rank).Select(g => new Model.OrderGuest { Id = g.Id, Name = g.Name }).ToList(),
            Items = items,
            Total = o.ResultSum,
            FullSum = o.FullSum,
            Discounts = o.Discounts.Where(d => d.DiscountType is not null)
                .Select(d => new Model.OrderDiscount { TypeId = d.DiscountType.Id, Name = d.DiscountType.Name, Sum = d.DiscountPaymentItem?.Sum })
                .ToList(),
            PriceCategoryId = o.PriceCategory?.Id,
            PriceCategoryName = o.PriceCategory?.Name,
            Comment = string.IsNullOrEmpty(o.Comment) ? null : o.Comment,
            Customers = o.CustomerIds.Select(id => Os.TryGetClientById(id)).Where(c => c is not null).Select(c => MapCustomer(c!)).ToList(),
            ReserveId = ReserveIdOf(o),
            Loyalty = o.CustomerIds.Count > 0 ? LoyaltyOf(o) : null,
            Delivery = o is IDeliveryOrder delivery ? MapDelivery(delivery) : null,
            Revision = o.Revision.ToString()
        };
    }

    private static Model.OrderLoyalty? LoyaltyOf(IOrder o) => null;

    /// <summary>
    /// The table must belong to our sections. Guests named by number are created from 1 up to
    /// guestsCount, so 3 gives three guests and 0 or less gives none; the estimate is set to
    /// guestsCount either way.
    /// </summary>
    public Model.Order CreateOrder(StaffUser waiter, Guid tableId, int guestsCount)
    {
        var credentials = CredentialsOf(waiter);
        var table = Sections().SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == tableId)
                    ?? throw WaiterError.NotFound("Стол");

        var session = Os.CreateEditSession();
        // The waiter becomes the order's waiter even though the session is submitted with that
        // user's credentials.
        var stub = session.CreateOrder(new ITable[] { table }, null, false, Os.GetUserById(waiter.Id));
        for (var i = 1; i <= guestsCount; i++)
            session.AddOrderGuest($"Гость {i}", stub);
        session.ChangeEstimatedOrderGuestsCount(guestsCount, stub);

        // Get(stub) turns the session stub into the created order, whose id is used to read and
        // map it.
        var submitted = Submit(session, credentials);
        return Map(Os.GetOrderById(submitted.Get(stub).Id));
    }

    /// <summary>
    /// A line with a GuestId goes to that guest, and First throws when the guest is not in this
    /// order; a line without one goes to the lowest-ranked guest, or to null when the order has
    /// none.
    /// </summary>
    public Model.Order AddItems(StaffUser waiter, Guid orderId, IReadOnlyList<NewOrderItem> items)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        // Гость не указан — позиция идёт первому гостю заказа.
        AddLines(session, order, items, it => it.GuestId is not null
            ? order.Guests.First(g => g.Id == it.GuestId)
            : order.Guests.OrderBy(g => g.Rank).FirstOrDefault());
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Adds each requested line with its size, course, price, modifiers and comment to an open
    /// session; nothing is sent to iiko until the caller submits.
    /// </summary>
    private static void AddLines(IEditSession session, IOrderStub order, IReadOnlyList<NewOrderItem> items, Func<NewOrderItem, IOrderGuestItemStub?> guestOf)
    {
        foreach (var item in items)
        {
            var product = Os.GetProductById(item.ProductId);
            var size = item.SizeId is null ? null : Os.GetProductSizeById(item.SizeId.Value);
            // Course 0 or 1 takes the product's default course, higher values are capped at 20: 3
            // stays 3, 25 becomes 20.
            var course = (OrderItemCourse)(item.Course <= 1 ? (int)product.DefaultCourse : Math.Min(item.Course, 20));

            // Маркированный товар целым числом больше одного — строкой на каждую упаковку: марка привязывается к строке.
            var perUnit = IsMarked(product) && item.Amount > 1 && item.Amount == Math.Floor(item.Amount);
            // A marked product with a whole amount above 1 is written as that many lines of 1:
            // amount 3 makes three lines, each with the same modifiers and comment; amount 2.5 or
            // an unmarked product stays one line.
            var lines = perUnit ? (int)item.Amount : 1;
            for (var i = 0; i < lines; i++)
            {
                // item.Price is passed through unchanged on every line.
                var line = session.AddOrderProductItem(perUnit ? 1 : item.Amount, product, order, guestOf(item), size, course, item.Price);
                foreach (var m in item.Modifiers)
                {
                    var group = m.GroupId is null ? null : Os.GetProductGroupById(m.GroupId.Value);
                    session.AddOrderModifierItem(m.Amount, Os.GetProductById(m.ProductId), group, order, line, null, null);
                }

                if (!string.IsNullOrWhiteSpace(item.Comment))
                    session.ChangeOrderItemComment(item.Comment.Trim(), order, line);
            }
        }
    }

    /// <summary>
    /// First throws when the line id is not in the order.
    /// </summary>
    public Model.Order RemoveNewItem(StaffUser waiter, Guid orderId, Guid itemId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var item = order.Items.First(i => i.Id == itemId);

        var session = Os.CreateEditSession();
        session.DeleteOrderItem(order, item);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// A null code unbinds the mark by sending an empty string; a non-null code is refused when
    /// another non-deleted product line of the same order already carries it.
    /// </summary>
    public Model.Order SetMarkingCode(StaffUser waiter, Guid orderId, Guid itemId, string? code)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var item = order.Items.OfType<IOrderProductItem>().First(i => i.Id == itemId);

        if (code is not null)
        {
            // Одна марка — одна упаковка: та же марка на другой позиции заказа не принимается.
            var other = order.Items.OfType<IOrderProductItem>()
                .FirstOrDefault(i => i.Id != itemId && !i.Deleted && i.CommodityMark == code);
            if (other is not null)
                throw new WaiterError("mark_duplicate",
                    "Эта марка уже привязана к «" + other.Product.Name + "» в этом заказе. Сканируйте марку другой упаковки", 409);
        }

        var session = Os.CreateEditSession();
        // Sent as an empty string when unbinding.
        session.ChangeOrderItemMarkingCode(code ?? "", order, item);
        Submit(session, credentials);
        // Runs only after a successful submit, so a failed call leaves the skip flag as it was.
        _markSkipped.TryRemove(itemId, out _);
        _log($"Марка {(code is null ? "отвязана от" : "привязана к")} позиции {item.Product.Name}, заказ {order.Number}");
        return Map(Os.GetOrderById(orderId));
    }

    public bool CanSkipMarks => false;

    public Model.Order SkipMark(StaffUser waiter, Guid orderId, Guid itemId) =>
        throw new WaiterError("mark_skip_unsupported",
            "На этой версии iiko «без марки» отмечают только на самой кассе. С iikoFront 9.5 это можно делать и с телефона", 409);

    /// <summary>
    /// Pulls the product id from a cashier message: null when the message is null, does not match
    /// MarkedRx, or the captured text is not a valid GUID.
    /// </summary>
    private static Guid? MarkedProductId(string? message)
    {
        var match = MarkedRx.Match(message ?? "");
        return match.Success && Guid.TryParse(match.Groups[1].Value, out var id) ? id : null;
    }

    /// <summary>Разбивает новые строки маркированного товара по одной упаковке; возвращает id добавленных строк.</summary>
    private static List<Guid> SplitMarkedLines(Guid orderId, Guid productId, ICredentials credentials)
    {
        // Every non-printed, non-deleted line of the product with a whole amount above 1 is cut to
        // 1, and a copy is added for each other unit with the same guest, size, course, modifiers
        // and comment; a line of 3 becomes itself plus two new lines. All changes go in one
        // session.
        var order = Os.GetOrderById(orderId);
        var session = Os.CreateEditSession();
        var added = new List<Guid>();

        var lines = order.Items.OfType<IOrderProductItem>()
            .Where(i => !i.Deleted && i.Status == OrderItemStatus.NotPrinted && i.Product.Id == productId
                        && i.Amount > 1 && i.Amount == Math.Floor(i.Amount))
            .ToList();
        foreach (var line in lines)
        {
            var count = (int)line.Amount;
            session.ChangeOrderCookingItemAmount(1, line, order);
            for (var n = 1; n < count; n++)
            {
                // The id is chosen here so the caller can add the new lines to a selective print.
                var id = Guid.NewGuid();
                // Price is carried over only when the original line had a predefined price;
                // otherwise iiko prices the copy itself.
                var copy = session.AddOrderProductItem(id, 1, line.Product, order, line.Guest, line.Size, line.Course,
                    line.IsPricePredefined ? line.Price : (decimal?)null);
                foreach (var m in line.AssignedModifiers.Where(x => !x.Deleted))
                    session.AddOrderModifierItem((int)m.Amount, m.Product, m.ProductGroup, order, copy, null, null);
                if (line.Comment is { Deleted: false } comment && !string.IsNullOrWhiteSpace(comment.Comment))
                    session.ChangeOrderItemComment(comment.Comment, order, copy);
                added.Add(id);
            }
        }

        Submit(session, credentials);
        return added;
    }

    /// <summary>
    /// Печать новых позиций на кухню: всех или выбранных. Касса может знать маркированный товар раньше плагина
    /// и отказать за несколько штук в строке: тогда товар запоминается, его новые строки делятся по одной упаковке
    /// и печать повторяется, с отделёнными строками, если позиции выбраны.
    /// </summary>
    public Model.Order SendToKitchen(StaffUser waiter, Guid orderId, IReadOnlyList<Guid>? itemIds)
    {
        // Prints non-printed lines, all of them or those selected. If iiko refuses because a line
        // holds several units of a marked product it names, the product is remembered as marked,
        // its lines are split and the print is retried once; a second refusal is not caught here.
        var credentials = CredentialsOf(waiter);

        // Reads the order anew on every call because the split changes its lines between the first
        // and second attempt.
        void Print(IReadOnlyList<Guid>? ids)
        {
            var order = Os.GetOrderById(orderId);
            var items = order.Items.OfType<IOrderProductItem>()
                .Where(i => !i.Deleted && i.Status == OrderItemStatus.NotPrinted && (ids is null || ids.Contains(i.Id)))
                .ToList<IOrderItem>();
            Os.PrintOrderItems(order, items, credentials);
        }

        // The retry runs inside the same Call, so its exceptions are converted to WaiterError as
        // well.
        Call(() =>
        {
            try
            {
                Print(itemIds);
            }
            catch (FrontApiException ex) when (MarkedProductId(ex.Message) is { } productId)
            {
                _markedProducts[productId] = true;
                var added = SplitMarkedLines(orderId, productId, credentials);
                // A null selection stays null and so prints all unprinted lines, the new copies
                // included; a given selection is widened by the ids of the copies.
                Print(itemIds?.Concat(added).ToList());
            }
        });
        return Map(Os.GetOrderById(orderId));
    }

    public Model.Order PrintBill(StaffUser waiter, Guid orderId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        // Prints the bill with the default printer selection mode and the caller's credentials.
        Call(() => Os.PrintBillCheque(order, credentials, default(PrinterSelectionMode)));
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Подтверждающий по PIN: личная смена для него не требуется.</summary>
    public StaffUser? FindApprover(string pin)
    {
        // Same lookup as FindUserByPin but without the shift check; the credentials are stored
        // too, so an approver can act as the StaffUser of later calls such as AddDiscount or
        // DeletePrintedItems.
        ICredentials credentials;
        try
        {
            credentials = Os.AuthenticateByPin(pin);
        }
        catch (AuthenticationException)
        {
            return null;
        }

        var user = Os.GetUser(credentials);
        _credentials[user.Id] = credentials;
        return new StaffUser { Id = user.Id, Name = user.Name };
    }

    /// <summary>
    /// The new guest's name uses the current guest count plus one, so an order with two guests gets
    /// guest 3.
    /// </summary>
    public Model.Order AddGuest(StaffUser waiter, Guid orderId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        session.AddOrderGuest($"Гость {order.Guests.Count + 1}", order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Both First calls throw when the line or the guest is not in the order.
    /// </summary>
    public Model.Order MoveItemToGuest(StaffUser waiter, Guid orderId, Guid itemId, Guid guestId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        session.MoveOrderItemToAnotherGuest(order.Items.First(i => i.Id == itemId), order.Guests.First(g => g.Id == guestId), order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// The course is cast as given, without the clamping AddLines applies.
    /// </summary>
    public Model.Order ChangeCourse(StaffUser waiter, Guid orderId, Guid itemId, int course)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var item = order.Items.OfType<IOrderCookingItem>().First(i => i.Id == itemId);

        var session = Os.CreateEditSession();
        session.ChangeOrderCookingItemCourse((OrderItemCourse)course, item, order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Guest on the target: a new one when a name is given, else the target's lowest-ranked guest,
    /// created when there is none. Ids not in the source are skipped without error.
    /// </summary>
    public Model.Order MoveItemsToOrder(StaffUser waiter, Guid sourceOrderId, IReadOnlyList<Guid> itemIds, Guid targetOrderId, string? newGuestName)
    {
        var credentials = CredentialsOf(waiter);
        var source = Os.GetOrderById(sourceOrderId);
        var target = Os.GetOrderById(targetOrderId);

        var session = Os.CreateEditSession();
        IOrderGuestItemStub guest;
        if (newGuestName is null)
            guest = (IOrderGuestItemStub?)target.Guests.OrderBy(g => g.Rank).FirstOrDefault() ?? session.AddOrderGuest("Гость 1", target);
        else
            guest = session.AddOrderGuest(newGuestName, target);

        foreach (var item in source.Items.Where(i => itemIds.Contains(i.Id)))
            session.MoveOrderItemToAnotherOrder(item, source, guest, target);
        Submit(session, credentials);

        // Опустевший заказ-источник удаляется; не вышло — перенос всё равно состоялся.
        var left = Os.GetOrderById(sourceOrderId);
        // The source counts as empty when no non-deleted line is left; its deletion goes through
        // Call, and any failure is only logged because the move has already been submitted.
        if (!left.Items.Any(i => !i.Deleted))
        {
            try
            {
                Call(() => Os.DeleteOrder(left, credentials));
            }
            catch (Exception ex)
            {
                _log($"Пустой заказ {left.Number} после переноса не удалён: {ex.Message}");
            }
        }

        return Map(Os.GetOrderById(targetOrderId));
    }

    /// <summary>
    /// Only discounts a person can apply by hand: not deleted, active, manual, not automatic and
    /// not a flexible-sum discount, sorted by name.
    /// </summary>
    public IReadOnlyList<Model.DiscountType> GetDiscountTypes() =>
        Os.GetDiscountTypes()
            .Where(d => !d.Deleted && d.IsActive && d.CanApplyManually && !d.IsAutomatic && !d.DiscountByFlexibleSum)
            .Select(d => new Model.DiscountType { Id = d.Id, Name = d.Name })
            .OrderBy(d => d.Name)
            .ToList();

    /// <summary>
    /// Price categories that are not deleted and can be applied by hand, sorted by name.
    /// </summary>
    public IReadOnlyList<Model.PriceCategory> GetPriceCategories() =>
        Os.GetPriceCategories()
            .Where(c => !c.Deleted && c.CanApplyManually)
            .Select(c => new Model.PriceCategory { Id = c.Id, Name = c.Name })
            .OrderBy(c => c.Name)
            .ToList();

    /// <summary>
    /// The discount type is looked up by id, and the session is submitted with the actor's
    /// credentials, which may be an approver's.
    /// </summary>
    public Model.Order AddDiscount(StaffUser actor, Guid orderId, Guid discountTypeId)
    {
        var credentials = CredentialsOf(actor);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        session.AddDiscount(Os.GetDiscountTypeById(discountTypeId), order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Every discount of the given type is removed; when none is present an empty session is
    /// submitted.
    /// </summary>
    public Model.Order RemoveDiscount(StaffUser actor, Guid orderId, Guid discountTypeId)
    {
        var credentials = CredentialsOf(actor);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        foreach (var discount in order.Discounts.Where(d => d.DiscountType?.Id == discountTypeId).ToList())
            session.DeleteDiscount(discount, order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// A null category resets the order to its default price category.
    /// </summary>
    public Model.Order SetPriceCategory(StaffUser actor, Guid orderId, Guid? priceCategoryId)
    {
        var credentials = CredentialsOf(actor);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        if (priceCategoryId is null)
            session.ResetPriceCategory(order);
        else
            session.ChangePriceCategory(Os.GetPriceCategoryById(priceCategoryId.Value), order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// The line is looked up among cooking items; First throws when it is not one.
    /// </summary>
    public Model.Order ServeItem(StaffUser waiter, Guid orderId, Guid itemId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var item = order.Items.OfType<IOrderCookingItem>().First(i => i.Id == itemId);

        var session = Os.CreateEditSession();
        session.ServeOrderCookingItem(item, order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Runs through Call so a permission refusal becomes permission_required.
    /// </summary>
    public Model.Order CancelBill(StaffUser actor, Guid orderId)
    {
        var credentials = CredentialsOf(actor);
        var order = Os.GetOrderById(orderId);
        Call(() => Os.CancelBill(order, credentials));
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Only active removal types, each with its comment-required flag.
    /// </summary>
    public IReadOnlyList<RemovalReason> GetRemovalReasons() =>
        Os.GetActiveRemovalTypes()
            .Select(r => new RemovalReason { Id = r.Id, Name = r.Name, CommentRequired = r.CommentRequired })
            .ToList();

    /// <summary>
    /// Ids not in the order are ignored; a null comment is sent as an empty string.
    /// </summary>
    public Model.Order DeletePrintedItems(StaffUser actor, Guid orderId, IReadOnlyList<Guid> itemIds, Guid reasonId, string? comment)
    {
        var credentials = CredentialsOf(actor);
        var order = Os.GetOrderById(orderId);
        var removalType = Os.GetRemovalTypeById(reasonId);
        var items = order.Items.Where(i => itemIds.Contains(i.Id)).ToList();

        var session = Os.CreateEditSession();
        // The write-off is booked for the order's waiter, or for the acting user when the order
        // has none.
        session.DeletePrintedOrderItems(comment ?? "", WriteoffOptions.Auto(removalType, order.Waiter ?? Os.GetUser(credentials)), order, items);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    // С какими типами блюд приложение умеет обращаться: всё прочее (набор, услуга, модификатор)
    // касса не принимает в заказ с телефона.
    private static readonly ProductType[] SellableTypes = { ProductType.Dish, ProductType.Good, ProductType.Bottle, ProductType.Beverage };

    // Позиции, отмеченные «без марки», и товары, признанные маркированными: хранятся только в памяти процесса.
    private static readonly ConcurrentDictionary<Guid, bool> _markSkipped = new();
    /// <summary>
    /// Filled by SendToKitchen when a cashier refusal names a product and read by IsMarked; static,
    /// so every instance shares it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, bool> _markedProducts = new();

    /// <summary>
    /// Matches a fixed word, whitespace and then a GUID-shaped run in lowercase hex: eight hex
    /// digits, a dash and 27 more hex digits or dashes.
    /// </summary>
    private static readonly Regex MarkedRx = new(@"\u043f\u0440\u0430\u043a\u0442\u0438\u043a\u043e\u0439\s+(?<id>[0-9a-f]{8}-[0-9a-f-]{27})");

    // Типы оплаты, включённые по умолчанию: наличные, карта и внешняя система.
    private static readonly PaymentTypeKind[] DefaultKinds = { PaymentTypeKind.Cash, PaymentTypeKind.Card, PaymentTypeKind.External };

    /// <summary>
    /// Set on the first GetPaymentTypes call so the diagnostic dump of payment settings runs once
    /// per instance.
    /// </summary>
    private bool _paymentTypesLogged;
    /// <summary>
    /// Replaced as a whole by SetPaymentChoice; readers copy it into a local first so one call
    /// works on one set. Null means the DefaultOn rule decides.
    /// </summary>
    private volatile HashSet<Guid>? _paymentChoice;

    // Внешние системы, которые официантам по умолчанию не предлагаются.
    private static readonly Regex NotForGuests = new(@"Prinzip|Yandex|Яндекс|Евросет|СберСпасибо|СБПэй", RegexOptions.IgnoreCase);

    // Статусы доставки, после которых она в списке не показывается.
    private static readonly DeliveryStatus[] DoneStatuses = { DeliveryStatus.Delivered, DeliveryStatus.Closed, DeliveryStatus.Cancelled };

    /// <summary>Набор включённых способов оплаты, синхронный с настройками с телефона (null — стандартный).</summary>
    public void SetPaymentChoice(HashSet<Guid>? choice) => _paymentChoice = choice;

    /// <summary>
    /// On by default: cash, card or external kinds whose name does not match NotForGuests; a null
    /// name counts as empty.
    /// </summary>
    private static bool DefaultOn(IPaymentType t) =>
        DefaultKinds.Contains(t.Kind) && !NotForGuests.IsMatch(t.Name ?? "");

    /// <summary>Все способы кассы с их включённостью для официантов — для экрана настроек.</summary>
    public IReadOnlyList<(Guid Id, string Name, string Kind, bool Enabled)> PaymentTypesForSettings()
    {
        // Lists enabled, visible types sorted by name; unlike GetPaymentTypes, types in
        // _notForOrders are still listed here.
        var choice = _paymentChoice;
        return Os.GetPaymentTypes()
            .Where(t => t.IsEnabled && !t.IsHidden)
            .OrderBy(t => t.Name)
            .Select(t => (t.Id, t.Name, Kind: KindName(t.Kind), Enabled: choice is null ? DefaultOn(t) : choice.Contains(t.Id)))
            .ToList();
    }

    /// <summary>
    /// Display names for the settings screen; kinds without a case become a generic label.
    /// </summary>
    private static string KindName(PaymentTypeKind k) => k switch
    {
        PaymentTypeKind.Cash => "наличные",
        PaymentTypeKind.Card => "карта",
        PaymentTypeKind.External => "внешняя система",
        PaymentTypeKind.IikoCredit => "кредит",
        PaymentTypeKind.WriteOff => "списание",
        PaymentTypeKind.Certificate => "сертификат",
        _ => "другое"
    };

    /// <summary>
    /// Offers enabled, visible payment types that iiko has not refused for orders, filtered by the
    /// phone's choice or by DefaultOn; cash and card keep their kind and every other kind is
    /// reported as External.
    /// </summary>
    public IReadOnlyList<PaymentType> GetPaymentTypes()
    {
        // Разовая диагностика: настройки типов оплаты и их привязка к фискальным регистраторам.
        var pts = Os.GetPaymentTypes();
        if (!_paymentTypesLogged)
        {
            _paymentTypesLogged = true;
            foreach (var info in Os.GetCashRegisterInfos())
                foreach (var link in info.PaymentTypeToFiscalRegisterPaymentTypeIds)
                    _log($"Тип оплаты ФР {info.Name} (вирт {info.IsVirtual}): {link.PaymentType.Name} -> {link.FiscalRegisterPaymentTypeId} (безнал по умолч. {link.IsDefaultNonCash})");
            foreach (var t in pts)
            {
                string sys;
                // A failing key lookup is written as "!" plus the exception type name, so one bad
                // type does not stop the dump.
                try { sys = Os.GetPaymentSystemKey(t) ?? "-"; }
                catch (Exception ex) { sys = "!" + ex.GetType().Name; }
                _log($"Тип оплаты система: {t.Name} -> {sys}");
            }
            foreach (var t in pts)
                _log($"Тип оплаты: {t.Name} | {t.Kind} | вкл {t.IsEnabled} | скрыт {t.IsHidden} | чек {t.PrintCheque} | как скидка {t.ProcessAsDiscount} | фиск. как скидка {t.FiscalizeAsDiscount} | скидка {t.DiscountType?.Name ?? "-"} | внешн. {t.CanBeExternalProcessed}");
        }

        // Экран предлагает включённые способы, кроме тех, которыми касса уже отказалась оплачивать заказ.
        var choice = _paymentChoice;
        // Types in _notForOrders stay hidden for the life of the instance, as that set is only
        // added to.
        return pts
            .Where(t => t.IsEnabled && !t.IsHidden && !_notForOrders.ContainsKey(t.Id) && (choice is null ? DefaultOn(t) : choice.Contains(t.Id)))
            .Select(t => new PaymentType
            {
                Id = t.Id,
                Name = t.Name,
                Kind = t.Kind == PaymentTypeKind.Cash ? PaymentKind.Cash
                     : t.Kind == PaymentTypeKind.Card ? PaymentKind.Card
                     : PaymentKind.External,
                Combinable = t.IsCombinable
            })
            .OrderBy(t => t.Kind).ThenBy(t => t.Name)
            .ToList();
    }

    /// <summary>
    /// Only users of the common type whose personal session is open, sorted by name.
    /// </summary>
    public IReadOnlyList<Colleague> GetColleaguesOnShift() =>
        Os.GetUsers(false).Where(u => u.Type == UserType.Common && u.IsSessionOpen)
            .Select(u => new Colleague { Id = u.Id, Name = u.Name })
            .OrderBy(u => u.Name)
            .ToList();

    /// <summary>
    /// Refuses an order that already has payments. The payment lines are submitted first; a refusal
    /// of a type marks it unusable and ends with payment_type_unavailable. Then the order is paid,
    /// and if that fails the payment lines are removed again before the error is rethrown.
    /// </summary>
    public Model.Order Pay(StaffUser waiter, Guid orderId, IReadOnlyList<NewPayment> payments)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        if (order.Payments.Any())
            throw WaiterError.Conflict("order_has_payments", "В заказе уже есть оплаты с кассы. Завершите расчёт на кассе");

        var session = Os.CreateEditSession();
        // Each requested payment becomes one payment line of its type and sum.
        foreach (var p in payments)
            session.AddPaymentItem(p.Sum, null, Os.GetPaymentTypeById(p.TypeId), order, null);

        try
        {
            Submit(session, credentials);
        }
        catch (EntityUsingException ex)
        {
            // Способ не годен для заказов: запоминаем, чтобы больше его не предлагать.
            var bad = payments.Where(p => ex.Message.IndexOf(p.TypeId.ToString(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A type is blamed when its id appears in the refusal message; with no match and one
            // payment, that payment is blamed; with no match and several, none is. An
            // EntityUsingException whose message contains "reserve" never reaches here, as Call
            // turns it into pos_rejected.
            if (bad.Count == 0 && payments.Count == 1) bad.Add(payments[0]);
            foreach (var p in bad) _notForOrders[p.TypeId] = true;

            _log("Способ оплаты не для заказов: " + ex.Message);
            throw new WaiterError("payment_type_unavailable",
                "Этим способом нельзя оплатить заказ. Выберите другой", 409);
        }

        try
        {
            // The order is read again after the submit, so PayOrder gets the version with the new
            // payment lines.
            CallPayment(() => Os.PayOrder(Os.GetOrderById(orderId), true, credentials, null));
        }
        catch
        {
            // Касса отказала — платежи оставить в заказе нельзя, иначе он залипает на оплате.
            TryRemovePayments(orderId, credentials);
            // Rethrowing keeps the WaiterError produced by CallPayment or Call.
            throw;
        }

        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Убирает платежи из заказа, который не закрылся: редактирует по свежей версии, а не по
    /// устаревшей копии из отказавшей попытки (версионная блокировка).</summary>
    private void TryRemovePayments(Guid orderId, ICredentials credentials)
    {
        // Nothing is done when the order has closed or has no payments; the removal is submitted
        // directly and any failure is only logged, so the caller still sees the original payment
        // error.
        try
        {
            var fresh = Os.GetOrderById(orderId);
            if (fresh.Status == OrderStatus.Closed || !fresh.Payments.Any()) return;

            var session = Os.CreateEditSession();
            foreach (var p in fresh.Payments)
                session.DeletePaymentItem(p, fresh);
            Os.SubmitChanges(session, credentials);
        }
        catch (Exception ex)
        {
            _log($"Не удалось убрать платежи после отказа оплаты, заказ {orderId}: {ex.Message}");
        }
    }

    /// <summary>Перевод заказа на другой стол.</summary>
    public Model.Order ChangeTable(StaffUser waiter, Guid orderId, Guid tableId)
    {
        // The table must be in our sections; the order's tables are replaced by this single table.
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var table = Sections().SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == tableId)
                    ?? throw WaiterError.NotFound("Стол");

        var session = Os.CreateEditSession();
        session.ChangeOrderTables(order, new ITable[] { table });
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Смена официанта заказа.</summary>
    public Model.Order ChangeWaiter(StaffUser waiter, Guid orderId, Guid newWaiterId)
    {
        // The new waiter is looked up by id; the change is submitted with the caller's
        // credentials.
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        session.ChangeOrderWaiter(order, Os.GetUserById(newWaiterId));
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Комментарий к заказу целиком.</summary>
    public Model.Order SetComment(StaffUser waiter, Guid orderId, string? comment)
    {
        // A null comment is sent as an empty string, which clears it.
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        session.ChangeOrderComment(comment ?? "", order);
        Submit(session, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Поиск гостя в базе кассы: по запросу целиком и по вариантам записи телефона.</summary>
    /// <remarks>Гости из чёрного списка в выдачу не идут, но считаются найденными: запасной запрос
    /// по телефону делается, только когда не нашлось никого.</remarks>
    public IReadOnlyList<Customer> SearchCustomers(StaffUser waiter, string query)
    {
        // First an exact search on all fields, then an exact phone search for each phone variant
        // that differs from the query; results merge by client id in found, and every search runs
        // through Call, so an iiko exception ends the whole search.
        var credentials = CredentialsOf(waiter);
        var found = new Dictionary<Guid, IClient>();

        void Add(IEnumerable<IClient>? list)
        {
            foreach (var c in list ?? Enumerable.Empty<IClient>()) found[c.Id] = c;
        }

        Call(() => Add(Os.SearchClients(query, credentials, Resto.Front.Api.Data.Search.SearchType.Equals, Resto.Front.Api.Data.Search.ClientFields.All)));

        foreach (var v in PhoneQuery.Variants(query).Where(v => v != query))
            Call(() => Add(Os.SearchClients(v, credentials, Resto.Front.Api.Data.Search.SearchType.Equals, Resto.Front.Api.Data.Search.ClientFields.Phone)));

        _staticLog?.Invoke($"Поиск гостей: в базе кассы {found.Count}, в чёрном списке {found.Values.Count(c => c.InBlacklist)}");

        // Поиск ничего не дал — добираем гостя прямым запросом по номеру телефона.
        if (found.Values.All(c => c.InBlacklist) && query.Trim().Length >= 4)
        {
            // Reached when every match is blacklisted (All is true on an empty set) and the
            // trimmed query has at least four characters.
            var digits = query.Trim();
            // The direct phone lookup runs only when nothing at all was found; variants shorter
            // than ten characters are skipped, and each lookup's failure is only logged.
            if (found.Count == 0)
                foreach (var v in PhoneQuery.Variants(digits).Where(v => v.Length >= 10))
                    TryRemote(() => Os.TryGetClientByPhone(v, credentials), "телефону", Add);
        }

        return found.Values.Where(c => !c.InBlacklist).Select(MapCustomer).ToList();
    }

    /// <summary>
    /// The phone is used as given except that an eleven-character value starting with 8 gets 7
    /// instead, then "+" is prefixed: "81234567890" becomes "+71234567890". The id is made here so
    /// the client can be read back after submit.
    /// </summary>
    public Customer CreateCustomer(StaffUser waiter, string? name, string? phone, string? cardNumber)
    {
        var credentials = CredentialsOf(waiter);
        var id = Guid.NewGuid();
        var phones = new List<PhoneDto>();

        if (phone is not null)
        {
            // Мобильный 8XXXXXXXXXX превращается в +7..., как в кассе.
            var digits = phone.Length == 11 && phone[0] == '8' ? "7" + phone.Substring(1) : phone;
            phones.Add(new PhoneDto { PhoneValue = "+" + digits, IsMain = true });
        }

        var session = Os.CreateEditSession();
        session.CreateClient(id, name, phones, cardNumber, DateTime.Now);
        Submit(session, credentials);

        var client = Os.GetClientById(id);
        _staticLog?.Invoke($"Новый гость {id}: карта {cardNumber ?? "—"}, iikoBiz {client.IikoBizId}");
        return MapCustomer(client);
    }

    /// <summary>Добор гостя одним запросом: сбой не прерывает поиск, но пишется в журнал.</summary>
    private static void TryRemote(Func<IClient?> find, string by, Action<IEnumerable<IClient>?> add)
    {
        // Logs whether the client was found; a found client is merged through add, and any
        // exception is logged and swallowed so the search goes on.
        try
        {
            var client = find();
            _staticLog?.Invoke($"Поиск гостя по {by}: {(client is null ? "не найден" : $"найден {client.Id} iikoBiz {client.IikoBizId}")}");
            if (client is not null) add(new[] { client });
        }
        catch (Exception ex)
        {
            _staticLog?.Invoke($"Поиск гостя по {by} не удался: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// AddClientToOrder reports failure through its result; ok stays false unless the call returns
    /// true.
    /// </summary>
    public Model.Order AddCustomer(StaffUser waiter, Guid orderId, Guid customerId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var client = Os.GetClientById(customerId);

        var ok = false;
        Call(() => ok = Os.AddClientToOrder(order, client, credentials));
        // Касса может не привязать гостя и без исключения — это тоже ошибка.
        if (!ok) throw new WaiterError("customer_not_added", "Касса не привязала гостя к заказу", 400);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Same pattern as AddCustomer: a false result from iiko becomes customer_not_removed.
    /// </summary>
    public Model.Order RemoveCustomer(StaffUser waiter, Guid orderId, Guid customerId)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);
        var client = Os.GetClientById(customerId);

        var ok = false;
        Call(() => ok = Os.RemoveOrderClient(order, client, credentials));
        if (!ok) throw new WaiterError("customer_not_removed", "Касса не отвязала гостя от заказа", 400);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>
    /// Name joins non-blank first name and surname, or a fixed placeholder when both are blank;
    /// phone prefers the main entry, else the first; a blank card number becomes null.
    /// </summary>
    private static Customer MapCustomer(IClient c) => new()
    {
        Id = c.Id,
        Name = string.Join(" ", new[] { c.Name, c.Surname }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim() is { Length: > 0 } n ? n : "Без имени",
        Phone = (c.Phones?.FirstOrDefault(p => p.IsMain) ?? c.Phones?.FirstOrDefault())?.Value,
        CardNumber = string.IsNullOrWhiteSpace(c.CardNumber) ? null : c.CardNumber
    };

    /// <summary>
    /// A delivery without an address is a pickup; statuses without a case become "new". The
    /// expected time is passed as local wall time with Unspecified kind, not converted to UTC as
    /// order times are.
    /// </summary>
    private static Model.DeliveryInfo MapDelivery(IDeliveryOrder d) => new()
    {
        IsPickup = d.Address is null,
        Status = d.DeliveryStatus switch
        {
            DeliveryStatus.Unconfirmed => "unconfirmed",
            DeliveryStatus.WaitingDelivery => "waiting",
            DeliveryStatus.OnWay => "onWay",
            DeliveryStatus.Delivered => "delivered",
            DeliveryStatus.Closed => "closed",
            DeliveryStatus.Cancelled => "cancelled",
            _ => "new"
        },
        ClientName = string.IsNullOrWhiteSpace(d.ClientName) ? d.Client?.Name : d.ClientName,
        Phone = d.Phone,
        Address = d.Address is null ? null : FormatAddress(d.Address),
        ExpectedTime = DateTime.SpecifyKind(d.ExpectedDeliverTime, DateTimeKind.Unspecified),
        Comment = string.IsNullOrWhiteSpace(d.Comment) ? null : d.Comment,
        CourierName = d.Courier?.Name
    };

    /// <summary>
    /// Joins the non-blank parts with commas; building is attached to the house, so street
    /// "Lenina", house 5, building 2, flat 10 gives "Lenina, д. 5 к. 2, кв. 10".
    /// </summary>
    private static string? FormatAddress(IAddress a)
    {
        var parts = new[]
        {
            a.Street?.Name ?? a.Line1,
            string.IsNullOrWhiteSpace(a.House) ? null : $"д. {a.House}" + (string.IsNullOrWhiteSpace(a.Building) ? "" : $" к. {a.Building}"),
            string.IsNullOrWhiteSpace(a.Flat) ? null : $"кв. {a.Flat}",
            string.IsNullOrWhiteSpace(a.Entrance) ? null : $"подъезд {a.Entrance}",
            string.IsNullOrWhiteSpace(a.Floor) ? null : $"этаж {a.Floor}",
            a.AdditionalInfo
        };
        return string.Join(", ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    // Курьерская доставка и самовывоз различаются по типу обслуживания у типа заказа.
    public DeliveryList GetDeliveries(StaffUser me)
    {
        // A failure of IsDeliveryActive is logged and treated as delivery off, which returns an
        // empty DeliveryList.
        var enabled = false;
        try { enabled = Os.IsDeliveryActive(); }
        catch (Exception ex) { _log("Доставка: " + ex.Message); }
        if (!enabled) return new DeliveryList();

        var settings = Os.GetHostDeliverySettings();
        var orderTypes = Os.GetOrderTypes().Where(t => t.IsActive).ToList();

        // Keeps deliveries not yet delivered, closed or cancelled whose order is New or Bill,
        // soonest expected time first; IsMine holds when the user is the waiter or the delivery
        // operator.
        var orders = Os.GetDeliveryOrders(false)
            .Where(d => !DoneStatuses.Contains(d.DeliveryStatus)
                        && d.Status is OrderStatus.New or OrderStatus.Bill)
            .OrderBy(d => d.ExpectedDeliverTime)
            .Select(d => new DeliverySummary
            {
                Id = d.Id,
                Number = d.Number,
                Delivery = MapDelivery(d),
                Total = d.ResultSum,
                IsMine = d.Waiter?.Id == me.Id || d.DeliveryOperator?.Id == me.Id,
                ItemsCount = d.Items.OfType<IOrderProductItem>().Count(i => !i.Deleted),
                NewItemsCount = d.Items.OfType<IOrderProductItem>().Count(i => !i.Deleted && i.Status == OrderItemStatus.NotPrinted)
            })
            .ToList();

        // Courier delivery needs host settings that allow it and an active order type for
        // delivery; pickup likewise needs settings and an active self-service order type.
        return new DeliveryList
        {
            Enabled = true,
            CourierAllowed = settings.ServiceType != DeliverySettingsServiceType.OnlySelfService
                             && orderTypes.Any(t => t.OrderServiceType == OrderServiceTypes.Delivery),
            PickupAllowed = settings.ServiceType != DeliverySettingsServiceType.OnlyDelivery
                            && orderTypes.Any(t => t.OrderServiceType == OrderServiceTypes.SelfServiceDelivery),
            HasStreets = Os.GetActiveStreets().Count > 0,
            Orders = orders
        };
    }

    /// <summary>
    /// Only active streets, each with its city name when known.
    /// </summary>
    public IReadOnlyList<Street> GetStreets() =>
        Os.GetActiveStreets().Where(x => x.IsActive)
            .Select(x => new Street { Id = x.Id, Name = x.Name, City = x.City?.Name })
            .ToList();

    /// <summary>
    /// Creates a courier or pickup order in one session: the client, an address for courier orders,
    /// a single guest holding all lines, and the comment.
    /// </summary>
    public Model.Order CreateDelivery(StaffUser actor, NewDelivery d)
    {
        var credentials = CredentialsOf(actor);
        var user = Os.GetUserById(actor.Id);
        var serviceType = d.IsPickup ? OrderServiceTypes.SelfServiceDelivery : OrderServiceTypes.Delivery;
        // Among active order types of the needed service type, one marked default for it is
        // preferred; with none at all the call fails before anything is sent.
        var orderType = Os.GetOrderTypes()
                            .Where(t => t.IsActive && t.OrderServiceType == serviceType)
                            .OrderByDescending(t => t.IsDefaultForServiceType)
                            .FirstOrDefault()
                        ?? throw new WaiterError("order_type_missing",
                            d.IsPickup ? "На кассе нет типа заказа для самовывоза" : "На кассе нет типа заказа для доставки", 400);

        // Мобильный 8XXXXXXXXXX превращается в +7..., как в кассе.
        var digits = new string((d.Phone ?? "").Where(char.IsDigit).ToArray());
        // Non-digits are dropped first: "8 (123) 456-78-90" becomes "81234567890", then
        // "71234567890"; a missing phone leaves just "+".
        if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits.Substring(1);
        var phone = "+" + digits;

        var session = Os.CreateEditSession();
        IClientStub client;
        if (d.CustomerId is { } customerId)
            client = Os.GetClientById(customerId);
        else
            client = session.CreateClient(Guid.NewGuid(), d.CustomerName.Trim(),
                new List<PhoneDto> { new PhoneDto { PhoneValue = phone, IsMain = true } }, null, DateTime.Now);

        // Pickups send no address; a courier order uses the street id when given, otherwise the
        // free address line.
        AddressDto? address = null;
        if (!d.IsPickup)
        {
            address = new AddressDto
            {
                House = d.House?.Trim(),
                Flat = d.Flat?.Trim(),
                Entrance = d.Entrance?.Trim(),
                Floor = d.Floor?.Trim()
            };
            if (d.StreetId is { } streetId)
                address.StreetId = streetId;
            else
                address.Line1 = d.AddressLine?.Trim();
        }

        var settings = Os.GetHostDeliverySettings();
        var duration = d.IsPickup ? settings.DefaultSelfServiceDeliveryDuration : settings.DefaultDeliveryDuration;
        // Without a requested time the order is expected now plus the host's default duration for
        // the service type.
        var expected = d.ExpectedTime ?? DateTime.Now.Add(duration);

        // The same normalized phone goes on the order as on a newly created client.
        var stub = session.CreateDeliveryOrder(null, DateTime.Now, phone, address, expected, orderType, client, user, null, false);
        var guest = session.AddOrderGuest("Гость 1", stub);
        AddLines(session, stub, d.Items ?? Array.Empty<NewOrderItem>(), _ => guest);
        if (!string.IsNullOrWhiteSpace(d.Comment))
            session.ChangeDeliveryComment(d.Comment.Trim(), stub);

        var submitted = Submit(session, credentials);
        return Map(Os.GetOrderById(submitted.Get(stub).Id));
    }

    /// <summary>
    /// Expected reserves, plus started ones whose order is still New or Bill.
    /// </summary>
    public IReadOnlyList<Model.Reserve> GetReserves() =>
        Os.GetReserves()
            .Where(r => r.Status == ReserveStatus.Expected
                        || (r.Status == ReserveStatus.OrderCreated && r.Order is { Status: OrderStatus.New or OrderStatus.Bill }))
            .Select(MapReserve)
            .ToList();

    /// <summary>
    /// Duration is rounded to whole minutes, so 90.4 minutes gives 90; the start time keeps local
    /// wall time with Unspecified kind.
    /// </summary>
    private static Model.Reserve MapReserve(IReserve r) => new()
    {
        Id = r.Id,
        IsBanquet = r.IsBanquet,
        Status = r.Status switch
        {
            ReserveStatus.OrderCreated => Model.ReserveStatus.Started,
            ReserveStatus.Closed => Model.ReserveStatus.Closed,
            _ => Model.ReserveStatus.New
        },
        Start = DateTime.SpecifyKind(r.EstimatedStartTime, DateTimeKind.Unspecified),
        DurationMinutes = (int)Math.Round(r.Duration.TotalMinutes),
        GuestsCount = r.GuestsCount,
        TableIds = r.Tables.Select(t => t.Id).ToList(),
        Customer = r.Client is null ? null : MapCustomer(r.Client),
        Comment = string.IsNullOrWhiteSpace(r.Comment) ? null : r.Comment,
        OrderId = r.Order?.Id
    };

    /// <summary>
    /// Keeps the order of the given ids; any id not in our sections throws NotFound, and duplicate
    /// ids give duplicate tables.
    /// </summary>
    private IReadOnlyList<ITable> TablesById(IReadOnlyList<Guid> ids)
    {
        var all = Sections().SelectMany(s => s.Tables).ToList();
        return ids.Select(id => all.FirstOrDefault(t => t.Id == id) ?? throw WaiterError.NotFound("Стол")).ToList();
    }

    /// <summary>
    /// Uses an existing client, or creates one in the same session with the phone normalized like
    /// deliveries; a banquet and a plain reserve differ only in the create call.
    /// </summary>
    public Model.Reserve CreateReserve(StaffUser actor, NewReserve r)
    {
        var credentials = CredentialsOf(actor);
        var tables = TablesById(r.TableIds ?? Array.Empty<Guid>());

        var session = Os.CreateEditSession();
        IClientStub customer;
        if (r.CustomerId is { } cid)
        {
            customer = Os.GetClientById(cid);
        }
        else
        {
            // Мобильный 8XXXXXXXXXX превращается в +7..., как в кассе.
            var digits = new string((r.Phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits.Substring(1);
            var phones = new List<PhoneDto> { new PhoneDto { PhoneValue = "+" + digits, IsMain = true } };
            customer = session.CreateClient(Guid.NewGuid(), r.CustomerName ?? "", phones, null, DateTime.Now);
        }

        var stub = r.IsBanquet
            ? session.CreateBanquet(r.Start, "", customer, tables, Guid.NewGuid())
            : session.CreateReserve(r.Start, "", customer, tables, Guid.NewGuid());
        // Длительность создаётся по умолчанию — выставляем явно.
        session.ChangeReserveDuration(TimeSpan.FromMinutes(r.DurationMinutes), stub);
        session.ChangeReserveGuestsCount(r.GuestsCount, stub);
        if (!string.IsNullOrEmpty(r.Comment)) session.ChangeReserveComment(r.Comment, stub);

        var submitted = Submit(session, credentials);
        return MapReserve(Os.GetReserveById(submitted.Get(stub).Id));
    }

    /// <summary>Изменение брони — только поля, присланные приложением: время, длительность, гости, столы, примечание.</summary>
    public Model.Reserve ChangeReserve(StaffUser actor, Guid reserveId, ReserveChange c)
    {
        // Every change goes into one session and one submit, so either all given fields change or
        // none.
        var credentials = CredentialsOf(actor);
        var reserve = Os.GetReserveById(reserveId);

        var session = Os.CreateEditSession();
        if (c.Start is not null) session.ChangeReserveEstimatedStartTime(c.Start.Value, reserve);
        if (c.DurationMinutes is not null) session.ChangeReserveDuration(TimeSpan.FromMinutes(c.DurationMinutes.Value), reserve);
        if (c.GuestsCount is not null) session.ChangeReserveGuestsCount(c.GuestsCount.Value, reserve);
        if (c.TableIds is not null) session.ChangeReserveTables(TablesById(c.TableIds), reserve);
        if (c.Comment is not null) session.ChangeReserveComment(c.Comment, reserve);
        Submit(session, credentials);
        return MapReserve(Os.GetReserveById(reserveId));
    }

    /// <summary>
    /// App reasons without an explicit case are sent as NoResponse.
    /// </summary>
    public void CancelReserve(StaffUser actor, Guid reserveId, ReserveCancelReason reason)
    {
        var credentials = CredentialsOf(actor);
        var reserve = Os.GetReserveById(reserveId);
        var iikoReason = reason switch
        {
            ReserveCancelReason.DidNotCome => Resto.Front.Api.Data.Brd.ReserveCancelReason.DidNotCome,
            ReserveCancelReason.ClientRefused => Resto.Front.Api.Data.Brd.ReserveCancelReason.ClientRefused,
            _ => Resto.Front.Api.Data.Brd.ReserveCancelReason.NoResponse
        };
        Call(() => Os.CancelReserve(reserve, iikoReason, credentials));
    }

    /// <summary>
    /// A plain reserve is activated into an order directly; a banquet first needs an order of its
    /// own and is then started. Both paths end by making sure the order has this waiter and the
    /// reserve's client.
    /// </summary>
    public Model.Order OpenReserve(StaffUser waiter, Guid reserveId)
    {
        var credentials = CredentialsOf(waiter);

        var reserve = Os.GetReserveById(reserveId);
        var w = Os.GetUserById(waiter.Id);

        if (!reserve.IsBanquet)
        {
            // Обычная бронь активируется в заказ с гостями по числу гостей брони (не больше 20).
            var session = Os.CreateEditSession();
            var stub = session.ActivateReserve(reserve);
            // Guests are clamped to 1..20 while the estimate keeps the real count: 0 gives one
            // guest and an estimate of 1, 35 gives twenty guests and an estimate of 35.
            var guests = Math.Max(1, Math.Min(reserve.GuestsCount, 20));
            for (var i = 1; i <= guests; i++)
                session.AddOrderGuest($"Гость {i}", stub);
            session.ChangeEstimatedOrderGuestsCount(Math.Max(1, reserve.GuestsCount), stub);
            session.ChangeOrderWaiter(stub, w);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch splits the time into the iiko submit, the waiter and client fix-up,
            // and reading the order, for the journal line.
            var openedOrderId = Submit(session, credentials).Get(stub).Id;
            var fromIiko = sw.ElapsedMilliseconds;
            EnsureWaiterAndClient(openedOrderId, w, reserve, credentials);
            var afterFix = sw.ElapsedMilliseconds;
            var order = Map(Os.GetOrderById(openedOrderId));
            _log($"Бронь открыта: касса {fromIiko} мс, гость и официант {afterFix - fromIiko} мс, чтение {sw.ElapsedMilliseconds - afterFix} мс");
            return order;
        }

        // Банкету нужен заказ под бронь: сначала он создаётся (или находится уже созданный), затем банкет запускается.
        var orderId = EnsureBanquetOrder(reserve, w, credentials);
        var start = Os.CreateEditSession();
        // The reserve is read again because EnsureBanquetOrder may have just bound it to a new
        // order.
        start.StartBanquet(Os.GetReserveById(reserveId), w);
        Submit(start, credentials);
        EnsureWaiterAndClient(orderId, w, reserve, credentials);
        return Map(Os.GetOrderById(orderId));
    }

    /// <summary>Заказ под бронь: уже созданный открытый заказ брони или новый.</summary>
    public Model.Order GetOrCreateReserveOrder(StaffUser waiter, Guid reserveId)
    {
        // Returns the reserve's open order or creates one, without starting the banquet.
        var credentials = CredentialsOf(waiter);
        var reserve = Os.GetReserveById(reserveId);
        var w = Os.GetUserById(waiter.Id);
        return Map(Os.GetOrderById(EnsureBanquetOrder(reserve, w, credentials)));
    }

    /// <summary>Открытый заказ брони, если он есть; иначе новый на столах брони, с гостями и привязанной бронью.</summary>
    private Guid EnsureBanquetOrder(IReserve reserve, IUser waiter, ICredentials credentials)
    {
        // An order in New or Bill status is reused, so calling this twice does not create a second
        // order.
        if (reserve.Order is { Status: OrderStatus.New or OrderStatus.Bill })
            return reserve.Order.Id;

        var session = Os.CreateEditSession();
        // The new order sits on the reserve's tables; the guest estimate below takes the reserve's
        // count unclamped, while guest entries are clamped to 1..20.
        var stub = session.CreateOrder(reserve.Tables, false, false, waiter);
        var guests = Math.Max(1, Math.Min(reserve.GuestsCount, 20));
        for (var i = 1; i <= guests; i++)
            session.AddOrderGuest($"Гость {i}", stub);
        session.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, stub);

        // Бронь привязывается к созданному заказу.
        session.BindReserveToOrder(reserve, stub);
        return Submit(session, credentials).Get(stub).Id;
    }

    /// <summary>После открытия брони: официант заказа — присланный, гость брони — в заказе.</summary>
    private static void EnsureWaiterAndClient(Guid orderId, IUser waiter, IReserve reserve, ICredentials credentials)
    {
        // A failed waiter change is swallowed because the order is already open.
        var order = Os.GetOrderById(orderId);

        // The change is attempted only when the order's waiter differs from the requested one.
        if (order.Waiter?.Id != waiter.Id)
            try
            {
                var session = Os.CreateEditSession();
                session.ChangeOrderWaiter(order, waiter);
                Submit(session, credentials);
            }
            catch (WaiterError) { }

        // Привязка гостя идёт в фоне: заказ уже открыт, ждать её не нужно.
        if (reserve.Client is { } client && !Os.GetOrderById(orderId).CustomerIds.Contains(client.Id))
            _ = Task.Run(() =>
            {
                // Runs on a thread-pool task, so the method returns before the client is attached,
                // and any failure is swallowed.
                try { Os.AddClientToOrder(Os.GetOrderById(orderId), client, credentials); }
                catch (Exception) { }
            });
    }

    /// <summary>Удаление заказа. Заказ доставки не удаляется, а отменяется с первой причиной отмены из настроек кассы.</summary>
    public void DeleteOrder(StaffUser waiter, Guid orderId)
    {
        // A delivery is cancelled with the first configured cause and a fixed comment; with no
        // causes it fails with no_cancel_cause. Other orders are deleted.
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        if (order is IDeliveryOrder delivery)
        {
            var cause = Os.GetDeliveryCancelCauses().FirstOrDefault()
                        ?? throw new WaiterError("no_cancel_cause", "На кассе не настроены причины отмены доставки. Отмените её на кассе", 400);
            Call(() => Os.CancelNewDelivery(delivery, cause, "Отменена в QuaveNix", credentials));
            return;
        }

        Call(() => Os.DeleteOrder(order, credentials));
    }

    public Model.Order SplitOrder(StaffUser waiter, Guid orderId, IReadOnlyList<Guid> itemIds)
    {
        var credentials = CredentialsOf(waiter);
        var order = Os.GetOrderById(orderId);

        var session = Os.CreateEditSession();
        // The new order takes the same tables and waiter and gets one guest, who receives every
        // moved line.
        var stub = session.CreateOrder(order.Tables, null, false, order.Waiter);
        var guest = session.AddOrderGuest("Гость 1", stub);

        // Выбранные позиции переносятся по одной в новый заказ, к его первому гостю.
        foreach (var id in itemIds)
        {
            // First throws when an id is not in the order; all moves are submitted together.
            var item = order.Items.First(i => i.Id == id);
            session.MoveOrderItemToAnotherOrder(item, order, guest, stub);
        }

        var submitted = Submit(session, credentials);
        return Map(Os.GetOrderById(submitted.Get(stub).Id));
    }

    /// <summary>Оплата через кассу: отмену и отказ кассы переводит в понятные официанту ошибки.</summary>
    private static void CallPayment(Action action)
    {
        // Call lets the two payment-action exceptions pass unchanged, so they are translated here:
        // a cancel becomes payment_cancelled, a failure becomes payment_failed with a text chosen
        // by its reason.
        try
        {
            Call(action);
        }
        catch (PaymentActionCancelledException)
        {
            throw WaiterError.Conflict("payment_cancelled", "Оплату отменили на кассе");
        }
        catch (PaymentActionFailedException ex)
        {
            _staticLog?.Invoke($"Касса не провела оплату ({ex.Reason}): {ex.Message} {ex.Details}");
            // Reasons without a case fall back to an explained form of the details, or of the
            // message when details are empty.
            var text = ex.Reason switch
            {
                PaymentActionFailedExceptionReason.EmployeeHasNoOpenCashShift => "Личная смена не открыта. Откройте её на кассе",
                PaymentActionFailedExceptionReason.EmployeeCannotProcessPayments => "Нет прав принимать оплату",
                PaymentActionFailedExceptionReason.EmployeeCannotCompleteGuestOrders => "Нет прав рассчитывать гостей",
                PaymentActionFailedExceptionReason.EmployeeCannotCompleteAnyOrders => "Нет прав рассчитывать чужие заказы",
                PaymentActionFailedExceptionReason.PaymentSystemsAreNotCombinable => "Эти способы оплаты нельзя сочетать",
                PaymentActionFailedExceptionReason.NotEnoughCashForChange => "В кассе не хватает наличных для сдачи",
                PaymentActionFailedExceptionReason.CashierShiftNotOpened => "Кассовая смена не открыта",
                PaymentActionFailedExceptionReason.PaymentSystemsAreNotVirtuallyCombined => "Заказ нужно разделить по точкам продаж. Рассчитайте его на кассе",
                PaymentActionFailedExceptionReason.PrecheckNotExisting => "Сначала напечатайте пречек",
                PaymentActionFailedExceptionReason.OrderIsEditing => "Заказ сейчас открыт на кассе. Попробуйте через минуту",
                _ => "Касса не провела оплату. " + PosText.Explain(string.IsNullOrEmpty(ex.Details) ? ex.Message : ex.Details)
            };
            throw new WaiterError("payment_failed", text, 409);
        }
    }

    /// <summary>
    /// Submits the session with the given credentials through Call and returns the submitted
    /// entities used to resolve stubs.
    /// </summary>
    private static ISubmittedEntities Submit(IEditSession session, ICredentials credentials)
    {
        ISubmittedEntities? result = null;
        Call(() => result = Os.SubmitChanges(session, credentials));
        // Any exception leaves through Call, so reaching this line means the lambda ran and result
        // was assigned.
        return result!;
    }

    /// <summary>
    /// Maps iiko exceptions to WaiterError in catch order: permissions, concurrent edit, lock,
    /// inactive product, reserve-related usage refusals, constraint violations, then any other
    /// exception from a "Resto." namespace. WaiterError, payment-action exceptions, other
    /// EntityUsingException and non-iiko exceptions pass through unchanged.
    /// </summary>
    private static void Call(Action action)
    {
        try
        {
            action();
        }
        catch (PermissionDeniedException ex)
        {
            // The exception type is logged because several permission exceptions land here.
            _staticLog?.Invoke($"Касса просит права ({ex.GetType().Name}): {ex.Message}");
            throw new WaiterError("permission_required", "Нужно подтверждение менеджера. Введите PIN менеджера", 403);
        }
        catch (EntityModifiedException)
        {
            throw WaiterError.Conflict("order_changed", "Заказ изменили на кассе. Проверьте и повторите");
        }
        catch (EntityAlreadyInUseException)
        {
            // Заказ держит другой экран в редакторе — повторить чуть позже поможет.
            throw WaiterError.Conflict("order_locked", "Заказ сейчас открыт на кассе. Попробуйте через минуту");
        }
        catch (CannotAddInactiveProductException)
        {
            // Меню на телефоне устарело: блюдо только что сняли с продажи.
            throw new WaiterError("product_inactive", "Блюдо снято с продажи. Обновите меню", 409);
        }
        catch (EntityUsingException ex) when (ex.Message.IndexOf("reserve", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Отказ, связанный с бронью: текст кассы передаётся официанту.
            _staticLog?.Invoke($"Касса отказала ({ex.GetType().Name}): {ex.Message}");
            throw new WaiterError("pos_rejected", PosText.Explain(ex.Message), 409);
        }
        catch (ConstraintViolationException ex)
        {
            _staticLog?.Invoke($"Касса отказала ({ex.GetType().Name}): {ex.Message}");
            throw new WaiterError("pos_rejected", PosText.Explain(ex.Message), 409);
        }
        catch (Exception ex) when (ex is not WaiterError and not PaymentActionCancelledException and not PaymentActionFailedException and not EntityUsingException && (ex.GetType().Namespace ?? "").StartsWith("Resto.", StringComparison.Ordinal))
        {
            // The WaiterError exclusion in the filter lets errors already converted by a nested
            // Call or Submit pass through unchanged.
            _staticLog?.Invoke($"Касса отказала ({ex.GetType().Name}): {ex.Message}");
            throw new WaiterError("pos_rejected", PosText.Explain(ex.Message), 409);
        }
    }

    /// <summary>
    /// One entry per user id; a later PIN login of the same user replaces the earlier credentials.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ICredentials> _credentials = new();
    /// <summary>
    /// Device id to its license slot; emptied by ReleaseDeviceSlot and Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IDisposable> _slots = new();
    /// <summary>
    /// Guards _menu and _menuBuiltAt together so a reader never sees a menu paired with another
    /// build's timestamp.
    /// </summary>
    private readonly object _menuLock = new();
    private readonly ConcurrentDictionary<Guid, bool> _notForOrders = new();   // Типы оплаты, которыми касса отказалась оплачивать заказ.
    /// <summary>
    /// Read on every GetMenu, so a new value applies from the next call.
    /// </summary>
    public TimeSpan MenuCacheTime { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Values may be null, which records an id that has no usable image.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MenuImage?> _images = new();

    /// <summary>
    /// Keys are copied to a list first, then each slot is released and disposed.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _slots.Keys.ToList())
            ReleaseDeviceSlot(id);
    }
}
