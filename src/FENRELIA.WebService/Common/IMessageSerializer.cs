/*
 * Text serialization contract, implemented with JavaScriptSerializer and with Json.NET.
 */
namespace FENRELIA.WebService.Common
{
    public interface IMessageSerializer
    {
        string Serialize<T>(T serializedObject);

        T Deserialize<T>(string serializedText);
    }
}
