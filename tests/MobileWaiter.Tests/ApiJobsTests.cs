/*
 * End-to-end tests drive the waiter phone's HTTP API through a fresh Stand per test, sending JSON
 * over a Phone client and checking either the JSON returned through Ok or the error code returned
 * through Error. Each test opens its own Stand in a using block, so the data one test changes
 * never reaches another. Most tests sign in with pin 1111 to get a Phone with a working session.
 * The constants and helpers at the top let the tests address preset halls, tables, products,
 * orders and reserves by id and pick lines out of returned orders by name.
 */
using System.Net.Http;
using System.Text.Json;
using MobileWaiter.Api;
using Xunit;

namespace MobileWaiter.Tests;

/// <summary>The phone's API jobs over the stand-in till, each from a phone past the licence check.</summary>
public class ApiJobsTests
{
    /// <summary>
    /// Ids of records the Stand holds from its start, kept as strings because they travel in JSON
    /// bodies and URL paths exactly as written here.
    /// </summary>
    internal const string Hall1 = "10000000-0000-0000-0000-000000000001";
    internal const string Table1 = "11000000-0000-0000-0000-000000000001", Table4 = "11000000-0000-0000-0000-000000000004",
        Table5 = "11000000-0000-0000-0000-000000000005", Table6 = "11000000-0000-0000-0000-000000000006", Table10 = "11000000-0000-0000-0000-000000000010";
    internal const string Pizza = "21000000-0000-0000-0000-000000000001", Pizza30 = "22000000-0000-0000-0000-000000000001",
        Borsch = "21000000-0000-0000-0000-000000000002", OpenPrice = "21000000-0000-0000-0000-000000000004", Cheesecake = "21000000-0000-0000-0000-000000000005",
        Tea = "21000000-0000-0000-0000-000000000007", Beer = "21000000-0000-0000-0000-000000000008", Lemonade = "21000000-0000-0000-0000-000000000009",
        Cheese = "21000000-0000-0000-0000-000000000101", Garlic = "21000000-0000-0000-0000-000000000102", Sauces = "20000000-0000-0000-0000-000000000006";
    internal const string Order101 = "80000000-0000-0000-0000-000000000001", Order102 = "80000000-0000-0000-0000-000000000002",
        Order103 = "80000000-0000-0000-0000-000000000003", Closed95 = "80000000-0000-0000-0000-000000000011";
    internal const string Boris = "30000000-0000-0000-0000-000000000002", Cash = "40000000-0000-0000-0000-000000000001",
        Card = "40000000-0000-0000-0000-000000000002", Qr = "40000000-0000-0000-0000-000000000003", Partner = "40000000-0000-0000-0000-000000000004";
    internal const string Discount10 = "41000000-0000-0000-0000-000000000001", Banquet = "42000000-0000-0000-0000-000000000001",
        WaiterMistake = "43000000-0000-0000-0000-000000000001", Spoilt = "43000000-0000-0000-0000-000000000002";
    internal const string Ivan = "50000000-0000-0000-0000-000000000001", Reserve5 = "70000000-0000-0000-0000-000000000001",
        BanquetReserve = "70000000-0000-0000-0000-000000000002", Tverskaya = "61000000-0000-0000-0000-000000000001";

    /// <summary>
    /// Projects a JSON array to one string property per element, in array order, so the tests can
    /// compare whole ordered lists at once.
    /// </summary>
    internal static string[] Names(JsonElement list, string property = "name") =>
        list.EnumerateArray().Select(e => e.GetProperty(property).GetString()!).ToArray();

    /// <summary>
    /// Returns the first line of the order's items whose name matches, and throws if none does, so
    /// a missing line fails the test at the lookup.
    /// </summary>
    internal static JsonElement Item(JsonElement order, string name) =>
        order.GetProperty("items").EnumerateArray().First(i => i.GetProperty("name").GetString() == name);

    /// <summary>
    /// Reads the id property that every order, line, guest and reserve in these responses carries.
    /// </summary>
    internal static string Id(JsonElement e) => e.GetProperty("id").GetString()!;

    /// <summary>A new order on the table with the given lines, sent to the kitchen when asked.</summary>
    internal static JsonElement NewOrder(Phone phone, string table, bool send, params object[] items)
    {
        // Two calls are needed because lines are added to an order that already exists; the new
        // order always gets guestsCount 2, which is why the tests later see two guests.
        var order = phone.Post("api/v1/orders", new { tableId = table, guestsCount = 2 }).Ok;
        // The anonymous object serialises as { items, send }, so the caller's params array becomes
        // the items list and send decides whether the lines go to the kitchen in the same call.
        return phone.Post($"api/v1/orders/{Id(order)}/items", new { items, send }).Ok;
    }

    /// <summary>
    /// A property rather than a field, so each use builds a new anonymous object: a 30 cm pizza
    /// with the garlic modifier from the sauces group.
    /// </summary>
    internal static object PizzaWithSauce => new { productId = Pizza, sizeId = Pizza30, modifiers = new[] { new { productId = Garlic, groupId = Sauces } } };

    [Fact]
    public void Pairing_page_shows_code_qr_phones_and_sessions_locally_and_a_notice_remotely()
    {
        using var stand = new Stand();
        stand.SignIn("1111");
        // The pairing page is fetched with no device and no session, and its HTML is decoded
        // before the search so escaped characters cannot hide the code or names.
        var page = stand.Anonymous().Get("/");
        Assert.Equal("text/html", page.ContentType);
        var html = System.Net.WebUtility.HtmlDecode(page.Text);
        // The page must carry the current pairing code, and an svg element; the device name and
        // the waiter's name are checked next.
        Assert.Contains(stand.Service.Devices.GetPairingCode(), html);
        Assert.Contains("<svg", html);
        Assert.Contains("Тестовый телефон", html);
        Assert.Contains("Анна", html);

        var lan = NetworkInfo.GuessLanAddress();
        // When only the loopback address is found, a second request would also arrive from the
        // till itself, so the remote half of the test is skipped.
        if (lan == "127.0.0.1") return;
        using var remote = new HttpClient();
        // The LAN address makes the request count as remote, and the page must then give the
        // notice text and no svg.
        var text = remote.GetStringAsync($"http://{lan}:{stand.Port}/").GetAwaiter().GetResult();
        Assert.Contains("открывается только на самой кассе", text);
        Assert.DoesNotContain("<svg", text);
    }

    [Fact]
    public void Info_and_halls_with_tables_orders_and_reserves()
    {
        using var stand = new Stand();
        var info = stand.Anonymous().Get("api/v1/info").Ok;
        // Comparing tuples checks the terminal name and apiVersion 1 in a single assertion.
        Assert.Equal(("Касса 1 — зал", 1), (info.GetProperty("terminal").GetString(), info.GetProperty("apiVersion").GetInt32()));

        var halls = stand.SignIn("1111").Get("api/v1/halls").Ok;
        Assert.Equal(new[] { "Основной зал", "Веранда" }, Names(halls));
        // Tables are keyed by their number, so ToDictionary throws if the hall holds two tables
        // with the same number.
        var tables = halls[0].GetProperty("tables").EnumerateArray().ToDictionary(t => t.GetProperty("table").GetProperty("number").GetInt32());
        Assert.Equal("mine", tables[1].GetProperty("state").GetString());
        Assert.Equal("busy", tables[2].GetProperty("state").GetString());
        Assert.Equal("reserved", tables[5].GetProperty("state").GetString());
        Assert.Equal("free", tables[4].GetProperty("state").GetString());
        // Only Борщ is listed as ready in table 1's first order, the same line that
        // Orders_mine_all_and_one sees with kitchen state ready.
        Assert.Equal(new[] { "Борщ" }, tables[1].GetProperty("orders")[0].GetProperty("readyItems").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        Assert.Equal(2, halls[1].GetProperty("tables").GetArrayLength());
    }

    [Fact]
    public void Pairing_a_phone_checks_the_code_then_the_licence_slot_which_the_stand_in_refuses()
    {
        using var stand = new Stand();
        var phone = stand.Anonymous();
        // A code that does not match the current pairing code is refused before the licence is
        // looked at.
        Assert.Equal("pairing_code_invalid", phone.Post("api/v1/devices/pair", new { code = "000 000", deviceName = "X" }).Error);

        // With the right code the request goes on to the licence check, which answers 403
        // no_license, and no device is stored.
        var refused = phone.Post("api/v1/devices/pair", new { code = stand.Service.Devices.GetPairingCode(), deviceName = "X" });
        Assert.Equal((403, "no_license"), (refused.Status, refused.Error));
        Assert.Empty(stand.Service.Devices.Devices);
    }

    [Fact]
    public void Pin_login_refuses_a_wrong_pin_a_closed_shift_and_then_the_licence_while_me_and_logout_work_in_a_session()
    {
        using var stand = new Stand();
        // The device is paired through the service directly, since the pair route itself is
        // refused for lack of a licence.
        var device = stand.Service.Devices.Pair(stand.Service.Devices.GetPairingCode(), "Телефон");
        var unsigned = new Phone(stand.Port, null, device.Key);
        // The three pins are refused in turn for three different reasons: 0000 matches no one,
        // 3333 belongs to someone whose shift is closed, and 1111 passes the pin but fails the
        // licence.
        Assert.Equal("pin_invalid", unsigned.Post("api/v1/auth/pin", new { pin = "0000" }).Error);
        Assert.Equal("shift_closed", unsigned.Post("api/v1/auth/pin", new { pin = "3333" }).Error);
        Assert.Equal("no_license", unsigned.Post("api/v1/auth/pin", new { pin = "1111" }).Error);
        // The licence refusal is also written to the Stand's log.
        Assert.Contains(stand.Log, l => l.StartsWith("Нет свободного лицензионного слота"));
        Assert.Equal("unauthorized", unsigned.Get("api/v1/me").Error);

        // SignIn gives a Phone that has a session, which the pin route above never yielded.
        var phone = stand.SignIn("1111");
        var me = phone.Get("api/v1/me").Ok;
        Assert.Equal("Анна", me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("features").GetProperty("payment").GetBoolean());
        Assert.Equal("ask", me.GetProperty("features").GetProperty("marks").GetString());
        // After logout the same Phone's session no longer works, and me answers 401.
        phone.Post("api/v1/auth/logout").Ok.GetProperty("ok");
        Assert.Equal(401, phone.Get("api/v1/me").Status);
    }

    [Fact]
    public void Change_feed_answers_at_once_from_the_start_and_wakes_a_waiting_phone_on_a_write()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // since=0 answers at once with the current sequence number, which becomes the starting
        // point for the wait below.
        var seq = phone.Get("api/v1/changes?since=0").Ok.GetProperty("seq").GetInt64();

        // The request runs on its own task because it is expected to block until something
        // changes.
        var waiting = Task.Run(() => phone.Get("api/v1/changes?since=" + seq));
        // The 300 ms pause shows that the request does not return while nothing has changed.
        Thread.Sleep(300);
        Assert.False(waiting.IsCompleted);
        // A second waiter, signed in with pin 2222, changes another order's comment, and that
        // write must wake the first phone's request.
        stand.SignIn("2222").Post($"api/v1/orders/{Order102}/comment", new { comment = "Без лука" }).Ok.GetProperty("id");
        Assert.True(waiting.Wait(TimeSpan.FromSeconds(5)));
        // One write moves the sequence forward by exactly one.
        Assert.Equal(seq + 1, waiting.Result.Ok.GetProperty("seq").GetInt64());
    }

    [Fact]
    public void Menu_by_hall_stop_list_and_images()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        var menu = phone.Get("api/v1/menu").Ok;
        // The menu with no order given contains the veranda lemonade but not the two products
        // checked next.
        var products = Names(menu.GetProperty("products"));
        Assert.Contains("Лимонад веранды", products);
        Assert.DoesNotContain("Морс", products);
        Assert.DoesNotContain("Двойной сыр", products);
        var pizza = menu.GetProperty("products").EnumerateArray().First(p => Id(p) == Pizza);
        Assert.Equal(new[] { "30 см", "40 см" }, Names(pizza.GetProperty("sizes")));
        Assert.Equal(new[] { "Добавки", "Соусы" }, Names(pizza.GetProperty("modifierGroups")));
        Assert.True(pizza.GetProperty("hasImage").GetBoolean());
        Assert.True(menu.GetProperty("products").EnumerateArray().First(p => Id(p) == Beer).GetProperty("marked").GetBoolean());

        // Asking with an order in the main hall leaves out the veranda-only product.
        var hallMenu = phone.Get("api/v1/menu?orderId=" + Order101).Ok;
        Assert.DoesNotContain("Лимонад веранды", Names(hallMenu.GetProperty("products")));
        // The two menus carry different version strings.
        Assert.NotEqual(menu.GetProperty("version").GetString(), hallMenu.GetProperty("version").GetString());

        // The stop list holds three entries.
        Assert.Equal(3, phone.Get("api/v1/stoplist").Ok.GetArrayLength());
        var image = phone.Get("api/v1/menu/images/" + Pizza);
        Assert.Equal((200, "image/jpeg"), (image.Status, image.ContentType));
        // FF D8 is the JPEG start-of-image marker, so the bytes served match the declared
        // image/jpeg type.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Body.Take(2));
        // A product with no image gives 404 rather than an empty body.
        Assert.Equal(404, phone.Get("api/v1/menu/images/" + Borsch).Status);
    }

    [Fact]
    public void Orders_mine_all_and_one()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // By default only Anna's own orders come back, 103 before 101; mine=false widens the list
        // to all three open orders.
        Assert.Equal(new[] { 103, 101 }, phone.Get("api/v1/orders").Ok.EnumerateArray().Select(o => o.GetProperty("number").GetInt32()));
        Assert.Equal(3, phone.Get("api/v1/orders?mine=false").Ok.GetArrayLength());
        var order = phone.Get("api/v1/orders/" + Order101).Ok;
        // The assertion pairs the line's order status, sent, with its separate kitchen state,
        // ready.
        Assert.Equal(850m, order.GetProperty("total").GetDecimal());
        Assert.Equal(("sent", "ready"), (Item(order, "Борщ").GetProperty("status").GetString(), Item(order, "Борщ").GetProperty("kitchen").GetString()));
        // A random id matches no order and gives 404.
        Assert.Equal(404, phone.Get("api/v1/orders/" + Guid.NewGuid()).Status);
    }

    [Fact]
    public void Taking_an_order_adds_items_with_modifiers_and_sends_them_all_or_the_chosen_ones()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // The lines are two pizzas with garlic sauce, the second also with cheese in amount 2, and
        // two teas with a comment, all kept unsent.
        var order = NewOrder(phone, Table4, false, PizzaWithSauce,
            new { productId = Pizza, sizeId = Pizza30, modifiers = new object[] { new { productId = Garlic, groupId = Sauces }, new { productId = Cheese, amount = 2 } } },
            new { productId = Tea, amount = 2, comment = "Без сахара" });
        Assert.Equal(2, order.GetProperty("guests").GetArrayLength());
        // The terms add up to 1820; the last term, 300, is two teas at 150, the price that
        // Deleting_an_order_and_printed_items_with_a_removal_reason_and_a_manager confirms.
        Assert.Equal(590 + 50 + 590 + 50 + 240 + 300, order.GetProperty("total").GetDecimal());
        Assert.All(order.GetProperty("items").EnumerateArray(), i => Assert.Equal("new", i.GetProperty("status").GetString()));

        var tea = Id(Item(order, "Чай чёрный"));
        // Sending with itemIds sends only the lines listed, so the two pizzas stay new while the
        // tea, the third line, becomes sent.
        order = phone.Post($"api/v1/orders/{Id(order)}/send", new { itemIds = new[] { tea } }).Ok;
        Assert.Equal(new[] { "new", "new", "sent" }, order.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("status").GetString()));
        // Sending with no body sends every line still unsent, after which every line's kitchen
        // state is printed.
        order = phone.Post($"api/v1/orders/{Id(order)}/send").Ok;
        Assert.All(order.GetProperty("items").EnumerateArray(), i => Assert.Equal("printed", i.GetProperty("kitchen").GetString()));
        // A third send has no unsent lines left and is refused.
        Assert.Equal("nothing_to_send", phone.Post($"api/v1/orders/{Id(order)}/send").Error);

        // send = true in the add call sends the new Борщ at once, leaving no separate send step.
        order = phone.Post($"api/v1/orders/{Id(order)}/items", new { items = new[] { new { productId = Borsch } }, send = true }).Ok;
        Assert.Equal("sent", Item(order, "Борщ").GetProperty("status").GetString());
    }

    [Fact]
    public void Editing_an_order_items_guests_comment_table_and_waiter()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        var order = NewOrder(phone, Table4, false, new { productId = Borsch }, new { productId = Tea });
        var id = Id(order);
        // Deleting an unsent line returns the whole order, which now holds only Борщ.
        order = phone.Delete($"api/v1/orders/{id}/items/{Id(Item(order, "Чай чёрный"))}").Ok;
        Assert.Equal(new[] { "Борщ" }, Names(order.GetProperty("items")));
        var borsch = Id(Item(order, "Борщ"));
        // The course route returns the whole order, and the line's course reads 3.
        Assert.Equal(3, Item(phone.Post($"api/v1/orders/{id}/items/{borsch}/course", new { course = 3 }).Ok, "Борщ").GetProperty("course").GetInt32());

        // Adding a guest to an order that started with two creates a third named Гость 3.
        order = phone.Post($"api/v1/orders/{id}/guests").Ok;
        var guest3 = Id(order.GetProperty("guests")[2]);
        Assert.Equal("Гость 3", order.GetProperty("guests")[2].GetProperty("name").GetString());
        order = phone.Post($"api/v1/orders/{id}/items/{borsch}/guest", new { guestId = guest3 }).Ok;
        Assert.Equal(guest3, Item(order, "Борщ").GetProperty("guestId").GetString());

        phone.Post($"api/v1/orders/{id}/send").Ok.GetProperty("id");
        // A line can be marked served only after it has been sent, so the send above comes first.
        Assert.Equal("served", Item(phone.Post($"api/v1/orders/{id}/items/{borsch}/serve").Ok, "Борщ").GetProperty("kitchen").GetString());
        // The comment is stored without its leading and trailing spaces.
        Assert.Equal("Аллергия на орехи", phone.Post($"api/v1/orders/{id}/comment", new { comment = " Аллергия на орехи " }).Ok.GetProperty("comment").GetString());
        Assert.Equal(Table10, phone.Post($"api/v1/orders/{id}/table", new { tableId = Table10 }).Ok.GetProperty("tableId").GetString());

        Assert.Equal(new[] { "Анна", "Борис", "Вера, менеджер" }, Names(phone.Get("api/v1/colleagues").Ok));
        // This waiter id is not among the three colleagues on shift, so handing the order over is
        // refused; the handover to Boris then succeeds.
        Assert.Equal("waiter_not_on_shift", phone.Post($"api/v1/orders/{id}/waiter", new { waiterId = "30000000-0000-0000-0000-000000000004" }).Error);
        Assert.Equal("Борис", phone.Post($"api/v1/orders/{id}/waiter", new { waiterId = Boris }).Ok.GetProperty("waiterName").GetString());
    }

    [Fact]
    public void Marking_codes_bind_one_unit_each_and_skipping_is_left_to_the_till()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // Beer in amount 2 comes back as two separate lines, one unit each, so that each unit can
        // carry its own code.
        var order = NewOrder(phone, Table4, true, new { productId = Beer, amount = 2 });
        var lines = order.GetProperty("items").EnumerateArray().Select(Id).ToList();
        Assert.Equal(2, lines.Count);

        const string mark = "0104600439931256" + "21ABCDEF" + "\u001d" + "93dGVz";
        // The code is sent with a "]d2" prefix, and the line's markTail comes back as the segment
        // after the separator.
        var marked = Item(phone.Post($"api/v1/orders/{Id(order)}/items/{lines[0]}/mark", new { code = "]d2" + mark }).Ok, "Пиво светлое 0,5");
        Assert.Equal("93dGVz", marked.GetProperty("markTail").GetString());
        // The same code cannot be bound to a second line, even one in the same order.
        Assert.Equal("mark_duplicate", phone.Post($"api/v1/orders/{Id(order)}/items/{lines[1]}/mark", new { code = "]d2" + mark }).Error);
        Assert.Equal("mark_invalid", phone.Post($"api/v1/orders/{Id(order)}/items/{lines[1]}/mark", new { code = "4600439931256" }).Error);
        // Skipping a mark is refused on the phone.
        Assert.Equal("mark_skip_unsupported", phone.Post($"api/v1/orders/{Id(order)}/items/{lines[1]}/mark-skip").Error);
        // The first line of order 103 is refused with mark_amount even for a fresh code.
        Assert.Equal("mark_amount", phone.Post($"api/v1/orders/{Order103}/items/{Id(phone.Get("api/v1/orders/" + Order103).Ok.GetProperty("items")[0])}/mark", new { code = "]d2" + mark }).Error);
    }

    [Fact]
    public void Split_merge_and_moving_a_guest_between_orders()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        var order = NewOrder(phone, Table4, false, new { productId = Borsch }, new { productId = Tea }, new { productId = Cheesecake });
        // Splitting moves the listed lines into a new order on the same table.
        var split = phone.Post($"api/v1/orders/{Id(order)}/split", new { itemIds = new[] { Id(Item(order, "Чай чёрный")) } }).Ok;
        Assert.Equal(new[] { "Чай чёрный" }, Names(split.GetProperty("items")));
        Assert.Equal(Table4, split.GetProperty("tableId").GetString());

        // The order is fetched again because the split changed it on the server.
        order = phone.Get("api/v1/orders/" + Id(order)).Ok;
        var guest = order.GetProperty("guests")[0];
        // Moving the first guest carries that guest's Борщ and Чизкейк into the split order, where
        // they follow the Чай already there.
        var moved = phone.Post($"api/v1/orders/{Id(order)}/guests/{Id(guest)}/move", new { targetOrderId = Id(split) }).Ok;
        Assert.Equal(new[] { "Чай чёрный", "Борщ", "Чизкейк" }, Names(moved.GetProperty("items")));

        // Merging order 103 into the split order moves its beer in, and order 103 stays readable
        // with status deleted.
        var merged = phone.Post($"api/v1/orders/{Order103}/merge", new { targetOrderId = Id(split) }).Ok;
        Assert.Contains("Пиво светлое 0,5", Names(merged.GetProperty("items")));
        Assert.Equal("deleted", phone.Get("api/v1/orders/" + Order103).Ok.GetProperty("status").GetString());
    }

    [Fact]
    public void Deleting_an_order_and_printed_items_with_a_removal_reason_and_a_manager()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // An order with no sent lines can be deleted outright and drops out of the orders list.
        var fresh = NewOrder(phone, Table4, false, new { productId = Borsch });
        phone.Delete("api/v1/orders/" + Id(fresh)).Ok.GetProperty("ok");
        Assert.DoesNotContain(Id(fresh), phone.Get("api/v1/orders").Ok.EnumerateArray().Select(Id));

        Assert.Equal(new[] { "Ошибка официанта", "Порча" }, Names(phone.Get("api/v1/removal-reasons").Ok));
        var order = NewOrder(phone, Table4, true, new { productId = Borsch }, new { productId = Tea });
        // Once lines have been sent, deleting the whole order is refused.
        Assert.Equal("has_sent_items", phone.Delete("api/v1/orders/" + Id(order)).Error);
        var borsch = new[] { Id(Item(order, "Борщ")) };
        var path = $"api/v1/orders/{Id(order)}/items/delete-printed";
        // Removing a printed line needs a manager's pin.
        Assert.Equal("permission_required", phone.Post(path, new { itemIds = borsch, reasonId = WaiterMistake }).Error);
        // The Spoilt reason also needs a comment, even with the manager's pin 9999.
        Assert.Equal("comment_required", phone.Post(path, new { itemIds = borsch, reasonId = Spoilt, managerPin = "9999" }).Error);
        // With the WaiterMistake reason and the pin, the Борщ is removed, leaving only the tea at
        // 150.
        order = phone.Post(path, new { itemIds = borsch, reasonId = WaiterMistake, managerPin = "9999" }).Ok;
        Assert.Equal(new[] { "Чай чёрный" }, Names(order.GetProperty("items")));
        Assert.Equal(150m, order.GetProperty("total").GetDecimal());
    }

    [Fact]
    public void Discounts_and_price_categories_with_the_managers_pin()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        Assert.Equal(new[] { "Скидка 10%", "Скидка сотрудника 20%" }, Names(phone.Get("api/v1/discount-types").Ok));
        Assert.Equal(new[] { "Банкетная" }, Names(phone.Get("api/v1/price-categories").Ok));

        // Ten percent off order 101's fullSum of 850 takes 85, so the total drops to 765.
        var order = phone.Post($"api/v1/orders/{Order101}/discounts", new { discountTypeId = Discount10 }).Ok;
        Assert.Equal((850m, 765m), (order.GetProperty("fullSum").GetDecimal(), order.GetProperty("total").GetDecimal()));
        Assert.Equal(85m, order.GetProperty("discounts")[0].GetProperty("sum").GetDecimal());
        // The same discount type cannot be added twice.
        Assert.Equal("discount_already_added", phone.Post($"api/v1/orders/{Order101}/discounts", new { discountTypeId = Discount10 }).Error);
        // Removing the discount brings the total back to 850.
        Assert.Equal(850m, phone.Post($"api/v1/orders/{Order101}/discounts/{Discount10}/remove").Ok.GetProperty("total").GetDecimal());

        // Changing the price category needs a manager's pin, and with pin 9999 the category name
        // comes back on the order.
        Assert.Equal("permission_required", phone.Post($"api/v1/orders/{Order101}/price-category", new { priceCategoryId = Banquet }).Error);
        Assert.Equal("Банкетная", phone.Post($"api/v1/orders/{Order101}/price-category", new { priceCategoryId = Banquet, managerPin = "9999" })
            .Ok.GetProperty("priceCategoryName").GetString());
    }

    [Fact]
    public void Bill_is_printed_blocks_new_items_and_is_cancelled_by_a_manager()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // Order 101 starts with an unsent line, so the bill is refused until everything has been
        // sent.
        Assert.Equal("has_unsent_items", phone.Post($"api/v1/orders/{Order101}/bill").Error);
        phone.Post($"api/v1/orders/{Order101}/send").Ok.GetProperty("id");
        Assert.Equal("bill", phone.Post($"api/v1/orders/{Order101}/bill").Ok.GetProperty("status").GetString());
        // Once the bill is printed, adding lines is refused.
        Assert.Equal("order_bill_printed", phone.Post($"api/v1/orders/{Order101}/items", new { items = new[] { new { productId = Tea } } }).Error);
        Assert.Equal("permission_required", phone.Post($"api/v1/orders/{Order101}/bill/cancel").Error);
        // A manager's pin cancels the bill and returns the order to status new, and a second
        // cancel finds no bill left.
        Assert.Equal("new", phone.Post($"api/v1/orders/{Order101}/bill/cancel", new { managerPin = "9999" }).Ok.GetProperty("status").GetString());
        Assert.Equal("no_bill", phone.Post($"api/v1/orders/{Order101}/bill/cancel", new { managerPin = "9999" }).Error);
    }

    [Fact]
    public void Payment_with_cash_and_card_closes_the_order_and_gives_change_from_cash()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        Assert.Equal(new[] { "Наличные", "Банковская карта", "Бонусы партнёра", "Оплата по QR" }, Names(phone.Get("api/v1/payment-types").Ok));
        var order = NewOrder(phone, Table4, true, new { productId = Borsch }, new { productId = Tea });
        phone.Post($"api/v1/orders/{Id(order)}/bill").Ok.GetProperty("id");
        // The order is Борщ 350 plus tea 150, which makes 500. Card 300 plus cash 500 makes 800,
        // so 300 is over, and the test expects it back as change from the cash.
        var paid = phone.Post($"api/v1/orders/{Id(order)}/pay", new { payments = new[] { new { typeId = Card, sum = 300m }, new { typeId = Cash, sum = 500m } } }).Ok;
        Assert.Equal((300m, "closed"), (paid.GetProperty("change").GetDecimal(), paid.GetProperty("order").GetProperty("status").GetString()));
        // Once closed, the order leaves the open orders list, refuses any edit, and shows up in
        // the history and the waiter's stats instead.
        Assert.DoesNotContain(Id(order), phone.Get("api/v1/orders").Ok.EnumerateArray().Select(Id));
        Assert.Equal("order_closed", phone.Post($"api/v1/orders/{Id(order)}/comment", new { comment = "x" }).Error);
        Assert.Contains(Id(order), phone.Get("api/v1/history").Ok.EnumerateArray().Select(Id));
        Assert.Contains(phone.Get("api/v1/me/stats").Ok.GetProperty("topItems").EnumerateArray(), i => i.GetProperty("name").GetString() == "Борщ");
    }

    [Fact]
    public void Guests_are_found_by_any_spelling_of_their_phone_created_and_bound_to_orders()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // The same guest is found by a phone number written with spaces and a hyphen, and by card
        // number 1001.
        Assert.Equal(new[] { "Иван Петров" }, Names(phone.Get("api/v1/customers?query=8%20916%20123-45-67").Ok));
        Assert.Equal(new[] { "Иван Петров" }, Names(phone.Get("api/v1/customers?query=1001").Ok));
        // An unknown number finds no one and still gives an empty list, not an error; a
        // two-character query is refused.
        Assert.Empty(phone.Get("api/v1/customers?query=%2B79990000000").Ok.EnumerateArray());
        Assert.Equal("query_too_short", phone.Get("api/v1/customers?query=89").Error);

        var created = phone.Post("api/v1/customers", new { name = "Ольга", phone = "8 (926) 555-44-33", cardNumber = "2002" }).Ok;
        // The phone number is stored as +79265554433, whatever its written form.
        Assert.Equal(("Ольга", "+79265554433"), (created.GetProperty("name").GetString(), created.GetProperty("phone").GetString()));
        // A card number already in use is refused even when the phone number differs.
        Assert.Equal("card_taken", phone.Post("api/v1/customers", new { name = "Ещё", phone = "89265554434", cardNumber = "2002" }).Error);
        Assert.Equal(new[] { "Ольга" }, Names(phone.Get("api/v1/customers?query=79265554433").Ok));

        // Binding a guest returns the order with that guest listed, and binding the same guest
        // again is refused.
        var order = phone.Post($"api/v1/orders/{Order101}/customers", new { customerId = Id(created) }).Ok;
        Assert.Equal(new[] { "Ольга" }, Names(order.GetProperty("customers")));
        Assert.Equal("customer_already_added", phone.Post($"api/v1/orders/{Order101}/customers", new { customerId = Id(created) }).Error);
        // Unbinding returns the order with an empty customers list.
        Assert.Empty(phone.Delete($"api/v1/orders/{Order101}/customers/{Id(created)}").Ok.GetProperty("customers").EnumerateArray());
    }

    [Fact]
    public void Reserves_are_listed_created_changed_cancelled_opened_and_preordered()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // Both preset reserves are listed in this order.
        Assert.Equal(new[] { Reserve5, BanquetReserve }, phone.Get("api/v1/reserves").Ok.EnumerateArray().Select(Id));
        Assert.Equal("Мария Сидорова", phone.Get("api/v1/reserves/" + Reserve5).Ok.GetProperty("customer").GetProperty("name").GetString());
        var tomorrow = DateTime.Today.AddDays(1);
        // The day after tomorrow has no reserves.
        Assert.Empty(phone.Get("api/v1/reserves?date=" + tomorrow.AddDays(1).ToString("yyyy-MM-dd")).Ok.EnumerateArray());

        var start = tomorrow.AddHours(19);
        // The new reserve starts at 19:00 tomorrow, and the guest is created from the name and
        // phone given.
        var created = phone.Post("api/v1/reserves", new { start, durationMinutes = 90, guestsCount = 2, tableIds = new[] { Table4 }, customerName = "Олег", phone = "+7 916 000-11-22" }).Ok;
        Assert.Equal(("new", "Олег"), (created.GetProperty("status").GetString(), created.GetProperty("customer").GetProperty("name").GetString()));
        // Fields left out of the change keep their values, so the duration stays 90.
        var changed = phone.Post("api/v1/reserves/" + Id(created), new { guestsCount = 4, comment = "Торт" }).Ok;
        Assert.Equal((4, 90, "Торт"), (changed.GetProperty("guestsCount").GetInt32(), changed.GetProperty("durationMinutes").GetInt32(), changed.GetProperty("comment").GetString()));
        // Cancelling needs a manager's pin, and a cancelled reserve then answers 404.
        Assert.Equal("permission_required", phone.Post($"api/v1/reserves/{Id(created)}/cancel", new { reason = "didNotCome" }).Error);
        phone.Post($"api/v1/reserves/{Id(created)}/cancel", new { reason = "didNotCome", managerPin = "9999" }).Ok.GetProperty("ok");
        Assert.Equal(404, phone.Get("api/v1/reserves/" + Id(created)).Status);

        // Opening reserve 5 starts an order on table 5 with three guests, served by the signed-in
        // waiter, and the reserve becomes started.
        var opened = phone.Post($"api/v1/reserves/{Reserve5}/open").Ok;
        Assert.Equal((Table5, 3, "Анна"), (opened.GetProperty("tableId").GetString(), opened.GetProperty("guests").GetArrayLength(), opened.GetProperty("waiterName").GetString()));
        Assert.Equal("started", phone.Get("api/v1/reserves/" + Reserve5).Ok.GetProperty("status").GetString());

        // Making a preorder links an order to the reserve through its orderId, and that order
        // stays out of the open orders list.
        var preorder = phone.Post($"api/v1/reserves/{BanquetReserve}/order").Ok;
        Assert.Equal(Id(preorder), phone.Get("api/v1/reserves/" + BanquetReserve).Ok.GetProperty("orderId").GetString());
        Assert.DoesNotContain(Id(preorder), phone.Get("api/v1/orders?mine=false").Ok.EnumerateArray().Select(Id));
        // Asking for the preorder again, or opening the reserve, returns the same order rather
        // than a new one.
        Assert.Equal(Id(preorder), Id(phone.Post($"api/v1/reserves/{BanquetReserve}/order").Ok));
        Assert.Equal(Id(preorder), Id(phone.Post($"api/v1/reserves/{BanquetReserve}/open").Ok));
    }

    [Fact]
    public void Deliveries_are_created_on_a_street_listed_and_cancelled()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        // The street search matches парк inside longer names and regardless of case.
        Assert.Equal(new[] { "Парковая", "Старая Парковая" }, Names(phone.Get("api/v1/streets?query=парк").Ok));
        var list = phone.Get("api/v1/deliveries").Ok;
        Assert.True(list.GetProperty("courierAllowed").GetBoolean() && list.GetProperty("pickupAllowed").GetBoolean() && list.GetProperty("hasStreets").GetBoolean());
        Assert.Empty(list.GetProperty("orders").EnumerateArray());

        var order = phone.Post("api/v1/deliveries", new
        {
            phone = "89161234567", customerId = Ivan, streetId = Tverskaya, house = "5", flat = "10",
            items = new[] { new { productId = Borsch, amount = 2 } }, comment = "Домофон 10",
        }).Ok;
        var delivery = order.GetProperty("delivery");
        // The address is built from street, house and flat, the phone number is normalised to +7
        // form, and the total is two Борщ at 350.
        Assert.Equal(("Тверская, д. 5, кв. 10", "+79161234567", 700m), (delivery.GetProperty("address").GetString(), delivery.GetProperty("phone").GetString(), order.GetProperty("total").GetDecimal()));
        var listed = phone.Get("api/v1/deliveries").Ok.GetProperty("orders")[0];
        // The two portions of Борщ are one line, so newItemsCount is 1.
        Assert.Equal((Id(order), true, 1), (Id(listed), listed.GetProperty("isMine").GetBoolean(), listed.GetProperty("newItemsCount").GetInt32()));
        // A delivery with no house is refused.
        Assert.Equal("house_required", phone.Post("api/v1/deliveries", new { phone = "89161234567", customerId = Ivan, streetId = Tverskaya, items = new[] { new { productId = Borsch } } }).Error);
        // Deleting the delivery's order, which has no sent lines, empties the delivery list.
        phone.Delete("api/v1/orders/" + Id(order)).Ok.GetProperty("ok");
        Assert.Empty(phone.Get("api/v1/deliveries").Ok.GetProperty("orders").EnumerateArray());
    }

    [Fact]
    public void Waiter_cabinet_stats_and_history_come_from_the_closed_orders()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        var now = DateTime.Now;
        // Just after midnight, thirty minutes ago is still yesterday, and this flag picks the
        // history period to match.
        var closedToday = now.AddMinutes(-30).Date == now.Date;
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var stats = phone.Get("api/v1/me/stats?period=month").Ok;
        // Each preset closed sum counts towards the month's revenue only if its close time, thirty
        // minutes or two days ago, falls within the current month, so the test holds on the first
        // days of a month.
        Assert.Equal((now.AddMinutes(-30) >= monthStart ? 1500m : 0) + (now.AddDays(-2) >= monthStart ? 640m : 0), stats.GetProperty("revenue").GetDecimal());
        // Among the rating entries, isMe must be true on Anna's entry and false on the others.
        Assert.Contains(stats.GetProperty("rating").EnumerateArray(), r => r.GetProperty("isMe").GetBoolean() == (r.GetProperty("name").GetString() == "Анна"));
        var history = phone.Get("api/v1/history?period=" + (closedToday ? "today" : "yesterday")).Ok;
        Assert.Equal(new[] { Closed95 }, history.EnumerateArray().Select(Id));
        var closed = phone.Get("api/v1/history/" + Closed95).Ok;
        // The closed order carries tips of 100 and a card payment.
        Assert.Equal((100m, "Банковская карта"), (closed.GetProperty("tips").GetDecimal(), closed.GetProperty("payments")[0].GetProperty("name").GetString()));
        // An id outside the history gives 404.
        Assert.Equal(404, phone.Get("api/v1/history/80000000-0000-0000-0000-000000000012").Status);
    }
}
