// Stand-in for the response types of the package Google.Apis.YouTube.v3, read from the API's JSON
// field names; only the members that ReachQ reads.
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3.Data;

public class ListResponse<T>
{
    /// <summary>
    /// Items starts as an empty list, and the nested objects such as Snippet and ContentDetails
    /// start as new instances, whereas in the library these properties stay null until the JSON
    /// sets them.
    /// </summary>
    [JsonProperty("items")] public IList<T> Items { get; set; } = [];
    [JsonProperty("nextPageToken")] public string? NextPageToken { get; set; }
}

public class Channel
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("snippet")] public Snippet Snippet { get; set; } = new();
    [JsonProperty("contentDetails")] public ChannelContentDetails ContentDetails { get; set; } = new();
}

public class ChannelContentDetails
{
    [JsonProperty("relatedPlaylists")] public RelatedPlaylists RelatedPlaylists { get; set; } = new();
}

public class RelatedPlaylists
{
    [JsonProperty("uploads")] public string Uploads { get; set; } = "";
}

public class PlaylistItem
{
    [JsonProperty("contentDetails")] public PlaylistItemContentDetails ContentDetails { get; set; } = new();
}

public class PlaylistItemContentDetails
{
    [JsonProperty("videoId")] public string VideoId { get; set; } = "";
}

public class Video
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("snippet")] public Snippet Snippet { get; set; } = new();
    [JsonProperty("statistics")] public VideoStatistics Statistics { get; set; } = new();
    [JsonProperty("contentDetails")] public VideoContentDetails ContentDetails { get; set; } = new();
}

public class Snippet
{
    [JsonProperty("title")] public string Title { get; set; } = "";
    [JsonProperty("publishedAt")] public DateTimeOffset? PublishedAtDateTimeOffset { get; set; }
}

/// <summary>The API writes the counts as strings; they are read as numbers.</summary>
public class VideoStatistics
{
    [JsonProperty("viewCount")] public ulong? ViewCount { get; set; }
    [JsonProperty("likeCount")] public ulong? LikeCount { get; set; }
    [JsonProperty("commentCount")] public ulong? CommentCount { get; set; }
}

public class VideoContentDetails
{
    /// <summary>ISO 8601 duration, such as PT4M13S.</summary>
    [JsonProperty("duration")] public string Duration { get; set; } = "";
}
