/*
 * Keeps a local list of community post measurements (title, dates, impression, like and comment
 * counts, and an optional linked video) in a WPF user control. The list is loaded from a JSON file
 * under the user's local application data folder when the control is built, and the whole file is
 * rewritten on every save or delete. Selecting a grid row copies that record into the form, and
 * saving replaces any record with the same Id. The file is written before the bound collection
 * changes, so the list only updates after a successful write. SetVideos refills the video picker
 * from outside.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ReachQ.Models;
using ReachQ.Services;

namespace ReachQ;

/// <summary>
/// Serialized to JSON as is; the JsonIgnore members are computed from stored fields and never
/// written.
/// </summary>
public sealed class CommunityPostRecord
{
    /// <summary>
    /// New records get a fresh Guid, and deserialization overwrites it with the stored value; Save
    /// reuses the selected record's Id so an edit replaces the entry instead of adding one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public DateTime PublishedAt { get; set; }
    public DateTime MeasuredAt { get; set; }
    public string Url { get; set; } = "";
    public long Impressions { get; set; }
    public long Likes { get; set; }
    public long Comments { get; set; }
    public string VideoId { get; set; } = "";
    public string VideoTitle { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public long Reactions => Likes + Comments;

    [System.Text.Json.Serialization.JsonIgnore]
    public double ReactionsPerThousand => Impressions == 0 ? 0 : Reactions * 1000.0 / Impressions;

    [System.Text.Json.Serialization.JsonIgnore]
    public string PublishedText => PublishedAt.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);

    [System.Text.Json.Serialization.JsonIgnore]
    public string ReactionsPerThousandText => Impressions == 0 ? "–" : ReactionsPerThousand.ToString("N1", CultureInfo.CurrentCulture);

    [System.Text.Json.Serialization.JsonIgnore]
    public string CampaignCode => "ytpost_" + Id.ToString("N")[..8];
}

public partial class CommunityPostsView : UserControl
{
    public ObservableCollection<CommunityPostRecord> Posts { get; } = new();
    /// <summary>
    /// Index 0 is the "no video" entry with an empty Id; ClearForm and the fallbacks in SetVideos
    /// and the selection handler depend on it being there.
    /// </summary>
    private readonly ObservableCollection<VideoChoice> _videoChoices = new();
    private readonly string _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "community-posts.json");

    /// <summary>
    /// The placeholder choice must exist before ClearForm selects index 0, and LoadPosts runs last
    /// so a load error message is not overwritten by later setup.
    /// </summary>
    public CommunityPostsView()
    {
        InitializeComponent();
        DataContext = this;
        VideoInput.ItemsSource = _videoChoices;
        _videoChoices.Add(new VideoChoice("", "Kein Video verknüpfen"));
        ClearForm();
        LoadPosts();
    }

    /// <summary>
    /// Remembers the selected video Id, rebuilds the choices newest first, and restores that Id; if
    /// the video is no longer in the list, the placeholder is selected.
    /// </summary>
    public void SetVideos(IReadOnlyList<VideoMetric> videos)
    {
        var selectedId = (VideoInput.SelectedItem as VideoChoice)?.Id ?? "";
        _videoChoices.Clear();
        _videoChoices.Add(new VideoChoice("", "Kein Video verknüpfen"));
        foreach (var video in videos.OrderByDescending(v => v.PublishedAt)) _videoChoices.Add(new VideoChoice(video.Id, video.Title));
        VideoInput.SelectedItem = _videoChoices.FirstOrDefault(v => v.Id == selectedId) ?? _videoChoices[0];
        RefreshFinding();
    }

    public sealed record VideoChoice(string Id, string Title);

    /// <summary>
    /// A missing file leaves the list empty, entries with blank titles are dropped, and any read or
    /// parse error is shown in FindingText instead of being thrown.
    /// </summary>
    private void LoadPosts()
    {
        try
        {
            if (!File.Exists(_storagePath)) return;
            var records = JsonSerializer.Deserialize<List<CommunityPostRecord>>(File.ReadAllText(_storagePath));
            if (records is null) return;
            foreach (var post in records.Where(p => !string.IsNullOrWhiteSpace(p.Title)).OrderByDescending(p => p.PublishedAt)) Posts.Add(post);
        }
        catch (Exception ex) { FindingText.Text = "Gespeicherte Beiträge konnten nicht geladen werden: " + ex.Message; }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target with overwrite, so a failed
    /// write does not truncate the existing file; exceptions reach the caller.
    /// </summary>
    private void Persist(IEnumerable<CommunityPostRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
        var temporaryPath = _storagePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(records.ToArray()));
        File.Move(temporaryPath, _storagePath, true);
    }

    /// <summary>
    /// Does not clear the grid selection, so New_Click clears it first or the next save would edit
    /// the selected record.
    /// </summary>
    private void ClearForm()
    {
        TitleInput.Text = "";
        UrlInput.Text = "";
        DateInput.SelectedDate = DateTime.Today;
        MeasuredInput.SelectedDate = DateTime.Today;
        ImpressionsInput.Text = LikesInput.Text = CommentsInput.Text = "0";
        VideoInput.SelectedIndex = 0;
    }

    /// <summary>
    /// Accepts surrounding spaces, a sign and the current culture's group separators, then rejects
    /// negatives; with "." as group separator, "1.234" reads as 1234.
    /// </summary>
    private static bool ReadCount(TextBox input, out long value)
        => long.TryParse(input.Text.Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value) && value >= 0;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The trial check runs before any validation, so an inactive trial stops here without a
        // form message.
        if (!ReachQ.Services.TrialService.RequireActive(Window.GetWindow(this), "YouTube-Beitrag speichern")) return;
        // The likes/comments bound keeps the Reactions sum from overflowing, and the measured date
        // may equal but not precede the publication date.
        if (string.IsNullOrWhiteSpace(TitleInput.Text) || !DateInput.SelectedDate.HasValue || !MeasuredInput.SelectedDate.HasValue
            || !ReadCount(ImpressionsInput, out var impressions) || !ReadCount(LikesInput, out var likes) || !ReadCount(CommentsInput, out var comments)
            || likes > long.MaxValue - comments || MeasuredInput.SelectedDate < DateInput.SelectedDate)
        {
            MessageBox.Show(Window.GetWindow(this), "Bitte Titel, Datum und nichtnegative ganze Zahlen eingeben. Der Stand der Werte darf nicht vor der Veröffentlichung liegen.", "ReachQ – Beiträge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var link = UrlInput.Text.Trim();
        // An empty link is allowed; a non-empty one must pass the same check OpenPost_Click uses.
        if (link.Length > 0 && !IsYouTubeLink(link))
        {
            MessageBox.Show(Window.GetWindow(this), "Bitte einen HTTPS-Link zu YouTube eingeben oder das Linkfeld leer lassen.", "ReachQ – Beiträge", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // With a row selected, its Id is kept so this is an edit; the video title is stored only
        // when a real video, not the placeholder, is chosen.
        var selected = PostsGrid.SelectedItem as CommunityPostRecord;
        var choice = VideoInput.SelectedItem as VideoChoice;
        var record = new CommunityPostRecord
        {
            Id = selected?.Id ?? Guid.NewGuid(),
            Title = TitleInput.Text.Trim(),
            PublishedAt = DateInput.SelectedDate.Value.Date,
            MeasuredAt = MeasuredInput.SelectedDate.Value.Date,
            Url = link,
            Impressions = impressions,
            Likes = likes,
            Comments = comments,
            VideoId = choice?.Id ?? "",
            VideoTitle = choice?.Id.Length > 0 ? choice.Title : ""
        };
        try
        {
            // Drops the old entry with this Id, appends the new one and re-sorts; Persist runs
            // before Posts is touched, so a failed write leaves the grid unchanged.
            var changed = Posts.Where(p => p.Id != record.Id).Append(record).OrderByDescending(p => p.PublishedAt).ToArray();
            Persist(changed);
            Posts.Clear();
            foreach (var post in changed) Posts.Add(post);
            // Selecting the record raises SelectionChanged, which refills the form; the next line
            // then replaces the finding text with the saved message.
            PostsGrid.SelectedItem = record;
            FindingText.Text = "Beitrag lokal gespeichert. " + Describe(record);
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Beitrag konnte nicht gespeichert werden: " + ex.Message, "ReachQ – Beiträge", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Only HTTPS to youtube.com or a subdomain; the leading dot in ".youtube.com" rejects hosts
    /// that merely end in "youtube.com".
    /// </summary>
    private static bool IsYouTubeLink(string link)
        => Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
           && (uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase));

    private static string Describe(CommunityPostRecord post)
    {
        // Returns early so the rate text never shows a value computed from zero impressions.
        if (post.Impressions == 0) return "Ohne Impressionen ist noch keine Reaktionsquote berechenbar.";
        var text = $"{post.Reactions:N0} Reaktionen bei {post.Impressions:N0} Impressionen ({post.ReactionsPerThousand:N1} je 1.000).";
        if (!string.IsNullOrEmpty(post.VideoTitle)) text += " Verbundenes Video: " + post.VideoTitle + ".";
        return text + " Ein zeitlicher Zusammenhang beweist keine Herkunft der ShopQ-Aufrufe.";
    }

    private void RefreshFinding()
    {
        // Leaves FindingText untouched when nothing is selected.
        if (PostsGrid.SelectedItem is CommunityPostRecord post) FindingText.Text = Describe(post);
    }

    private void PostsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PostsGrid.SelectedItem is not CommunityPostRecord post) return;
        TitleInput.Text = post.Title;
        UrlInput.Text = post.Url;
        DateInput.SelectedDate = post.PublishedAt;
        MeasuredInput.SelectedDate = post.MeasuredAt;
        ImpressionsInput.Text = post.Impressions.ToString(CultureInfo.CurrentCulture);
        LikesInput.Text = post.Likes.ToString(CultureInfo.CurrentCulture);
        CommentsInput.Text = post.Comments.ToString(CultureInfo.CurrentCulture);
        var video = _videoChoices.FirstOrDefault(v => v.Id == post.VideoId);
        // A stored video missing from the current choices is added from its saved title, so saving
        // again keeps the link instead of falling back to the placeholder.
        if (video is null && !string.IsNullOrEmpty(post.VideoId))
        {
            video = new VideoChoice(post.VideoId, post.VideoTitle);
            _videoChoices.Add(video);
        }
        VideoInput.SelectedItem = video ?? _videoChoices[0];
        RefreshFinding();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection makes the next Save create a new Id instead of editing.
        PostsGrid.SelectedItem = null;
        ClearForm();
        FindingText.Text = "Neuen Beitrag erfassen. Die Werte stehen in YouTube Studio unter Analytics → Inhalte → Beiträge.";
        TitleInput.Focus();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (PostsGrid.SelectedItem is not CommunityPostRecord post) return;
        if (!ReachQ.Services.TrialService.RequireActive(Window.GetWindow(this), "YouTube-Beitrag löschen")) return;
        if (MessageBox.Show(Window.GetWindow(this), "Eintrag „" + post.Title + "“ löschen?", "ReachQ – Beiträge", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // As in Save, the file is written first and the item is removed from Posts only after
            // that succeeds.
            var remaining = Posts.Where(p => p.Id != post.Id).ToArray();
            Persist(remaining);
            Posts.Remove(post);
            ClearForm();
            FindingText.Text = "Eintrag gelöscht.";
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Löschen konnte nicht gespeichert werden: " + ex.Message, "ReachQ – Beiträge", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OpenPost_Click(object sender, RoutedEventArgs e)
    {
        // The stored URL is checked again because the JSON file could hold any value.
        if (PostsGrid.SelectedItem is not CommunityPostRecord post || !IsYouTubeLink(post.Url)) return;
        try { Process.Start(new ProcessStartInfo(post.Url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "ReachQ – Beitrag öffnen"); }
    }

    private void OpenStudio_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://studio.youtube.com/") { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "ReachQ – YouTube Studio"); }
    }

    private void CopyShopQLink_Click(object sender, RoutedEventArgs e)
    {
        // The campaign code comes from a record Id, so an unsaved form has no link to copy.
        if (PostsGrid.SelectedItem is not CommunityPostRecord post)
        {
            FindingText.Text = "Bitte zuerst einen Beitrag speichern und in der Liste auswählen.";
            return;
        }
        var link = "https://shopq-suite.example/?utm_source=youtube&utm_medium=post&utm_campaign=" + post.CampaignCode;
        try
        {
            Clipboard.SetText(link);
            FindingText.Text = "ShopQ-Link für „" + post.Title + "“ kopiert. Jeder Aufruf dieses Links zählt unter " + post.CampaignCode + "; es wird keine Besucherkennung dafür gespeichert.";
        }
        catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Link konnte nicht kopiert werden: " + ex.Message, "ReachQ – ShopQ-Link", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
