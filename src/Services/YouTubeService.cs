/*
 * Signs in to Google with an OAuth desktop client file, then loads the signed-in account's
 * channel, its uploads with their metadata and public counters, and per-video analytics.
 * ConnectAsync runs the sequence. It creates both API clients, which the private loaders need. It
 * then reads the uploads playlist page by page, fetches video details in groups of 50, and finally
 * updates the same VideoMetric objects from an Analytics report. FindCredentials and
 * IsGoogleDesktopCredential locate the client file beforehand. Progress text is reported at each
 * stage.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml;
using ReachQ.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTubeAnalytics.v2;

namespace ReachQ.Services;

public sealed class YouTubeService
{
    private const string AppName = "ReachQ";
    private static readonly string[] Scopes = [Google.Apis.YouTube.v3.YouTubeService.Scope.YoutubeReadonly, "https://www.googleapis.com/auth/yt-analytics.readonly"];
    /// <summary>
    /// Both clients are assigned only in ConnectAsync. The loaders dereference them with ! and so
    /// work only after that point.
    /// </summary>
    private Google.Apis.YouTube.v3.YouTubeService? _youtube;
    private YouTubeAnalyticsService? _analytics;

    public async Task<(string Title, string Id, IReadOnlyList<VideoMetric> Videos)> ConnectAsync(string credentialsPath, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report("Google-Anmeldung wird geöffnet …");
        await using FileStream stream = File.OpenRead(credentialsPath);
        var secrets = GoogleClientSecrets.FromStream(stream).Secrets;
        // Tokens are cached per user under local application data. The true argument makes this a
        // full path, and later runs reuse the stored token.
        string tokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "GoogleToken");

        UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, Scopes, "reachq-user", cancellationToken, new FileDataStore(tokenPath, true));

        _youtube = new Google.Apis.YouTube.v3.YouTubeService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = AppName,
        });
        _analytics = new YouTubeAnalyticsService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = AppName,
        });

        progress?.Report("YouTube-Kanal wird erkannt …");
        var channelRequest = _youtube.Channels.List("snippet,contentDetails,statistics");
        channelRequest.Mine = true;
        var channelResponse = await channelRequest.ExecuteAsync(cancellationToken);
        var channel = channelResponse.Items?.FirstOrDefault() ?? throw new InvalidOperationException("Für dieses Google-Konto wurde kein YouTube-Kanal gefunden.");
        string uploadsId = channel.ContentDetails.RelatedPlaylists.Uploads;

        var videoIds = await LoadUploadIdsAsync(uploadsId, progress, cancellationToken);
        var videos = await LoadVideosAsync(videoIds, progress, cancellationToken);
        // Analytics runs last because it changes the VideoMetric objects loaded just before.
        await EnrichWithAnalyticsAsync(channel.Id, videos, progress, cancellationToken);
        return (channel.Snippet.Title, channel.Id, videos);
    }

    private async Task EnrichWithAnalyticsAsync(string channelId, IReadOnlyList<VideoMetric> videos, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("YouTube Analytics wird ausgewertet …");
        var request = _analytics!.Reports.Query();
        request.Ids = "channel==" + channelId;
        request.StartDate = "2005-01-01";
        // The end date is yesterday in UTC. With the early fixed start date, the report covers
        // lifetime totals.
        request.EndDate = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        request.Dimensions = "video";
        request.Metrics = "views,estimatedMinutesWatched,averageViewDuration,averageViewPercentage,subscribersGained,subscribersLost";
        request.Sort = "-views";
        // Only the 200 most-viewed videos come back. Any other video keeps its Data API view count
        // and zero analytics values.
        request.MaxResults = 200;

        var response = await request.ExecuteAsync(ct);
        if (response.Rows is null) return;
        var byId = videos.ToDictionary(x => x.Id, StringComparer.Ordinal);
        foreach (var row in response.Rows)
        {
            // Columns follow the dimension and then the metrics in the order requested: row[0] is
            // the video ID and row[1] to row[6] are the six metrics.
            string? id = Convert.ToString(row[0], CultureInfo.InvariantCulture);
            if (id is null || !byId.TryGetValue(id, out var video)) continue;
            video.Views = ToUInt64(row[1]);
            video.WatchMinutes = ToDouble(row[2]);
            video.AverageViewDurationSeconds = ToDouble(row[3]);
            video.AverageViewPercentage = ToDouble(row[4]);
            video.SubscribersGained = ToInt64(row[5]);
            video.SubscribersLost = ToInt64(row[6]);
        }
    }

    /// <summary>
    /// The invariant culture makes number parsing independent of the user's locale.
    /// </summary>
    private static double ToDouble(object value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);
    private static long ToInt64(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture);
    private static ulong ToUInt64(object value) => Convert.ToUInt64(value, CultureInfo.InvariantCulture);

    private async Task<List<string>> LoadUploadIdsAsync(string uploadsPlaylistId, IProgress<string>? progress, CancellationToken ct)
    {
        var ids = new List<string>();
        string? pageToken = null;
        // The first pass runs with a null token. Paging stops once the response has no next-page
        // token.
        do
        {
            var request = _youtube!.PlaylistItems.List("contentDetails");
            request.PlaylistId = uploadsPlaylistId;
            request.MaxResults = 50;
            request.PageToken = pageToken;
            var response = await request.ExecuteAsync(ct);
            ids.AddRange(response.Items.Select(x => x.ContentDetails.VideoId));
            pageToken = response.NextPageToken;
            progress?.Report($"{ids.Count} Videos gefunden …");
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return ids;
    }

    private async Task<IReadOnlyList<VideoMetric>> LoadVideosAsync(List<string> ids, IProgress<string>? progress, CancellationToken ct)
    {
        var result = new List<VideoMetric>(ids.Count);
        // Each request takes a comma-separated list of IDs, so 120 IDs need three requests of 50,
        // 50 and 20.
        for (int i = 0; i < ids.Count; i += 50)
        {
            var batch = ids.Skip(i).Take(50);
            var request = _youtube!.Videos.List("snippet,contentDetails,statistics");
            request.Id = string.Join(",", batch);
            var response = await request.ExecuteAsync(ct);
            // IDs that the API does not return produce no entry, so the result can be shorter than
            // the ID list.
            foreach (var video in response.Items)
            {
                result.Add(new VideoMetric
                {
                    Id = video.Id,
                    Title = video.Snippet.Title,
                    PublishedAt = video.Snippet.PublishedAtDateTimeOffset?.DateTime ?? DateTime.MinValue,
                    Views = video.Statistics.ViewCount ?? 0,
                    Likes = video.Statistics.LikeCount ?? 0,
                    Comments = video.Statistics.CommentCount ?? 0,
                    Duration = XmlConvert.ToTimeSpan(video.ContentDetails.Duration),
                });
            }
            progress?.Report($"{result.Count} von {ids.Count} Videos geladen …");
        }
        // Results are sorted newest first, whatever the order of the batches.
        return result.OrderByDescending(x => x.PublishedAt).ToList();
    }

    public static string? FindCredentials()
    {
        // The search covers the app directory, the working directory and up to four parent levels
        // above the app directory.
        var folders = new List<string> { AppContext.BaseDirectory, Environment.CurrentDirectory };
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 4 && directory.Parent is not null; i++)
        {
            directory = directory.Parent;
            folders.Add(directory.FullName);
        }

        // Folders and files are deduplicated without regard to case, so a file reached by two
        // routes counts once.
        var candidates = folders
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(IsGoogleDesktopCredential)
            .ToList();

        // Only a single unambiguous match is returned; no match or several matches give null.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    public static bool IsGoogleDesktopCredential(string path)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // The file must have an installed object that contains client_id. Unreadable files or
            // invalid JSON return false.
            return document.RootElement.TryGetProperty("installed", out JsonElement installed)
                && installed.TryGetProperty("client_id", out _);
        }
        catch
        {
            return false;
        }
    }
}
