// Stand-in for the part of ASP.NET's System.Web that FENRELIA.Web calls, and nothing more;
// not System.Web itself. The host (IIS, here stubs/WebHost) fills these objects for each request.
using System.Collections.Specialized;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.WebSockets;

namespace System.Web
{
    public interface IHttpHandler
    {
        void ProcessRequest(HttpContext context);

        bool IsReusable { get; }
    }

    public class HttpRequest
    {
        public HttpRequest(string rawUrl, NameValueCollection queryString)
        {
            RawUrl = rawUrl;
            QueryString = queryString;
        }

        public string RawUrl { get; }

        public NameValueCollection QueryString { get; }
    }

    public class HttpContext
    {
        private static readonly AsyncLocal<HttpContext> current = new AsyncLocal<HttpContext>();

        public HttpContext(HttpRequest request, bool isWebSocketRequest)
        {
            Request = request;
            IsWebSocketRequest = isWebSocketRequest;
        }

        // set by the host while the handler serves the request; null in the WebSocket function it runs after it
        public static HttpContext Current
        {
            get { return current.Value; }
            set { current.Value = value; }
        }

        public HttpRequest Request { get; }

        public bool IsWebSocketRequest { get; }

        // the function the handler accepted the WebSocket with, for the host to run
        public Func<AspNetWebSocketContext, Task> WebSocketFunction { get; private set; }

        /// <summary>
        /// This stub stores the function without checking IsWebSocketRequest. ASP.NET throws when
        /// the request is not a WebSocket request.
        /// </summary>
        public void AcceptWebSocketRequest(Func<AspNetWebSocketContext, Task> userFunc)
        {
            WebSocketFunction = userFunc;
        }
    }
}

namespace System.Web.WebSockets
{
    public class AspNetWebSocketContext
    {
        public AspNetWebSocketContext(WebSocket webSocket, string rawUrl, string userHostAddress)
        {
            WebSocket = webSocket;
            RawUrl = rawUrl;
            UserHostAddress = userHostAddress;
        }

        public WebSocket WebSocket { get; }

        public string RawUrl { get; }

        public string UserHostAddress { get; }
    }
}

namespace System.Web.Script.Serialization
{
    public class JavaScriptSerializer
    {
        public string Serialize(object obj)
        {
            return System.Text.Json.JsonSerializer.Serialize(obj);
        }

        public T Deserialize<T>(string input)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(input);
        }
    }
}
