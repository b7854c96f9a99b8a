// Stand-in for the response type of the package Google.Apis.YouTubeAnalytics.v2, read from the
// API's JSON field names.
using Newtonsoft.Json;

namespace Google.Apis.YouTubeAnalytics.v2.Data;

public class QueryResponse
{
    /// <summary>One row per dimension value: the dimensions, then the metrics in the order asked.</summary>
    [JsonProperty("rows")] public IList<IList<object>>? Rows { get; set; }
}
