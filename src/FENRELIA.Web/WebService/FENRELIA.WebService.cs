/*
 * Connects HTTP requests to WebSocket clients. An ASP.NET handler accepts WebSocket upgrades and
 * passes plain HTTP requests to a generic WebSocketHandler. Each WebSocket connection is
 * registered with parameters from the IWSService. Its frames are then deserialized and passed to
 * the service, which updates those parameters; each frame is answered with a JSON
 * WSResponseMessage, followed by a resend of stored messages newer than the client's data. A valid
 * HTTP message is stored as the latest for its identification text and pushed to every socket the
 * service selects. The socket dictionary and stored messages are static and guarded by one lock on
 * webSockets, while sends to each socket are serialized through a per-socket semaphore.
 */
using FENRELIA.WebService.Common;
using FENRELIA.WebService.Interfaces;
using FENRELIA.WebService.Service;
using FENRELIA.WebService.Service.Model;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using FENRELIA.WebService.Exceptions;
using FENRELIA.WebService.Model;



namespace FENRELIA.WebService
{
    /// <summary>
    /// ASP.NET entry point. Each instance builds its own WebSocketHandler, but registered sockets
    /// and stored messages live in that closed generic type's static fields, so all instances share
    /// them.
    /// </summary>
    public class FENRELIASemaphorState : IHttpHandler
    {
        private static readonly ILog log = LogManager.GetLogger("FENRELIAWebService");

        private WebSocketHandler<Dictionary<string, List<long>>, FenreliaMessage> wsHandler;

        public FENRELIASemaphorState()
        {
            log.Debug("Handler FENRELIASemaphorState is starting.");

            FENRELIASemaphorService fenreliaMessageProcessingService = new FENRELIASemaphorService();
            wsHandler = new WebSocketHandler<Dictionary<string, List<long>>, FenreliaMessage>(fenreliaMessageProcessingService);

        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // Upgrade requests get a receive loop through AcceptWebSocketRequest; any other
                // request is treated as an incoming state message to broadcast.
                if (context.IsWebSocketRequest)
                {
                    log.Debug("Handler FENRELIASemaphorState is receiving new WS connection request. (URL: " + context.Request.RawUrl + ")");
                    context.AcceptWebSocketRequest(wsHandler.WebSocketRequestHandler);
                }
                else
                {
                    log.Debug("Handler FENRELIASemaphorState is receiving new HTTP request. (URL: " + context.Request.RawUrl + ")");
                    wsHandler.ProcessHTTPMessage(context);
                }

            }
            catch (Exception err)
            {
                // Exceptions stop at this handler and are only logged.
                log.Error("Processing of the request failed! RawUrl: " + context.Request.RawUrl, err);
            }
        }

        public bool IsReusable
        {
            get
            {
                // Returning true lets ASP.NET reuse one instance for many requests; the only
                // instance field, wsHandler, is set once in the constructor and never reassigned.
                return true;
            }
        }

       
    }

    /// <summary>
    /// Generic over the per-socket parameter type and the HTTP message type; the injected service
    /// supplies parsing, registration updates, reply text and the choice of receivers.
    /// </summary>
    public class WebSocketHandler<TWSParameter, THTTPMessage> where THTTPMessage : IHttpMessageData
    {

        private static readonly ILog log = LogManager.GetLogger("FENRELIAWebService");

        /// <summary>
        /// Every connected socket mapped to its registration parameters, static per closed generic
        /// type; every read and write happens under lock (webSockets).
        /// </summary>
        private static Dictionary<WebSocket, TWSParameter> webSockets = new Dictionary<WebSocket, TWSParameter>();
        /// <summary>
        /// Latest HTTP message per identification text (action code and object id, e.g. "A1|42"),
        /// overwritten by each newer message and used to resend state to clients that register
        /// later. It is guarded by the same lock as webSockets.
        /// </summary>
        private static Dictionary<string, THTTPMessage> sendedMessages = new Dictionary<string, THTTPMessage>();


        // a WebSocket takes one send at a time: each socket's sends wait here for the one before
        private static ConditionalWeakTable<WebSocket, SemaphoreSlim> sendLocks = new ConditionalWeakTable<WebSocket, SemaphoreSlim>();

        /// <summary>
        /// Size in bytes of the receive buffer handed to each ReceiveAsync call.
        /// </summary>
        private const int maxMessageSize = 2048;
        /// <summary>
        /// Json.NET-based serializer used both to parse incoming frames and to write
        /// WSResponseMessage replies.
        /// </summary>
        private IMessageSerializer messageSerializer = new JsonNetSerializer();

        private IWSService<TWSParameter, THTTPMessage> messageProcessingService;

        public WebSocketHandler(IWSService<TWSParameter, THTTPMessage> messageProcessingService)
        {
            this.messageProcessingService = messageProcessingService;
        }

        public void ProcessHTTPMessage(HttpContext context)
        {
            // The service builds the message from the request; IsValid decides whether it is
            // broadcast or only logged.
            THTTPMessage httpMessage = messageProcessingService.ParseHttpMessage(context);

            if (httpMessage.IsValid())
            {
                log.Info("WebSocketHandler: Incomming HTTP-message parsed and valid. (URL: " + context.Request.RawUrl + ")");
                SendDataToClient(httpMessage);
            }
            else
            {
                log.Error("The HTTP message does not contain expected parameters! (URL: " + context.Request.RawUrl + ")");
            }
        }

        /// <summary>
        /// Receive loop for one accepted connection, running while the socket is Open. An
        /// EDLWSException (a frame that failed to deserialize, already logged by ParseWSMessage)
        /// ends the loop silently; other exceptions are logged. In both cases the socket's entry
        /// stays in webSockets until RemoveClosedSockets finds it Closed, Aborted or disposed.
        /// </summary>
        public async Task WebSocketRequestHandler(AspNetWebSocketContext webSocketContext)
        {
            try
            {
                log.Info("WebSocketHandler is processing new WS connection request. (URL: " + webSocketContext.RawUrl + ", IP: " + webSocketContext.UserHostAddress.ToString() + ")");

                WebSocket socket = webSocketContext.WebSocket;

                // Registration has to come before the loop, because ProcessWSRequestMessageAsync
                // looks the socket up in webSockets and only logs a warning when it is absent.
                AddNewSocket(socket, webSocketContext);

                var receivedDataBuffer = new ArraySegment<Byte>(new Byte[maxMessageSize]);
                // A default token that can never be cancelled; the loop ends only when the socket
                // leaves the Open state or an exception escapes.
                var cancellationToken = new CancellationToken();

                while (socket.State == WebSocketState.Open)
                {
                    // The buffer is reused. Without zeroing, bytes from a longer earlier frame
                    // would remain and, since zero bytes are later stripped, would be appended to
                    // a shorter frame's text.
                    Array.Clear(receivedDataBuffer.Array, 0, receivedDataBuffer.Array.Length);

                    var webSocketReceiveResult = await socket.ReceiveAsync(receivedDataBuffer, cancellationToken);


                    log.Info("WebSocketHandler receiving new WS frame. IP: " + webSocketContext.UserHostAddress);

                    if (webSocketReceiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        log.Debug("WebSocketHandler procesing closing WS request. IP: " + webSocketContext.UserHostAddress);

                        // After CloseAsync the state is no longer Open, so the loop exits; the
                        // registration is dropped at once rather than left for
                        // RemoveClosedSockets.
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);

                        RemoveWebSocket(socket);
                    }
                    else
                    {
                        log.Debug("WebSocketHandler procesing WS frame data. IP: " + webSocketContext.UserHostAddress);

                        // Awaited, so frames from one socket are handled strictly one after
                        // another.
                        await ProcessWSRequestMessageAsync(receivedDataBuffer, socket, cancellationToken, webSocketContext);
                    }



                }

            }
            catch (EDLWSException)
            {
            }
            catch (Exception err)
            {
                log.Error("Processing of the WS request failed! IP: " + webSocketContext.UserHostAddress + ", URL: " + webSocketContext.RawUrl, err);
            }
        }



        /// <summary>
        /// Handles one received frame: decodes it, updates the socket's registrations through the
        /// service, replies with a WSResponseMessage, then resends stored messages newer than the
        /// client's data for the ids just registered.
        /// </summary>
        private async Task ProcessWSRequestMessageAsync(ArraySegment<Byte> receivedDataBuffer, WebSocket webSocket, CancellationToken cancellationToken, AspNetWebSocketContext webSocketContext)
        {
            WSResponseMessage responseMessage = new WSResponseMessage();

            string receivedString = String.Empty;
            Dictionary<string, List<long>> newRegistrations = null;
            long newRegistrationTimestamp = 0;

            try
            {
                // Trim null  bytes
                var payloadData = receivedDataBuffer.Array.Where(b => b != 0).ToArray();
                // Get string value from payload
                receivedString = Encoding.UTF8.GetString(payloadData, 0, payloadData.Length);

                log.Info("WebSocketHandler.ProcessWSRequestMessageAsync procesing WS frame, receivedString: '" + receivedString + "' IP: " + webSocketContext.UserHostAddress);

                WSRequestMessage wsMessage = ParseWSMessage(receivedString);

                TWSParameter wsParams;
                // The service mutates wsParams in place, and SendDataToClient reads the same
                // dictionaries through ClientsSelector, so the call runs under the shared lock.
                lock (webSockets)
                {
                    if (webSockets.TryGetValue(webSocket, out wsParams))
                    {
                        Tuple<string, Dictionary<string, List<long>>> result = this.messageProcessingService.ProcessWSMessage(wsMessage, wsParams, webSocketContext.UserHostAddress);

                        // Item1 is the reply text ("OK" or empty). Item2 holds only the ids named
                        // in this frame, not the merged set, so only those are checked for
                        // resends.
                        responseMessage.ResponseData = result.Item1;
                        newRegistrations = result.Item2;
                        // The client's data timestamp in DateTime ticks; 0 or less falls back to
                        // the current time, so only stored messages stamped after this moment
                        // would be resent.
                        newRegistrationTimestamp = (wsMessage.SemaphorDataTimeStamp > 0) ? wsMessage.SemaphorDataTimeStamp : DateTime.Now.Ticks;

                    }
                    else
                    {
                        // The reply is still sent, with the default result code 200 and no
                        // response data. Nothing is resent, since newRegistrations stays null.
                        log.Warn("WebSocketHandler procesing WS frame, there is no WebSocket instance in the Clients collecion. IP: " + webSocketContext.UserHostAddress);
                    }
                }
            }
            catch (EDLWSException)
            {
                // Rethrown so that WebSocketRequestHandler ends this connection's loop.
                throw;
            }
            catch (Exception err)
            {
                // Any other failure is answered with result code 500 and the connection stays
                // open.
                responseMessage.SetAsError("Processing of the ws request failed. ");
                log.Error("Processing of the ws request failed! receivedString: '" + receivedString + "', IP: " + webSocketContext.UserHostAddress, err);

            }

            string responseText = messageSerializer.Serialize(responseMessage);
            byte[] responseData = Encoding.UTF8.GetBytes(responseText);

            log.Info("WebSocketHandler.ProcessWSRequestMessageAsync WS message processed, sending WS response, responseText: '" + responseText + "' IP: " + webSocketContext.UserHostAddress);

            // The reply is awaited before resends are queued, so the client receives its
            // acknowledgement before any resent state.
            await SendOneAtATimeAsync(webSocket, responseData, cancellationToken);



            ResendMoreActualMessages(newRegistrations, newRegistrationTimestamp, webSocket);


        }

        /// <summary>
        /// For every action code and id in the new registrations, looks up the stored message under
        /// "actionCode|id" and sends it to this socket only if it arrived after the client's
        /// timestamp. Example: registration A1 with ids [42] and timestamp 100 finds "A1|42"; a
        /// stored IncomingTimeStamp of 150 is resent, while one of 90 is not.
        /// </summary>
        private void ResendMoreActualMessages(Dictionary<string, List<long>> newRegistrations, long newRegistrationTimestamp, WebSocket webSocket)
        {
            if (newRegistrations != null && newRegistrations.Count > 0 && webSocket != null)
            {

                foreach (var registration in newRegistrations)
                {
                    foreach (var actionId in registration.Value)
                    {
                        string messageKey = string.Format("{0}|{1}", registration.Key, actionId);

                        THTTPMessage previousMessage;
                        // sendedMessages is guarded by the lock on webSockets.
                        lock (webSockets)
                        {
                            if (sendedMessages.TryGetValue(messageKey, out previousMessage) && previousMessage is FenreliaMessage)
                            {
                                var previousFENRELIAMessage = previousMessage as FenreliaMessage;
                                if (previousFENRELIAMessage.IncomingTimeStamp > newRegistrationTimestamp)
                                {
                                    SendDataToClient(previousFENRELIAMessage, webSocket);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Sends one stored message to a single socket, in the same text format as a live
        /// broadcast.
        /// </summary>
        private void SendDataToClient(FenreliaMessage incomingHttpMessage, WebSocket webSocket)
        {
            string responseMessage = incomingHttpMessage.CreateClientMessageText();

            // Null-conditional access because this runs from the WebSocket receive path, where
            // HttpContext.Current can be null.
            log.Info("WebSocketHandler: Resending message because of more actual on the server side, responseMessage: '" + responseMessage + "'. (URL: " + HttpContext.Current?.Request.RawUrl + ")");

            var cancellationToken = new CancellationToken();

            var responseData = Encoding.UTF8.GetBytes(responseMessage);

            // Not awaited: the send queues behind earlier sends on this socket and completes on
            // its own, so the caller's lock is not held during it.
            _ = SendOneAtATimeAsync(webSocket, responseData, cancellationToken);
        }

        /// <summary>
        /// Any deserialization failure is logged with the raw text and turned into EDLWSException,
        /// which ends the connection's loop.
        /// </summary>
        private WSRequestMessage ParseWSMessage(string messageText)
        {
            try
            {
                return messageSerializer.Deserialize<WSRequestMessage>(messageText);
            }
            catch (Exception err)
            {
                log.Error("Deserialization of the WS message failed! messageText: '" + messageText + "'", err);

                throw new EDLWSException();
            }

        }

        private string decodeBase64(string encodedString)
        {
            var encodedDataAsBytes = System.Convert.FromBase64String(encodedString);

            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        #region Clients collection methods
        /// <summary>
        /// Asks the service for the socket's initial parameters. A null result leaves the socket
        /// unregistered, so its frames only reach the warning path.
        /// </summary>
        private void AddNewSocket(WebSocket webSocket, AspNetWebSocketContext webSocketContext)
        {

            TWSParameter wsParams = messageProcessingService.GetNewWSParameters(webSocket, webSocketContext);

            if (wsParams != null)
            {
                log.Debug("WebSocketHandler: registering new WebSocket. (URL: " + webSocketContext.RawUrl + ")");

                lock (webSockets)
                {
                    webSockets.Add(webSocket, wsParams);
                }
            }

        }

        private void RemoveWebSocket(WebSocket webSocket)
        {
            log.Debug("WebSocketHandler: removing existsing WebSocket.");

            lock (webSockets)
            {
                webSockets.Remove(webSocket);
            }
        }
        #endregion

        #region Protocoling
        /// <summary>
        /// Broadcast path for a valid HTTP message. It stores the message as the latest for its
        /// identification text, prunes dead sockets, asks the service which sockets receive the
        /// message and queues the same bytes to each.
        /// </summary>
        private void SendDataToClient(THTTPMessage incomingHttpMessage)
        {
            string responseMessage = messageProcessingService.CreateWSResponseMessage(incomingHttpMessage);

            log.Info("WebSocketHandler: Incomming HTTP-message processed, responseMessage: '" + responseMessage + "'. (URL: " + HttpContext.Current.Request.RawUrl + ")");

            var cancellationToken = new CancellationToken();

            var responseData = Encoding.UTF8.GetBytes(responseMessage);


            lock (webSockets)
            {
                // The message is stored before receivers are chosen, so a client that registers
                // afterwards can still get it through ResendMoreActualMessages.
                sendedMessages[(incomingHttpMessage as FenreliaMessage).CreateIdentificationText()] = incomingHttpMessage;

                RemoveClosedSockets();

                // ToArray materializes the lazy selector while the lock is held, because the
                // selector reads webSockets and the sockets' registration dictionaries.
                var receivers = messageProcessingService.ClientsSelector(webSockets, incomingHttpMessage).ToArray();

                log.Info(string.Format("WebSocketHandler: there are {0} WS-clients to receive responseMessage: '{1}'. (URL: {2})", receivers.Length, responseMessage, HttpContext.Current.Request.RawUrl));

                foreach (var webSocket in receivers)
                {
                    // Sends are queued without awaiting, so the lock is released without waiting
                    // for slow clients; SendOneAtATimeAsync keeps each socket's order.
                    _ = SendOneAtATimeAsync(webSocket, responseData, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Must be called under lock (webSockets). Candidates are collected first because removing
        /// from a Dictionary while enumerating it throws.
        /// </summary>
        private void RemoveClosedSockets()
        {

            List<WebSocket> wsToRemove = new List<WebSocket>();
            foreach (var socketPair in webSockets)
            {
                WebSocket ws = socketPair.Key;
                bool remove = false;
                try
                {
                    remove = (ws.State == WebSocketState.Closed || ws.State == WebSocketState.Aborted);
                }
                catch (ObjectDisposedException)
                {
                    // A disposed socket counts as closed.
                    remove = true;
                }
                if (remove)
                {
                    wsToRemove.Add(ws);
                }
            }

            foreach (var ws in wsToRemove)
            {
                webSockets.Remove(ws);
            }
        }

        /// <summary>
        /// A WebSocket allows one outstanding send at a time, so each socket gets a SemaphoreSlim
        /// with count 1 from sendLocks, created on first use. The weak table lets the entry go once
        /// the socket is collected. Release sits in finally so that a failed send doesn't block
        /// later ones.
        /// </summary>
        private static async Task SendOneAtATimeAsync(WebSocket webSocket, byte[] data, CancellationToken cancellationToken)
        {
            SemaphoreSlim sendLock = sendLocks.GetValue(webSocket, ws => new SemaphoreSlim(1));
            await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }
        #endregion

    }
}
