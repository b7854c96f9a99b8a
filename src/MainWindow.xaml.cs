/*
 * Drives the main window of a YouTube channel analysis tool: it connects to a channel, shows the
 * fetched video metrics in a filterable grid, plays or opens the selected video, and writes a text
 * report. Connect_Click fills _videos and the shared filtered view, and every later action
 * (project cockpit, export, target assignment, project cards) reads from that list. Up to four
 * marketing projects, one per fixed role, are kept as JSON in the user's local application data
 * folder. An export picks a video for each role from the whole channel, merges the picks with the
 * stored projects and saves them again. Loading resolves each project's videos against the current
 * fetch, because those links are not stored.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ReachQ.Models;
using ReachQ.Services;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ReachQ;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the channel connection. Only Connect_Click uses it, through ConnectAsync.
    /// </summary>
    private readonly YouTubeService _youtube = new();
    /// <summary>
    /// Stays empty until a connect succeeds, so the Count == 0 checks in ShowProjects_Click and
    /// ExportAnalysis_Click mean "no channel yet". Before a connect, project cards find no matching
    /// video and ask the user to connect.
    /// </summary>
    private IReadOnlyList<VideoMetric> _videos = Array.Empty<VideoMetric>();
    /// <summary>
    /// Null until the first successful connect. RefreshFilter and ExportAnalysis_Click use the null
    /// to tell whether the grid has any data behind it.
    /// </summary>
    private ICollectionView? _videoView;

    public MainWindow()
    {
        InitializeComponent();
        // Saved projects show on the strip from the start; their videos resolve once connected.
        Loaded += (_, _) => { ApplyDemoStatus(); RefreshProjectStrip(); };
    }

    /// <summary>
    /// Sets the window title, banner text and Connect button from the trial state. It runs once on
    /// Loaded, so an expiry that happens while the window is open is not shown until the next
    /// start.
    /// </summary>
    private void ApplyDemoStatus()
    {
        var trial = TrialService.Current;
        Title = trial.IsActive
            ? $"ReachQ DEMO · {trial.DaysRemaining} Tage verbleibend"
            : "ReachQ DEMO · ABGELAUFEN";
        DemoStatusText.Text = trial.IsActive
            ? $"{trial.DaysRemaining} Tage verbleibend · Testzeit endet am {trial.ExpiresLocal:dd.MM.yyyy}"
            : "Testzeit abgelaufen · vorhandene Projekte bleiben erhalten";

        // After expiry only fetching is blocked. The project strip still loads saved projects from
        // disk, which matches the banner text that existing projects are kept.
        if (!trial.IsActive)
        {
            DemoBanner.Background = new SolidColorBrush(Color.FromRgb(55, 20, 20));
            ConnectButton.IsEnabled = false;
        }
    }


    private void OpenPreflight_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceTabs.SelectedItem = PreflightTab;
    }

    /// <summary>Öffnet die offizielle PDF-Bedienungsanleitung im Standardprogramm des Systems.</summary>
    private void OpenHandbook_Click(object sender, RoutedEventArgs e)
    {
        // The manual is expected next to the executable, so it is looked up in
        // AppContext.BaseDirectory and not in the working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "ReachQ_Handbuch.pdf");
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Das Handbuch fehlt im Programmordner.", "ReachQ – Handbuch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute makes the shell open the PDF with its associated program. Without
            // it, Process.Start would try to run the PDF file as an executable and fail.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Das Handbuch konnte nicht geöffnet werden.\n\n" + ex.Message,
                "ReachQ – Handbuch", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Finds OAuth credentials, asking the user for a file when none is found. It then fetches and
    /// analyzes the channel and rebinds the grid, totals and project strip. Any exception from the
    /// fetch is shown in a message box, and the busy state is always reset in finally.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(this, "YouTube-Kanalanalyse starten")) return;
        // A null result means no stored credential file was found. Only then does the user pick
        // one.
        var credentialPath = YouTubeService.FindCredentials();
        if (credentialPath is null)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Google OAuth-JSON für ReachQ auswählen",
                Filter = "Google OAuth-Datei (*.json)|*.json",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) != true) return;
            // The picked file is checked for the expected Google desktop OAuth client before it is
            // used, so an unrelated JSON file is rejected here and never reaches ConnectAsync.
            if (!YouTubeService.IsGoogleDesktopCredential(dialog.FileName))
            {
                MessageBox.Show(this, "Diese JSON-Datei enthält keinen Google-Desktop-OAuth-Client.",
                    "ReachQ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            credentialPath = dialog.FileName;
        }

        try
        {
            SetBusy(true);
            // This Progress is created on the UI thread, so it posts each status text back to that
            // thread. StatusText can therefore be set safely while ConnectAsync runs elsewhere.
            var progress = new Progress<string>(text => StatusText.Text = text);
            var (channelTitle, channelId, videos) = await _youtube.ConnectAsync(credentialPath, progress);
            // The analysis runs before _videos is replaced. If Analyze throws, the old list, view
            // and grid stay unchanged.
            var summary = AnalysisService.Analyze(videos);
            _videos = videos;
            EmbeddedCommunityPosts.SetVideos(videos);
            // The default view is shared by every binding to the same list. Setting its Filter
            // here makes the grid and the export both see the same filtered set.
            _videoView = CollectionViewSource.GetDefaultView(_videos);
            _videoView.Filter = MatchesCurrentFilter;
            VideosGrid.ItemsSource = _videoView;
            ChannelIntroduction.Visibility = Visibility.Collapsed;
            // RefreshFilter runs only after the view exists. It updates the filter labels and the
            // "shown / total" counter for the new list.
            RefreshFilter();
            ChannelText.Text = channelTitle;

            VideoCountText.Text = videos.Count.ToString("N0", CultureInfo.CurrentCulture);
            // The casts to decimal are needed because Enumerable.Sum has no ulong overload.
            // Decimal also leaves room for large channel totals.
            ViewsText.Text = videos.Sum(x => (decimal)x.Views).ToString("N0", CultureInfo.CurrentCulture);
            ReactionsText.Text = videos.Sum(x => (decimal)x.Likes + x.Comments).ToString("N0", CultureInfo.CurrentCulture);
            // Watch minutes are turned into hours with one decimal place. For example, videos with
            // 90 and 45 minutes sum to 2.25 h, which is shown as "2.3 h" in a culture that uses a
            // dot.
            WatchTimeText.Text = videos.Sum(x => x.WatchMinutes / 60.0).ToString("N1", CultureInfo.CurrentCulture) + " h";
            StatusText.Text = $"{videos.Count:N0} Videos bewertet · {summary.Winners} Gewinner · {summary.RepeatSignals} Wiederholungssignale · {summary.NeedsAttention} mit Handlungsbedarf · {summary.ConversionWarnings} Abo-Warnsignale · {DateTime.Now:HH:mm}";
            // Project cards are refreshed now because their titles and statuses depend on finding
            // stored video ids in the fresh _videos.
            RefreshProjectStrip();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Verbindung fehlgeschlagen";
            MessageBox.Show(this, ex.Message, "ReachQ – YouTube-Verbindung", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Fills the detail panel for the selected row and enables the buttons that need a selection. A
    /// cleared or non-video selection returns early, so the panel keeps its last contents.
    /// </summary>
    private void VideosGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VideosGrid.SelectedItem is not VideoMetric selected) return;
        AssignP1Button.IsEnabled = true;
        AssignP2Button.IsEnabled = true;
        OpenSelectedVideoInStudioButton.IsEnabled = true;
        SelectedTitleText.Text = selected.Title;
        SelectedScoreText.Text = selected.ReachQScore.ToString(CultureInfo.CurrentCulture);
        SelectedAssessmentText.Text = selected.Assessment;
        SelectedFindingText.Text = selected.Finding;
        SelectedConversionText.Text = selected.ConversionAssessment + ": " + selected.ConversionFinding;
        // The pattern "+0;-0;0" shows gains with a plus sign and losses with a minus sign. For
        // example, 5 shows as "+5", −3 as "-3" and 0 as "0".
        SelectedMetricsText.Text = $"{selected.Views:N0} Aufrufe · {selected.AveragePercentageText} angesehen · {selected.ReactionRate:N1} % Reaktionen · Abo {selected.SubscriberBalance:+0;-0;0}";
        SelectedRecommendationText.Text = BuildRecommendation(selected);
    }

    private void AssignP1Target_Click(object sender, RoutedEventArgs e)
    {
        // This role text must match the Role stored by AddTrackedProject for priority 1, or
        // AssignProductionTarget finds no project.
        AssignProductionTarget("Hauptvorlage umsetzen", "P1");
    }

    private void AssignP2Target_Click(object sender, RoutedEventArgs e)
    {
        AssignProductionTarget("Reichweitenmuster skalieren", "P2");
    }

    private void OpenSelectedVideoInStudio_Click(object sender, RoutedEventArgs e)
    {
        if (VideosGrid.SelectedItem is not VideoMetric video) return;
        try
        {
            // Only the Studio start page is opened, not the video itself. The status text tells
            // the user which title to search for and how to hand the download to the Preflight
            // tab.
            Process.Start(new ProcessStartInfo("https://studio.youtube.com/") { UseShellExecute = true });
            StatusText.Text = "In YouTube Studio unter Inhalte „" + video.Title + "“ suchen, über ⋮ herunterladen und die Datei in Preflight wählen.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "YouTube Studio konnte nicht geöffnet werden.\n\n" + ex.Message,
                "ReachQ – YouTube Studio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PlaySelectedVideo_Click(object sender, RoutedEventArgs e)
    {
        if (VideosGrid.SelectedItem is not VideoMetric video)
        {
            MessageBox.Show(this, "Bitte zuerst ein Video in der Tabelle auswählen.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            EmbeddedPlayerTitle.Text = video.Title;
            WorkspaceTabs.SelectedItem = PlayerTab;
            // The WebView2 core must be ready before Source is set. If the runtime is missing,
            // this await throws, and the catch below reports it.
            await EmbeddedPlayerView.EnsureCoreWebView2Async();
            // The video id is escaped before it goes into the embed URL path. The query turns on
            // autoplay and turns off the related-video suggestions.
            EmbeddedPlayerView.Source = new Uri("https://www.youtube.com/embed/" + Uri.EscapeDataString(video.Id) + "?autoplay=1&rel=0");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Der integrierte Player konnte nicht gestartet werden.\n\n" + ex.Message +
                "\n\nBitte prüfen, ob die Microsoft Edge WebView2 Runtime installiert ist.",
                "ReachQ – Videoplayer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// The persisted form of one marketing project. The reference video and its baseline are
    /// captured when the project is created. The goal values are compared against later fetches.
    /// For production projects, the Target* fields describe the new video the user assigns.
    /// </summary>
    private sealed class MarketingProjectState
    {
        public string Role { get; set; } = "";
        public int Priority { get; set; }
        public string ProjectKind { get; set; } = "";
        public string VideoId { get; set; } = "";
        public string VideoTitle { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// These baseline values are copied from the reference video once, in
        /// CreateMarketingProject. Later exports keep them because an existing project is reused as
        /// loaded.
        /// </summary>
        public ulong BaselineViews { get; set; }
        public double BaselineRetention { get; set; }
        public double BaselineSubscribersPerThousand { get; set; }
        /// <summary>
        /// Goal thresholds. EvaluateProjectStatus requires all three to be met, each with &gt;=,
        /// before a project counts as reached.
        /// </summary>
        public double TargetViews { get; set; }
        public double TargetRetention { get; set; }
        public double TargetSubscribersPerThousand { get; set; }

        /// <summary>
        /// Not stored in the file. The callers rebuild it from the current fetch each time, so
        /// after loading it is null until it is resolved.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public VideoMetric? CurrentVideo { get; set; }

        /// <summary>
        /// Set only through AssignProductionTarget. An empty TargetVideoId means the production
        /// project is still in planning.
        /// </summary>
        public string TargetVideoId { get; set; } = "";
        public string TargetVideoTitle { get; set; } = "";
        public DateTime? TargetAssignedAt { get; set; }
        public ulong TargetBaselineViews { get; set; }
        public double TargetBaselineRetention { get; set; }
        public double TargetBaselineSubscribersPerThousand { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public VideoMetric? TargetVideo { get; set; }
    }

    /// <summary>
    /// Builds the project cockpit text from the stored projects and the current fetch, then
    /// switches to the Projects tab. It reads projects but does not save them, so viewing the
    /// cockpit never changes the file.
    /// </summary>
    private void ShowProjects_Click(object sender, RoutedEventArgs e)
    {
        if (_videos.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst den YouTube-Kanal verbinden.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Projects are stored in role order, but sorting by Priority keeps P1 to P4 in order even
        // if the file was written differently.
        var projects = LoadMarketingProjects().OrderBy(project => project.Priority).ToList();
        if (projects.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst einmal eine Analyse exportieren, damit die Marketingprojekte angelegt werden.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var report = new StringBuilder();
        report.AppendLine("REACHQ – PROJEKTCOCKPIT");
        report.AppendLine(new string('=', 62));
        report.AppendLine();

        foreach (var project in projects)
        {
            // Both video links are resolved here because they are not persisted.
            // EvaluateProjectStatus and the briefing read CurrentVideo and TargetVideo.
            var current = _videos.FirstOrDefault(video => video.Id == project.VideoId);
            project.CurrentVideo = current;
            project.TargetVideo = string.IsNullOrWhiteSpace(project.TargetVideoId)
                ? null
                : _videos.FirstOrDefault(video => video.Id == project.TargetVideoId);
            report.AppendLine($"P{project.Priority}  {project.Role.ToUpperInvariant()}");
            report.AppendLine($"Typ: {project.ProjectKind}");
            report.AppendLine($"Status: {(current is null ? "Referenzvideo nicht im Kanalabruf gefunden" : EvaluateProjectStatus(project, current))}");
            report.AppendLine($"Referenz: {project.VideoTitle}");

            // Production projects report their assigned target video. Optimization projects report
            // the live numbers of their own reference video, and only when it was found in the
            // fetch.
            if (project.ProjectKind == "Produktion")
            {
                report.AppendLine($"Zielvideo: {(project.TargetVideo is null ? "Noch nicht zugeordnet" : project.TargetVideo.Title)}");
            }
            else if (current is not null)
            {
                report.AppendLine($"Aktuell: {current.Views:N0} Aufrufe · {current.AverageViewPercentage:N1} % Bindung · {current.SubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
            }

            report.AppendLine($"Ziel: {DescribeProjectTarget(project)}");
            report.AppendLine($"Nächster Schritt: {GetProjectNextAction(project)}");
            // For production projects the briefing's target length comes from CurrentVideo's
            // duration. When the reference video was not found it falls back to TimeSpan.Zero, and
            // BuildTargetLength then returns its generic text.
            AppendCampaignBriefing(report, project);
            report.AppendLine();
        }

        ProjectOverviewText.Text = report.ToString();
        WorkspaceTabs.SelectedItem = ProjectsTab;
    }

    /// <summary>
    /// Chooses the next step text. A production project without a target first gets a
    /// produce-and-assign step that depends on P1 or P2. With a target, it gets the 28-day watch
    /// step. Optimization projects are split by P3 versus anything else.
    /// </summary>
    private static string GetProjectNextAction(MarketingProjectState project)
    {
        if (project.ProjectKind == "Produktion" && string.IsNullOrWhiteSpace(project.TargetVideoId))
            return project.Priority == 1
                ? "Verwandten Folgeinhalt zur Hauptvorlage produzieren und nach Veröffentlichung als P1-Ziel zuordnen."
                : "Neue Variante des Reichweitenmusters produzieren und nach Veröffentlichung als P2-Ziel zuordnen.";
        if (project.ProjectKind == "Produktion")
            return "Zielvideo bis zum Ende der 28-Tage-Messphase beobachten und nicht vorschnell bewerten.";
        return project.Priority == 3
            ? "Reichweite des bestehenden Videos gezielt erhöhen und dabei die Abo-Effizienz schützen."
            : "Kanalbezug und Übergang zum nächsten passenden Video verbessern; anschließend neu messen.";
    }

    /// <summary>
    /// Links the grid's selected video to a stored production project as its new target. The video
    /// must not be the project's reference and must be published on or after the project's start
    /// date. The user must also confirm. The target's current numbers are saved as its starting
    /// point.
    /// </summary>
    private void AssignProductionTarget(string role, string projectNumber)
    {
        if (VideosGrid.SelectedItem is not VideoMetric target) return;
        var projects = LoadMarketingProjects().ToList();
        // The project is found by role text, not by priority. If no export has created that role
        // yet, the user is told to export first.
        var project = projects.FirstOrDefault(item => item.Role == role);
        if (project is null)
        {
            MessageBox.Show(this, "Bitte zuerst einmal eine Analyse exportieren, damit die Marketingprojekte angelegt werden.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (target.Id == project.VideoId)
        {
            MessageBox.Show(this, "Das Referenzvideo kann nicht zugleich das neue Zielvideo sein.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only dates are compared, so a video published on the day the project was created is
        // accepted. One from the day before is rejected.
        if (target.PublishedAt.Date < project.CreatedAt.Date)
        {
            MessageBox.Show(this, "Als Zielvideo kann nur ein Video verwendet werden, das seit dem Projektstart veröffentlicht wurde.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var answer = MessageBox.Show(this, $"„{target.Title}“ wirklich als neues Zielvideo für {projectNumber} zuordnen?",
            "ReachQ – Zielvideo zuordnen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        // The assignment time and the target's current views, retention and subscribers per
        // thousand are kept. Later reports can then show the starting values next to the live
        // ones.
        project.TargetVideoId = target.Id;
        project.TargetVideoTitle = target.Title;
        project.TargetAssignedAt = DateTime.Now;
        project.TargetBaselineViews = target.Views;
        project.TargetBaselineRetention = target.AverageViewPercentage;
        project.TargetBaselineSubscribersPerThousand = target.SubscribersPerThousand;
        // The whole loaded list is written back, so the other projects are saved unchanged along
        // with this one.
        SaveMarketingProjects(projects);
        RefreshProjectStrip();
        StatusText.Text = $"{target.Title} wurde {projectNumber} als Zielvideo zugeordnet · {DateTime.Now:HH:mm}";
        MessageBox.Show(this, "Das Zielvideo wurde gespeichert. Beim nächsten Export erscheint die laufende Erfolgskontrolle.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        RefreshFilter();
    }

    private void ResetFilter_Click(object sender, RoutedEventArgs e)
    {
        SearchTextBox.Text = "";
        AssessmentFilter.SelectedIndex = 0;
        ConversionFilter.SelectedIndex = 0;
        RefreshFilter();
    }

    private void RefreshFilter()
    {
        // Filter controls can raise their change events while InitializeComponent is still
        // building the window, before a view or the counter exists. This guard skips those early
        // calls.
        if (_videoView is null || FilterCountText is null) return;

        var assessment = (AssessmentFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle Bewertungen";
        var conversion = (ConversionFilter.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle Publikumswirkungen";
        AssessmentFilterDisplay.Text = assessment;
        ConversionFilterDisplay.Text = conversion;
        _videoView.Refresh();
        // Counting the view enumerates it after Refresh, so the number reflects only the videos
        // that pass MatchesCurrentFilter.
        FilterCountText.Text = $"{_videoView.Cast<object>().Count():N0} / {_videos.Count:N0} VIDEOS";
    }

    /// <summary>
    /// The view's filter predicate. It is read live from the search box and both combo boxes, so
    /// the view needs a Refresh after any of them changes.
    /// </summary>
    private bool MatchesCurrentFilter(object item)
    {
        if (item is not VideoMetric video) return false;
        var title = SearchTextBox?.Text?.Trim() ?? "";
        var assessment = (AssessmentFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle Bewertungen";
        var conversion = (ConversionFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Alle Publikumswirkungen";
        // Each empty search or "Alle ..." entry turns its condition off. For example, the search
        // "live" with "Alle Bewertungen" keeps only titles that contain "live", in any letter
        // case, within the chosen audience category.
        return (title.Length == 0 || video.Title.Contains(title, StringComparison.CurrentCultureIgnoreCase))
            && (assessment == "Alle Bewertungen" || video.Assessment == assessment)
            && (conversion == "Alle Publikumswirkungen" || video.ConversionAssessment == conversion);
    }

    /// <summary>
    /// Exports a text report. The strategy summary and project tracking use the full channel list.
    /// The per-video sections that follow use only the videos that pass the current filter, in the
    /// grid's current order.
    /// </summary>
    private void ExportAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(this, "Neue Kanalanalyse exportieren")) return;
        if (_videoView is null || _videos.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst den YouTube-Kanal verbinden.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Enumerating the view gives the filtered videos in view order, so the per-video sections
        // follow the grid's order.
        var videos = _videoView.Cast<VideoMetric>().ToList();
        if (videos.Count == 0)
        {
            MessageBox.Show(this, "Die aktuelle Filterauswahl enthält keine Videos.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "ReachQ-Analyse exportieren",
            Filter = "Textdatei (*.txt)|*.txt",
            FileName = $"ReachQ_Analyse_{DateTime.Now:yyyyMMdd_HHmm}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            AddExtension = true,
            DefaultExt = ".txt"
        };

        // Cancelling here leaves the stored projects unchanged, because they are only rebuilt
        // further down in AppendExecutiveSummary.
        if (dialog.ShowDialog(this) != true) return;

        var report = new StringBuilder();
        report.AppendLine("REACHQ DEMO – NICHT ZUR ENDGÜLTIGEN KUNDENFREIGABE");
        report.AppendLine();
        report.AppendLine("REACHQ – YOUTUBE-KANALANALYSE");
        report.AppendLine(new string('=', 72));
        report.AppendLine($"Kanal: {ChannelText.Text}");
        report.AppendLine($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm}");
        report.AppendLine($"Exportierte Videos: {videos.Count} von {_videos.Count}");
        report.AppendLine($"Bewertungsfilter: {AssessmentFilterDisplay.Text}");
        report.AppendLine($"Publikumsfilter: {ConversionFilterDisplay.Text}");
        if (!string.IsNullOrWhiteSpace(SearchTextBox.Text)) report.AppendLine($"Titelsuche: {SearchTextBox.Text.Trim()}");
        report.AppendLine();

        // Role picks use _videos, not the filtered list, so the four projects do not depend on the
        // filter. This call also saves the rebuilt projects to disk before the report file is
        // written.
        AppendExecutiveSummary(report, _videos);
        // This refresh has to come after the summary, because the summary has just saved the
        // updated projects the cards load.
        RefreshProjectStrip();

        foreach (var video in videos)
        {
            report.AppendLine(video.Title);
            report.AppendLine(new string('-', 72));
            report.AppendLine($"Veröffentlicht: {video.PublishedText} | Länge: {video.DurationText} | ReachQ: {video.ReachQScore}");
            report.AppendLine($"Aufrufe: {video.Views:N0} | Likes: {video.Likes:N0} | Kommentare: {video.Comments:N0}");
            report.AppendLine($"Ø Wiedergabedauer: {video.AverageDurationText} | Ø Anteil: {video.AveragePercentageText} | Wiedergabezeit: {video.WatchTimeText}");
            report.AppendLine($"Abo-Bilanz: {video.SubscriberBalance:+0;-0;0} | Abo je 1.000 Aufrufe: {video.SubscribersPerThousandText}");
            report.AppendLine($"Bewertung: {video.Assessment} – {video.Finding}");
            report.AppendLine($"Publikumswirkung: {video.ConversionAssessment} – {video.ConversionFinding}");
            report.AppendLine($"Empfehlung: {BuildRecommendation(video)}");
            report.AppendLine();
        }

        try
        {
            // The byte order mark helps editors detect the file as UTF-8, so umlauts and
            // typographic quotes are shown correctly.
            File.WriteAllText(dialog.FileName, report.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Analyse konnte nicht gespeichert werden.\n\n" + ex.Message, "ReachQ – Export", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        StatusText.Text = $"Analyse mit {videos.Count:N0} Videos exportiert · {DateTime.Now:HH:mm}";
        MessageBox.Show(this, "Die ReachQ-Analyse wurde erfolgreich gespeichert.", "ReachQ", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Loads the stored projects and fills the four P1 to P4 cards. If several projects share a
    /// priority, only the first one found is shown.
    /// </summary>
    private void RefreshProjectStrip()
    {
        var projects = LoadMarketingProjects();
        UpdateProjectCard(projects.FirstOrDefault(project => project.Priority == 1), ProjectP1Title, ProjectP1Status);
        UpdateProjectCard(projects.FirstOrDefault(project => project.Priority == 2), ProjectP2Title, ProjectP2Status);
        UpdateProjectCard(projects.FirstOrDefault(project => project.Priority == 3), ProjectP3Title, ProjectP3Status);
        UpdateProjectCard(projects.FirstOrDefault(project => project.Priority == 4), ProjectP4Title, ProjectP4Status);
    }

    /// <summary>
    /// Shows one project card. A missing project asks for an export, and a project whose reference
    /// video is not in _videos asks for a connect, which is the state before any fetch.
    /// </summary>
    private void UpdateProjectCard(MarketingProjectState? project, TextBlock title, TextBlock status)
    {
        if (project is null)
        {
            title.Text = "Noch nicht angelegt";
            status.Text = "Analyse exportieren";
            return;
        }

        var current = _videos.FirstOrDefault(video => video.Id == project.VideoId);
        project.CurrentVideo = current;
        project.TargetVideo = string.IsNullOrWhiteSpace(project.TargetVideoId)
            ? null
            : _videos.FirstOrDefault(video => video.Id == project.TargetVideoId);
        // A production project with a resolved target shows "reference → target". Otherwise only
        // the stored reference title is shown.
        title.Text = project.ProjectKind == "Produktion" && project.TargetVideo is not null
            ? project.VideoTitle + " → " + project.TargetVideo.Title
            : project.VideoTitle;
        status.Text = current is null ? "Kanal verbinden" : EvaluateProjectStatus(project, current);
        title.ToolTip = title.Text;
        status.ToolTip = status.Text;
    }
    /// <summary>
    /// Writes the strategy section of the export. It chooses one video per marketing role,
    /// describes each role, updates and saves the tracked projects through AppendTrackedProjects,
    /// and then writes the fixed four-step plan.
    /// </summary>
    private void AppendExecutiveSummary(StringBuilder report, IReadOnlyList<VideoMetric> videos)
    {
        var totalViews = videos.Sum(video => (decimal)video.Views);
        var totalBalance = videos.Sum(video => video.SubscriberBalance);
        // Only videos with at least 250 views can fill a role, the same threshold GetEvidenceLevel
        // calls "Belastbar". A video with 249 views is never picked.
        var qualified = videos.Where(video => video.Views >= 250).ToList();
        // The top channel winner by views, with ties broken by the higher subscriber balance. The
        // same video can also win the reach role below.
        var mainTemplate = qualified
            .Where(video => video.ConversionAssessment == "Kanalgewinner")
            .OrderByDescending(video => video.Views)
            .ThenByDescending(video => video.SubscriberBalance)
            .FirstOrDefault();
        // The most-viewed qualified video, whatever its assessment.
        var reachEngine = qualified
            .OrderByDescending(video => video.Views)
            .FirstOrDefault();
        // Only videos with a net subscriber gain compete. The highest subscribers per thousand
        // wins, and ties go to more views.
        var efficiencyWinner = qualified
            .Where(video => video.SubscriberBalance > 0)
            .OrderByDescending(video => video.SubscribersPerThousand)
            .ThenByDescending(video => video.Views)
            .FirstOrDefault();
        // A video qualifies through either of two audience labels or the "Handlungsbedarf"
        // assessment. The most-viewed of them is picked.
        var optimizationProject = qualified
            .Where(video => video.ConversionAssessment is "Reichweite ohne Bindung" or "Abo-Warnsignal" || video.Assessment == "Handlungsbedarf")
            .OrderByDescending(video => video.Views)
            .FirstOrDefault();
        // This count covers all videos, including those under 250 views, unlike the role picks
        // above.
        var actionableCount = videos.Count(video => video.ConversionAssessment == "Abo-Warnsignal" || video.Assessment == "Handlungsbedarf");

        report.AppendLine("STRATEGISCHE KURZBEWERTUNG");
        report.AppendLine(new string('=', 72));
        report.AppendLine($"Vollständiger Kanalbestand: {videos.Count:N0} Videos · {totalViews:N0} Aufrufe · Abo-Bilanz {totalBalance:+0;-0;0}");
        report.AppendLine($"Kanalgewinner: {videos.Count(video => video.ConversionAssessment == "Kanalgewinner"):N0} · Reichweite ohne Bindung: {videos.Count(video => video.ConversionAssessment == "Reichweite ohne Bindung"):N0} · Warnsignale: {actionableCount:N0}");
        report.AppendLine("Belastbarkeit: unter 250 Aufrufen = frühes Signal · ab 250 = belastbar · ab 1.000 = stark belegt");
        report.AppendLine();

        AppendMarketingRole(report, "HAUPTVORLAGE", mainTemplate,
            mainTemplate is null
                ? "Keine belastbare Hauptvorlage in der aktuellen Auswahl."
                : $"Warum: größte belegte Reichweite unter den Kanalgewinnern und Abo-Bilanz {mainTemplate.SubscriberBalance:+0;-0;0}.",
            mainTemplate is null
                ? "Weitere Daten sammeln."
                : $"Maßnahme: einen klar verwandten Folgeinhalt zu „{mainTemplate.Title}“ produzieren; Thema, Einstieg und Präsentationsform als Grundmuster übernehmen.",
            mainTemplate is null
                ? "Ziel: mindestens 100 Aufrufe als belastbare Datenbasis."
                : $"Ziel: mindestens {mainTemplate.AverageViewPercentage:N0} % Zuschauerbindung und {mainTemplate.SubscribersPerThousand:+0.00;-0.00;0.00} Abonnenten je 1.000 Aufrufe erreichen.");
        // The subscriber goal never drops below 2 per thousand. For example, 0.8 shows as "2.00"
        // and 3.5 as "3.50", the same value CreateMarketingProject stores for this role.
        AppendMarketingRole(report, "GRÖSSTER REICHWEITENHEBEL", reachEngine,
            reachEngine is null
                ? "Keine belastbare Reichweite im Kanalbestand."
                : $"Warum: höchste Reichweite des Kanals mit {reachEngine.Views:N0} Aufrufen.",
            reachEngine is null
                ? "Weitere Daten sammeln."
                : $"Maßnahme: Thema und Verpackung von „{reachEngine.Title}“ als Reichweitenmuster dokumentieren und für eine neue Variante verwenden.",
            reachEngine is null
                ? "Ziel: mindestens 100 Aufrufe als belastbare Datenbasis."
                : $"Ziel: Reichweite erneut erzeugen und die Abo-Wirkung auf mindestens {Math.Max(2, reachEngine.SubscribersPerThousand):N2} je 1.000 Aufrufe steigern.");
        // The goal keeps 80 % of the current rate. For example, 5.00 per thousand gives "4.00",
        // which matches the 0.80 factor in CreateMarketingProject.
        AppendMarketingRole(report, "EFFIZIENTESTER ABONNENTENBRINGER", efficiencyWinner,
            efficiencyWinner is null
                ? "Kein positiver Abo-Konverter mit belastbarer Datenbasis vorhanden."
                : $"Warum: beste Konversion mit {efficiencyWinner.SubscribersPerThousand:+0.00;-0.00;0.00} Abonnenten je 1.000 Aufrufe.",
            efficiencyWinner is null
                ? "Zunächst positive Abo-Signale sammeln."
                : $"Maßnahme: „{efficiencyWinner.Title}“ gezielt über einen verwandten Folgeinhalt skalieren, ohne Thema oder Publikumsversprechen zu verwässern.",
            efficiencyWinner is null
                ? "Ziel: erstmals mindestens +1 Abonnent je 1.000 Aufrufe."
                : $"Ziel: Aufrufe mindestens verdoppeln und dabei wenigstens {efficiencyWinner.SubscribersPerThousand * 0.8:N2} Abonnenten je 1.000 Aufrufe halten.");
        AppendMarketingRole(report, "WICHTIGSTES OPTIMIERUNGSPROJEKT", optimizationProject,
            optimizationProject is null
                ? "Kein akutes Optimierungsprojekt in der aktuellen Auswahl."
                : $"Warum: {optimizationProject.Views:N0} Aufrufe, aber Publikumswirkung „{optimizationProject.ConversionAssessment}“.",
            optimizationProject is null
                ? "Bestehende Videos weiter beobachten."
                : $"Maßnahme: bei „{optimizationProject.Title}“ Kanalbezug, Nutzenversprechen und Übergang zum nächsten passenden Video deutlich verstärken.",
            optimizationProject is null
                ? "Ziel: positive Entwicklung beim nächsten Datenabruf bestätigen."
                : "Ziel: mindestens +1 Abonnent je 1.000 Aufrufe und keine Verschlechterung der Zuschauerbindung.");

        // The project section is written between the role descriptions and the plan. Its call also
        // replaces the stored project file.
        AppendTrackedProjects(report, videos, mainTemplate, reachEngine, efficiencyWinner, optimizationProject);
        report.AppendLine("PRIORISIERTER MARKETINGPLAN");
        report.AppendLine("1. Hauptvorlage als konkretes Folgevideo umsetzen.");
        report.AppendLine("2. Reichweitenmuster übernehmen und dessen Abo-Konversion verbessern.");
        report.AppendLine("3. Effizientestes Thema kontrolliert auf mehr Aufrufe skalieren.");
        report.AppendLine("4. Wichtigstes Optimierungsprojekt nach dem nächsten Datenabruf erneut messen.");
        report.AppendLine();
        report.AppendLine("EINZELANALYSEN");
        report.AppendLine(new string('=', 72));
        report.AppendLine();
    }

    /// <summary>
    /// Writes one role block. The video line and evidence level appear only when a video was
    /// picked. The reason, action and target lines are always written, using the caller's fallback
    /// texts when no video was picked.
    /// </summary>
    private static void AppendMarketingRole(StringBuilder report, string heading, VideoMetric? video, string reason, string action, string target)
    {
        report.AppendLine(heading);
        if (video is not null)
        {
            report.AppendLine($"Video: {video.Title} · ReachQ {video.ReachQScore} · {video.Views:N0} Aufrufe · Abo {video.SubscriberBalance:+0;-0;0}");
            report.AppendLine($"Vertrauensstufe: {GetEvidenceLevel(video.Views)}");
        }
        report.AppendLine(reason);
        report.AppendLine(action);
        report.AppendLine(target);
        report.AppendLine();
    }

    /// <summary>
    /// Rebuilds the tracked project list from the four role picks and the stored projects, writes
    /// the project and briefing sections, and saves the list. Only roles that got a pick in this
    /// run are added, so a stored project whose role has no pick now is left out of the saved file.
    /// </summary>
    private static void AppendTrackedProjects(StringBuilder report, IReadOnlyList<VideoMetric> allVideos, VideoMetric? mainTemplate, VideoMetric? reachEngine, VideoMetric? efficiencyWinner, VideoMetric? optimizationProject)
    {
        var previousProjects = LoadMarketingProjects();
        var projects = new List<MarketingProjectState>();

        AddTrackedProject(projects, previousProjects, "Hauptvorlage umsetzen", 1, mainTemplate);
        AddTrackedProject(projects, previousProjects, "Reichweitenmuster skalieren", 2, reachEngine);
        AddTrackedProject(projects, previousProjects, "Abo-Effizienz skalieren", 3, efficiencyWinner);
        AddTrackedProject(projects, previousProjects, "Kanalbindung optimieren", 4, optimizationProject);

        // A kept project is measured against its own stored video; the role's pick stands in only
        // where that video is not in this fetch.
        foreach (var project in projects)
            project.CurrentVideo = allVideos.FirstOrDefault(video => video.Id == project.VideoId) ?? project.CurrentVideo;
        // Target videos are looked up only for production projects with an assigned id. If the
        // target is not in this fetch, TargetVideo stays null and the status reports it as not
        // found.
        foreach (var project in projects.Where(project => project.ProjectKind == "Produktion" && !string.IsNullOrWhiteSpace(project.TargetVideoId)))
            project.TargetVideo = allVideos.FirstOrDefault(video => video.Id == project.TargetVideoId);

        report.AppendLine("VERFOLGBARE MARKETINGPROJEKTE");
        // The list is empty only when none of the four roles found a qualified video.
        if (projects.Count == 0)
        {
            report.AppendLine("Noch keine belastbaren Projekte verfügbar.");
        }
        else
        {
            foreach (var project in projects.OrderBy(project => project.Priority))
            {
                // The non-null assertion holds because AddTrackedProject sets CurrentVideo to a
                // non-null pick, and the loop above replaces it only with a video it actually
                // found.
                var current = project.CurrentVideo!;
                report.AppendLine($"P{project.Priority} · {project.Role} · {current.Title}");
                report.AppendLine($"Projekttyp: {project.ProjectKind}");
                report.AppendLine($"Status: {EvaluateProjectStatus(project, current)}");
                if (project.ProjectKind == "Produktion")
                {
                    report.AppendLine($"Gestartet: {project.CreatedAt:dd.MM.yyyy} · Referenzvideo: {project.VideoTitle}");
                    report.AppendLine($"Referenzwerte: {project.BaselineViews:N0} Aufrufe, {project.BaselineRetention:N1} % Bindung, {project.BaselineSubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
                    report.AppendLine($"Erfolgsziel für das neue Video: {DescribeProjectTarget(project)}");
                    if (project.TargetVideo is not null)
                    {
                        report.AppendLine($"Zielvideo: {project.TargetVideo.Title} · zugeordnet am {project.TargetAssignedAt:dd.MM.yyyy}");
                        report.AppendLine($"Ausgang Zielvideo: {project.TargetBaselineViews:N0} Aufrufe, {project.TargetBaselineRetention:N1} % Bindung, {project.TargetBaselineSubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
                        report.AppendLine($"Aktuell Zielvideo: {project.TargetVideo.Views:N0} Aufrufe, {project.TargetVideo.AverageViewPercentage:N1} % Bindung, {project.TargetVideo.SubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
                    }
                }
                else
                {
                    report.AppendLine($"Gestartet: {project.CreatedAt:dd.MM.yyyy} · Zielvideo: {project.VideoTitle}");
                    report.AppendLine($"Ausgang: {project.BaselineViews:N0} Aufrufe, {project.BaselineRetention:N1} % Bindung, {project.BaselineSubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
                    report.AppendLine($"Aktuell: {current.Views:N0} Aufrufe, {current.AverageViewPercentage:N1} % Bindung, {current.SubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000");
                    report.AppendLine($"Ziel: {DescribeProjectTarget(project)}");
                }
                report.AppendLine();
            }
        }

        report.AppendLine("KAMPAGNENBRIEFINGS");
        report.AppendLine(new string('=', 72));
        foreach (var project in projects.OrderBy(project => project.Priority))
        {
            report.AppendLine($"P{project.Priority} · {project.Role}");
            AppendCampaignBriefing(report, project);
            report.AppendLine();
        }

        // The saved list replaces the file completely, with TargetVideo* assignments and baselines
        // kept from loaded projects.
        SaveMarketingProjects(projects);
    }

    /// <summary>
    /// Writes the campaign briefing. Production projects get a production brief. Priority 3 gets a
    /// reach brief that protects conversion, and every other optimization project, which in
    /// practice is P4, gets a brief about turning reach into channel ties.
    /// </summary>
    private static void AppendCampaignBriefing(StringBuilder text, MarketingProjectState project)
    {
        if (project.ProjectKind == "Produktion")
        {
            var current = project.CurrentVideo;
            text.AppendLine($"Arbeitstitel: {BuildWorkingTitle(project.VideoTitle)}");
            text.AppendLine($"Inhaltsidee: erkennbare Fortsetzung der Klangwelt von „{project.VideoTitle}“; stärkstes musikalisches Motiv sofort zeigen und anschließend weiterentwickeln.");
            // The length range comes from the reference video's duration. When CurrentVideo is
            // unresolved, TimeSpan.Zero selects BuildTargetLength's generic text.
            text.AppendLine($"Ziellänge: {BuildTargetLength(current?.Duration ?? TimeSpan.Zero)}");
            text.AppendLine("Einstieg: innerhalb der ersten 5 Sekunden das stärkste Bild und den prägnantesten musikalischen Moment zeigen; kein langer Vorspann.");
            text.AppendLine($"Thumbnail: ein dominantes Motiv, hoher Hell-Dunkel-Kontrast, höchstens vier Wörter – „{BuildThumbnailText(project.VideoTitle)}“.");
            text.AppendLine("Kanalübergang: am Ende genau ein thematisch passendes Video empfehlen; zusätzlich Endscreen, erste Beschreibungszeile und angehefteten Kommentar auf dieses Ziel ausrichten.");
            text.AppendLine("Kontrolle: nach 48 Stunden Einstieg und Reaktionen prüfen, nach 7 Tagen Titel/Thumbnail bewerten, nach 28 Tagen endgültig gegen die Projektziele entscheiden.");
        }
        else if (project.Priority == 3)
        {
            text.AppendLine($"Aufgabe: Reichweite von „{project.VideoTitle}“ erhöhen, ohne die starke Abo-Konversion zu beschädigen.");
            text.AppendLine("Umsetzung: Video in eine passende Playlist aufnehmen, über Endscreens verwandter Videos zuführen, einen angehefteten Kommentar mit klarer Weiterleitung setzen und einen kurzen Teaser veröffentlichen.");
            text.AppendLine("Nicht ändern: Kernthema und Publikumsversprechen bleiben erhalten; Titel oder Thumbnail nur einzeln testen, damit die Wirkung messbar bleibt.");
            text.AppendLine("Kontrolle: nach 7 Tagen Aufrufzuwachs prüfen; Abo/1.000 darf nicht unter das festgelegte Ziel fallen.");
        }
        else
        {
            text.AppendLine($"Aufgabe: die vorhandene Reichweite von „{project.VideoTitle}“ erstmals in Kanalbindung umwandeln.");
            text.AppendLine("Umsetzung: Kanalnutzen in den ersten beiden Beschreibungszeilen nennen, passenden Playlist-Link ergänzen, angehefteten Kommentar setzen und per Endscreen zum stärksten thematisch verwandten Video führen.");
            text.AppendLine("Bei Taiko-Inhalten: gezielt auf „Taiko Sakura 3.0“ beziehungsweise die aktuelle Fortsetzung weiterleiten, damit Zuschauer innerhalb derselben Themenwelt bleiben.");
            text.AppendLine("Kontrolle: nach weiteren 100 Aufrufen Abo/1.000 und Zuschauerbindung erneut vergleichen.");
        }
    }

    /// <summary>
    /// Two recognized reference series get fixed sequel titles. Any other title gets a generic
    /// "next chapter" suffix.
    /// </summary>
    private static string BuildWorkingTitle(string referenceTitle)
    {
        if (referenceTitle.Contains("Pacific Strikes", StringComparison.OrdinalIgnoreCase))
            return "Pacific Strikes II – Epic Cinematic Battle Music";
        if (referenceTitle.Contains("Taiko Sakura", StringComparison.OrdinalIgnoreCase))
            return "Taiko Sakura 4.0 – Epic Japanese Taiko Music";
        return referenceTitle + " – The Next Chapter";
    }

    /// <summary>
    /// Unrecognized titles are cut to at most 24 characters and upper-cased. For example, a
    /// 30-character title keeps its first 24 characters.
    /// </summary>
    private static string BuildThumbnailText(string referenceTitle)
    {
        if (referenceTitle.Contains("Pacific Strikes", StringComparison.OrdinalIgnoreCase)) return "PACIFIC STRIKES II";
        if (referenceTitle.Contains("Taiko Sakura", StringComparison.OrdinalIgnoreCase)) return "TAIKO SAKURA 4.0";
        return referenceTitle.Length <= 24 ? referenceTitle.ToUpperInvariant() : referenceTitle[..24].ToUpperInvariant();
    }

    /// <summary>
    /// Suggests 85 % to 110 % of the reference length, with a lower bound of at least 15 seconds.
    /// For example, 200 s gives a lower bound of 170 s, shown as "02:50", and an upper bound of 220
    /// s, shown as "03:40". A zero or negative duration returns the generic text.
    /// </summary>
    private static string BuildTargetLength(TimeSpan referenceDuration)
    {
        if (referenceDuration <= TimeSpan.Zero) return "an Referenzvideo orientieren; keine unnötige Verlängerung";
        var lower = TimeSpan.FromSeconds(Math.Max(15, referenceDuration.TotalSeconds * 0.85));
        var upper = TimeSpan.FromSeconds(referenceDuration.TotalSeconds * 1.10);
        return $"{(int)lower.TotalMinutes:00}:{lower.Seconds:00} bis {(int)upper.TotalMinutes:00}:{upper.Seconds:00} Minuten";
    }
    private static void AddTrackedProject(List<MarketingProjectState> projects, IReadOnlyList<MarketingProjectState> previous, string role, int priority, VideoMetric? video)
    {
        if (video is null) return;
        var old = previous.FirstOrDefault(project => project.Role == role);
        // A project loaded from disk with the same role is kept. Its VideoId, baseline and targets
        // stay as first saved, even if the video chosen for this role has changed since. Only
        // Priority and ProjectKind are refreshed. CurrentVideo takes the role's pick here, and
        // AppendTrackedProjects replaces it with the stored VideoId's video where the fetch has it.
        var project = old ?? CreateMarketingProject(role, priority, video);
        // The kind follows from the priority: P1 and P2 are production, and P3 and P4 are
        // optimization. Because each role is called with a fixed priority, a role keeps its kind.
        project.Priority = priority;
        project.ProjectKind = priority <= 2 ? "Produktion" : "Optimierung";
        // A production goal must be above zero and below the reference views. Otherwise it is
        // reset to a quarter of the baseline, but at least 250. For example, a baseline of 4,000
        // with a stored 8,000 becomes 1,000, and a baseline of 600 becomes 250.
        if (project.ProjectKind == "Produktion" && (project.TargetViews <= 0 || project.TargetViews >= project.BaselineViews))
            project.TargetViews = Math.Max(250, project.BaselineViews * 0.25);
        project.CurrentVideo = video;
        projects.Add(project);
    }

    /// <summary>
    /// Creates a new project from the role's pick. The baseline comes from the video's current
    /// numbers, and CreatedAt is now, which later limits which videos can be assigned as targets.
    /// </summary>
    private static MarketingProjectState CreateMarketingProject(string role, int priority, VideoMetric video)
    {
        var project = new MarketingProjectState
        {
            Role = role,
            Priority = priority,
            ProjectKind = priority <= 2 ? "Produktion" : "Optimierung",
            VideoId = video.Id,
            VideoTitle = video.Title,
            CreatedAt = DateTime.Now,
            BaselineViews = video.Views,
            BaselineRetention = video.AverageViewPercentage,
            BaselineSubscribersPerThousand = video.SubscribersPerThousand
        };

        // Each role gets its own goals. For example, with 2,000 views the main template needs 500
        // views and the same retention and rate. Reach needs at least 250 views and at least 2
        // subscribers per thousand. Efficiency with 300 views needs 600 views at 80 % of its rate.
        // The default branch, used for the optimization role, keeps the views and requires +1 per
        // thousand.
        switch (role)
        {
            case "Hauptvorlage umsetzen":
                project.TargetViews = Math.Max(250, video.Views * 0.25);
                project.TargetRetention = video.AverageViewPercentage;
                project.TargetSubscribersPerThousand = video.SubscribersPerThousand;
                break;
            case "Reichweitenmuster skalieren":
                project.TargetViews = Math.Max(250, video.Views * 0.25);
                project.TargetRetention = video.AverageViewPercentage;
                project.TargetSubscribersPerThousand = Math.Max(2, video.SubscribersPerThousand);
                break;
            case "Abo-Effizienz skalieren":
                project.TargetViews = video.Views * 2.0;
                project.TargetRetention = video.AverageViewPercentage;
                project.TargetSubscribersPerThousand = video.SubscribersPerThousand * 0.80;
                break;
            default:
                project.TargetViews = video.Views;
                project.TargetRetention = video.AverageViewPercentage;
                project.TargetSubscribersPerThousand = 1;
                break;
        }

        return project;
    }

    /// <summary>
    /// Returns a status text. Production projects are judged only on their assigned TargetVideo,
    /// which callers must resolve first, so the video argument is not used for them. Optimization
    /// projects compare the given video with the stored baseline and goals.
    /// </summary>
    private static string EvaluateProjectStatus(MarketingProjectState project, VideoMetric video)
    {
        if (project.ProjectKind == "Produktion" && string.IsNullOrWhiteSpace(project.TargetVideoId))
            return "Planung – neues Zielvideo noch nicht zugeordnet";
        if (project.ProjectKind == "Produktion" && project.TargetVideo is null)
            return "Zielvideo gespeichert – noch nicht im aktuellen Kanalabruf gefunden";
        if (project.ProjectKind == "Produktion")
        {
            var target = project.TargetVideo!;
            // Age counts whole days since the target's publish date, clamped at 0 so that a future
            // date or a clock difference never gives a negative count.
            var age = Math.Max(0, (DateTime.Now.Date - target.PublishedAt.Date).Days);
            var targetReached = target.Views >= project.TargetViews
                                && target.AverageViewPercentage >= project.TargetRetention
                                && target.SubscribersPerThousand >= project.TargetSubscribersPerThousand;
            // During the first 28 days the status stays a measuring phase and only notes whether
            // the goals are met so far. From day 28 it becomes a final reached or missed.
            if (age < 28) return targetReached ? $"Messphase {age}/28 Tage – Zielwerte bisher erreicht" : $"Messphase {age}/28 Tage";
            return targetReached ? "Ziel erreicht" : "Optimierung nötig – 28-Tage-Ziel verfehlt";
        }
        // On the creation day, unchanged views mean nothing has been measured yet.
        if (project.CreatedAt.Date == DateTime.Today && project.BaselineViews == video.Views)
            return "Neu – Ausgangswerte gespeichert";
        // With no view growth beyond the baseline there is nothing new to judge. For example,
        // 1,200 stored and 1,200 now gives "Wartet auf neue Daten".
        if (video.Views <= project.BaselineViews) return "Wartet auf neue Daten";
        // For P4 the view goal equals the baseline, so any growth meets it. Retention and at least
        // +1 subscriber per thousand then decide.
        return video.Views >= project.TargetViews
               && video.AverageViewPercentage >= project.TargetRetention
               && video.SubscribersPerThousand >= project.TargetSubscribersPerThousand
            ? "Ziel erreicht"
            : "In Beobachtung – neue Daten vorhanden";
    }

    /// <summary>
    /// Formats the three goal values. Production goals are worded as the 28-day result expected of
    /// the new video.
    /// </summary>
    private static string DescribeProjectTarget(MarketingProjectState project)
    {
        return project.ProjectKind == "Produktion"
            ? $"nach 28 Tagen mindestens {project.TargetViews:N0} Aufrufe, {project.TargetRetention:N1} % Bindung und {project.TargetSubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000"
            : $"mindestens {project.TargetViews:N0} Aufrufe, {project.TargetRetention:N1} % Bindung und {project.TargetSubscribersPerThousand:+0.00;-0.00;0.00} Abo/1.000";
    }
    /// <summary>
    /// Each access makes sure the per-user folder exists before the path is returned, so both
    /// loading and saving can use it directly.
    /// </summary>
    private static string MarketingProjectsPath
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "marketing-projects.json");
        }
    }

    /// <summary>
    /// A missing file means no projects. A file that cannot be read or parsed is also treated as
    /// empty, and the next save replaces it.
    /// </summary>
    private static IReadOnlyList<MarketingProjectState> LoadMarketingProjects()
    {
        try
        {
            if (!File.Exists(MarketingProjectsPath)) return Array.Empty<MarketingProjectState>();
            return JsonSerializer.Deserialize<List<MarketingProjectState>>(File.ReadAllText(MarketingProjectsPath)) ?? new();
        }
        catch { return Array.Empty<MarketingProjectState>(); }
    }

    /// <summary>
    /// Writes indented JSON without a byte order mark. Write errors are not caught here and reach
    /// the caller.
    /// </summary>
    private static void SaveMarketingProjects(IReadOnlyList<MarketingProjectState> projects)
    {
        var json = JsonSerializer.Serialize(projects, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(MarketingProjectsPath, json, new UTF8Encoding(false));
    }
    /// <summary>
    /// For example, 249 views gives "Frühes Signal", 250 to 999 views give "Belastbar", and 1,000
    /// views or more give "Stark belegt".
    /// </summary>
    private static string GetEvidenceLevel(ulong views) => views switch
    {
        >= 1000 => "Stark belegt",
        >= 250 => "Belastbar",
        _ => "Frühes Signal"
    };

    /// <summary>
    /// Picks one recommendation. The first matching rule wins, so the order matters: an early or
    /// small-data assessment outranks everything, and a subscriber warning outranks a strong
    /// assessment. For example, a Top-Performer with "Abo-Warnsignal" gets the warning text.
    /// </summary>
    private static string BuildRecommendation(VideoMetric video)
    {
        if (video.Assessment.StartsWith("Frühes ", StringComparison.Ordinal) || video.Assessment == "Datenbasis klein")
            return "Signal beobachten und noch keine strategische Entscheidung treffen. Ab 50 Aufrufen erneut bewerten und erst dann als Gewinner oder Handlungsbedarf einstufen.";
        if (video.ConversionAssessment == "Abo-Warnsignal")
            return "Titel, Vorschaubild und Inhalt auf ein falsches Publikumsversprechen prüfen. Dieses Video nicht als Vorlage für neue Veröffentlichungen verwenden.";
        if (video.Assessment is "Top-Performer" or "Reichweitengewinner" && video.ConversionAssessment == "Kanalgewinner")
            return "Thema, Einstieg und Präsentationsform als Blaupause sichern und mit einem klar verwandten Folgevideo fortsetzen.";
        if (video.Assessment == "Wiederholungsclip")
            return "Die wiederholt angesehene Passage identifizieren und daraus eine eigene Kurzfassung oder einen gezielten Folgeclip entwickeln.";
        if (video.Assessment == "Bindungsgewinner")
            return "Die starke Zuschauerbindung beibehalten und Reichweite über Titel, Vorschaubild und Veröffentlichungszeitpunkt ausbauen.";
        if (video.Assessment == "Reaktionsstark")
            return "Das Thema aktiviert Zuschauer. Im nächsten Video eine konkrete Frage oder Handlungsaufforderung ergänzen und die Reaktionen gezielt verstärken.";
        if (video.Assessment == "Handlungsbedarf")
            return "Einstieg deutlich kürzen, Kernversprechen früher zeigen und langsame Passagen vor dem ersten Höhepunkt entfernen.";
        if (video.ConversionAssessment == "Reichweite ohne Bindung")
            return "Das Video erreicht Menschen, bindet sie aber nicht an den Kanal. Kanalprofil und Nutzenversprechen im Video klarer verbinden.";
        if (video.Assessment is "Top-Performer" or "Reichweitengewinner" && video.ConversionAssessment == "Qualitätspublikum")
            return "Die Reichweite ist bereits stark. Thema und Verpackung beibehalten und jetzt die Abo-Konversion durch klareren Kanalbezug und einen passenden nächsten Inhalt steigern.";
        if (video.ConversionAssessment is "Kanalgewinner" or "Qualitätspublikum")
            return "Publikum passt zum Kanal. Thema und Stil gezielt weiterführen; Reichweitenhebel erst danach optimieren.";
        // This check is reached only when no assessment or audience label above matched. Under 50
        // views the video then gets a wait recommendation instead of the neutral fallback.
        if (video.Views < 50) return "Noch keine belastbare Entscheidung treffen. Erst weitere Aufrufe sammeln und anschließend erneut bewerten.";
        return "Kein akuter Eingriff nötig. Das Video als Vergleichswert behalten und kommende Veröffentlichungen dagegen messen.";
    }
}
