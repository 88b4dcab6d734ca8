/*
 * Checks the rules behind the phone's jobs through the HTTP API on a stand with a simulated till
 * and fixed test data, comparing the status code and error code of each refusal. It covers order
 * ownership and revisions, item validation against the menu, weighed and open-price lines, mark
 * checks at the till, payment splits, switched-off features, reserve validation and the manager
 * PIN lockout. Ids such as Order101 or Cash, and helpers such as NewOrder, Id and Names, come from
 * the shared ApiJobsTests.
 */
using Xunit;
using static MobileWaiter.Tests.ApiJobsTests;

namespace MobileWaiter.Tests;

/// <summary>The rules the phone's jobs rest on, through the API over the stand-in till.</summary>
public class RulesTests
{
    [Fact]
    public void Edits_refuse_another_waiters_order_a_printed_bill_and_a_stale_revision()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        // The second order belongs to another waiter, so any edit by this one is refused with 403.
        var forbidden = anna.Post($"api/v1/orders/{Order102}/guests");
        Assert.Equal((403, "forbidden"), (forbidden.Status, forbidden.Error));

        var order = anna.Get("api/v1/orders/" + Order101).Ok;
        // The revision read before the comment edit is stale afterwards. Sending it with new items
        // yields 409 order_changed instead of overwriting.
        var revision = order.GetProperty("revision").GetString();
        anna.Post($"api/v1/orders/{Order101}/comment", new { comment = "Окно" }).Ok.GetProperty("id");
        var stale = anna.Post($"api/v1/orders/{Order101}/items", new { items = new[] { new { productId = Tea } }, revision });
        Assert.Equal((409, "order_changed"), (stale.Status, stale.Error));

        anna.Post($"api/v1/orders/{Order101}/send").Ok.GetProperty("id");
        anna.Post($"api/v1/orders/{Order101}/bill").Ok.GetProperty("id");
        // Once the bill is printed, the order refuses further edits such as the guest count.
        Assert.Equal("order_bill_printed", anna.Post($"api/v1/orders/{Order101}/guests").Error);
    }

    [Theory]
    [InlineData("product_unknown", "{\"productId\":\"21000000-0000-0000-0000-000000000010\"}")]
    [InlineData("not_in_hall_menu", "{\"productId\":\"21000000-0000-0000-0000-000000000009\"}")]
    [InlineData("size_required", "{\"productId\":\"21000000-0000-0000-0000-000000000001\"}")]
    [InlineData("size_invalid", "{\"productId\":\"21000000-0000-0000-0000-000000000002\",\"sizeId\":\"22000000-0000-0000-0000-000000000001\"}")]
    [InlineData("modifier_required", "{\"productId\":\"21000000-0000-0000-0000-000000000001\",\"sizeId\":\"22000000-0000-0000-0000-000000000001\"}")]
    [InlineData("modifier_too_many", "{\"productId\":\"21000000-0000-0000-0000-000000000001\",\"sizeId\":\"22000000-0000-0000-0000-000000000001\",\"modifiers\":[{\"productId\":\"21000000-0000-0000-0000-000000000102\",\"groupId\":\"20000000-0000-0000-0000-000000000006\",\"amount\":2},{\"productId\":\"21000000-0000-0000-0000-000000000103\",\"groupId\":\"20000000-0000-0000-0000-000000000006\"}]}")]
    [InlineData("modifier_invalid", "{\"productId\":\"21000000-0000-0000-0000-000000000002\",\"modifiers\":[{\"productId\":\"21000000-0000-0000-0000-000000000101\"}]}")]
    [InlineData("price_required", "{\"productId\":\"21000000-0000-0000-0000-000000000004\"}")]
    [InlineData("price_not_allowed", "{\"productId\":\"21000000-0000-0000-0000-000000000002\",\"price\":10}")]
    [InlineData("amount_invalid", "{\"productId\":\"21000000-0000-0000-0000-000000000002\",\"amount\":1.5}")]
    [InlineData("course_invalid", "{\"productId\":\"21000000-0000-0000-0000-000000000002\",\"course\":10}")]
    [InlineData("stop_list", "{\"productId\":\"21000000-0000-0000-0000-000000000006\"}")]
    [InlineData("stop_list", "{\"productId\":\"21000000-0000-0000-0000-000000000005\",\"amount\":2},{\"productId\":\"21000000-0000-0000-0000-000000000005\"}")]
    public void Items_are_checked_against_the_menu_the_hall_sizes_modifiers_prices_and_the_stop_list(string error, string items)
    {
        using var stand = new Stand();
        // Each row's items text is spliced raw into the array, so the last stop_list row sends two
        // lines of one product.
        var reply = stand.SignIn("1111").Post($"api/v1/orders/{Order101}/items", "{\"items\":[" + items + "]}");
        // Validation failures answer 400, while stop_list answers 409, written as 400 + 9.
        Assert.Equal((400 + (error == "stop_list" ? 9 : 0), error), (reply.Status, reply.Error));
    }

    [Fact]
    public void Weighed_and_open_price_dishes_take_their_amount_and_price()
    {
        using var stand = new Stand();
        var order = stand.SignIn("1111").Post($"api/v1/orders/{Order101}/items", new
        {
            items = new object[] { new { productId = "21000000-0000-0000-0000-000000000003", amount = 0.35m }, new { productId = OpenPrice, price = 480m } },
        }).Ok;
        // The order already holds 850. An amount of 0.35 of the weighed dish adds 1470, which is
        // 4200 per unit, and the open-price dish takes the 480 sent with it.
        Assert.Equal(850m + 1470m + 480m, order.GetProperty("total").GetDecimal());
    }

    [Fact]
    public void The_till_refuses_to_print_several_marked_units_on_one_line_and_a_bill_without_marks()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        var send = anna.Post($"api/v1/orders/{Order103}/send");
        // The till's own refusal surfaces as 409 pos_rejected, with its message translated for the
        // phone.
        Assert.Equal((409, "pos_rejected"), (send.Status, send.Error));
        Assert.Contains("маркированный товар", send.Json.GetProperty("message").GetString());

        var order = NewOrder(anna, Table4, true, new { productId = Beer });
        var bill = anna.Post($"api/v1/orders/{Id(order)}/bill");
        Assert.Equal("pos_rejected", bill.Error);
        // A fresh order with a marked product and no scanned mark cannot have its bill printed.
        Assert.StartsWith("Пречек не печатается: не отсканирована марка «Пиво светлое 0,5»", bill.Json.GetProperty("message").GetString());
    }

    [Fact]
    public void Payments_must_cover_the_sum_give_change_only_from_cash_and_respect_types_that_cannot_be_combined()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        var order = Id(NewOrder(anna, Table4, true, new { productId = Borsch }));
        // Pays the borsch order, whose sum is 350, and returns only the error code, so each line
        // tests one rule.
        string Pay(params object[] payments) => anna.Post($"api/v1/orders/{order}/pay", new { payments }).Error;

        Assert.Equal("payment_not_enough", Pay(new { typeId = Cash, sum = 300m }));
        // Overpaying is allowed only in cash, as change, so 400 by card is too much. A sum with
        // three decimal places is invalid.
        Assert.Equal("payment_too_much", Pay(new { typeId = Card, sum = 400m }));
        Assert.Equal("payment_sum_invalid", Pay(new { typeId = Card, sum = 350.555m }));
        Assert.Equal("payment_type_twice", Pay(new { typeId = Cash, sum = 100m }, new { typeId = Cash, sum = 250m }));
        // A QR payment cannot be combined with another type, even when the parts add up to 350.
        Assert.Equal("payment_not_combinable", Pay(new { typeId = Qr, sum = 100m }, new { typeId = Cash, sum = 250m }));
        Assert.Equal("payments_empty", Pay());

        Assert.Equal("payment_type_unavailable", Pay(new { typeId = Partner, sum = 350m }));
        // An unavailable payment type is refused and also left out of the list shown to the phone.
        // The final QR payment of exactly 350 closes the order.
        Assert.DoesNotContain("Бонусы партнёра", Names(anna.Get("api/v1/payment-types").Ok));
        Assert.Equal("closed", anna.Post($"api/v1/orders/{order}/pay", new { payments = new[] { new { typeId = Qr, sum = 350m } } }).Ok.GetProperty("order").GetProperty("status").GetString());
    }

    [Fact]
    public void Switched_off_features_answer_403()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        // Settings applied while the phone is signed in take effect on its next request without a
        // new sign-in.
        stand.Service.ApplySettings(new Core.PosSettings { AllowBill = false, AllowCustomers = false, AllowDiscounts = false, AllowHistory = false });
        // With payment off, the payment-type list comes back empty rather than refused.
        Assert.Empty(anna.Get("api/v1/payment-types").Ok.EnumerateArray());
        Assert.Equal("payment_off", anna.Post($"api/v1/orders/{Order101}/pay", new { payments = new[] { new { typeId = Cash, sum = 850m } } }).Error);
        Assert.Equal("bill_off", anna.Post($"api/v1/orders/{Order101}/bill").Error);
        Assert.Equal("customers_off", anna.Get("api/v1/customers?query=Иван").Error);
        // Feature checks guard every method of an area, deletion as well as search.
        Assert.Equal("customers_off", anna.Delete($"api/v1/orders/{Order101}/customers/{Guid.NewGuid()}").Error);
        Assert.Equal("discounts_off", anna.Post($"api/v1/orders/{Order101}/discounts", new { discountTypeId = Discount10 }).Error);
        Assert.Equal("history_off", anna.Get("api/v1/history").Error);
        var features = anna.Get("api/v1/me").Ok.GetProperty("features");
        Assert.False(features.GetProperty("payment").GetBoolean() || features.GetProperty("history").GetBoolean());
    }

    [Fact]
    public void Reserves_need_tables_sane_numbers_a_future_time_and_no_clash()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        var start = DateTime.Now.AddHours(2);
        string Create(object body) => anna.Post("api/v1/reserves", body).Error;

        Assert.Equal("tables_required", Create(new { start, durationMinutes = 60, guestsCount = 2, customerId = Ivan }));
        Assert.Equal("guests_invalid", Create(new { start, durationMinutes = 60, guestsCount = 0, tableIds = new[] { Table4 }, customerId = Ivan }));
        Assert.Equal("duration_invalid", Create(new { start, durationMinutes = 5, guestsCount = 2, tableIds = new[] { Table4 }, customerId = Ivan }));
        // Each rule is broken alone with otherwise valid data, so the error code pins that one
        // rule. A start an hour ago is in the past, and five minutes is too short a duration.
        Assert.Equal("reserve_past", Create(new { start = DateTime.Now.AddHours(-1), durationMinutes = 60, guestsCount = 2, tableIds = new[] { Table4 }, customerId = Ivan }));
        // With a name typed instead of an existing customer, the phone number is validated as
        // well.
        Assert.Equal("phone_invalid", Create(new { start, durationMinutes = 60, guestsCount = 2, tableIds = new[] { Table4 }, customerName = "Олег", phone = "123" }));
        // The fifth table is already reserved around the next half hour, so a reserve there
        // clashes with 409. Moving the start 181 minutes ahead is accepted as a new banquet
        // reserve.
        var clash = anna.Post("api/v1/reserves", new { start = DateTime.Now.AddMinutes(30), durationMinutes = 60, guestsCount = 2, tableIds = new[] { Table5 }, customerId = Ivan });
        Assert.Equal((409, "reserve_clash"), (clash.Status, clash.Error));
        Assert.Equal("new", anna.Post("api/v1/reserves", new { start = DateTime.Now.AddMinutes(181), durationMinutes = 60, guestsCount = 2, tableIds = new[] { Table5 }, customerId = Ivan, isBanquet = true })
            .Ok.GetProperty("status").GetString());

        anna.Post($"api/v1/orders", new { tableId = Table6, guestsCount = 1 }).Ok.GetProperty("id");
        // Ordering against a reserve requires it to be a banquet.
        Assert.Equal("not_banquet", anna.Post($"api/v1/reserves/{Reserve5}/order").Error);
        // An order now occupies the fifth table, so opening its reserve is refused as table_busy.
        var busy = NewOrder(anna, Table5, false, new { productId = Borsch });
        Assert.Equal("table_busy", anna.Post($"api/v1/reserves/{Reserve5}/open").Error);
    }

    [Fact]
    public void A_wrong_manager_pin_is_refused_and_five_of_them_lock_the_approver()
    {
        using var stand = new Stand();
        var anna = stand.SignIn("1111");
        var path = $"api/v1/orders/{Order101}/price-category";
        for (var i = 0; i < 5; i++)
            Assert.Equal("manager_pin_invalid", anna.Post(path, new { priceCategoryId = Banquet, managerPin = "0000" }).Error);
        // After five wrong manager PINs even the correct one gets 429 pin_locked for this waiter.
        var locked = anna.Post(path, new { priceCategoryId = Banquet, managerPin = "9999" });
        Assert.Equal((429, "pin_locked"), (locked.Status, locked.Error));
        // The same correct PIN still works for another waiter, so the lock is kept per requester,
        // not per manager PIN.
        Assert.Equal("Банкетная", stand.SignIn("2222").Post($"api/v1/orders/{Order102}/price-category", new { priceCategoryId = Banquet, managerPin = "9999" })
            .Ok.GetProperty("priceCategoryName").GetString());
    }
}
