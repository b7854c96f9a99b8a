// Stand-in for the YouTube Analytics API v2 client of the package
// Google.Apis.YouTubeAnalytics.v2: the reports query that ReachQ makes, sent as a real REST request
// through the Google.Apis core.
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3;

namespace Google.Apis.YouTubeAnalytics.v2;

public class YouTubeAnalyticsService : BaseClientService
{
    public YouTubeAnalyticsService(Initializer initializer) : base(initializer) => Reports = new ReportsResource(this);

    public ReportsResource Reports { get; }

    public override string Name => "youtubeAnalytics";
    public override string BaseUri => BaseUriOverride ?? ApiEndpoint.BaseUri("https://youtubeanalytics.googleapis.com/");
    public override string BasePath => "";
    public override string BatchUri => BaseUri + "batch";
    public override string BatchPath => "batch";
    public override IList<string> Features => [];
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
