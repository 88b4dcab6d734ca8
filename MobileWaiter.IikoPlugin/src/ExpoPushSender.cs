/*
 * Sends push messages through the Expo push service and reports back the device tokens it no
 * longer accepts. Send posts the messages in batches of up to one hundred as a JSON array and
 * blocks until each answer arrives. It logs every refused batch and every refused message through
 * the log callback. It returns the tokens whose ticket carries the DeviceNotRegistered error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MobileWaiter.Core;

namespace MobileWaiter.IikoPlugin
{
    /// <summary>
    /// Пуши через службу Expo: телефоны присылают токены ExponentPushToken[...]. Служба отвечает по каждому
    /// сообщению; токены, которые она назвала незарегистрированными, возвращаются, чтобы их забыть.
    /// </summary>
    internal sealed class ExpoPushSender : IPushSender
    {
        public const string ExpoUrl = "https://exp.host/--/api/v2/push/send";

        /// <summary>
        /// One HttpClient serves every instance, so connections are reused. A request slower than
        /// 20 seconds fails with an exception out of Send.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        private readonly string _url;
        private readonly Action<string> _log;

        public ExpoPushSender(string url, Action<string> log)
        {
            _url = url;
            _log = log;
        }

        public IReadOnlyList<string> Send(IReadOnlyList<PushMessage> messages)
        {
            var gone = new List<string>();
            // Служба принимает не больше ста сообщений за запрос.
            for (var start = 0; start < messages.Count; start += 100)
            {
                // With 250 messages the loop posts three requests: 0–99, 100–199 and 200–249.
                var chunk = messages.Skip(start).Take(100).ToList();
                var body = JsonSerializer.Serialize(chunk.Select(m => new
                {
                    to = m.To,
                    title = m.Title,
                    body = m.Body,
                    sound = "default",
                    data = new { kind = m.Kind, orderId = m.OrderId, reserveId = m.ReserveId },
                }));
                using (var response = Http.PostAsync(_url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        _log($"Пуши: служба ответила {(int)response.StatusCode}: {text}");
                        // A refused batch is skipped whole, so none of its tokens are reported as
                        // gone.
                        continue;
                    }

                    // Ответы идут в порядке сообщений.
                    var tickets = JsonDocument.Parse(text).RootElement.GetProperty("data").EnumerateArray().ToList();
                    // The ticket at index i belongs to chunk[i]. If fewer tickets come back than
                    // were sent, the extra messages go unchecked.
                    for (var i = 0; i < tickets.Count && i < chunk.Count; i++)
                    {
                        if (tickets[i].GetProperty("status").GetString() == "ok") continue;
                        var error = tickets[i].TryGetProperty("details", out var details) && details.TryGetProperty("error", out var e) ? e.GetString() : null;
                        _log($"Пуш не ушёл на {chunk[i].To}: {error} {(tickets[i].TryGetProperty("message", out var m) ? m.GetString() : "")}");
                        // Only this error marks a token as gone. Every other error is just logged.
                        if (error == "DeviceNotRegistered") gone.Add(chunk[i].To);
                    }
                }
            }
            return gone;
        }
    }
}
