/*
 * Pins down the core rules the server builds on, each driven directly with no till or HTTP
 * involved. The rules covered are the change feed's long-poll wait, one-time pairing codes, the
 * PIN lockout, cleanup of scanned marks, translation of till messages, statistics date windows,
 * and the closed-order journal. Time-dependent rules get a settable clock, so expiry and lockout
 * can be crossed by moving the clock forward instead of sleeping.
 */
using MobileWaiter.Core;
using Xunit;

namespace MobileWaiter.Tests;

/// <summary>
/// Clock whose time only moves when a test assigns UtcNow, which makes lifetimes and lock times
/// exact to test.
/// </summary>
public sealed class FixedClock : IClock
{
    public DateTime UtcNow { get; set; } = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
}

public class ChangeFeedTests
{
    [Fact]
    public async Task Answers_at_once_when_behind_wakes_on_bump_and_times_out_with_the_same_number()
    {
        var feed = new ChangeFeed();
        // A caller that already lags the counter (0 against a feed that starts at 1) is answered
        // at once with the current number.
        Assert.Equal(1, await feed.WaitAsync(0, TimeSpan.FromSeconds(5), CancellationToken.None));

        // Waiting from the current number must block until Bump, which then releases the waiter
        // with the next number.
        var waiting = feed.WaitAsync(1, TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        feed.Bump();
        Assert.Equal(2, await waiting);

        // On timeout the wait returns the unchanged number rather than throwing, so a caller
        // simply polls again with it.
        Assert.Equal(2, await feed.WaitAsync(2, TimeSpan.FromMilliseconds(50), CancellationToken.None));
    }
}

public class PairingAndPinTests
{
    [Fact]
    public void Pairing_code_is_one_time_expires_and_burns_after_five_failures()
    {
        var clock = new FixedClock();
        var registry = new DeviceRegistry(clock);

        var code = registry.GetPairingCode();
        // The code is stable between calls until it is used, expires or is burnt.
        Assert.Equal(code, registry.GetPairingCode());
        // Pairing accepts the code with its spaces removed, and trims the device name.
        var device = registry.Pair(code.Replace(" ", ""), " Pixel ");
        Assert.Equal("Pixel", device.Name);
        Assert.Same(device, registry.Find(device.Key));
        // A used code stays refused with pairing_code_invalid.
        Assert.Equal("pairing_code_invalid", Assert.Throws<WaiterError>(() => registry.Pair(code, "again")).Code);

        code = registry.GetPairingCode();
        // Advancing by exactly the lifetime already counts as expired, and the next request yields
        // a fresh code.
        clock.UtcNow += registry.PairingCodeLifetime;
        Assert.Throws<WaiterError>(() => registry.Pair(code, "late"));
        Assert.NotEqual(code, registry.GetPairingCode());

        code = registry.GetPairingCode();
        for (var i = 0; i < DeviceRegistry.MaxPairingFailures; i++)
            Assert.Throws<WaiterError>(() => registry.Pair("000000", "guess"));
        Assert.Throws<WaiterError>(() => registry.Pair(code, "owner"));
        Assert.Single(registry.Devices);
    }

    [Fact]
    public void Pin_limiter_locks_after_five_failures_until_the_lock_passes_and_success_resets()
    {
        var clock = new FixedClock();
        var limiter = new PinAttemptLimiter(clock);
        // Four failures still allow attempts, and Success clears the count, so four more are again
        // tolerated.
        for (var i = 0; i < 4; i++) limiter.Fail("d");
        limiter.EnsureAllowed("d");
        limiter.Success("d");
        for (var i = 0; i < 4; i++) limiter.Fail("d");
        limiter.EnsureAllowed("d");
        // The fifth consecutive failure locks this key only; another key keeps working, and the
        // lock ends once LockTime has passed.
        limiter.Fail("d");

        var locked = Assert.Throws<WaiterError>(() => limiter.EnsureAllowed("d"));
        Assert.Equal(("pin_locked", 429), (locked.Code, locked.HttpStatus));
        limiter.EnsureAllowed("other");
        clock.UtcNow += limiter.LockTime;
        limiter.EnsureAllowed("d");
    }
}

public class TextRulesTests
{
    [Fact]
    public void MarkCode_cleans_prefix_and_controls_but_keeps_gs()
    {
        var raw = "]d2" + "0104600439931256" + "21ABC" + MarkCode.Gs + "93dGVz\r\n";
        // Clean drops a leading ]d2 and trailing CR/LF but keeps the GS separator between fields,
        // which Tail then splits on, returning the segment after it.
        var clean = MarkCode.Clean(raw)!;
        Assert.Equal("0104600439931256" + "21ABC" + MarkCode.Gs + "93dGVz", clean);
        Assert.True(MarkCode.LooksValid(clean));
        Assert.Equal("93dGVz", MarkCode.Tail(clean));
        // Whitespace-only input cleans to null. LooksValid rejects a bare barcode and one with a
        // foreign prefix.
        Assert.Null(MarkCode.Clean(" \r\n"));
        Assert.False(MarkCode.LooksValid("4600439931256"));
        Assert.False(MarkCode.LooksValid("ABC04600439931256123456"));
    }

    [Theory]
    [InlineData("Product Пиво, id 0b6f4a34-8e4e-4e44-9c8e-1b3f3c0f2a11 with commodity mark must be single", "«Пиво» — маркированный товар")]
    [InlineData("Cash register shift is closed", "Кассовая смена закрыта")]
    [InlineData("Personal shift is not open", "Личная смена не открыта")]
    [InlineData("Order is closed", "Заказ уже закрыт")]
    [InlineData("Заказ занят", "Заказ занят")]
    [InlineData("Something odd", "Касса не приняла действие")]
    [InlineData("", "Касса отказала без объяснения")]
    public void PosText_explains_known_till_errors_first_match_first(string message, string starts)
        => Assert.StartsWith(starts, PosText.Explain(message));

    [Fact]
    public void StatPeriods_give_half_open_local_windows()
    {
        var wednesday = new DateTime(2026, 12, 16, 15, 30, 0);
        // Every window is [start, end) in local time. Today runs from midnight to the next
        // midnight, yesterday ends where today starts, and week and month both end at tomorrow's
        // midnight. For this Wednesday the week starts two days earlier, and the month starts on
        // its first.
        Assert.Equal((wednesday.Date, wednesday.Date.AddDays(1)), StatPeriods.Range("today", wednesday));
        Assert.Equal((wednesday.Date.AddDays(-1), wednesday.Date), StatPeriods.Range(StatPeriods.Yesterday, wednesday));
        Assert.Equal((new DateTime(2026, 12, 14), wednesday.Date.AddDays(1)), StatPeriods.Range(StatPeriods.Week, wednesday));
        Assert.Equal((new DateTime(2026, 12, 1), wednesday.Date.AddDays(1)), StatPeriods.Range(StatPeriods.Month, wednesday));
        // A name that doesn't match exactly falls back to Today.
        Assert.Equal(StatPeriods.Today, StatPeriods.Normalize("Week"));
    }
}

public class JournalTests
{
    private static readonly Guid Me = Guid.NewGuid(), Other = Guid.NewGuid();

    /// <summary>
    /// Builds a closed order with two guests and tips of 10 on every order, and each line's sum set
    /// to amount × 100.
    /// </summary>
    private static ClosedOrder Closed(Guid? waiter, string name, decimal total, DateTime closedAt, params (string, decimal)[] items) => new()
    {
        Id = Guid.NewGuid(), WaiterId = waiter, WaiterName = name, Total = total, ClosedAt = closedAt, GuestsCount = 2, Tips = 10,
        Items = items.Select(i => new ClosedItem { Name = i.Item1, Amount = i.Item2, Sum = i.Item2 * 100 }).ToList(),
    };

    [Fact]
    public void Merge_adds_each_order_once_and_prune_drops_orders_past_forty_days()
    {
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var old = Closed(Me, "Анна", 100, now - OrderJournal.Keep - TimeSpan.FromMinutes(1));
        var edge = Closed(Me, "Анна", 100, now - OrderJournal.Keep);
        var journal = new OrderJournal();
        var raised = new List<int>();
        journal.Added += added => raised.Add(added.Count);

        // Merge deduplicates by Id within one batch (old appears twice, is counted once) and
        // across calls. It accepts orders older than Keep, and fires Added only for a non-empty
        // addition.
        Assert.Equal(2, journal.Merge(new[] { old, edge, old }).Count);
        Assert.Empty(journal.Merge(new[] { edge }));
        Assert.Equal(new[] { 2 }, raised);

        // Prune removes orders strictly older than now − Keep, keeps the one exactly at the edge,
        // and reports whether anything was removed.
        Assert.True(journal.Prune(now));
        Assert.False(journal.Prune(now));
        Assert.Same(edge, journal.Find(edge.Id));
        Assert.Null(journal.Find(old.Id));
    }

    [Fact]
    public void Stats_count_only_my_orders_and_rating_ranks_every_waiter_by_revenue()
    {
        var at = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var period = new[]
        {
            Closed(Me, "Анна", 1000, at, ("Чай", 2), ("Суп", 1)),
            Closed(Me, "Анна", 1501, at, ("Чай", 1)),
            Closed(Other, "Борис", 3000, at, ("Стейк", 5)),
            Closed(null, "", 9000, at),
        };

        var stats = OrderJournal.Stats(period, Me, StatPeriods.Today, at, at, true, null);

        // Only the two own orders count. Revenue 1000 + 1501 = 2501, average 1250.5 shown as 1251,
        // guests 2 + 2, tips 10 + 10. Top items sum amounts per name: tea 2 + 1.
        Assert.Equal((2, 2501m, 1251m, 4, 20m), (stats.Orders, stats.Revenue, stats.AvgCheck, stats.Guests, stats.Tips));
        Assert.Equal(new[] { ("Чай", 3m), ("Суп", 1m) }, stats.TopItems.Select(i => (i.Name, i.Amount)));
        // The rating ranks other waiters too by revenue (3000 before 2501) and leaves out the
        // order with no waiter. Passing false as the flag yields no rating at all.
        Assert.Equal(new[] { (1, "Борис", false), (2, "Анна", true) }, stats.Rating!.Select(r => (r.Place, r.Name, r.IsMe)));
        Assert.Null(OrderJournal.Stats(period, Me, StatPeriods.Today, at, at, false, null).Rating);
    }
}
