/*
 * One entry of an actionsDef frame's data: an action code with the object ids to watch, read by
 * Json.NET from camel-case keys. MergeParams chooses between unioning ids with an earlier
 * registration and replacing them; ToString formats the entry for the log.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FENRELIA.WebService.Service.Model
{
    public class SemaphorStateRegistration
    {
        [JsonProperty("actionCode")]
        public string ActionCode { get; set; }

        [JsonProperty("actionParams")]
        public List<long> ActionParams { get; set; }

        [JsonProperty("mergeParams")]
        public bool MergeParams { get; set; } = false;

        public override string ToString()
        {
            var paramsString = ActionParams != null ? string.Join(", ", ActionParams.ToArray()) : string.Empty;
            return string.Format("ActionCode : {0}, ActionParams : [{1}], MergeParams: {2}", ActionCode, paramsString, MergeParams);
        }
    }
}
