// Stand-in for IIS, not IIS itself: serves the handlers that the Web.config beside it registers
// under system.webServer/handlers, over HttpListener, WebSocket upgrades included.
// Start: dotnet run --project stubs/WebHost -- http://localhost:8080/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using System.Xml.Linq;

namespace WebHost
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            // One instance per path serves every request, whatever IsReusable says; ASP.NET
            // creates one per request when it is false.
            var handlers = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Web.config"))
                .Descendants("handlers").Elements("add")
                .ToDictionary(h => (string)h.Attribute("path"), h => (IHttpHandler)Activator.CreateInstance(Type.GetType((string)h.Attribute("type"), true)));

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var listenerContext = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(listenerContext, handlers));
                }
            });

            return listener;
        }

        private static async Task Serve(HttpListenerContext listenerContext, Dictionary<string, IHttpHandler> handlers)
        {
            var request = listenerContext.Request;

            IHttpHandler handler;
            // Only the last URL segment is looked up, unlike IIS, which matches the whole request
            // path.
            if (!handlers.TryGetValue(request.Url.Segments.Last(), out handler))
            {
                listenerContext.Response.StatusCode = 404;
                listenerContext.Response.Close();
                return;
            }

            var context = new HttpContext(new HttpRequest(request.RawUrl, request.QueryString), request.IsWebSocketRequest);
            HttpContext.Current = context;

            handler.ProcessRequest(context);

            if (context.WebSocketFunction == null)
            {
                listenerContext.Response.Close();
                return;
            }

            // as on IIS, the WebSocket function runs after the request, without HttpContext.Current
            HttpContext.Current = null;
            var webSocketContext = await listenerContext.AcceptWebSocketAsync(null);
            using (var webSocket = webSocketContext.WebSocket)
            {
                await context.WebSocketFunction(new AspNetWebSocketContext(webSocket, request.RawUrl, request.RemoteEndPoint.Address.ToString()));
            }
        }
    }
}
