// STAND-IN for the EmbedIO web server library, which no package registry here serves.
// Only the members that MobileWaiter.Api's ApiServer calls, over System.Net.HttpListener.
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace EmbedIO
{
    public enum HttpVerbs { Any, Delete, Get, Options, Post }

    public enum HttpListenerMode { EmbedIO }

    /// <summary>
    /// This stub has only two states, so StateChanged fires just when RunAsync starts and stops.
    /// EmbedIO's own WebServerState also has other states, such as Created.
    /// </summary>
    public enum WebServerState { Listening, Stopped }

    public sealed class WebServerStateChangedEventArgs : EventArgs
    {
        public WebServerStateChangedEventArgs(WebServerState newState) => NewState = newState;
        public WebServerState NewState { get; }
    }

    public sealed class WebServerOptions
    {
        internal List<string> Prefixes { get; } = new();
        public WebServerOptions WithUrlPrefix(string prefix) { Prefixes.Add(prefix); return this; }
        /// <summary>The server runs on HttpListener here whatever the mode.</summary>
        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    public interface IWebModule
    {
        string BaseRoute { get; }
        Task HandleRequestAsync(IHttpContext context);
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        /// <summary>The path below the module's base route, starting with "/".</summary>
        string RequestedPath { get; }
        IPEndPoint RemoteEndPoint { get; }
    }

    public interface IHttpRequest
    {
        HttpVerbs HttpVerb { get; }
        string HttpMethod { get; }
        NameValueCollection Headers { get; }
        NameValueCollection QueryString { get; }
        Stream InputStream { get; }
        Encoding ContentEncoding { get; }
    }

    public interface IHttpResponse
    {
        WebHeaderCollection Headers { get; }
        int StatusCode { get; set; }
        string ContentType { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
    }

    public static class HttpContextExtensions
    {
        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            var data = encoding.GetBytes(content);
            context.Response.ContentType = contentType + "; charset=" + encoding.WebName;
            context.Response.ContentLength64 = data.Length;
            await context.Response.OutputStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
    }

    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly List<IWebModule> _modules = new();

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            foreach (var prefix in configure(new WebServerOptions()).Prefixes)
                _listener.Prefixes.Add(prefix);
        }

        public event EventHandler<WebServerStateChangedEventArgs>? StateChanged;

        public WebServer WithModule(IWebModule module) { _modules.Add(module); return this; }

        /// <summary>Listens until the token is cancelled; each request is served on its own task.</summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            _listener.Start();
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(WebServerState.Listening));
            using (cancellationToken.Register(() => _listener.Close()))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested || !_listener.IsListening) { break; }
                    _ = Task.Run(() => ServeAsync(context));
                }
            }
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(WebServerState.Stopped));
        }

        private async Task ServeAsync(HttpListenerContext listenerContext)
        {
            var path = listenerContext.Request.Url.AbsolutePath;
            var module = _modules.FirstOrDefault(m => path.StartsWith(m.BaseRoute, StringComparison.Ordinal));
            try
            {
                if (module is null) listenerContext.Response.StatusCode = 404;
                else await module.HandleRequestAsync(new Context(listenerContext, "/" + path.Substring(module.BaseRoute.Length).TrimStart('/'))).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // An exception from a module ends in a bare 500 with no body in this stub, while
                // EmbedIO passes it to the server's unhandled-exception handler.
                listenerContext.Response.StatusCode = 500;
            }
            finally
            {
                try { listenerContext.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private sealed class Context : IHttpContext, IHttpRequest, IHttpResponse
        {
            private readonly HttpListenerContext _inner;

            public Context(HttpListenerContext inner, string requestedPath)
            {
                _inner = inner;
                RequestedPath = requestedPath;
                HttpVerb = Enum.TryParse<HttpVerbs>(inner.Request.HttpMethod, true, out var verb) ? verb : HttpVerbs.Any;
            }

            public IHttpRequest Request => this;
            public IHttpResponse Response => this;
            public string RequestedPath { get; }
            public IPEndPoint RemoteEndPoint => _inner.Request.RemoteEndPoint;

            public HttpVerbs HttpVerb { get; }
            public string HttpMethod => _inner.Request.HttpMethod;
            NameValueCollection IHttpRequest.Headers => _inner.Request.Headers;
            public NameValueCollection QueryString => _inner.Request.QueryString;
            public Stream InputStream => _inner.Request.InputStream;
            public Encoding ContentEncoding => _inner.Request.ContentEncoding ?? Encoding.UTF8;

            WebHeaderCollection IHttpResponse.Headers => _inner.Response.Headers;
            public int StatusCode { get => _inner.Response.StatusCode; set => _inner.Response.StatusCode = value; }
            public string ContentType { get => _inner.Response.ContentType; set => _inner.Response.ContentType = value; }
            public long ContentLength64 { get => _inner.Response.ContentLength64; set => _inner.Response.ContentLength64 = value; }
            public Stream OutputStream => _inner.Response.OutputStream;
        }
    }
}

namespace EmbedIO.Actions
{
    /// <summary>Hands every request under the base route with the given verb to one callback.</summary>
    public sealed class ActionModule : IWebModule
    {
        private readonly HttpVerbs _verb;
        private readonly Func<IHttpContext, Task> _handler;

        public ActionModule(string baseRoute, HttpVerbs verb, Func<IHttpContext, Task> handler)
        {
            BaseRoute = baseRoute;
            _verb = verb;
            _handler = handler;
        }

        public string BaseRoute { get; }

        public Task HandleRequestAsync(IHttpContext context)
        {
            if (_verb != HttpVerbs.Any && context.Request.HttpVerb != _verb)
            {
                context.Response.StatusCode = 405;
                return Task.CompletedTask;
            }
            return _handler(context);
        }
    }
}
