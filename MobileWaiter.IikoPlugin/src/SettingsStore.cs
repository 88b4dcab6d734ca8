/*
 * Stores PosSettings as indented JSON in settings.json under the plugin folder, and pushes them
 * into the running service and POS. Load never throws: a missing, unreadable or null file gives
 * default settings, and a read error is logged.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using MobileWaiter.Core;

namespace MobileWaiter.IikoPlugin
{
    internal static class SettingsStore
    {
        private static string SettingsFile { get { return Path.Combine(PluginConfig.Folder, "settings.json"); } }

        public static PosSettings Load(Action<string> log)
        {
            try
            {
                if (File.Exists(SettingsFile))
                    return JsonSerializer.Deserialize<PosSettings>(File.ReadAllText(SettingsFile)) ?? new PosSettings();
            }
            catch (Exception ex)
            {
                log("Не прочитать " + SettingsFile + ", настройки по умолчанию: " + ex.Message);
            }

            return new PosSettings();
        }

        public static void Save(PosSettings s)
        {
            // Creates the folder on the first save. Write errors propagate, and the settings pages
            // report them.
            Directory.CreateDirectory(PluginConfig.Folder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void Apply(PosSettings s, WaiterService service, IikoPos pos)
        {
            service.ApplySettings(s);
            // A null PaymentTypes list is passed on as null; otherwise the ids go into a set,
            // which drops duplicates.
            pos.SetPaymentChoice(s.PaymentTypes == null ? null : new HashSet<Guid>(s.PaymentTypes));
        }
    }
}
