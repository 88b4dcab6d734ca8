/*
 * Runs the till plug-in end to end on a test stand. It checks that paired phones and the journal
 * outlive a restart, that a till-side edit wakes the phones' long poll, that the pairing window
 * and its settings tabs behave, and that push messages reach the right tokens. Windows Forms
 * controls are only touched through Invoke on the form's own thread, and slow effects are awaited
 * by polling with a deadline. A separate push service records every message it receives as "token:
 * text" and knows only the tokens it was given.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using MobileWaiter.IikoPlugin;
using PushStandIn;
using Xunit;
using static MobileWaiter.Tests.ApiJobsTests;

namespace MobileWaiter.Tests;

/// <summary>The till side: the plug-in's start, its pairing window and settings tabs, and pushes.</summary>
public class PluginTests
{
    /// <summary>
    /// Polls every 100 ms until the condition holds. It fails with the given description once the
    /// deadline in seconds has passed, so a broken feature fails instead of hanging.
    /// </summary>
    private static void Eventually(Func<bool> done, int seconds, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out: " + what);
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void Phones_and_the_journal_survive_a_restart_and_a_change_at_the_till_wakes_the_change_feed()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        phone.Get("api/v1/me/stats").Ok.GetProperty("orders");
        var device = stand.Service.Devices.Find(phone.DeviceKey!)!;
        // The plug-in adds exactly one menu entry, and the test checks again after restart that it
        // was not added twice.
        Assert.Single(stand.Till.PluginsMenu);

        stand.Restart();
        Assert.Equal(device.Id, stand.Service.Devices.Find(device.Key)!.Id);
        // The device keeps its Id across the restart, and the journal keeps its three orders.
        Assert.Equal(3, stand.Service.Journal.Count);
        Assert.Single(stand.Till.PluginsMenu);

        phone = stand.SignIn("1111");
        var seq = phone.Get("api/v1/changes").Ok.GetProperty("seq").GetInt64();
        // Long-poll from the current sequence. After 300 ms it must still be pending, proving it
        // waits rather than returning at once.
        var waiting = Task.Run(() => phone.Get("api/v1/changes?since=" + seq));
        Thread.Sleep(300);
        Assert.False(waiting.IsCompleted);
        var session = stand.Till.CreateEditSession();
        session.ChangeOrderComment("С кассы", stand.Till.GetOrderById(Guid.Parse(Order101)));
        // An order edit submitted at the till under a PIN must wake the waiting phone within five
        // seconds with a higher sequence.
        stand.Till.SubmitChanges(session, stand.Till.AuthenticateByPin("9999"));
        Assert.True(waiting.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(waiting.Result.Ok.GetProperty("seq").GetInt64() > seq);
    }

    private static PairingForm OpenPairingWindow(Stand stand)
    {
        // Runs the plug-in's menu action, then polls up to ten seconds for a visible PairingForm,
        // because the window appears asynchronously.
        stand.Till.PluginsMenu.Single().Value();
        PairingForm? form = null;
        Eventually(() => (form = Application.OpenForms.OfType<PairingForm>().FirstOrDefault(f => f.Visible)) != null, 10, "the pairing window opens");
        return form!;
    }

    /// <summary>
    /// Depth-first walk over every nested control, since tabs, pictures and labels sit inside
    /// containers.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Control.Invoke runs the function on the form's UI thread and hands its result back to the
    /// test thread.
    /// </summary>
    private static T OnUi<T>(Control form, Func<T> f) => (T)form.Invoke(f);

    [Fact]
    public void Pairing_window_shows_qr_code_and_tabs_and_closes_after_a_phone_pairs_but_not_on_a_settings_tab()
    {
        using var stand = new Stand();
        // The menu action runs here and again inside OpenPairingWindow, yet a single window is
        // expected to remain.
        stand.Till.PluginsMenu.Single().Value();
        var form = OpenPairingWindow(stand);
        var code = stand.Service.Devices.GetPairingCode();
        var tabs = OnUi(form, () => All(form).OfType<TabControl>().Single());
        Assert.Equal(new[] { "Подключение", "Оплата", "Гости и скидки", "Маркировка", "Кабинет официанта" },
            OnUi(form, () => tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()));
        Assert.True(OnUi(form, () => All(form).OfType<PictureBox>().Single().Image != null));
        // The window shows a QR image and a label with the current pairing code.
        Assert.True(OnUi(form, () => All(form).OfType<Label>().Any(l => l.Text == code)));

        OnUi(form, () => tabs.SelectedIndex = 2);
        stand.Service.Devices.Pair(code, "Новый телефон");
        // While a settings tab is selected, a completed pairing must not close the window even
        // after four seconds, so unsaved settings aren't lost.
        Thread.Sleep(4000);
        Assert.False(form.IsDisposed);
        Assert.Single(Application.OpenForms.OfType<PairingForm>());

        OnUi(form, () => tabs.SelectedIndex = 0);
        // Back on the first tab, the window closes by itself within eight seconds.
        Eventually(() => form.IsDisposed, 8, "the pairing window closes");
    }

    [Fact]
    public void Saving_a_settings_tab_writes_the_file_and_reaches_the_phones_and_the_next_start()
    {
        using var stand = new Stand();
        var phone = stand.SignIn("1111");
        Assert.True(phone.Get("api/v1/me").Ok.GetProperty("features").GetProperty("history").GetBoolean());

        var form = OpenPairingWindow(stand);
        OnUi(form, () =>
        {
            // Changes are made on other tabs, then Save is pressed on the last tab, so one save is
            // expected to keep them all.
            All(form).OfType<CheckBox>().Single(c => c.Text == "Показывать историю закрытых заказов").Checked = false;
            All(form).OfType<RadioButton>().Single(r => r.Text == "Требовать марку").Checked = true;
            var tabs = All(form).OfType<TabControl>().Single();
            tabs.SelectedIndex = 4;
            All(tabs.SelectedTab).OfType<Button>().Single(b => b.Text == "Сохранить").PerformClick();
            return 0;
        });
        form.Invoke(new Action(form.Close));

        // The saved file, the phones' feature flags and the history endpoint must all reflect the
        // change at once. The restart then shows the file is read on the next start.
        Assert.Contains("\"AllowHistory\": false", File.ReadAllText(Path.Combine(stand.Folder, "settings.json")));
        var features = phone.Get("api/v1/me").Ok.GetProperty("features");
        Assert.Equal((false, "scan"), (features.GetProperty("history").GetBoolean(), features.GetProperty("marks").GetString()));
        Assert.Equal("history_off", phone.Get("api/v1/history").Error);

        stand.Restart();
        Assert.False(stand.Service.Settings.AllowHistory);
    }

    [Fact]
    public void A_ready_dish_reaches_its_waiters_token_an_upcoming_reserve_every_token_and_an_unknown_token_is_dropped()
    {
        var pushed = new ConcurrentQueue<string>();
        var port = Stand.FreePort();
        // Only the first waiter's token is known to the push service, so pushes to the second
        // waiter's token are expected to be rejected.
        using var service = new PushService(port, new[] { "ExponentPushToken[anna]" }, pushed.Enqueue);
        using var stand = new Stand($"http://127.0.0.1:{port}/");
        var anna = stand.SignIn("1111");
        var boris = stand.SignIn("2222");
        anna.Post("api/v1/devices/push", new { token = "ExponentPushToken[anna]" }).Ok.GetProperty("ok");
        boris.Post("api/v1/devices/push", new { token = "ExponentPushToken[boris]" }).Ok.GetProperty("ok");
        Thread.Sleep(6000);

        // Zero delays make every dish ready as soon as it is sent.
        stand.Till.CookingStartsAfter = stand.Till.ReadyAfter = TimeSpan.Zero;
        NewOrder(anna, Table4, true, new { productId = Borsch });
        NewOrder(boris, Table10, true, new { productId = Tea });
        var start = DateTime.Now.AddMinutes(10);
        anna.Post("api/v1/reserves", new { start, durationMinutes = 60, guestsCount = 2, tableIds = new[] { Table4 }, customerId = Ivan }).Ok.GetProperty("id");

        // A token the push service rejects is cleared from its device.
        Eventually(() => stand.Service.Devices.Find(boris.DeviceKey!)!.PushToken == null, 20, "the unknown token is dropped");
        Assert.Contains(pushed, m => m.StartsWith("ExponentPushToken[anna]: 4 · готово — Борщ — можно подавать"));
        // Ready-dish pushes go only to the order's own waiter: the first gets the borsch, never
        // the other waiter's tea. The reserve starting in ten minutes counts as upcoming and is
        // pushed to every token.
        Assert.DoesNotContain(pushed, m => m.StartsWith("ExponentPushToken[anna]") && m.Contains("Чай"));
        Eventually(() => pushed.Any(m => m.StartsWith($"ExponentPushToken[anna]: Бронь в {start:HH:mm} · 4 — Иван Петров, 2 гост.")), 10, "the upcoming reserve is pushed");
        Assert.Equal("ExponentPushToken[anna]", stand.Service.Devices.Find(anna.DeviceKey!)!.PushToken);
    }
}
