// Stand-in for the YouTube Data API v3 (channels, playlistItems, videos), the YouTube Analytics
// API v2 (reports) and the Google sign-in. Every answer is computed from data/channel.json. The
// sign-in is not rebuilt: on start a fresh access token is stored where a real sign-in of ReachQ
// leaves it, and only requests that carry that token are answered.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace YouTubeApiStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ChannelData _channel;
    private readonly string _accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private StandInServer(string url, string dataFolder)
    {
        Url = url.TrimEnd('/') + "/";
        ClientSecretPath = Path.Combine(dataFolder, "client_secret.json");
        _channel = JsonSerializer.Deserialize<ChannelData>(File.ReadAllText(Path.Combine(dataFolder, "channel.json")), JsonOptions)
            ?? throw new InvalidDataException("channel.json ist leer.");
        _listener.Prefixes.Add(Url);
    }

    public string Url { get; }
    public string ClientSecretPath { get; }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static StandInServer Start(string url, string dataFolder)
    {
        var server = new StandInServer(url, dataFolder);
        server.StoreSignInToken();
        server._listener.Start();
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// Stores the token under the folder and user key that ReachQ's YouTubeService names, so its
    /// sign-in finds a valid token and opens no browser.
    /// </summary>
    private void StoreSignInToken()
    {
        var tokenFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "GoogleToken");
        new FileDataStore(tokenFolder, true).StoreAsync("reachq-user", new TokenResponse
        {
            AccessToken = _accessToken,
            TokenType = "Bearer",
            ExpiresInSeconds = 3600,
            IssuedUtc = DateTime.UtcNow,
            Scope = "https://www.googleapis.com/auth/youtube.readonly https://www.googleapis.com/auth/yt-analytics.readonly",
        }).GetAwaiter().GetResult();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { await AnswerAsync(context); }
            catch (Exception ex) { await WriteAsync(context.Response, 500, Error(500, ex.Message)); }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.Headers["Authorization"] != "Bearer " + _accessToken)
        {
            await WriteAsync(context.Response, 401, Error(401, "Request is missing valid authentication credentials."));
            return;
        }
        var query = request.QueryString;
        // The part parameter is never read, so every item carries all of its fields, whereas the
        // YouTube Data API returns only the parts named in part.
        var (status, body) = (request.HttpMethod, request.Url!.AbsolutePath.TrimEnd('/')) switch
        {
            ("GET", "/youtube/v3/channels") => Channels(query),
            ("GET", "/youtube/v3/playlistItems") => PlaylistItems(query),
            ("GET", "/youtube/v3/videos") => Videos(query),
            ("GET", "/v2/reports") => Reports(query),
            _ => (404, Error(404, "Not found: " + request.Url.AbsolutePath)),
        };
        await WriteAsync(context.Response, status, body);
    }

    private (int, JsonNode) Channels(System.Collections.Specialized.NameValueCollection query)
    {
        // Only mine=true is served; the real channels.list also accepts filters such as id, which
        // here get a 400 because mine is then missing.
        if (!bool.TryParse(query["mine"], out var mine) || !mine) return (400, Error(400, "Only mine=true is supported."));
        var channel = new JsonObject
        {
            ["id"] = _channel.Id,
            ["snippet"] = new JsonObject { ["title"] = _channel.Title },
            ["contentDetails"] = new JsonObject { ["relatedPlaylists"] = new JsonObject { ["uploads"] = _channel.UploadsPlaylistId } },
        };
        return (200, new JsonObject { ["kind"] = "youtube#channelListResponse", ["items"] = new JsonArray(channel) });
    }

    /// <summary>
    /// The uploads, newest first, page by page; the page token is the offset of the next page.
    /// </summary>
    private (int, JsonNode) PlaylistItems(System.Collections.Specialized.NameValueCollection query)
    {
        if (query["playlistId"] != _channel.UploadsPlaylistId) return (404, Error(404, "Playlist not found."));
        var pageSize = int.TryParse(query["maxResults"], out var size) ? Math.Clamp(size, 0, 50) : 5;
        var offset = 0;
        if (query["pageToken"] is { Length: > 0 } token && (!int.TryParse(token, out offset) || offset < 0))
            return (400, Error(400, "Invalid page token."));
        var uploads = _channel.Videos.OrderByDescending(video => video.PublishedAt).ToList();
        var items = new JsonArray(uploads.Skip(offset).Take(pageSize)
            .Select(video => (JsonNode)new JsonObject { ["contentDetails"] = new JsonObject { ["videoId"] = video.Id } }).ToArray());
        var response = new JsonObject { ["kind"] = "youtube#playlistItemListResponse", ["items"] = items };
        if (offset + pageSize < uploads.Count) response["nextPageToken"] = (offset + pageSize).ToString(CultureInfo.InvariantCulture);
        return (200, response);
    }

    /// <summary>
    /// The videos asked for by id, in the order asked; unknown ids are left out. Counts are
    /// written as strings, as the API writes them.
    /// </summary>
    private (int, JsonNode) Videos(System.Collections.Specialized.NameValueCollection query)
    {
        var ids = (query["id"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ids.Length == 0) return (400, Error(400, "No filter selected."));
        var items = new JsonArray(ids.Select(id => _channel.Videos.FirstOrDefault(video => video.Id == id)).OfType<VideoData>()
            .Select(video => (JsonNode)new JsonObject
            {
                ["id"] = video.Id,
                ["snippet"] = new JsonObject { ["title"] = video.Title, ["publishedAt"] = video.PublishedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                ["contentDetails"] = new JsonObject { ["duration"] = video.Duration },
                ["statistics"] = new JsonObject
                {
                    ["viewCount"] = video.Views.ToString(CultureInfo.InvariantCulture),
                    ["likeCount"] = video.Likes.ToString(CultureInfo.InvariantCulture),
                    ["commentCount"] = video.Comments.ToString(CultureInfo.InvariantCulture),
                },
            }).ToArray());
        return (200, new JsonObject { ["kind"] = "youtube#videoListResponse", ["items"] = items });
    }

    /// <summary>
    /// One row per video with the dimension "video": the id, then the metrics in the order asked,
    /// sorted by a metric ("-" for descending) and cut to maxResults.
    /// </summary>
    private (int, JsonNode) Reports(System.Collections.Specialized.NameValueCollection query)
    {
        if (query["ids"] != "channel==" + _channel.Id) return (403, Error(403, "Forbidden"));
        // The dates are only checked for presence, so the rows are always the lifetime totals from
        // channel.json, whereas the YouTube Analytics API counts only the days from startDate to
        // endDate.
        if (string.IsNullOrEmpty(query["startDate"]) || string.IsNullOrEmpty(query["endDate"])) return (400, Error(400, "startDate and endDate are required."));
        if (query["dimensions"] != "video") return (400, Error(400, "Only the dimension video is supported."));
        var metrics = (query["metrics"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (metrics.Length == 0 || !metrics.All(VideoData.Metrics.Contains)) return (400, Error(400, "Unknown or missing metrics: " + query["metrics"]));

        IEnumerable<VideoData> videos = _channel.Videos;
        if (query["sort"] is { Length: > 0 } sort)
        {
            var metric = sort.TrimStart('-');
            if (!VideoData.Metrics.Contains(metric)) return (400, Error(400, "Unknown sort " + sort));
            videos = sort.StartsWith('-') ? videos.OrderByDescending(video => video.Metric(metric)) : videos.OrderBy(video => video.Metric(metric));
        }
        if (int.TryParse(query["maxResults"], out var maxResults)) videos = videos.Take(maxResults);

        var rows = new JsonArray(videos.Select(video =>
            (JsonNode)new JsonArray([JsonValue.Create(video.Id), .. metrics.Select(metric => (JsonNode?)JsonValue.Create(video.Metric(metric)))])).ToArray());
        // The result table holds only kind and rows; the YouTube Analytics API also sends
        // columnHeaders that name each column.
        return (200, new JsonObject { ["kind"] = "youtubeAnalytics#resultTable", ["rows"] = rows });
    }

    private static JsonNode Error(int code, string message) =>
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static async Task WriteAsync(HttpListenerResponse response, int status, JsonNode body)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private sealed record ChannelData(string Id, string Title, string UploadsPlaylistId, List<VideoData> Videos);

    /// <summary>
    /// A video's lifetime totals. Average view duration and watch time follow from the length,
    /// the average percentage viewed and the views.
    /// </summary>
    private sealed record VideoData(string Id, string Title, DateTime PublishedAt, string Duration, long Views, long Likes, long Comments,
        double AverageViewPercentage, long SubscribersGained, long SubscribersLost)
    {
        public static readonly string[] Metrics = ["views", "likes", "comments", "estimatedMinutesWatched", "averageViewDuration", "averageViewPercentage", "subscribersGained", "subscribersLost"];

        private long AverageViewDuration => (long)Math.Round(XmlConvert.ToTimeSpan(Duration).TotalSeconds * AverageViewPercentage / 100);

        public double Metric(string name) => name switch
        {
            "views" => Views,
            "likes" => Likes,
            "comments" => Comments,
            "estimatedMinutesWatched" => Math.Round(Views * AverageViewDuration / 60.0),
            "averageViewDuration" => AverageViewDuration,
            "averageViewPercentage" => AverageViewPercentage,
            "subscribersGained" => SubscribersGained,
            "subscribersLost" => SubscribersLost,
            _ => throw new ArgumentOutOfRangeException(nameof(name)),
        };
    }
}
