/*
 * Hosts the phone API and the pairing page on an EmbedIO server. Every request, whatever its verb,
 * goes to Handle, which applies optional CORS, passes the split path to Route, and writes the
 * returned object as HTML, raw image bytes or JSON. Route turns GUID segments into {id}, so each
 * endpoint is one (verb, pattern) case. A few cases need no session; the rest run only after the
 * session store accepts the bearer token and device key. Thrown errors become JSON error bodies,
 * and POST and DELETE requests that succeed bump the change counter that the changes long-poll
 * waits on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Actions;
using MobileWaiter.Core;
using MobileWaiter.Core.Model;

namespace MobileWaiter.Api
{
    /// <summary>
    /// Init-only settings. Port feeds both the listener prefix and the guessed public URL,
    /// ServerVersion is reported by the info endpoint, and AllowCors enables the wildcard headers
    /// and the preflight short-circuit in Handle.
    /// </summary>
    public sealed class ApiOptions
    {
        public int Port { get; init; } = 8205;
        /// <summary>null — определить автоматически по сетевому адресу.</summary>
        public string? PublicUrl { get; init; }
        public string ServerVersion { get; init; } = "0.1.0";
        public bool AllowCors { get; init; }
    }

    /// <summary>
    /// Embedded Web API + кассовая страница подключения. URL телефона собирается из LAN-адреса машины.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        /// <summary>
        /// Header carrying the key a device receives when it pairs; it is passed to Login and Touch
        /// and is listed among the CORS allowed headers.
        /// </summary>
        public const string DeviceHeader = "X-Device-Key";
        /// <summary>
        /// UTF-8 without a byte-order mark, used for both HTML and JSON responses.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        private readonly WaiterService _service;
        private readonly ApiOptions _options;
        private readonly Action<string, Exception?> _log;
        /// <summary>
        /// _server and _cts stay null until Start runs, and Dispose tolerates that.
        /// </summary>
        private WebServer? _server;
        private CancellationTokenSource? _cts;

        public ApiServer(WaiterService service, ApiOptions options, Action<string, Exception?> log)
        {
            _service = service;
            _options = options;
            _log = log;
        }

        public string PublicUrl => _options.PublicUrl ?? $"http://{NetworkInfo.GuessLanAddress()}:{_options.Port}";

        public void Start()
        {
            _cts = new CancellationTokenSource();
            // Listens on every interface at the configured port using EmbedIO's own listener. A
            // single ActionModule at the root sends every path and verb to Handle, so all routing
            // lives in Route.
            _server = new WebServer(o => o.WithUrlPrefix($"http://*:{_options.Port}/").WithMode(HttpListenerMode.EmbedIO))
                .WithModule(new ActionModule("/", HttpVerbs.Any, Handle));
            _server.StateChanged += (_, e) => _log($"API: {e.NewState}", null);
            // RunAsync is not awaited: Start returns at once and the server runs in the background
            // until Dispose cancels _cts.
            _server.RunAsync(_cts.Token);
        }

        public void Dispose()
        {
            // Cancelling first ends RunAsync and signals the token handed to pending changes
            // long-polls; only then is the server disposed.
            _cts?.Cancel();
            _server?.Dispose();
        }

        private async Task Handle(IHttpContext ctx)
        {
            // With CORS on, every response carries the wildcard headers, and an OPTIONS preflight
            // gets 204 before any routing or session check.
            if (_options.AllowCors)
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization, " + DeviceHeader;
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
                if (ctx.Request.HttpVerb == HttpVerbs.Options) { ctx.Response.StatusCode = 204; return; }
            }
            // Trailing slashes are dropped and the split below removes empty segments, so
            // /api/v1/info/ routes like /api/v1/info, and the root becomes an empty segment array.
            var path = ctx.RequestedPath.TrimEnd('/');
            try
            {
                var result = await Route(ctx, ctx.Request.HttpVerb, path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                // Any POST or DELETE that returns without throwing advances the change counter
                // before the response is written, which wakes long-polling phones. A request that
                // throws doesn't bump it here (added items that fail to send bump it in their route).
                if (ctx.Request.HttpVerb == HttpVerbs.Post || ctx.Request.HttpVerb == HttpVerbs.Delete) _service.Changes.Bump();
                // The result type picks the encoding: an HtmlResult is sent as text/html, a
                // MenuImage as its raw bytes with a one-day private cache, and anything else as
                // JSON with status 200. A null result becomes {"ok":true}.
                switch (result)
                {
                    case HtmlResult h: await ctx.SendStringAsync(h.Html, "text/html", Utf8); break;
                    case MenuImage img:
                        ctx.Response.ContentType = img.ContentType;
                        ctx.Response.Headers["Cache-Control"] = "private, max-age=86400";
                        ctx.Response.ContentLength64 = img.Data.Length;
                        await ctx.Response.OutputStream.WriteAsync(img.Data, 0, img.Data.Length);
                        break;
                    default: await SendJson(ctx, 200, result ?? new { ok = true }); break;
                }
            }
            catch (WaiterError e) { await SendJson(ctx, e.HttpStatus, new ErrorDto(e.Code, e.Message)); }
            catch (JsonException) { await SendJson(ctx, 400, new ErrorDto("bad_json", "Неверный формат запроса")); }
            catch (Exception e)
            {
                // Exceptions other than WaiterError and JsonException are logged with the method
                // and path and answered with a generic 500. A WaiterError keeps its own code,
                // message and status, and malformed JSON gets 400 bad_json.
                _log($"API {ctx.Request.HttpMethod} {path} упал", e);
                await SendJson(ctx, 500, new ErrorDto("internal", "Ошибка на кассе. Попробуйте ещё раз"));
            }
        }

        /// <summary>
        /// Each segment that parses as a GUID becomes {id}. For example, /api/v1/orders/g1/items/g2
        /// gives r = [orders, g1, items, g2] and the route orders/{id}/items/{id}, and handlers
        /// read the ids back by position as r[1] and r[3]. An id that is not a valid GUID keeps its
        /// literal text in the pattern, so no case matches and the default NotFound is thrown.
        /// </summary>
        private async Task<object?> Route(IHttpContext ctx, HttpVerbs verb, string[] p)
        {
            // A GET on the bare root serves the pairing page; whether the page shows the code
            // depends on the caller connecting over loopback.
            if (p.Length == 0 && verb == HttpVerbs.Get)
                return new HtmlResult(AdminPage.Render(_service, PublicUrl, IsLocal(ctx)));
            // Everything else must start with api/v1; a shorter path or any other prefix is
            // NotFound.
            if (p.Length < 2 || p[0] != "api" || p[1] != "v1") throw WaiterError.NotFound("Адрес");
            var r = p.Skip(2).ToArray();
            var route = string.Join("/", r.Select(segment => Guid.TryParse(segment, out _) ? "{id}" : segment));

            // These routes work without a session: server info, pairing with a code, and PIN login
            // with the device key header.
            switch ((verb, route))
            {
                case (HttpVerbs.Get, "info"):
                    return new InfoDto(_service.TerminalName, _options.ServerVersion, 1);
                case (HttpVerbs.Post, "devices/pair"):
                    var pair = await ReadBody<PairRequest>(ctx);
                    // A missing code or device name is passed on as an empty string rather than
                    // null; only the new device key and the terminal name are returned.
                    return new PairResponse(_service.Pair(pair.Code ?? "", pair.DeviceName ?? "").Key, _service.TerminalName);
                case (HttpVerbs.Post, "auth/pin"):
                    var pin = await ReadBody<PinRequest>(ctx);
                    // If the device key header is absent, Login receives null.
                    var session = _service.Login(ctx.Request.Headers[DeviceHeader], pin.Pin);
                    return new LoginResponse(session.Token, UserDto.From(session.User, _service.Settings, _service.CanSkipMarks));
            }

            // Every route below runs only after Touch returns a session for the bearer token and
            // device key; if Touch throws, Handle turns its error into the response before any
            // body is read.
            var s = _service.Sessions.Touch(BearerToken(ctx), ctx.Request.Headers[DeviceHeader]);
            var me = s.User;
            switch ((verb, route))
            {
                case (HttpVerbs.Post, "auth/logout"):
                    _service.Logout(s);
                    return null;
                case (HttpVerbs.Post, "devices/push"):
                    var pushBody = await ReadBody<PushTokenRequest>(ctx);
                    _service.RegisterPush(s, pushBody.Token);
                    return null;

                case (HttpVerbs.Get, "me"): return UserDto.From(me, _service.Settings, _service.CanSkipMarks);
                case (HttpVerbs.Get, "me/stats"):
                    // period is passed through as raw query text, or null when absent.
                    return _service.GetStats(me, ctx.Request.QueryString["period"]);
                case (HttpVerbs.Get, "history"):
                    return _service.GetHistory(me, ctx.Request.QueryString["period"]);
                case (HttpVerbs.Get, "history/{id}"):
                    return _service.GetClosedOrder(me, Guid.Parse(r[1]));
                case (HttpVerbs.Get, "changes"):
                {
                    // A missing or non-numeric since leaves it at 0. The wait is capped at 25
                    // seconds and tied to the server's token, and its value is returned as {seq};
                    // as a GET, this route never bumps the counter itself.
                    long.TryParse(ctx.Request.QueryString["since"], out var since);
                    var version = await _service.Changes.WaitAsync(since, TimeSpan.FromSeconds(25), _cts?.Token ?? CancellationToken.None);
                    return new { seq = version };
                }
                case (HttpVerbs.Get, "halls"):
                    return _service.GetHalls(me);
                case (HttpVerbs.Get, "menu"):
                {
                    // An absent or malformed orderId becomes null rather than an error.
                    return _service.GetMenu(me, Guid.TryParse(ctx.Request.QueryString["orderId"], out var orderId) ? orderId : null);
                }
                case (HttpVerbs.Get, "menu/images/{id}"):
                    // This pattern has the literal images at r[1], so the image id is r[2]; the
                    // MenuImage result is written by Handle as raw bytes.
                    return _service.GetMenuImage(Guid.Parse(r[2]));
                case (HttpVerbs.Get, "stoplist"):
                    return _service.GetStopList();
                case (HttpVerbs.Get, "orders"):
                    // Only the exact text false turns mine off; a missing parameter or any other
                    // value means true.
                    return _service.GetOrders(me, ctx.Request.QueryString["mine"] != "false");
                case (HttpVerbs.Get, "orders/{id}"):
                    return _service.GetOrder(me, Guid.Parse(r[1]));
                case (HttpVerbs.Delete, "orders/{id}"):
                    _service.DeleteOrder(me, Guid.Parse(r[1]));
                    return null;
                case (HttpVerbs.Delete, "orders/{id}/items/{id}"):
                    // The order and item ids come from positions 1 and 3; revision is forwarded as
                    // raw query text.
                    return _service.RemoveNewItem(me, Guid.Parse(r[1]), Guid.Parse(r[3]), ctx.Request.QueryString["revision"]);
                case (HttpVerbs.Get, "discount-types"):
                    return _service.GetDiscountTypes();
                case (HttpVerbs.Get, "price-categories"):
                    return _service.GetPriceCategories();
                case (HttpVerbs.Get, "removal-reasons"):
                    return _service.GetRemovalReasons();
                case (HttpVerbs.Get, "payment-types"):
                    return _service.GetPaymentTypes();
                case (HttpVerbs.Get, "colleagues"):
                    return _service.GetColleagues();
                case (HttpVerbs.Get, "customers"):
                    return _service.SearchCustomers(me, ctx.Request.QueryString["query"]);
                case (HttpVerbs.Post, "customers"):
                {
                    var body = await ReadBody<NewCustomerRequest>(ctx);
                    return _service.CreateCustomer(me, body.Name, body.Phone, body.CardNumber);
                }
                case (HttpVerbs.Post, "orders/{id}/customers"):
                {
                    var body = await ReadBody<CustomerRequest>(ctx);
                    return _service.AddCustomer(me, Guid.Parse(r[1]), body.CustomerId);
                }
                case (HttpVerbs.Delete, "orders/{id}/customers/{id}"):
                    return _service.RemoveCustomer(me, Guid.Parse(r[1]), Guid.Parse(r[3]));
                case (HttpVerbs.Get, "deliveries"):
                    return _service.GetDeliveries(me);
                case (HttpVerbs.Post, "deliveries"):
                {
                    var body = await ReadBody<NewDelivery>(ctx);
                    return _service.CreateDelivery(me, body);
                }
                case (HttpVerbs.Get, "streets"):
                    return _service.SearchStreets(ctx.Request.QueryString["query"]);

                case (HttpVerbs.Get, "reserves"):
                {
                    // The date is parsed with the invariant culture, so a form such as yyyy-MM-dd
                    // reads the same on any machine locale; a missing or unparseable value becomes
                    // null.
                    return _service.GetReserves(me, DateTime.TryParse(ctx.Request.QueryString["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null);
                }
                case (HttpVerbs.Get, "reserves/{id}"):
                    return _service.GetReserve(me, Guid.Parse(r[1]));
                case (HttpVerbs.Post, "reserves"):
                {
                    var body = await ReadBody<NewReserve>(ctx);
                    return _service.CreateReserve(me, body);
                }
                case (HttpVerbs.Post, "reserves/{id}"):
                {
                    var body = await ReadBody<ReserveChange>(ctx);
                    return _service.ChangeReserve(me, Guid.Parse(r[1]), body);
                }
                case (HttpVerbs.Post, "reserves/{id}/cancel"):
                {
                    var body = await ReadBody<CancelReserveRequest>(ctx);
                    _service.CancelReserve(me, Guid.Parse(r[1]), body.Reason, body.ManagerPin);
                    return null;
                }
                case (HttpVerbs.Post, "reserves/{id}/open"):
                    return _service.OpenReserve(me, Guid.Parse(r[1]));
                case (HttpVerbs.Post, "reserves/{id}/order"):
                    return _service.GetReserveOrder(me, Guid.Parse(r[1]));

                case (HttpVerbs.Post, "orders"):
                {
                    var body = await ReadBody<CreateOrderRequest>(ctx);
                    return _service.CreateOrder(me, body.TableId, body.GuestsCount);
                }
                case (HttpVerbs.Post, "orders/{id}/items"):
                {
                    var body = await ReadBody<AddItemsRequest>(ctx);
                    // A missing Items list becomes an empty list, so AddItems always receives a
                    // collection.
                    var order = _service.AddItems(me, Guid.Parse(r[1]), body.Items ?? new List<NewOrderItem>(), body.Revision);
                    // With Send set, the returned order's id goes to SendToKitchen with no item
                    // list once the items are added. If sending fails, the items stay added, so
                    // the change counter is bumped before the error goes out.
                    try
                    {
                        return body.Send ? _service.SendToKitchen(me, order.Id) : order;
                    }
                    catch
                    {
                        _service.Changes.Bump();
                        throw;
                    }
                }
                case (HttpVerbs.Post, "orders/{id}/send"):
                {
                    // The body is optional: an empty body gives null, so SendToKitchen receives no
                    // item list.
                    var body = await ReadOptionalBody<SendRequest>(ctx);
                    return _service.SendToKitchen(me, Guid.Parse(r[1]), body?.ItemIds);
                }
                case (HttpVerbs.Post, "orders/{id}/guests"):
                    return _service.AddGuest(me, Guid.Parse(r[1]));
                case (HttpVerbs.Post, "orders/{id}/guests/{id}/move"):
                {
                    var body = await ReadBody<TargetOrderRequest>(ctx);
                    return _service.MoveGuest(me, Guid.Parse(r[1]), Guid.Parse(r[3]), body.TargetOrderId);
                }
                case (HttpVerbs.Post, "orders/{id}/items/{id}/guest"):
                {
                    var body = await ReadBody<ItemGuestRequest>(ctx);
                    return _service.MoveItemToGuest(me, Guid.Parse(r[1]), Guid.Parse(r[3]), body.GuestId);
                }
                case (HttpVerbs.Post, "orders/{id}/items/{id}/mark"):
                {
                    var body = await ReadBody<MarkRequest>(ctx);
                    return _service.SetMarkingCode(me, Guid.Parse(r[1]), Guid.Parse(r[3]), body?.Code);
                }
                case (HttpVerbs.Post, "orders/{id}/items/{id}/mark-skip"):
                    return _service.SkipMark(me, Guid.Parse(r[1]), Guid.Parse(r[3]));
                case (HttpVerbs.Post, "orders/{id}/items/{id}/course"):
                {
                    var body = await ReadBody<CourseRequest>(ctx);
                    return _service.ChangeCourse(me, Guid.Parse(r[1]), Guid.Parse(r[3]), body.Course);
                }
                case (HttpVerbs.Post, "orders/{id}/merge"):
                {
                    var body = await ReadBody<TargetOrderRequest>(ctx);
                    return _service.MergeOrders(me, Guid.Parse(r[1]), body.TargetOrderId);
                }
                case (HttpVerbs.Post, "orders/{id}/bill/cancel"):
                {
                    // The body is optional, so a call without a manager PIN reaches CancelBill
                    // with null.
                    var body = await ReadOptionalBody<ManagerRequest>(ctx);
                    return _service.CancelBill(me, Guid.Parse(r[1]), body?.ManagerPin);
                }
                case (HttpVerbs.Post, "orders/{id}/discounts"):
                {
                    var body = await ReadBody<DiscountRequest>(ctx);
                    return _service.AddDiscount(me, Guid.Parse(r[1]), body.DiscountTypeId, body.ManagerPin);
                }
                case (HttpVerbs.Post, "orders/{id}/discounts/{id}/remove"):
                {
                    var body = await ReadOptionalBody<ManagerRequest>(ctx);
                    return _service.RemoveDiscount(me, Guid.Parse(r[1]), Guid.Parse(r[3]), body?.ManagerPin);
                }
                case (HttpVerbs.Post, "orders/{id}/price-category"):
                {
                    var body = await ReadBody<PriceCategoryRequest>(ctx);
                    return _service.SetPriceCategory(me, Guid.Parse(r[1]), body.PriceCategoryId, body.ManagerPin);
                }
                case (HttpVerbs.Post, "orders/{id}/items/{id}/serve"):
                    return _service.ServeItem(me, Guid.Parse(r[1]), Guid.Parse(r[3]));
                case (HttpVerbs.Post, "orders/{id}/items/delete-printed"):
                {
                    var body = await ReadBody<DeletePrintedRequest>(ctx);
                    return _service.DeletePrintedItems(me, Guid.Parse(r[1]), body.ItemIds, body.ReasonId, body.Comment, body.ManagerPin);
                }
                case (HttpVerbs.Post, "orders/{id}/bill"):
                    return _service.PrintBill(me, Guid.Parse(r[1]));
                case (HttpVerbs.Post, "orders/{id}/pay"):
                {
                    var body = await ReadBody<PayRequest>(ctx);
                    return _service.Pay(me, Guid.Parse(r[1]), body.Payments, body.Revision, body.SkipMarks);
                }
                case (HttpVerbs.Post, "orders/{id}/table"):
                {
                    var body = await ReadBody<ChangeTableRequest>(ctx);
                    return _service.ChangeTable(me, Guid.Parse(r[1]), body.TableId);
                }
                case (HttpVerbs.Post, "orders/{id}/waiter"):
                {
                    var body = await ReadBody<ChangeWaiterRequest>(ctx);
                    return _service.ChangeWaiter(me, Guid.Parse(r[1]), body.WaiterId);
                }
                case (HttpVerbs.Post, "orders/{id}/comment"):
                {
                    var body = await ReadBody<CommentRequest>(ctx);
                    return _service.SetComment(me, Guid.Parse(r[1]), body.Comment);
                }
                case (HttpVerbs.Post, "orders/{id}/split"):
                {
                    var body = await ReadBody<SplitRequest>(ctx);
                    return _service.SplitOrder(me, Guid.Parse(r[1]), body.ItemIds, body.Revision);
                }
                // Unknown patterns, and known patterns used with the wrong verb, end here.
                default:
                    throw WaiterError.NotFound("Адрес");
            }
        }

        /// <summary>
        /// Accepts only the exact, case-sensitive prefix "Bearer ". The seven prefix characters are
        /// cut off and the rest is trimmed, so "Bearer  abc " yields abc. A missing header or any
        /// other scheme gives null, which is passed to Touch unchanged.
        /// </summary>
        private static string? BearerToken(IHttpContext ctx)
        {
            var h = ctx.Request.Headers["Authorization"];
            return h != null && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h.Substring(7).Trim() : null;
        }

        /// <summary>
        /// Only loopback peers count as local, so opening the page through the LAN address on the
        /// cashier machine itself counts as remote and hides the pairing code.
        /// </summary>
        private static bool IsLocal(IHttpContext ctx) => IPAddress.IsLoopback(ctx.RemoteEndPoint.Address);

        /// <summary>
        /// Same checks as ReadBody, except that a blank body, or the JSON literal null, yields null
        /// instead of an error.
        /// </summary>
        private static async Task<T?> ReadOptionalBody<T>(IHttpContext ctx) where T : class
        {
            // Chunked uploads are refused with 411, so clients must send Content-Length.
            if ((ctx.Request.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new WaiterError("length_required", "Нужен заголовок Content-Length", 411);
            var raw = await ctx.GetRequestBodyAsStringAsync();
            // The limit counts characters of the decoded string, so 1,000,001 characters or more
            // gives 413.
            if (raw.Length > 1_000_000) throw new WaiterError("too_large", "Запрос слишком большой", 413);
            return String.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, Json);
        }

        private static async Task<T> ReadBody<T>(IHttpContext ctx) where T : class
        {
            if ((ctx.Request.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new WaiterError("length_required", "Нужен заголовок Content-Length", 411);
            var raw = await ctx.GetRequestBodyAsStringAsync();
            if (raw.Length > 1_000_000) throw new WaiterError("too_large", "Запрос слишком большой", 413);
            // A blank body, or one that deserializes to null, is a 400 here. Malformed JSON throws
            // JsonException, which Handle also answers with 400.
            return String.IsNullOrWhiteSpace(raw)
                ? throw new WaiterError("bad_json", "Пустой запрос", 400)
                : (JsonSerializer.Deserialize<T>(raw, Json) ?? throw new WaiterError("bad_json", "Пустой запрос", 400));
        }

        private static async Task SendJson(IHttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.Headers["Cache-Control"] = "no-store";
            // Serializes with the body's runtime type, so anonymous objects such as { seq } and
            // ErrorDto are written with their own properties; no-store keeps JSON replies out of
            // caches, unlike menu images.
            await ctx.SendStringAsync(JsonSerializer.Serialize(body, body.GetType(), Json), "application/json", Utf8);
        }
        /// <summary>
        /// Wrapper that lets Handle tell page HTML apart from a result that should be sent as JSON.
        /// </summary>
        private sealed class HtmlResult { public string Html { get; } public HtmlResult(string html) => Html = html; }
    }
}
