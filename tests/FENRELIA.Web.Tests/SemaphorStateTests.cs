using FENRELIA.WebService;
using FENRELIA.WebService.Common;
using FENRELIA.WebService.Model;
using FENRELIA.WebService.Service;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FENRELIA.Web.Tests
{
    // The handler keeps its clients and pushes in static fields: each test uses its own action code.
    public class SemaphorStateTests : IDisposable
    {
        private readonly HttpClient http = new HttpClient();
        private readonly HttpListener host;
        private readonly string prefix;

        /// <summary>
        /// Port 0 lets the system pick a free port, and the probe is stopped so the host can take
        /// it; xUnit builds a new instance, so a new host, for each test.
        /// </summary>
        public SemaphorStateTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            host = WebHost.Host.Start(prefix);
        }

        public void Dispose()
        {
            host.Close();
        }

        private async Task<ClientWebSocket> Connect()
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri("ws" + prefix.Substring(4) + "FENRELIASemaphorState"), CancellationToken.None);
            return socket;
        }

        private static async Task<string> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[2048];
            // One receive of up to 2048 bytes takes one whole reply or push; the five-second token
            // makes a frame that never comes fail the test instead of hanging it.
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(5000).Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        private static async Task<JObject> Ask(ClientWebSocket socket, object request)
        {
            // The next frame is taken as the handler's answer, an object with resultCode and
            // responseData.
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(request))), WebSocketMessageType.Text, true, CancellationToken.None);
            return JObject.Parse(await Receive(socket));
        }

        private static Task<JObject> Register(ClientWebSocket socket, string code, long[] ids, bool merge = false, long timeStamp = 0)
        {
            // messageData is itself JSON in a string: an array holding one registration of code,
            // ids and merge flag.
            var registrations = new JArray(new JObject { ["actionCode"] = code, ["actionParams"] = new JArray(ids), ["mergeParams"] = merge });
            return Ask(socket, new { messageType = "actionsDef", messageData = registrations.ToString(), semaphorDataTimeStamp = timeStamp });
        }

        private async Task Push(string query)
        {
            (await http.GetAsync(prefix + "FENRELIASemaphorState?" + query)).EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task Push_reaches_only_sockets_registered_for_its_code_and_id()
        {
            var two = await Connect();
            var three = await Connect();
            await Register(two, "PUSH", new long[] { 1, 2 });
            await Register(three, "PUSH", new long[] { 3 });

            // Only the first, fifth and sixth pushes are complete; the others lack state or code
            // or have a non-numeric id. Because two then receives red and blue back to back, none
            // of the incomplete pushes reached it.
            await Push("semaphorState=red&actionCode=PUSH&objectId=2");
            await Push("actionCode=PUSH&objectId=2");
            await Push("semaphorState=red&objectId=2");
            await Push("semaphorState=red&actionCode=PUSH&objectId=x");
            await Push("semaphorState=green&actionCode=PUSH&objectId=3");
            await Push("semaphorState=blue&actionCode=PUSH&objectId=2");

            Assert.Equal("PUSH|red|2", await Receive(two));
            Assert.Equal("PUSH|blue|2", await Receive(two));
            Assert.Equal("PUSH|green|3", await Receive(three));
        }

        [Fact]
        public async Task Register_with_merge_adds_ids_and_without_it_replaces_them()
        {
            var socket = await Connect();
            var answer = await Register(socket, "MERGE", new long[] { 1 });
            Assert.Equal(200, (int)answer["resultCode"]);
            Assert.Equal("OK", (string)answer["responseData"]);

            // With merge the ids become {1, 2}, so the push for 1 still arrives.
            await Register(socket, "MERGE", new long[] { 2 }, merge: true);
            await Push("semaphorState=red&actionCode=MERGE&objectId=1");
            Assert.Equal("MERGE|red|1", await Receive(socket));

            // Without merge the ids become {3}, so the push for 2 is not delivered and the next
            // frame is the one for 3.
            await Register(socket, "MERGE", new long[] { 3 });
            await Push("semaphorState=red&actionCode=MERGE&objectId=2");
            await Push("semaphorState=red&actionCode=MERGE&objectId=3");
            Assert.Equal("MERGE|red|3", await Receive(socket));
        }

        [Fact]
        public async Task Register_answers_other_types_empty_bad_data_500_and_text_that_is_not_json_ends_the_connection()
        {
            var socket = await Connect();
            // A type other than actionsDef gets an empty responseData; messageData that is a JSON
            // object instead of an array gets 500.
            Assert.Equal("", (string)(await Ask(socket, new { messageType = "other", messageData = "[]" }))["responseData"]);
            Assert.Equal(500, (int)(await Ask(socket, new { messageType = "actionsDef", messageData = "{\"a\":1}" }))["resultCode"]);

            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("not json")), WebSocketMessageType.Text, true, CancellationToken.None);
            // A clean close would make the receive return a close frame; the throw shows the
            // connection was ended without one.
            await Assert.ThrowsAsync<WebSocketException>(() => Receive(socket));
        }

        [Fact]
        public async Task Catch_up_resends_a_push_newer_than_the_registration_right_after_the_ok()
        {
            // No client holds CATCHUP id 5 yet, so this push can only reach one later if the
            // handler keeps it.
            await Push("semaphorState=red&actionCode=CATCHUP&objectId=5");

            var older = await Connect();
            // The timestamp is in DateTime ticks. A minute before now is older than the kept push,
            // so that push follows the OK that Register has already read.
            await Register(older, "CATCHUP", new long[] { 5 }, timeStamp: DateTime.Now.AddMinutes(-1).Ticks);
            Assert.Equal("CATCHUP|red|5", await Receive(older));

            var newer = await Connect();
            // A minute after now is newer than the red push, so nothing is resent and the first
            // frame is the green one.
            await Register(newer, "CATCHUP", new long[] { 5 }, timeStamp: DateTime.Now.AddMinutes(1).Ticks);
            await Push("semaphorState=green&actionCode=CATCHUP&objectId=5");
            Assert.Equal("CATCHUP|green|5", await Receive(newer));
        }

        [Fact]
        public async Task Close_is_answered_and_the_next_push_passes_closed_sockets_by_and_lets_dropped_ones_go()
        {
            var closing = await Connect();
            var staying = await Connect();
            var dropping = await Connect();
            await Register(closing, "CLOSE", new long[] { 1 });
            await Register(staying, "CLOSE", new long[] { 1 });
            await Register(dropping, "DROP", new long[] { 1 });

            await closing.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            // CloseAsync ends in Closed only once the server has answered the close frame.
            Assert.Equal(WebSocketState.Closed, closing.State);

            dropping.Abort();
            // The handler's private static webSockets table maps each server-side socket to its
            // registrations, action code to ids. It is read by reflection to find the socket
            // registered for DROP.
            var clients = (IDictionary)typeof(WebSocketHandler<Dictionary<string, List<long>>, FenreliaMessage>).GetField("webSockets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Func<WebSocket[]> dropped = () => clients.Keys.Cast<WebSocket>().Where(s => ((Dictionary<string, List<long>>)clients[s]).ContainsKey("DROP")).ToArray();
            // This waits up to 500 × 10 ms for the server side of the aborted socket to leave
            // Open; Single also requires it to be still in the table.
            for (int i = 0; i < 500 && dropped().Single().State == WebSocketState.Open; i++)
            {
                await Task.Delay(10);
            }

            // The CLOSE push must reach staying despite the closed socket. It also removes the
            // aborted socket, which was never registered for CLOSE.
            await Push("semaphorState=red&actionCode=CLOSE&objectId=1");
            Assert.Equal("CLOSE|red|1", await Receive(staying));
            Assert.Empty(dropped());
        }

        [Fact]
        public async Task A_bad_push_is_logged()
        {
            // A 32-digit GUID is not a number, so the push is rejected, and it makes this URL
            // unique in the shared log.
            var query = "semaphorState=red&actionCode=LOGGED&objectId=" + Guid.NewGuid().ToString("N");
            await Push(query);

            // FileShare.ReadWrite allows reading while log4net holds the file open; the line must
            // already be written when the push returns.
            using (var reader = new StreamReader(new FileStream(Path.Combine(AppContext.BaseDirectory, "logs", "FENRELIAWebService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("ERROR FENRELIAWebService - The HTTP message does not contain expected parameters! (URL: /FENRELIASemaphorState?" + query + ")", reader.ReadToEnd());
            }
        }

        [Fact]
        public void JsonSerializer_gives_back_what_it_serialized()
        {
            var serializer = new JsonSerializer();
            var message = new WSRequestMessage { MessageType = "actionsDef", MessageData = "[]", SemaphorDataTimeStamp = 42 };

            var back = serializer.Deserialize<WSRequestMessage>(serializer.Serialize(message));

            Assert.Equal(message.MessageType, back.MessageType);
            Assert.Equal(message.MessageData, back.MessageData);
            Assert.Equal(message.SemaphorDataTimeStamp, back.SemaphorDataTimeStamp);
        }
    }
}
