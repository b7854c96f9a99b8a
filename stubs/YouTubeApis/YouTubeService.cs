// Stand-in for the YouTube Data API v3 client of the package Google.Apis.YouTube.v3: the three
// list calls that ReachQ makes, sent as real REST requests through the Google.Apis core.
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;

namespace Google.Apis.YouTube.v3;

public class YouTubeService : ApiService
{
    public YouTubeService(Initializer initializer) : base(initializer, "youtube", "https://youtube.googleapis.com/")
    {
        Channels = new ChannelsResource(this);
        PlaylistItems = new PlaylistItemsResource(this);
        Videos = new VideosResource(this);
    }

    public static class Scope
    {
        public const string YoutubeReadonly = "https://www.googleapis.com/auth/youtube.readonly";
    }

    public ChannelsResource Channels { get; }
    public PlaylistItemsResource PlaylistItems { get; }
    public VideosResource Videos { get; }
}

public class ChannelsResource(IClientService service)
{
    public ListRequest List(string part) => new(service) { Part = part };

    public class ListRequest(IClientService service) : PartListRequest<Channel>(service, "youtube/v3/channels")
    {
        [RequestParameter("mine", RequestParameterType.Query)]
        public bool? Mine { get; set; }
    }
}

public class PlaylistItemsResource(IClientService service)
{
    public ListRequest List(string part) => new(service) { Part = part };

    public class ListRequest(IClientService service) : PartListRequest<PlaylistItem>(service, "youtube/v3/playlistItems")
    {
        [RequestParameter("playlistId", RequestParameterType.Query)]
        public string? PlaylistId { get; set; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public long? MaxResults { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public string? PageToken { get; set; }
    }
}

public class VideosResource(IClientService service)
{
    public ListRequest List(string part) => new(service) { Part = part };

    public class ListRequest(IClientService service) : PartListRequest<Video>(service, "youtube/v3/videos")
    {
        /// <summary>Video ids joined by commas.</summary>
        [RequestParameter("id", RequestParameterType.Query)]
        public string? Id { get; set; }
    }
}

/// <summary>A list call of the Data API: the parts to return, and the matching items.</summary>
public abstract class PartListRequest<T>(IClientService service, string restPath) : ApiRequest<ListResponse<T>>(service, restPath)
{
    [RequestParameter("part", RequestParameterType.Query)]
    public string? Part { get; set; }
}
