/*
 * Serializes objects to JSON text and back with System.Web's JavaScriptSerializer, making a new
 * serializer for each call. WebSocketHandler and the semaphore service use JsonNetSerializer
 * instead.
 */
namespace FENRELIA.WebService.Common
{
    public class JsonSerializer : IMessageSerializer
    {
        public string Serialize<T>(T serializedObject)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Serialize(serializedObject);
        }


        public T Deserialize<T>(string serializedText)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(serializedText);
        }
    }
}
