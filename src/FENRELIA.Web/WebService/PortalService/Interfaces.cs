/*
 * Contracts between the generic WebSocket handler and a concrete service. IHttpMessageData lets
 * the handler decide whether an incoming HTTP message is broadcast. IWSService creates per-socket
 * parameters, parses HTTP messages, applies WebSocket frames to a socket's parameters, formats
 * outgoing text and selects receiving sockets.
 */
using FENRELIA.WebService.Model;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Web;
using System.Web.WebSockets;

namespace FENRELIA.WebService.Interfaces
{
    public interface IHttpMessageData
    {
        bool IsValid();
    }

    public interface IWSService<TWSParameter, THTTPMessage> where THTTPMessage : IHttpMessageData
    {

        TWSParameter GetNewWSParameters(WebSocket webSocket, AspNetWebSocketContext webSocketContext);

        THTTPMessage ParseHttpMessage(HttpContext context);

        Tuple<string, Dictionary<string, List<long>>> ProcessWSMessage(WSRequestMessage wsMessage, TWSParameter wsRegistrations, string requestIdentification);

        string CreateWSResponseMessage(THTTPMessage httpMessage);

        IEnumerable<WebSocket> ClientsSelector(Dictionary<WebSocket, TWSParameter> clients, THTTPMessage incomingHttpMessage);

    }
}
