/*
 * Builds the link that phones use to pair, draws it as a QR image, and renders the cashier's HTML
 * page around it. Render wraps a body in a fixed page shell. LocalBody is used only for loopback
 * callers: it gets a pairing code from the device registry, draws the pairing link as an inline
 * SVG QR, and lists the paired devices and active sessions. PairingQrPng draws the same link as a
 * PNG.
 */
using System;
using System.Linq;
using System.Net;
using MobileWaiter.Core;
using QRCoder;

namespace MobileWaiter.Api
{
    /// <summary>Страница подключения телефонов. Рисуется на той же машине, не требует авторизации.</summary>
    public static class AdminPage
    {
        public static string PairingLink(string publicUrl, string code)
            => "tezorder://pair?url=" + Uri.EscapeDataString(publicUrl) + "&code=" + Uri.EscapeDataString(code);

        public static byte[] PairingQrPng(string publicUrl, string code)
        {
            // Uses medium error correction and 12 pixels per QR module; the generator and QR data
            // are disposed once the PNG bytes exist.
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(PairingLink(publicUrl, code), QRCodeGenerator.ECCLevel.M))
            return new PngByteQRCode(data).GetGraphic(12);
        }

        public static string Render(WaiterService service, string publicUrl, bool isLocal)
        {
            // Remote callers get only a notice, never the code, the address or the device and
            // session lists.
            var body = isLocal ? LocalBody(service, publicUrl) : "<p>Страница подключения телефонов открывается только на самой кассе.</p>";
            return "<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\">\n" +
                "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
                "<title>TezOrder</title>\n" +
                "<style>\n" +
                "body{font-family:system-ui,sans-serif;margin:0;padding:24px;background:#f6f5f2;color:#1d1d1b}\n" +
                "main{max-width:560px;margin:0 auto;background:#fff;border-radius:16px;padding:24px}\n" +
                "h1{font-size:22px;margin:0 0 4px} .muted{color:#6b6a66} svg{width:280px;height:280px}\n" +
                "li{margin:4px 0} .code{font:700 28px ui-monospace,monospace;letter-spacing:2px;margin:0 0 8px} code{background:#f0efeb;padding:2px 6px;border-radius:6px}\n" +
                "</style></head><body><main>\n" +
                "<h1>TezOrder</h1><p class=\"muted\">Касса: " + WebUtility.HtmlEncode(service.TerminalName) + "</p>\n" +
                body + "\n</main></body></html>";
        }

        private static string LocalBody(WaiterService service, string publicUrl)
        {
            var code = service.Devices.GetPairingCode();
            var link = PairingLink(publicUrl, code);
            string svg;
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
            svg = new SvgQRCode(data).GetGraphic(6);

            var devices = service.Devices.Devices;
            var sessions = service.Sessions.Active;
            // An empty list shows one muted placeholder item instead of an empty list. Pairing and
            // activity times are converted to the machine's local time before formatting.
            var deviceList = devices.Count == 0 ? "<li class=\"muted\">пока нет</li>" : string.Concat(
                devices.Select(d => $"<li>{WebUtility.HtmlEncode(d.Name)} <span class=\"muted\">с {d.PairedAt.ToLocalTime():dd.MM HH:mm}</span></li>"));
            var sessionList = sessions.Count == 0 ? "<li class=\"muted\">никто не вошёл</li>" : string.Concat(
                sessions.Select(s => $"<li>{WebUtility.HtmlEncode(s.User.Name)} <span class=\"muted\">активность {s.LastActivity.ToLocalTime():HH:mm}</span></li>"));

            // The code, the URL and all names are HTML-encoded, while the SVG markup from QRCoder
            // is inserted as is.
            return "<h2>Подключить телефон</h2>\n" +
                "<p>Откройте приложение и отсканируйте QR. Если камера не работает, введите адрес и код вручную. Код одноразовый, действует 10 минут.</p>\n" +
                svg + "\n" +
                "<p class=\"code\">" + WebUtility.HtmlEncode(code) + "</p>\n" +
                "<p class=\"muted\">Адрес кассы: <code>" + WebUtility.HtmlEncode(publicUrl) + "</code></p>\n" +
                "<h2>Телефоны</h2><ul>" + deviceList + "</ul>\n" +
                "<h2>Сейчас работают</h2><ul>" + sessionList + "</ul>";
        }
    }
}
