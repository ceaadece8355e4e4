/*
 * Json.NET implementation of IMessageSerializer that builds fresh settings on each call. Reference
 * loops are skipped, output is indented, and DateTime values use DateTimeFormat, by default
 * day.month.year hours:minutes. The same settings are passed when deserializing, where indentation
 * has no effect.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FENRELIA.WebService.Common
{
    public class JsonNetSerializer : IMessageSerializer
    {
        public string DateTimeFormat { get; set; } = "d.M.yyyy HH:mm";

        public string Serialize<T>(T serializedObject)
        {
            JsonSerializerSettings jSettings = new JsonSerializerSettings();
            jSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            jSettings.Formatting = Formatting.Indented;
            jSettings.Converters.Add(new IsoDateTimeConverter() { DateTimeFormat = this.DateTimeFormat });

            return JsonConvert.SerializeObject(serializedObject, jSettings);
        }


        public T Deserialize<T>(string serializedText)
        {
            JsonSerializerSettings jSettings = new JsonSerializerSettings();
            jSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            jSettings.Formatting = Formatting.Indented;
            jSettings.Converters.Add(new IsoDateTimeConverter() { DateTimeFormat = this.DateTimeFormat });

            return JsonConvert.DeserializeObject<T>(serializedText, jSettings);
        }
    }
}
