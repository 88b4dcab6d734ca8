// STAND-IN for the Expo push service that ExponentPushToken[...] tokens belong to: the plug-in's push sender posts to
// it. It prints each message, answers per message, and reports a token it was not told of as not registered.
// Run: mono PushService.exe PORT TOKEN... (the tokens of the phones it knows).
using System.Net;
using System.Text;
using System.Text.Json;

namespace PushStandIn
{
    public sealed class PushService : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly HashSet<string> _known;
        private readonly Action<string> _print;

        public PushService(int port, IEnumerable<string> knownTokens, Action<string> print)
        {
            _known = new HashSet<string>(knownTokens);
            _print = print;
            _listener.Prefixes.Add($"http://*:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var response = context.Response;
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var tickets = new List<object>();
                // This stub reads only a JSON array and needs to, title, body and data on every
                // message; the Expo service also takes a single message object and messages
                // without a title or data.
                foreach (var message in JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.EnumerateArray())
                {
                    var to = message.GetProperty("to").GetString() ?? "";
                    _print($"{to}: {message.GetProperty("title").GetString()} — {message.GetProperty("body").GetString()} {message.GetProperty("data")}");
                    tickets.Add(_known.Contains(to)
                        ? new { status = "ok", id = Guid.NewGuid().ToString() }
                        : new { status = "error", message = $"\"{to}\" is not a registered push notification recipient", details = new { error = "DeviceNotRegistered" } });
                }
                var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { data = tickets }));
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(data, 0, data.Length);
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8210;
            using var service = new PushService(port, args.Skip(1), Console.WriteLine);
            Console.WriteLine($"Push stand-in on port {port}, known tokens: {args.Length - 1}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
