/*
 * Scores and labels a channel's videos relative to each other. Analyze builds sorted view,
 * retention and reaction distributions from videos that have views and derives thresholds from
 * them with Percentile. When any video has views, it then gives each video a weighted 0–100 score
 * from PercentileRank values. It also picks one performance label and one subscriber label through
 * ordered if-else chains. Set and SetConversion write these results back onto the VideoMetric
 * objects, so the input is mutated and only label counts are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReachQ.Models;

namespace ReachQ.Services;

public static class AnalysisService
{
    public static AnalysisSummary Analyze(IReadOnlyList<VideoMetric> videos)
    {
        var rated = videos.Where(v => v.Views > 0).ToList();
        // With no viewed video the loop never runs, so no video fields are written and all four
        // counts are zero.
        if (rated.Count == 0) return new AnalysisSummary(0, 0, 0, 0);

        // Sorted ascending because Percentile indexes by position.
        var views = rated.Select(v => (double)v.Views).OrderBy(x => x).ToArray();
        // Zero retention is treated as missing data and left out, so it cannot drag the retention
        // threshold down.
        var retention = rated.Where(v => v.AverageViewPercentage > 0).Select(v => v.AverageViewPercentage).OrderBy(x => x).ToArray();
        // Only videos with at least 10 views shape the reaction distribution.
        var reactions = rated.Where(v => v.Views >= 10).Select(v => v.ReactionRate).OrderBy(x => x).ToArray();
        var viewThreshold = Percentile(views, .80);
        // The 70th percentile is floored at 60, so a video needs at least 60 % average viewing to
        // count as high retention. With no retention data the threshold is exactly 60.
        var retentionThreshold = Math.Max(60, Percentile(retention, .70));
        // This is 0 when no video has 10 views, which is why every reaction check also requires
        // ReactionRate > 0.
        var reactionThreshold = Percentile(reactions, .80);

        int top = 0, repeat = 0, needsAttention = 0, conversionWarnings = 0;
        foreach (var v in videos)
        {
            // Zero-view videos get score 0 and skip the conversion chain, so their conversion
            // fields are not written.
            if (v.Views == 0) { Set(v, 0, "Keine Daten", "Noch keine belastbare Reichweite vorhanden."); continue; }
            var viewRank = PercentileRank(views, v.Views);
            // A value below every entry, such as 0 retention, gives a negative raw rank that
            // PercentileRank clamps to 0.
            var retentionRank = PercentileRank(retention, v.AverageViewPercentage);
            var reactionRank = PercentileRank(reactions, v.ReactionRate);
            // The subscriber effect enters only by sign: a gain gives 1, a loss 0 and no change
            // .5.
            var subscriberRank = v.SubscriberBalance > 0 ? 1 : v.SubscriberBalance < 0 ? 0 : .5;
            // The weights sum to 1, so the score stays within 0–100. For example, ranks 1, .5 and
            // 0 with a gain give 100 × (.35 + .15 + 0 + .15) = 65.
            v.ReachQScore = (int)Math.Round(100 * (.35 * viewRank + .30 * retentionRank + .20 * reactionRank + .15 * subscriberRank));

            bool highViews = v.Views >= viewThreshold;
            bool highRetention = v.AverageViewPercentage >= retentionThreshold;
            // An average above 100 % means parts were watched more than once, and 120 is a fixed
            // bar that does not depend on the channel's distribution.
            bool repeatedViewing = v.AverageViewPercentage >= 120;
            // Below 50 views the labels are early signals, and none of them increments the top,
            // repeat or attention counters.
            if (v.Views < 50)
            {
                if (repeatedViewing) Set(v, v.ReachQScore, "Frühes Wiederholungssignal", $"Ø {v.AverageViewPercentage:N0} % angesehen, aber erst {v.Views:N0} Aufrufe.");
                else if (highRetention) Set(v, v.ReachQScore, "Frühes Bindungssignal", $"Starke Zuschauerbindung, aber erst {v.Views:N0} Aufrufe.");
                else if (v.Views >= 10 && v.ReactionRate >= reactionThreshold && v.ReactionRate > 0) Set(v, v.ReachQScore, "Frühes Reaktionssignal", $"{v.ReactionRate:N1} % Reaktionen, aber noch keine belastbare Stichprobe.");
                else if (v.Views >= 10 && v.AverageViewPercentage > 0 && v.AverageViewPercentage < 30) Set(v, v.ReachQScore, "Frühes Warnsignal", "Mögliche frühe Zuschauerverluste; für ein endgültiges Urteil fehlen noch Aufrufe.");
                else Set(v, v.ReachQScore, "Datenbasis klein", "Für eine belastbare Leistungsbewertung sind noch mindestens 50 Aufrufe nötig.");
            }
            else if (highViews && (highRetention || repeatedViewing)) { Set(v, v.ReachQScore, "Top-Performer", "Starke Reichweite trifft auf außergewöhnliche Zuschauerbindung."); top++; if (repeatedViewing) repeat++; }
            else if (repeatedViewing)
            {
                // Rewatching without high views counts toward the repeat total but not toward top.
                Set(v, v.ReachQScore, "Wiederholungsclip", $"Ø {v.AverageViewPercentage:N0} % angesehen – deutliche Mehrfachaufrufe.");
                repeat++;
            }
            else if (highViews) { Set(v, v.ReachQScore, "Reichweitengewinner", "Gehört bei den Aufrufen zu den stärksten 20 % des Kanals."); top++; }
            else if (highRetention) { Set(v, v.ReachQScore, "Bindungsgewinner", "Zuschauer bleiben überdurchschnittlich lange dabei."); top++; }
            else if (v.Views >= 10 && v.ReactionRate >= reactionThreshold && v.ReactionRate > 0) { Set(v, v.ReachQScore, "Reaktionsstark", $"{v.ReactionRate:N1} % sichtbare Reaktionen je Aufruf."); top++; }
            else if (v.Views >= 10 && v.AverageViewPercentage > 0 && v.AverageViewPercentage < 30) { Set(v, v.ReachQScore, "Handlungsbedarf", "Reichweite vorhanden, aber frühe Zuschauerverluste."); needsAttention++; }
            else Set(v, v.ReachQScore, "Unauffällig", "Keine starke positive oder negative Abweichung.");

            // Order matters: an absolute loss of 3 or more is flagged before any rate check, and
            // only the two warning branches count as conversion warnings.
            if (v.SubscriberBalance <= -3)
            {
                SetConversion(v, "Abo-Warnsignal", $"{v.SubscriberBalance} Abonnenten · {v.SubscribersPerThousand:+0.00;-0.00;0.00} je 1.000 Aufrufe.");
                conversionWarnings++;
            }
            else if (v.SubscriberBalance >= 3 && v.SubscribersPerThousand >= 2)
            {
                // A gain of 3 or more at 2 or more per thousand wins even under 50 views, because
                // it is checked before the small-sample branch.
                SetConversion(v, "Kanalgewinner", $"+{v.SubscriberBalance} Abonnenten · {v.SubscribersPerThousand:+0.00;-0.00;0.00} je 1.000 Aufrufe.");
            }
            else if (v.Views < 50)
            {
                SetConversion(v, "Datenbasis klein", "Für eine belastbare Abo-Wirkung sind noch mehr Aufrufe nötig.");
            }
            else if (v.Views >= 100 && v.SubscribersPerThousand >= 2)
            {
                // The rate rules need 100 views, so videos with 50–99 views fall through to the
                // high-view, quality or neutral branches.
                SetConversion(v, "Kanalgewinner", $"{v.SubscribersPerThousand:+0.00;-0.00;0.00} Abonnenten je 1.000 Aufrufe.");
            }
            else if (v.Views >= 100 && v.SubscribersPerThousand <= -1)
            {
                SetConversion(v, "Abo-Warnsignal", $"{v.SubscribersPerThousand:+0.00;-0.00;0.00} Abonnenten je 1.000 Aufrufe.");
                conversionWarnings++;
            }
            else if (highViews && v.SubscriberBalance == 0)
            {
                SetConversion(v, "Reichweite ohne Bindung", "Viele Aufrufe, aber keine messbare Abo-Bilanz.");
            }
            else if (v.SubscriberBalance > 0 && v.SubscribersPerThousand >= 1)
            {
                // At 50–99 views even a rate of 2 or more lands here, unless the balance reached
                // 3.
                SetConversion(v, "Qualitätspublikum", highViews ? "Starke Reichweite mit positiver, aber noch ausbaufähiger Abo-Wirkung." : "Positive Abo-Wirkung bei noch ausbaufähiger Reichweite.");
            }
            else
            {
                SetConversion(v, "Abo-neutral", "Keine auffällige positive oder negative Abo-Wirkung.");
            }
        }
        // Counters are passed in the order they were declared.
        return new AnalysisSummary(top, repeat, needsAttention, conversionWarnings);
    }

    /// <summary>
    /// Overwrites all three performance fields together, so each branch fully replaces earlier
    /// results.
    /// </summary>
    private static void Set(VideoMetric video, int score, string assessment, string finding)
    {
        video.ReachQScore = score;
        video.Assessment = assessment;
        video.Finding = finding;
    }

    /// <summary>
    /// Writes only the conversion fields, leaving the score and performance label as Set left them.
    /// </summary>
    private static void SetConversion(VideoMetric video, string assessment, string finding)
    {
        video.ConversionAssessment = assessment;
        video.ConversionFinding = finding;
    }

    private static double Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0) return 0;
        // Interpolates linearly between neighbours. For [10, 20, 30, 40, 50] at .80, position 3.2
        // gives 40 + (50 − 40) × .2 = 42.
        var position = (sorted.Length - 1) * percentile;
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper) return sorted[lower];
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    private static double PercentileRank(double[] sorted, double value)
    {
        // An empty or single-value array gives the middle rank, so a lone video is neither best
        // nor worst.
        if (sorted.Length <= 1) return .5;
        var equalOrLower = sorted.Count(x => x <= value);
        // Tied values all get the rank of the last copy. In [10, 20, 30, 40, 50], 30 gives (3 − 1)
        // / 4 = .5 and 50 gives 1.
        return Math.Clamp((equalOrLower - 1.0) / (sorted.Length - 1), 0, 1);
    }
}
