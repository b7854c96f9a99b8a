// Stand-in for the request plumbing of the packages Google.Apis.YouTube.v3 and
// Google.Apis.YouTubeAnalytics.v2: a GET request on the Google.Apis core whose query parameters
// are the properties marked with RequestParameter.
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.YouTube.v3;

public static class ApiEndpoint
{
    /// <summary>
    /// The environment variable that points both APIs at another server, such as the stand-in
    /// on this machine; unset, the Google endpoints are used.
    /// </summary>
    public const string BaseUriVariable = "YOUTUBE_API_BASE_URI";

    public static string BaseUri(string defaultUri) =>
        Environment.GetEnvironmentVariable(BaseUriVariable) is { Length: > 0 } uri ? uri.TrimEnd('/') + "/" : defaultUri;
}

/// <summary>
/// A Google API service whose endpoint the base-URI setting can replace.
/// </summary>
public abstract class ApiService(BaseClientService.Initializer initializer, string name, string defaultBaseUri) : BaseClientService(initializer)
{
    public override string Name => name;
    public override string BaseUri => BaseUriOverride ?? ApiEndpoint.BaseUri(defaultBaseUri);
    public override string BasePath => "";
    public override string BatchUri => BaseUri + "batch";
    public override string BatchPath => "batch";
    public override IList<string> Features => [];
}

public abstract class ApiRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string _restPath;

    protected ApiRequest(IClientService service, string restPath) : base(service)
    {
        _restPath = restPath;
        InitParameters();
    }

    public override string MethodName => _restPath;
    public override string RestPath => _restPath;
    public override string HttpMethod => "GET";

    protected override void InitParameters()
    {
        base.InitParameters();
        foreach (var property in GetType().GetProperties())
        {
            if (CustomAttributeExtensions.GetCustomAttribute<RequestParameterAttribute>(property) is { } parameter)
                RequestParameters.Add(parameter.Name, new Parameter { Name = parameter.Name, IsRequired = false, ParameterType = "query" });
        }
    }
}
