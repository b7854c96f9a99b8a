/*
 * Checks that AnalysisService.Analyze writes an assessment, a ReachQ score and a conversion
 * assessment onto each VideoMetric it is given, and returns how many clips fall into each summary
 * group. Each test builds clips with the Video helper, runs Analyze once over all of them, then
 * reads the labels back from the same objects.
 */
using ReachQ.Models;
using ReachQ.Services;

namespace ReachQ.Tests;

public class AnalysisServiceTests
{
    [Fact]
    public void Analyze_LabelsAndScoresEveryClipAndCountsTheSummary()
    {
        var top = Video("top", 5000, likes: 200, comments: 50, percentage: 125, gained: 40, lost: 2);
        var repeat = Video("repeat", 800, likes: 10, comments: 2, percentage: 135, gained: 3, lost: 1);
        // With only 30 views but a high percentage, early gets a repeat label marked as early, and
        // its conversion is labelled as resting on a small data basis rather than rated.
        var early = Video("early", 30, likes: 1, comments: 0, percentage: 140, gained: 0, lost: 0);
        var warning = Video("warning", 1200, likes: 12, comments: 3, percentage: 45, gained: 2, lost: 9);
        var weak = Video("weak", 400, likes: 2, comments: 0, percentage: 22, gained: 0, lost: 0);
        var zero = Video("zero", 0, likes: 0, comments: 0, percentage: 0, gained: 0, lost: 0);

        var summary = AnalysisService.Analyze([top, repeat, early, warning, weak, zero]);

        // The expected counts fit the labels below: one winner (top), two repeat signals (repeat
        // and early), one clip needing attention (weak) and one conversion warning (warning),
        // while the zero clip counts nowhere.
        Assert.Equal(new AnalysisSummary(Winners: 1, RepeatSignals: 2, NeedsAttention: 1, ConversionWarnings: 1), summary);
        Assert.Equal(("Top-Performer", 85, "Kanalgewinner"), (top.Assessment, top.ReachQScore, top.ConversionAssessment));
        Assert.Equal(("Wiederholungsclip", 65), (repeat.Assessment, repeat.ReachQScore));
        Assert.Equal(("Frühes Wiederholungssignal", "Datenbasis klein"), (early.Assessment, early.ConversionAssessment));
        Assert.Equal(("Unauffällig", 39, "Abo-Warnsignal"), (warning.Assessment, warning.ReachQScore, warning.ConversionAssessment));
        Assert.Equal(("Handlungsbedarf", "Abo-neutral"), (weak.Assessment, weak.ConversionAssessment));
        Assert.Equal(("Keine Daten", 0, "Noch nicht bewertet"), (zero.Assessment, zero.ReachQScore, zero.ConversionAssessment));
    }

    [Fact]
    public void Analyze_LabelsReachRetentionReactionAndEarlyClipsWithTheirAudienceEffect()
    {
        var reach = Video("reach", 10000, likes: 100, comments: 0, percentage: 50, gained: 0, lost: 0);
        var retention = Video("retention", 500, likes: 5, comments: 0, percentage: 90, gained: 2, lost: 0);
        var reaction = Video("reaction", 800, likes: 40, comments: 8, percentage: 45, gained: 1, lost: 0);
        // At 20 views, small gets "Datenbasis klein" for both labels, and early-loss at 25 views
        // gets an early warning that does not count as needing attention, because the summary
        // expects zero such clips.
        var small = Video("small", 20, likes: 0, comments: 0, percentage: 40, gained: 0, lost: 0);
        var earlyLoss = Video("early-loss", 25, likes: 0, comments: 0, percentage: 20, gained: 0, lost: 0);

        var summary = AnalysisService.Analyze([reach, retention, reaction, small, earlyLoss]);

        // The three winners are reach, retention and reaction, each carrying a different winner
        // label and a different audience effect.
        Assert.Equal(new AnalysisSummary(Winners: 3, RepeatSignals: 0, NeedsAttention: 0, ConversionWarnings: 0), summary);
        Assert.Equal(("Reichweitengewinner", "Reichweite ohne Bindung"), (reach.Assessment, reach.ConversionAssessment));
        Assert.Equal(("Bindungsgewinner", "Kanalgewinner"), (retention.Assessment, retention.ConversionAssessment));
        Assert.Equal(("Reaktionsstark", "Qualitätspublikum"), (reaction.Assessment, reaction.ConversionAssessment));
        Assert.Equal(("Datenbasis klein", "Datenbasis klein"), (small.Assessment, small.ConversionAssessment));
        Assert.Equal("Frühes Warnsignal", earlyLoss.Assessment);
    }

    [Fact]
    public void Analyze_WithoutAnyViews_ReturnsAnEmptySummaryAndLeavesTheClipsUnrated()
    {
        var clip = Video("new", 0, likes: 0, comments: 0, percentage: 0, gained: 0, lost: 0);

        // A clip without views in a batch where no clip has views stays "Noch nicht bewertet",
        // unlike the zero clip in the first test, which is labelled "Keine Daten" next to clips
        // that have views.
        Assert.Equal(new AnalysisSummary(0, 0, 0, 0), AnalysisService.Analyze([clip]));
        Assert.Equal("Noch nicht bewertet", clip.Assessment);
    }

    /// <summary>
    /// Title repeats the id. Percentages above 100 are valid input, as top, repeat and early use
    /// them. Subscriber gains and losses are signed longs, while the counts are unsigned.
    /// </summary>
    private static VideoMetric Video(string id, ulong views, ulong likes, ulong comments, double percentage, long gained, long lost) => new()
    {
        Id = id,
        Title = id,
        Views = views,
        Likes = likes,
        Comments = comments,
        AverageViewPercentage = percentage,
        SubscribersGained = gained,
        SubscribersLost = lost,
    };
}
