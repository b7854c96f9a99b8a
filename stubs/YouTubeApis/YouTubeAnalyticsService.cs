// Stand-in for the YouTube Analytics API v2 client of the package
// Google.Apis.YouTubeAnalytics.v2: the reports query that ReachQ makes, sent as a real REST request
// through the Google.Apis core.
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3;

namespace Google.Apis.YouTubeAnalytics.v2;

public class YouTubeAnalyticsService : ApiService
{
    /// <summary>
    /// Unlike the real client, whose endpoint is fixed unless the initializer overrides it, this
    /// stub sends requests to YOUTUBE_API_BASE_URI when that variable is set.
    /// </summary>
    public YouTubeAnalyticsService(Initializer initializer) : base(initializer, "youtubeAnalytics", "https://youtubeanalytics.googleapis.com/") =>
        Reports = new ReportsResource(this);

    public ReportsResource Reports { get; }
}

public class ReportsResource(IClientService service)
{
    public QueryRequest Query() => new(service);

    public class QueryRequest(IClientService service) : ApiRequest<Data.QueryResponse>(service, "v2/reports")
    {
        [RequestParameter("ids", RequestParameterType.Query)] public string? Ids { get; set; }
        [RequestParameter("startDate", RequestParameterType.Query)] public string? StartDate { get; set; }
        [RequestParameter("endDate", RequestParameterType.Query)] public string? EndDate { get; set; }
        [RequestParameter("dimensions", RequestParameterType.Query)] public string? Dimensions { get; set; }
        [RequestParameter("metrics", RequestParameterType.Query)] public string? Metrics { get; set; }
        [RequestParameter("sort", RequestParameterType.Query)] public string? Sort { get; set; }
        [RequestParameter("maxResults", RequestParameterType.Query)] public int? MaxResults { get; set; }
    }
}
