/*
 * Holds the editable answers of a video preflight form: file paths and texts, independent goal and
 * audience checkboxes, emotional-arc notes and readiness checklist flags. Each string property
 * defaults to a non-null value, and two computed properties report whether any goal or audience
 * box is ticked.
 */
namespace ReachQ;

public sealed class PreflightState
{
    /// <summary>
    /// Starts at 1 rather than 0, and nothing in this class changes it.
    /// </summary>
    public int Revision { get; set; } = 1;
    public string ProjectName { get; set; } = "StorQ 2. Rollout";
    public string Title { get; set; } = "";
    public string VideoPath { get; set; } = "";
    public string ThumbnailPath { get; set; } = "";
    public string Description { get; set; } = "";
    public string SuccessMetric { get; set; } = "";
    /// <summary>
    /// Goal flags are not exclusive, so any combination, including none, may be set.
    /// </summary>
    public bool GoalReach { get; set; }
    public bool GoalTrust { get; set; }
    public bool GoalExplain { get; set; }
    public bool GoalLeads { get; set; }
    public bool GoalCustomers { get; set; }
    public string Problem { get; set; } = "";
    public string Benefit { get; set; } = "";
    public string Action { get; set; } = "";
    public bool AudienceB2B { get; set; }
    public bool AudienceExperts { get; set; }
    public bool AudienceB2C { get; set; }
    public bool AudienceCustomers { get; set; }
    public string Market { get; set; } = "Deutsch / Deutschland";
    public bool ActiveSearch { get; set; }
    public bool FeedDiscovery { get; set; }
    public bool HasLandingPage { get; set; }
    public bool NeedShortVersion { get; set; }
    public string OpeningEmotion { get; set; } = "";
    public string TurningPoint { get; set; } = "";
    public string ProductEmotion { get; set; } = "";
    public string FinalEmotion { get; set; } = "";
    public string MusicIntent { get; set; } = "";
    /// <summary>
    /// Checklist flags default to false, so a new state starts with every item unchecked.
    /// </summary>
    public bool FinalCut { get; set; }
    public bool HasThumbnail { get; set; }
    public bool GenerateThumbnail { get; set; }
    public bool HasDescription { get; set; }
    public bool HasSubtitles { get; set; }
    public bool RightsCleared { get; set; }
    public bool HasVoiceOver { get; set; }
    public bool IntentionalContrast { get; set; }

    /// <summary>
    /// True as soon as one goal flag is set. For example, only GoalLeads set gives true, and all
    /// five false gives false.
    /// </summary>
    public bool HasGoal => GoalReach || GoalTrust || GoalExplain || GoalLeads || GoalCustomers;
    public bool HasAudience => AudienceB2B || AudienceExperts || AudienceB2C || AudienceCustomers;
}
