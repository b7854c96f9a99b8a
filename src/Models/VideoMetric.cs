/*
 * Holds the figures for one video: its publication data and public counters, plus watch-time,
 * retention and subscriber numbers that can be filled in after creation. The display strings and
 * ratios are derived from these values on each read. Views has a setter, so a later source can
 * overwrite the count set at creation.
 */
namespace ReachQ.Models;

public sealed class VideoMetric
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTime PublishedAt { get; init; }
    public ulong Views { get; set; }
    public ulong Likes { get; init; }
    public ulong Comments { get; init; }
    public TimeSpan Duration { get; init; }
    public double WatchMinutes { get; set; }
    public double AverageViewDurationSeconds { get; set; }
    public double AverageViewPercentage { get; set; }
    public long SubscribersGained { get; set; }
    public long SubscribersLost { get; set; }
    /// <summary>
    /// Minutes are turned into hours with one decimal, so 90 minutes gives 1.5 h, with the
    /// separator following the current culture.
    /// </summary>
    public string WatchTimeText => TimeSpan.FromMinutes(WatchMinutes).TotalHours.ToString("N1") + " h";
    /// <summary>
    /// The format switches at one hour, so 75 seconds shows as 1:15 and 3725 seconds as 1:02:05.
    /// </summary>
    public string AverageDurationText => TimeSpan.FromSeconds(AverageViewDurationSeconds).TotalHours >= 1 ? TimeSpan.FromSeconds(AverageViewDurationSeconds).ToString(@"h\:mm\:ss") : TimeSpan.FromSeconds(AverageViewDurationSeconds).ToString(@"m\:ss");
    public string AveragePercentageText => AverageViewPercentage.ToString("N1") + " %";
    public long SubscriberBalance => SubscribersGained - SubscribersLost;
    /// <summary>
    /// Zero views return 0 instead of dividing by zero. 1000 views with 30 likes and 20 comments
    /// give 5.0.
    /// </summary>
    public double ReactionRate => Views == 0 ? 0 : (Likes + Comments) * 100.0 / Views;
    public int ReachQScore { get; set; }
    public string Assessment { get; set; } = "Noch nicht bewertet";
    public string Finding { get; set; } = "";
    public string ConversionAssessment { get; set; } = "Noch nicht bewertet";
    public string ConversionFinding { get; set; } = "";
    /// <summary>
    /// SubscriberBalance can be negative, and so can this value. 2000 views with 10 gained and 4
    /// lost give 3.0.
    /// </summary>
    public double SubscribersPerThousand => Views == 0 ? 0 : SubscriberBalance * 1000.0 / Views;
    /// <summary>
    /// The three format sections cover positive, negative and zero values, so 3 shows as +3.00.
    /// </summary>
    public string SubscribersPerThousandText => SubscribersPerThousand.ToString("+0.00;-0.00;0.00");
    public string DurationText => Duration.TotalHours >= 1 ? Duration.ToString(@"h\:mm\:ss") : Duration.ToString(@"m\:ss");
    /// <summary>
    /// ToLocalTime treats a value of unspecified kind as UTC before converting it.
    /// </summary>
    public string PublishedText => PublishedAt.ToLocalTime().ToString("dd.MM.yyyy");
}
