// Stand-in for the maker's web-server library: only the members this project calls, on HttpListener.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Tesses.WebServer
{
    public class Server
    {
        // A server that answers 404 Not Found
        public static readonly Server ServerNull = new Server();

        public virtual Task GetAsync(ServerContext ctx) => ctx.SendTextAsync("Not Found", "text/plain", 404);

        // Listens on all addresses at the port and hands each request to this server.
        public async Task ListenAsync(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            while (true)
            {
                var c = await listener.GetContextAsync();
                var _ = Task.Run(() => GetAsync(new ServerContext(c))).ContinueWith(t => c.Response.Abort(), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }

    public class ServerContext
    {
        private HttpListenerContext ctx;
        public ServerContext(HttpListenerContext ctx) => this.ctx = ctx;
        public string UrlPath => ctx.Request.Url.AbsolutePath;
        public NameValueCollection QueryParams => ctx.Request.QueryString;
        public WebHeaderCollection ResponseHeaders => ctx.Response.Headers;
        public ServerContext WithDate(DateTime date) => WithHeader("Date", date);
        public ServerContext WithLastModified(DateTime date) => WithHeader("Last-Modified", date);
        private ServerContext WithHeader(string name, DateTime date)
        {
            ResponseHeaders[name] = date.ToString("R");
            return this;
        }
        public Task SendTextAsync(string text, string contentType = "text/plain", int statusCode = 200)
        {
            ctx.Response.StatusCode = statusCode;
            return SendBytesAsync(Encoding.UTF8.GetBytes(text), contentType + "; charset=utf-8");
        }
        public async Task SendBytesAsync(byte[] data, string contentType)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            await ctx.Response.OutputStream.WriteAsync(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
