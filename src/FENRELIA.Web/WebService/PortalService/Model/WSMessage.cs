/*
 * JSON shapes of the WebSocket protocol. A request carries a message type, its data as a string
 * and the client's data timestamp in DateTime ticks. A reply carries a result code and response
 * text; the code is 200 unless SetAsError replaces it, with 500 as SetAsError's default.
 */
using Newtonsoft.Json;

namespace FENRELIA.WebService.Model
{
    public class WSRequestMessage {
        [JsonProperty("messageType")]
        public string MessageType { get; set; } 
        [JsonProperty("messageData")]
        public string MessageData { get; set; }
        [JsonProperty("semaphorDataTimeStamp")]
        public long SemaphorDataTimeStamp { get; set; }
    }

    public class WSResponseMessage
    {
        [JsonProperty("resultCode")]
        public int ResultCode { get; set; } = 200;
        [JsonProperty("responseData")]
        public string ResponseData { get; set; }

        public void SetAsError(string message, int code = 500)
        {


            ResultCode = code;

            ResponseData = message;
        }
    }



}
