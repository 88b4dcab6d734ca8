/*
 * Wires the waiter plug-in together when the host creates it, and tears it down on Dispose. The
 * constructor builds the till gateway and loads paired phones and the closed-order journal from
 * JSON files in the plug-in folder. It hands them to the waiter service, applies stored settings,
 * then starts the phone API and a push loop configured from server.json. Each started piece,
 * subscription and menu button goes onto _running, and Dispose releases them newest first.
 * Registry and journal events write their files back through Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MobileWaiter.Api;
using MobileWaiter.Core;
using Resto.Front.Api;

namespace MobileWaiter.IikoPlugin
{
    /// <summary>
    /// Плагин кассы: iikoFront создаёт его при запуске и освобождает при выходе. Собирает шлюз кассы, службу
    /// официанта с сохранёнными телефонами и журналом, API для телефонов, пуши и кнопку в меню плагинов.
    /// </summary>
    public sealed class MobileWaiterPlugin : IFrontPlugin
    {
        /// <summary>Модуль лицензии iiko, места которого занимают телефоны.</summary>
        private const int LicenseModuleId = 21016318;

        private static readonly TimeSpan PushEvery = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Everything to release on exit, in start order; the till gateway is added first, so it
        /// outlives the API, push loop and buttons built on it.
        /// </summary>
        private readonly List<IDisposable> _running = new List<IDisposable>();
        /// <summary>
        /// Serialises every file write, so a devices save and a journal save never overlap.
        /// </summary>
        private readonly object _saveLock = new object();

        internal IikoPos Pos { get; }
        internal WaiterService Service { get; }

        public MobileWaiterPlugin()
        {
            var log = PluginContext.Log;
            Action<string> info = log.Info;
            var clock = new SystemClock();

            Pos = new IikoPos(LicenseModuleId, info);
            _running.Add(Pos);

            // Телефоны и журнал закрытых заказов живут в файлах плагина: перезапуск кассы их не теряет.
            var devices = new DeviceRegistry(clock, Load<List<PairedDevice>>("devices.json", info));
            // Every registry change rewrites the whole devices.json from the current list.
            devices.Changed += () => Save("devices.json", devices.Devices, info);
            var journal = new OrderJournal(Load<List<ClosedOrder>>("journal.json", info));
            // Old entries are dropped once at startup; the file is rewritten only when Prune
            // returns true.
            if (journal.Prune(clock.UtcNow)) Save("journal.json", journal.All(), info);
            // Each added order prunes first and then rewrites the whole journal, so the saved file
            // holds only what survives pruning.
            journal.Added += _ =>
            {
                journal.Prune(clock.UtcNow);
                Save("journal.json", journal.All(), info);
            };

            Service = new WaiterService(Pos, clock, devices, journal);
            SettingsStore.Apply(SettingsStore.Load(info), Service, Pos);

            // A missing server.json reads as an empty object, so ApiOptions and PushOptions keep
            // their defaults; the same text is parsed once for each.
            var server = File.Exists(ServerFile) ? File.ReadAllText(ServerFile) : "{}";
            // Messages without an exception go to Info; with one, to Error with the exception text
            // appended.
            var api = new ApiServer(Service, Read<ApiOptions>(server), (message, ex) =>
            {
                if (ex is null) log.Info(message);
                else log.Error(message + ": " + ex);
            });
            api.Start();
            _running.Add(api);

            var sender = new ExpoPushSender(Read<PushOptions>(server).PushUrl, info);
            _running.Add(new PushLoop(new PushNotifier(Pos, devices, sender, clock), PushEvery, info));

            // Заказ или бронь поменяли на самой кассе — телефоны перечитают; поменялось меню — соберём заново.
            _running.Add(PluginContext.Notifications.OrderChanged.On(_ => Service.Changes.Bump()));
            // Each On(...) handle is kept so Dispose unsubscribes it.
            _running.Add(PluginContext.Notifications.ReserveChanged.On(_ => Service.Changes.Bump()));
            _running.Add(PluginContext.Notifications.ProductChanged.On(_ => Pos.InvalidateMenu()));

            _running.Add(PluginContext.Operations.AddButtonToPluginsMenu("QuaveNix: телефоны и настройки",
                () => PairingWindow.Show(Service, Pos, api.PublicUrl, info)));
            info($"QuaveNix запущен: {api.PublicUrl}, телефонов {devices.Devices.Count}, заказов в журнале {journal.Count}");
        }

        /// <summary>Порт, адрес для телефонов, CORS и адрес службы пушей; файла нет — всё по умолчанию.</summary>
        private static string ServerFile => Path.Combine(PluginConfig.Folder, "server.json");

        /// <summary>
        /// Property names match case-insensitively, so pushUrl and PushUrl both fill PushUrl.
        /// </summary>
        private static readonly JsonSerializerOptions FileJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, FileJson)!;

        /// <summary>
        /// Gives null both for an absent file and for a read or parse that throws; the error is
        /// logged, not rethrown, and the null goes on to the registry or journal constructor.
        /// </summary>
        private static T? Load<T>(string name, Action<string> log) where T : class
        {
            var path = Path.Combine(PluginConfig.Folder, name);
            try
            {
                return File.Exists(path) ? Read<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception ex)
            {
                log("Не прочитать " + path + ": " + ex.Message);
                return null;
            }
        }

        private void Save<T>(string name, T value, Action<string> log)
        {
            var path = Path.Combine(PluginConfig.Folder, name);
            try
            {
                // Creating the folder inside the lock lets the first save work before the folder
                // exists.
                lock (_saveLock)
                {
                    Directory.CreateDirectory(PluginConfig.Folder);
                    File.WriteAllText(path, JsonSerializer.Serialize(value));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a saving event handler never throws back
                // into the registry or journal.
                log("Не сохранить " + path + ": " + ex.Message);
            }
        }

        /// <summary>Снимает подписки и кнопку, останавливает пуши и API, возвращает лицензионные места.</summary>
        public void Dispose()
        {
            // The till gateway, added first, is disposed last; Clear makes a repeated Dispose do
            // nothing.
            for (var i = _running.Count - 1; i >= 0; i--)
                _running[i].Dispose();
            _running.Clear();
        }

        private sealed class PushOptions
        {
            /// <summary>
            /// Used when server.json has no PushUrl.
            /// </summary>
            public string PushUrl { get; set; } = ExpoPushSender.ExpoUrl;
        }
    }
}
