/*
 * Provides the semaphore-state behaviour for the generic WebSocket handler. FenreliaMessage is
 * read from an HTTP query string and validated. It is formatted as
 * "actionCode|semaphorState|objectId" for clients and keyed as "actionCode|objectId" for storage.
 * For each socket, FENRELIASemaphorService keeps a dictionary from action code to object ids,
 * which an "actionsDef" frame fills or replaces. A message goes only to open sockets whose entry
 * for its action code contains its object id.
 */
using FENRELIA.WebService.Interfaces;
using FENRELIA.WebService.Model;
using FENRELIA.WebService.Service.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Web;
using System.Web.WebSockets;

namespace FENRELIA.WebService.Service
{
    public class FenreliaMessage:IHttpMessageData
    {
        public string SemaphorState { get; set; }
        public string ActionCode { get; set; }
        public long ObjectId { get; set; }
        public long IncomingTimeStamp { get; set; }



        /// <summary>
        /// Set only when objectId parses as a long; a missing or non-numeric id makes IsValid false
        /// while ObjectId stays 0.
        /// </summary>
        private bool validParse = false;

        public FenreliaMessage ParseFromContext(HttpContext context)
        {
            this.SemaphorState = context.Request.QueryString["semaphorState"];
            this.ActionCode = context.Request.QueryString["actionCode"];
            string objectId = context.Request.QueryString["objectId"];
            long objId;
            if (long.TryParse(objectId, out objId))
            {
                this.ObjectId = objId;
                validParse = true;
            }
            // Arrival time in DateTime ticks, compared with a client's semaphorDataTimeStamp to
            // decide whether to resend.
            this.IncomingTimeStamp = DateTime.Now.Ticks;

            return this;
        }

        public bool IsValid()
        {
            return !String.IsNullOrEmpty(this.SemaphorState) && !String.IsNullOrEmpty(this.ActionCode) && validParse;
        }

        public string CreateClientMessageText()
        {
            // Example: actionCode A1, semaphorState S, objectId 42 gives "A1|S|42".
            return string.Format("{0}|{1}|{2}", ActionCode, SemaphorState, ObjectId);
        }

        public string CreateIdentificationText()
        {
            // Must match the key ResendMoreActualMessages builds from a registration, e.g.
            // "A1|42".
            return string.Format("{0}|{1}", ActionCode, ObjectId);
        }
    }

    public class FENRELIASemaphorService : IWSService<Dictionary<string,List<long>>, FenreliaMessage>
    {
        const string ActionsDefinitionKey = "actionsDef";

        private static readonly ILog log = LogManager.GetLogger("FENRELIAWebService");


        private Common.IMessageSerializer messageSerializer = new Common.JsonNetSerializer();

        public Dictionary<string,List<long>> GetNewWSParameters(WebSocket webSocket, AspNetWebSocketContext webSocketContext)
        {
            // Each connection starts with no registrations, so it receives nothing until it sends
            // an actionsDef frame.
            return new Dictionary<string, List<long>>();
        }

        public FenreliaMessage ParseHttpMessage(HttpContext context)
        {
            return new FenreliaMessage().ParseFromContext(context);
        }


        public Tuple<string, Dictionary<string, List<long>>> ProcessWSMessage(WSRequestMessage wsMessage, Dictionary<string, List<long>> wsRegistrations, string requestIdentification)
        {
            Tuple<string, Dictionary<string, List<long>>> result = null;

            log.Debug("FENRELIASemaphorService.ProcessWSMessage: processing WS messageType " + wsMessage.MessageType + ". requestId: " + requestIdentification);

            if (wsMessage.MessageType == ActionsDefinitionKey)
            {

                // MessageData is itself a JSON string holding an array of registrations, nested
                // inside the frame's JSON.
                SemaphorStateRegistration[] stateRegistrations = messageSerializer.Deserialize< SemaphorStateRegistration[]>(wsMessage.MessageData);

                // client has to send some actionCodes to register to receive data
                if (wsRegistrations != null && stateRegistrations != null && stateRegistrations.Length > 0)
                {
                    result = new Tuple<string, Dictionary<string, List<long>>>("OK", new Dictionary<string, List<long>>());


                    foreach (var registration in stateRegistrations)
                    {
                        log.Debug(string.Format( "FENRELIASemaphorService.ProcessWSMessage: registration: {0}. requestId: {1}", registration, requestIdentification));

                        List<long> registeredIds;
                        // With mergeParams the new ids are unioned into the existing ones, e.g.
                        // [1, 2] and [2, 3] give [1, 2, 3]. Otherwise the list replaces the old
                        // one, or is added when the action code is new.
                        if (registration.MergeParams && wsRegistrations.TryGetValue(registration.ActionCode, out registeredIds))
                        {
                            wsRegistrations[registration.ActionCode] = registeredIds.Union(registration.ActionParams).ToList();
                        }
                        else
                        {
                            wsRegistrations[registration.ActionCode] = registration.ActionParams;
                        }

                        // The returned dictionary lists only this frame's ids, which the handler
                        // uses to look for stored messages to resend.
                        result.Item2[registration.ActionCode] = registration.ActionParams;
                    }

                }

            }

            // Other message types, or an actionsDef with no registrations, give an empty reply
            // text and no new registrations.
            return result ?? new Tuple<string, Dictionary<string, List<long>>>(string.Empty, new Dictionary<string, List<long>>());
        }

        public string CreateWSResponseMessage(FenreliaMessage httpMessage)
        {
            return httpMessage.CreateClientMessageText();

        }

        public IEnumerable<WebSocket> ClientsSelector(Dictionary<WebSocket, Dictionary<string, List<long>>> clients, FenreliaMessage incomingHttpMessage)
        {
            // Lazy; it is evaluated when the handler calls ToArray under its lock.
            return clients.Where(n => n.Key != null &&
                                n.Key.State == WebSocketState.Open &&
                                n.Value.TryGetValue(incomingHttpMessage.ActionCode, out List<long> ids) &&
                                ids.Contains(incomingHttpMessage.ObjectId))
                                 .Select(n => n.Key);
        }



    }
}
