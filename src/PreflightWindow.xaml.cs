/*
 * Collects a briefing for a planned video release, scores it locally, and gets an AI report in one
 * of two ways: it sends sampled frames to the OpenAI Responses API, or it exports a ZIP package
 * for manual upload and later imports the returned text. Capture turns the controls into a
 * PreflightState and ApplyState writes one back. Each briefing is saved as JSON both to a single
 * last-state file and to a per-project file, and it is restored on the first Loaded only. Both
 * analysis paths sample frames by seeking the shared PreviewPlayer. PopulateResultCockpit turns
 * any report into cards and a task checklist, and the ticks are stored under the project name and
 * _revision, so those two values decide which files are read and written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReachQ.Services;
using NAudio.Wave;

namespace ReachQ;

public partial class PreflightWindow : UserControl
{
    /// <summary>
    /// One client serves every instance. The four-minute timeout bounds each API call, including
    /// the upload of all images and the generation of the reply; when it expires, the exception is
    /// caught in RunHybrid_Click.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    /// <summary>
    /// The last-used briefing is rewritten on every save, briefing load and new revision, and it is
    /// read back once on the first Loaded.
    /// </summary>
    private static readonly string StatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "preflight-briefing.json");
    /// <summary>
    /// Per-project briefing copies are named after the SafeFileName form of the project name, so
    /// two names that sanitize to the same text share one file.
    /// </summary>
    private static readonly string ProjectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "Preflight-Projekte");
    /// <summary>
    /// A task parsed from section 5 of a report. Key has the form "PRIORITÄT n · task name" and is
    /// also the key saved for its tick. Description holds the detail lines found under it.
    /// </summary>
    private sealed record ResultTask(string Key, string Description);
    /// <summary>
    /// These are the tasks of the report on screen. PopulateResultCockpit replaces them, and they
    /// are cleared when a new revision is created or no stored result exists.
    /// </summary>
    private List<ResultTask> _currentRequiredTasks = [];
    /// <summary>
    /// The video version starts at 1 and appears in every result and task file name (V01, V02 and
    /// so on), so changing it switches which files are used.
    /// </summary>
    private int _revision = 1;
    public PreflightWindow()
    {
        InitializeComponent();
        // The tab control raises Loaded again on every return to the Preflight tab; only the first
        // one restores the saved briefing, so later returns keep what was entered since.
        void RestoreOnce(object sender, RoutedEventArgs e) { Loaded -= RestoreOnce; LoadState(); }
        Loaded += RestoreOnce;
    }
    /// <summary>
    /// The window that hosts this control, used as owner of every dialog and message box.
    /// </summary>
    private Window? HostWindow => Window.GetWindow(this);
    private void ChooseVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Unveröffentlichtes Video auswählen",
            Filter = "Videodateien|*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv|Alle Dateien|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, and only true counts as a confirmed choice.
        if (dialog.ShowDialog(HostWindow) == true)
        {
            VideoPathBox.Text = dialog.FileName;
            // The source is set and then paused so the player holds the chosen file without
            // starting playback; the readiness check then reflects the new path.
            PreviewPlayer.Source = new Uri(dialog.FileName);
            PreviewPlayer.Pause();
            Evaluate(false);
        }
    }
    private void ChooseThumbnail_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Geplantes Thumbnail auswählen",
            Filter = "Bilddateien|*.png;*.jpg;*.jpeg;*.webp|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(HostWindow) == true)
        {
            ThumbnailPathBox.Text = dialog.FileName;
            // Choosing a file also ticks HasThumbnail, which the readiness score and the blocker
            // list both read.
            HasThumbnail.IsChecked = true;
            Evaluate(false);
        }
    }
    private void InputChanged(object sender, RoutedEventArgs e)
    {
        // Evaluate reads every control, so change events raised before the control is loaded are
        // ignored; LoadState calls Evaluate itself after restoring the state.
        if (IsLoaded) Evaluate(false);
    }
    /// <summary>
    /// The manual button differs from the automatic re-evaluation only in showing the confirmation
    /// message.
    /// </summary>
    private void Evaluate_Click(object sender, RoutedEventArgs e) => Evaluate(true);
    private void PlayPreview_Click(object sender, RoutedEventArgs e)
    {
        // Source is assigned only when it is empty, so a file already in the player stays there
        // even if the path text was edited afterwards.
        if (!File.Exists(VideoPathBox.Text)) return;
        PreviewPlayer.Source ??= new Uri(VideoPathBox.Text);
        PreviewPlayer.Play();
    }
    private void PausePreview_Click(object sender, RoutedEventArgs e) => PreviewPlayer.Pause();

    /// <summary>
    /// As an async void handler, this must not let exceptions escape. Everything after the checks
    /// runs inside try/catch, and the button and progress bar are restored in finally.
    /// </summary>
    private async void RunHybrid_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(HostWindow, "Hybridanalyse starten")) return;
        var state = Capture();
        if (!File.Exists(state.VideoPath))
        {
            MessageBox.Show(HostWindow, "Bitte zuerst eine gültige lokale Videodatei auswählen.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Unlike the package export, the live analysis also requires the rights-cleared box to be
        // ticked.
        if (Blank(state.Title) || Blank(state.Description) || !state.HasGoal || !state.HasAudience || Blank(state.Action) || !state.RightsCleared)
        {
            MessageBox.Show(HostWindow, "Das strategische Briefing enthält noch Pflichtlücken. Bitte zuerst die Vorbewertung vervollständigen.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The password box takes precedence and the OPENAI_API_KEY environment variable is the
        // fallback. The key never enters PreflightState, so it is not written to any briefing
        // file.
        var apiKey = ApiKeyBox.Password.Trim();
        if (Blank(apiKey)) apiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "";
        if (Blank(apiKey))
        {
            MessageBox.Show(HostWindow, "Für die KI-Analyse fehlt ein OpenAI API-Schlüssel. Er wird nur für diesen Lauf verwendet und nicht im Briefing gespeichert.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The button stays disabled until finally, so a second click cannot start another run
            // that would seek the same player at the same time.
            HybridButton.IsEnabled = false;
            AnalysisProgress.Visibility = Visibility.Visible;
            AnalysisStatusText.Text = "Video wird lokal geöffnet und in repräsentative Analysebilder zerlegt …";
            // Ten frames are taken from the centres of ten equal slices of the film (see
            // CaptureFramesAsync).
            var frames = await CaptureFramesAsync(state.VideoPath, 10);
            AnalysisStatusText.Text = $"{frames.Count} Filmpositionen extrahiert · strategische KI-Analyse läuft …";
            var result = await AnalyzeWithOpenAiAsync(apiKey, state, frames);
            AnalysisOutputBox.Text = result;
            PopulateResultCockpit(result);
            AnalysisStatusText.Text = "Hybridanalyse abgeschlossen · Ergebnis lokal gespeichert.";
            // The result is written twice: to a fixed-name file that each run overwrites, and to
            // the per-project, per-revision file that LoadStoredResultForProject reads back later.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "preflight-analysis.txt"), result);
            Directory.CreateDirectory(GetResultsFolder());
            // GetResultPath reads the project name box when the write happens, so the file name
            // follows whatever name is shown once the analysis finishes.
            File.WriteAllText(GetResultPath(), result);
        }
        catch (Exception ex)
        {
            AnalysisStatusText.Text = "Hybridanalyse fehlgeschlagen.";
            MessageBox.Show(HostWindow, ex.Message, "ReachQ – Hybridanalyse", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            HybridButton.IsEnabled = true;
            AnalysisProgress.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// The export path makes no network call. It also checks fewer fields than the hybrid run:
    /// rights clearance is not required here.
    /// </summary>
    private async void ExportPackage_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(HostWindow, "Neues Analysepaket erstellen")) return;
        var state = Capture();
        if (!File.Exists(state.VideoPath))
        {
            MessageBox.Show(HostWindow, "Bitte zuerst eine gültige Videodatei auswählen.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Blank(state.Title) || Blank(state.Description) || !state.HasGoal || !state.HasAudience || Blank(state.Action))
        {
            MessageBox.Show(HostWindow, "Bitte zuerst das strategische Briefing vervollständigen.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "ReachQ-Analysepaket speichern",
            Filter = "ReachQ-Analysepaket (*.zip)|*.zip",
            FileName = SafeFileName(state.ProjectName) + $"_V{_revision:00}_Analysepaket.zip",
            AddExtension = true,
            DefaultExt = ".zip"
        };
        if (dialog.ShowDialog(HostWindow) != true) return;
        try
        {
            ExportPackageButton.IsEnabled = false;
            AnalysisProgress.Visibility = Visibility.Visible;
            AnalysisStatusText.Text = "Analysebilder werden lokal aus dem Film gewonnen …";
            var frames = await CaptureFramesAsync(state.VideoPath, 10);
            AnalysisStatusText.Text = "Briefing und Analyseauftrag werden verpackt …";
            // CreateAnalysisPackage runs synchronously on the UI thread, so the window is busy
            // until audio extraction and copying the full video have finished.
            CreateAnalysisPackage(dialog.FileName, state, frames);
            AnalysisStatusText.Text = "Analysepaket mit Originalvideo, Bild- und Tonspur fertig – jetzt in den Chat hochladen.";
            MessageBox.Show(HostWindow, "Das Analysepaket ist fertig. Lade die ZIP-Datei im Chat hoch; das zurückgegebene TXT-Ergebnis kannst du anschließend wieder in ReachQ importieren.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AnalysisStatusText.Text = "Analysepaket konnte nicht erstellt werden.";
            MessageBox.Show(HostWindow, ex.Message, "ReachQ – Analysepaket", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ExportPackageButton.IsEnabled = true;
            AnalysisProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The ZIP holds the briefing JSON, the prompt, a README, the frames, a 16 kHz mono WAV of the
    /// soundtrack, the original video and, if one is set, the thumbnail. The audio is extracted
    /// before the target file is opened, so an audio failure leaves no ZIP behind. The temporary
    /// WAV is removed in finally.
    /// </summary>
    private static void CreateAnalysisPackage(string targetPath, PreflightState state, IReadOnlyList<string> frames)
    {
        var audioPath = CreateAnalysisAudio(state.VideoPath);
        try
        {
        using var stream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        // The serialized briefing carries the local video and thumbnail paths and the revision,
        // exactly as captured.
        WriteZipText(archive, "briefing.json", JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        // Both flags are true because this package ships the full video and the extracted
        // soundtrack.
        WriteZipText(archive, "analyseauftrag.txt", BuildAnalysisPrompt(state, audioAvailable: true, videoAvailable: true));
        // Frames whose data URL strings are identical count once. With ten frames the warning
        // appears only when all ten are identical, and an empty list (count 0) triggers it too.
        var distinctFrameCount = frames.Distinct(StringComparer.Ordinal).Count();
        var frameWarning = distinctFrameCount <= 1 ? "WARNUNG: Die Vorschaubilder sind technisch identisch und dürfen nicht zur visuellen Bewertung verwendet werden. Das Originalvideo ist die verbindliche Bildquelle.\r\n\r\n" : "";
        WriteZipText(archive, "README.txt", "REACHQ PREFLIGHT-ANALYSEPAKET MIT MUSIC IMPACT\r\n\r\n" + frameWarning + "Bitte analyseauftrag.txt verbindlich befolgen. video/originalvideo enthält die vollständige, zeitlich unveränderte Bild- und Tonfassung und ist die verbindliche Hauptquelle. Die zehn Bilder sind zusätzliche Orientierungspunkte. Die Zahl im Dateinamen bezeichnet die ungefähre Position in Prozent der Filmlänge. audio/tonspur_16khz_mono.wav enthält zusätzlich die vollständige Analysetonspur. Bild- und Tonwirkung müssen auf gemeinsamer Zeitachse beurteilt werden. Das KI-Ergebnis vollständig als UTF-8-TXT zurückgeben.");
        for (var index = 0; index < frames.Count; index++)
        {
            // Each frame is a data URL; the text after the first comma is the Base64 JPEG payload
            // that is stored in the archive.
            var comma = frames[index].IndexOf(',');
            var bytes = Convert.FromBase64String(frames[index][(comma + 1)..]);
            // The percentage names the slice centre; with 10 frames, index 0 gives 100 × 0.5 / 10
            // = 5 ("frame_01_005pct.jpg") and index 9 gives 95, matching the seek points in
            // CaptureFramesAsync.
            var percent = (int)Math.Round(100.0 * (index + 0.5) / frames.Count);
            var entry = archive.CreateEntry($"frames/frame_{index + 1:00}_{percent:000}pct.jpg", CompressionLevel.Optimal);
            using var output = entry.Open(); output.Write(bytes);
        }
        archive.CreateEntryFromFile(audioPath, "audio/tonspur_16khz_mono.wav", CompressionLevel.Optimal);
        var videoExtension = Path.GetExtension(state.VideoPath);
        // The video is stored without compression under a fixed name that keeps its original
        // extension, so the container type stays recognisable.
        archive.CreateEntryFromFile(state.VideoPath, "video/originalvideo" + videoExtension, CompressionLevel.NoCompression);
        // The thumbnail is added only when the box is ticked and the file still exists; otherwise
        // the package has no thumbnail folder.
        if (state.HasThumbnail && File.Exists(state.ThumbnailPath))
        {
            var thumbnailExtension = Path.GetExtension(state.ThumbnailPath);
            archive.CreateEntryFromFile(state.ThumbnailPath, "thumbnail/vorhandenes_thumbnail" + thumbnailExtension, CompressionLevel.Optimal);
        }
        }
        finally
        {
            // The temporary WAV is deleted even when zipping fails part-way.
            if (File.Exists(audioPath)) File.Delete(audioPath);
        }
    }
    /// <summary>
    /// Decodes the soundtrack with Media Foundation and resamples it to 16 kHz, 16-bit mono in a
    /// uniquely named temp WAV, returning its path. The caller owns that file and must delete it.
    /// On any failure the partial file is removed and the error is rethrown with a user-facing
    /// message.
    /// </summary>
    private static string CreateAnalysisAudio(string videoPath)
    {
        var path = Path.Combine(Path.GetTempPath(), $"ReachQ_MusicImpact_{Guid.NewGuid():N}.wav");
        try
        {
            using var reader = new MediaFoundationReader(videoPath);
            // A stream reporting no channels is rejected before any output is written.
            if (reader.WaveFormat.Channels < 1) throw new InvalidOperationException("Die Videodatei enthält keine auswertbare Tonspur.");
            var outputFormat = new WaveFormat(16000, 16, 1);
            // In NAudio, ResamplerQuality ranges from 1 to 60, so this requests the highest
            // setting.
            using var resampler = new MediaFoundationResampler(reader, outputFormat) { ResamplerQuality = 60 };
            WaveFileWriter.CreateWaveFile(path, resampler);
            // An output under 1024 bytes is treated as a failed extraction; a bare WAV header is
            // far smaller than that, so near-empty results are rejected.
            if (!File.Exists(path) || new FileInfo(path).Length < 1024) throw new InvalidOperationException("Die Tonspur konnte nicht vollständig extrahiert werden.");
            return path;
        }
        catch (Exception ex)
        {
            if (File.Exists(path)) File.Delete(path);
            // This also wraps the two checks above, so every failure arrives as one
            // InvalidOperationException that ends with the inner message and keeps the inner
            // exception.
            throw new InvalidOperationException("Music Impact konnte die Tonspur nicht vorbereiten. Bitte eine MP4/MOV-Datei mit unterstützter Tonspur verwenden.\n\n" + ex.Message, ex);
        }
    }
    /// <summary>
    /// Writes text as UTF-8 without a byte-order mark; disposing the writer flushes it and closes
    /// the entry stream before the next entry is created.
    /// </summary>
    private static void WriteZipText(ZipArchive archive, string name, string text)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
    /// <summary>
    /// An imported report is stored under the current project name and revision, replacing any
    /// earlier result for that version, and is then parsed like a live result.
    /// </summary>
    private void ImportAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(HostWindow, "Neues KI-Ergebnis importieren")) return;
        var dialog = new OpenFileDialog
        {
            Title = "ReachQ-KI-Ergebnis importieren",
            Filter = "Textdateien (*.txt)|*.txt|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(HostWindow) != true) return;
        try
        {
            var text = File.ReadAllText(dialog.FileName);
            // Whitespace-only files are rejected before anything on screen or on disk changes.
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Die gewählte Ergebnisdatei ist leer.");
            AnalysisOutputBox.Text = text;
            Directory.CreateDirectory(GetResultsFolder());
            File.WriteAllText(GetResultPath(), text);
            PopulateResultCockpit(text);
            AnalysisStatusText.Text = $"KI-Ergebnis für Version {_revision} importiert und dem Preflight-Projekt zugeordnet.";
            MessageBox.Show(HostWindow, "Das KI-Ergebnis wurde importiert und dauerhaft dem Projekt zugeordnet.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(HostWindow, ex.Message, "ReachQ – Ergebnisimport", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Creates the next version. Older result and task files stay on disk because their names carry
    /// the old revision number. The cockpit and task list are reset, and the briefing is saved with
    /// the new number.
    /// </summary>
    private void NewRevision_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialService.RequireActive(HostWindow, "Neue Videoversion anlegen")) return;
        var dialog = new OpenFileDialog
        {
            Title = "Überarbeitete Videoversion auswählen",
            Filter = "Videodateien|*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv|Alle Dateien|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(HostWindow) != true) return;
        // For example, at revision 2 the prompt asks whether the file should become version 3.
        var result = MessageBox.Show(HostWindow, $"Die aktuelle Version {_revision} bleibt dokumentiert. Soll die gewählte Datei als Version {_revision + 1} angelegt werden?", "ReachQ – neue Videoversion", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _revision++;
        RevisionText.Text = _revision.ToString();
        VideoPathBox.Text = dialog.FileName;
        // Stopping first ends any playback of the old file before the new source is assigned and
        // paused.
        PreviewPlayer.Stop();
        PreviewPlayer.Source = new Uri(dialog.FileName);
        PreviewPlayer.Pause();
        ResultCockpit.Visibility = Visibility.Collapsed;
        AnalysisOutputBox.Text = $"Version {_revision} noch nicht analysiert. Exportiere jetzt ein neues Analysepaket.";
        AnalysisStatusText.Text = $"Version {_revision} angelegt · vorherige Berichte und Aufgaben bleiben erhalten.";
        _currentRequiredTasks.Clear();
        // Capture runs after the increment and the path update, so both briefing files record the
        // new revision and video; LoadState later restores that revision.
        PersistBriefing(Capture());
        Evaluate(false);
    }

    /// <summary>
    /// Parses the report text into the cockpit. Lines are stripped of CR and trimmed, so all marker
    /// checks compare trimmed lines. The section numbers used here follow the layout the prompt
    /// demands; renumbering the prompt requires matching changes here.
    /// </summary>
    private void PopulateResultCockpit(string report)
    {
        var lines = report.Replace("\r", "").Split('\n').Select(line => line.Trim()).ToArray();
        // A decision is taken from the first non-empty line after an exact "1. ENTSCHEIDUNG" line;
        // a heading with text after it does not match exactly, so the fallback is the first line
        // that starts with one of the three verdict words.
        var decision = FirstContentAfter(lines, "1. ENTSCHEIDUNG")
                       ?? lines.FirstOrDefault(line => line.StartsWith("FREIGEBEN", StringComparison.OrdinalIgnoreCase) || line.StartsWith("ÜBERARBEITEN", StringComparison.OrdinalIgnoreCase) || line.StartsWith("STOPPEN", StringComparison.OrdinalIgnoreCase))
                       ?? "Entscheidung im Bericht prüfen";
        // The platform text is the whole matching line, label included.
        var platform = lines.FirstOrDefault(line => line.StartsWith("Hauptplattform:", StringComparison.OrdinalIgnoreCase)) ?? "Plattform im Bericht prüfen";
        var titleIndex = Array.FindIndex(lines, line => line.StartsWith("Empfohlener Haupttitel", StringComparison.OrdinalIgnoreCase));
        // Section 7 of the prompt asks for a line "Empfohlener Haupttitel" with the title alone on
        // the next line; the first non-empty line after the label is used, otherwise a
        // placeholder.
        var title = titleIndex >= 0 ? NextNonEmpty(lines, titleIndex + 1) ?? "Titelvorschläge im Bericht prüfen" : "Titelvorschläge im Bericht prüfen";
        ResultDecisionText.Text = decision;
        ResultPlatformText.Text = platform;
        // German and ASCII quotation marks around the suggested title are removed.
        ResultTitleText.Text = title.Trim('„', '“', '"');
        // Section 1 gives the rationale, 4 the visual cards, 10 the music cards, 2 the strategic
        // fit and 3 the platform cards; section 5 is parsed separately into tasks below.
        DecisionRationaleText.Text = CleanSection(ExtractNumberedSection(lines, 1));
        PopulateNarrativeCards(VisualAnalysisPanel, ExtractNumberedSection(lines, 4), "VISUELLE BEOBACHTUNG");
        PopulateNarrativeCards(MusicImpactPanel, ExtractNumberedSection(lines, 10), "MUSIC IMPACT");
        PopulateStrategicCards(ExtractNumberedSection(lines, 2));
        PopulatePlatformCards(ExtractNumberedSection(lines, 3));
        // Colour rule: "MIT AUFLAGEN FREIGEBEN" contains FREIGEB and no NICHT, so it is green.
        // "ÜBERARBEITEN" or "STOPPEN" is red. "NICHT FREIGEBEN" matches neither branch and stays
        // amber.
        ResultStatusBorder.Background = new System.Windows.Media.SolidColorBrush(
            decision.Contains("FREIGEB", StringComparison.OrdinalIgnoreCase) && !decision.Contains("NICHT", StringComparison.OrdinalIgnoreCase) ? System.Windows.Media.Color.FromRgb(31, 92, 61)
            : decision.Contains("ÜBERARBEIT", StringComparison.OrdinalIgnoreCase) || decision.Contains("STOPP", StringComparison.OrdinalIgnoreCase) ? System.Windows.Media.Color.FromRgb(105, 42, 42)
            : System.Windows.Media.Color.FromRgb(112, 78, 28));
        // Task parsing starts at the first line that begins with "PRIORITÄT 1", wherever it
        // appears.
        var corrections = Array.FindIndex(lines, line => line.StartsWith("PRIORITÄT 1", StringComparison.OrdinalIgnoreCase));
        // Task parsing stops at the section 6 heading after the PRIORITÄT 1 header, which the
        // prompt defines as the PROGNOSE section; a task numbered 6 does not end it. If no such
        // heading exists, parsing runs to the end of the report.
        var nextMajor = corrections >= 0 ? Array.FindIndex(lines, corrections + 1, line => PreflightPdfExporter.IsSectionHeading(line, out var value) && value == 6) : -1;
        _currentRequiredTasks = [];
        if (corrections >= 0)
        {
            if (nextMajor < 0) nextMajor = lines.Length;
            var priority = "PRIORITÄT 1";
            for (var index = corrections + 1; index < nextMajor; index++)
            {
                if (lines[index].StartsWith("PRIORITÄT ", StringComparison.OrdinalIgnoreCase))
                {
                    // The group name is the text before the first en dash, hyphen or colon, so
                    // "PRIORITÄT 2 – Dringend" becomes "PRIORITÄT 2", matching the keys of
                    // PriorityCaption and PriorityBrush.
                    priority = lines[index].Split(['–', '-', ':'])[0].Trim().ToUpperInvariant();
                    continue;
                }
                var dot = lines[index].IndexOf(". ", StringComparison.Ordinal);
                // A task line has ". " at index 1 or 2 with a number before it, so "1. Hook
                // kürzen" and "12. CTA" qualify; lines such as "Position: …" are skipped by the
                // outer loop.
                if (dot is < 1 or > 2 || !int.TryParse(lines[index][..dot], out _)) continue;
                var details = new List<string>();
                // Detail lines run until the next priority header, the next numbered line or the
                // section end. Blank lines are skipped.
                for (var detailIndex = index + 1; detailIndex < nextMajor; detailIndex++)
                {
                    if (string.IsNullOrWhiteSpace(lines[detailIndex])) continue;
                    if (lines[detailIndex].StartsWith("PRIORITÄT ", StringComparison.OrdinalIgnoreCase)) break;
                    var nextItemDot = lines[detailIndex].IndexOf(". ", StringComparison.Ordinal);
                    if (nextItemDot is >= 1 and <= 2 && int.TryParse(lines[detailIndex][..nextItemDot], out _)) break;
                    details.Add(lines[detailIndex]);
                }
                var description = details.Count == 0 ? "Konkrete Umsetzung im vollständigen Bericht prüfen." : string.Join(Environment.NewLine, details);
                // The key joins priority and name, for example "PRIORITÄT 1 · Hook kürzen". Two
                // tasks with the same name in the same priority share one key and so one saved
                // tick.
                _currentRequiredTasks.Add(new ResultTask(priority + " · " + lines[index][(dot + 2)..], description));
            }
        }
        // Ticks are read for the current project and revision before the checkboxes are built.
        var completed = LoadCompletedTasks();
        ResultTasksPanel.Children.Clear();
        string? currentPriority = null;
        foreach (var item in _currentRequiredTasks)
        {
            // The group is the text before the first '·', which is the separator added above.
            var group = item.Key.Split('·')[0].Trim();
            // A header is inserted whenever the group changes from the previous task, so a
            // priority that appears again later gets a second header.
            if (!string.Equals(group, currentPriority, StringComparison.OrdinalIgnoreCase))
            {
                currentPriority = group;
                ResultTasksPanel.Children.Add(new TextBlock
                {
                    Text = PriorityCaption(group),
                    Foreground = PriorityBrush(group),
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, ResultTasksPanel.Children.Count == 0 ? 0 : 14, 0, 8)
                });
            }
            // Content shows the task name after the first '·'; Tag keeps the full key that
            // ResultTaskChanged saves.
            var checkBox = new CheckBox
            {
                Content = item.Key.Contains('·') ? item.Key[(item.Key.IndexOf('·') + 1)..].Trim() : item.Key,
                Tag = item.Key,
                IsChecked = completed.Contains(item.Key),
                Foreground = (System.Windows.Media.Brush)FindResource("Text"),
                FontWeight = FontWeights.SemiBold
            };
            // The handlers are attached after IsChecked is set, so restoring ticks while building
            // the list does not rewrite the task file.
            checkBox.Checked += ResultTaskChanged;
            checkBox.Unchecked += ResultTaskChanged;
            var description = new TextBlock { Text = item.Description, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 4, 0, 0) };
            var panel = new StackPanel();
            panel.Children.Add(checkBox);
            panel.Children.Add(description);
            ResultTasksPanel.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 34, 45)),
                BorderBrush = PriorityBrush(group),
                BorderThickness = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = panel
            });
        }
        // With no parsed tasks, a hint replaces the list, and the progress shows 0 / 0.
        if (_currentRequiredTasks.Count == 0) ResultTasksPanel.Children.Add(new TextBlock { Text = "Pflichtmaßnahmen im vollständigen Bericht prüfen.", Foreground = (System.Windows.Media.Brush)FindResource("Muted") });
        UpdateTaskProgress();
        ResultCockpit.Visibility = Visibility.Visible;
        ResultTabs.SelectedIndex = 0;
    }

    private static string? ExtractNumberedSection(string[] lines, int number)
    {
        // A section is found by its first heading with the number (see IsSectionHeading).
        var start = Array.FindIndex(lines, line => PreflightPdfExporter.IsSectionHeading(line, out var value) && value == number);
        if (start < 0) return "Für diesen Bereich enthält der Bericht keine separat erkennbare Auswertung.";
        // The section ends at the next section heading with a greater number. Numbered task lines
        // such as "6. …" inside section 5 therefore do not end it.
        var end = Array.FindIndex(lines, start + 1, line => PreflightPdfExporter.IsSectionHeading(line, out var value) && value > number);
        if (end < 0) end = lines.Length;
        // The lines between the heading and the end are joined and trimmed; a heading on the last
        // line gives an empty string, which CleanSection later turns into its placeholder.
        return string.Join(Environment.NewLine, lines[(start + 1)..end]).Trim();
    }

    /// <summary>
    /// Null, empty or whitespace text becomes a fixed placeholder, so no card is ever shown blank.
    /// </summary>
    private static string CleanSection(string? text)
    {
        var value = (text ?? "").Replace("\r", "").Trim();
        return string.IsNullOrWhiteSpace(value) ? "Keine Detailbegründung im Bericht erkannt." : value;
    }

    /// <summary>
    /// Always builds exactly four cards in fixed order, 430 units wide; labels missing from the
    /// section get a placeholder body.
    /// </summary>
    private void PopulateStrategicCards(string? section)
    {
        StrategicCardsPanel.Children.Clear();
        // Only lines that start with one of the four labels begin a field (see
        // SplitLabeledContent).
        var fields = SplitLabeledContent(section, ["Problem", "Nutzen", "Zielgruppe", "CTA"]);
        foreach (var field in new[] { "Problem", "Nutzen", "Zielgruppe", "CTA" })
            StrategicCardsPanel.Children.Add(CreateResultCard(field.ToUpperInvariant(), fields.GetValueOrDefault(field, "Im Bericht nicht separat ausgewiesen."), 430));
    }

    /// <summary>
    /// Every platform name gets one card listing all section lines that mention it. A line such as
    /// "Hauptplattform: YouTube" therefore appears in both the YouTube and the Hauptplattform card.
    /// </summary>
    private void PopulatePlatformCards(string? section)
    {
        PlatformCardsPanel.Children.Clear();
        var lines = (section ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var names = new[] { "LinkedIn", "Website", "YouTube", "Instagram", "TikTok", "Hauptplattform", "Veröffentlichungskette" };
        foreach (var name in names)
        {
            var hits = lines.Where(line => line.Contains(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (hits.Length > 0) PlatformCardsPanel.Children.Add(CreateResultCard(name.ToUpperInvariant(), string.Join(Environment.NewLine, hits), 350));
        }
        // When no name is found at all, the whole section is shown in one wide card.
        if (PlatformCardsPanel.Children.Count == 0) PlatformCardsPanel.Children.Add(CreateResultCard("PLATTFORMWEICHE", CleanSection(section), 760));
    }

    /// <summary>
    /// Splits a section into cards at blank lines; when that gives one block or none, each
    /// non-empty line becomes its own card.
    /// </summary>
    private void PopulateNarrativeCards(Panel panel, string? section, string fallbackTitle)
    {
        panel.Children.Clear();
        // ExtractNumberedSection joins with Environment.NewLine, so removing CR turns an empty
        // line into the "\n\n" used here.
        var blocks = (section ?? "").Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (blocks.Length <= 1)
        {
            var lines = (section ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            blocks = lines.Length == 0 ? ["Im Bericht nicht separat ausgewiesen."] : lines;
        }

        for (var index = 0; index < blocks.Length; index++)
        {
            var block = blocks[index];
            var separator = block.IndexOf(':');
            // A colon at index 1 to 44 splits title and body: "Einstieg: zu langsam" gives title
            // "EINSTIEG" and body "zu langsam". Otherwise the title is numbered, for example
            // "MUSIC IMPACT 2".
            var title = separator > 0 && separator < 45 ? block[..separator].Trim().ToUpperInvariant() : $"{fallbackTitle} {index + 1}";
            var body = separator > 0 && separator < 45 ? block[(separator + 1)..].Trim() : block;
            panel.Children.Add(CreateResultCard(title, body));
        }
    }

    /// <summary>
    /// Assigns lines to the most recent label. A line starting with a label (case-insensitive,
    /// first label in list order wins) opens that field with the text after its first colon, or
    /// empty without one. Later unlabelled lines are appended with a space. Lines before any label
    /// are dropped, and a repeated label replaces the earlier text.
    /// </summary>
    private static Dictionary<string, string> SplitLabeledContent(string? section, IEnumerable<string> labels)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        var lines = (section ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? current = null;
        foreach (var line in lines)
        {
            var label = labels.FirstOrDefault(candidate => line.StartsWith(candidate, StringComparison.OrdinalIgnoreCase));
            if (label != null)
            {
                current = label;
                var split = line.IndexOf(':');
                result[current] = split >= 0 ? line[(split + 1)..].Trim() : "";
            }
            else if (current != null) result[current] = (result[current] + " " + line).Trim();
        }
        return result;
    }

    /// <summary>
    /// Builds one titled card; the body passes through CleanSection, and NaN leaves the width to
    /// the layout.
    /// </summary>
    private Border CreateResultCard(string title, string body, double width = double.NaN)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, Foreground = (System.Windows.Media.Brush)FindResource("Accent"), FontWeight = FontWeights.Bold, FontSize = 13 });
        content.Children.Add(new TextBlock { Text = CleanSection(body), Foreground = (System.Windows.Media.Brush)FindResource("Text"), TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22, Margin = new Thickness(0, 9, 0, 0) });
        var border = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 34, 45)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 66, 83)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 12, 12),
            Child = content
        };
        if (!double.IsNaN(width)) border.Width = width;
        return border;
    }

    /// <summary>
    /// Captions exist for the four priorities the prompt requests; any other group name is shown as
    /// it is.
    /// </summary>
    private static string PriorityCaption(string priority) => priority switch
    {
        "PRIORITÄT 1" => "P1 · ZWINGEND VOR VERÖFFENTLICHUNG",
        "PRIORITÄT 2" => "P2 · DRINGEND EMPFOHLEN",
        "PRIORITÄT 3" => "P3 · PERFORMANCE-OPTIMIERUNG",
        "PRIORITÄT 4" => "P4 · FEINSCHLIFF",
        _ => priority
    };
    /// <summary>
    /// Every group other than priorities 1 to 3, including PRIORITÄT 4, gets the green accent.
    /// </summary>
    private static System.Windows.Media.Brush PriorityBrush(string priority) => new System.Windows.Media.SolidColorBrush(priority switch
    {
        "PRIORITÄT 1" => System.Windows.Media.Color.FromRgb(224, 86, 86),
        "PRIORITÄT 2" => System.Windows.Media.Color.FromRgb(242, 140, 40),
        "PRIORITÄT 3" => System.Windows.Media.Color.FromRgb(229, 180, 107),
        _ => System.Windows.Media.Color.FromRgb(102, 174, 132)
    });

    /// <summary>
    /// Rebuilds the complete set of ticked keys from all checkboxes rather than applying only the
    /// changed one, and rewrites the task file sorted. Keys saved earlier for tasks no longer in
    /// the list are therefore dropped.
    /// </summary>
    private void ResultTaskChanged(object sender, RoutedEventArgs e)
    {
        var completed = TaskCheckBoxes()
            .Where(box => box.IsChecked == true)
            .Select(box => box.Tag?.ToString() ?? "")
            .Where(text => text.Length > 0)
            .ToHashSet();
        Directory.CreateDirectory(GetResultsFolder());
        // The target file follows the project name box and _revision at the moment of the click.
        File.WriteAllText(GetReviewPath(), JsonSerializer.Serialize(completed.OrderBy(text => text), new JsonSerializerOptions { WriteIndented = true }));
        UpdateTaskProgress();
    }

    /// <summary>
    /// Counts ticked boxes against the task list. The status line changes only when at least one
    /// task exists and all are ticked; unticking one does not restore the earlier status.
    /// </summary>
    private void UpdateTaskProgress()
    {
        var completed = TaskCheckBoxes().Count(box => box.IsChecked == true);
        TaskProgressText.Text = $"{completed} / {_currentRequiredTasks.Count}";
        if (_currentRequiredTasks.Count > 0 && completed == _currentRequiredTasks.Count)
            AnalysisStatusText.Text = "Alle Pflichtänderungen abgehakt – neue Videoversion kann geprüft werden.";
    }

    /// <summary>
    /// Task rows are Borders holding a StackPanel; priority headers and the empty-list hint are
    /// plain TextBlocks and are skipped.
    /// </summary>
    private IEnumerable<CheckBox> TaskCheckBoxes() => ResultTasksPanel.Children.OfType<Border>().SelectMany(border => border.Child as StackPanel is { } panel ? panel.Children.OfType<CheckBox>() : Array.Empty<CheckBox>());

    /// <summary>
    /// Reads the ticked keys for the current version. Only revision 1 falls back to the unversioned
    /// file name, and any read or parse error yields an empty set.
    /// </summary>
    private HashSet<string> LoadCompletedTasks()
    {
        try
        {
            var path = GetReviewPath();
            if (!File.Exists(path) && _revision == 1 && File.Exists(GetLegacyReviewPath())) path = GetLegacyReviewPath();
            return File.Exists(path) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch { return []; }
    }
    private void ApplyRecommendedTitle_Click(object sender, RoutedEventArgs e)
    {
        // The two placeholder forms are skipped: "–" and the text from PopulateResultCockpit that
        // starts with "Titelvorschläge".
        if (ResultTitleText.Text == "–" || ResultTitleText.Text.StartsWith("Titelvorschläge")) return;
        // The title changes only in the form; nothing is written until the briefing is saved.
        TitleBox.Text = ResultTitleText.Text;
        Evaluate(false);
        MessageBox.Show(HostWindow, "Der empfohlene Titel wurde in das Briefing übernommen. Bitte das Briefing speichern.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private void ExportResultPdf_Click(object sender, RoutedEventArgs e)
    {
        var report = AnalysisOutputBox.Text;
        // Output text that is empty, or that begins with the placeholder written by
        // LoadStoredResultForProject, counts as having no report.
        if (string.IsNullOrWhiteSpace(report) || report.StartsWith("Noch keine", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(HostWindow, "Bitte zuerst ein KI-Ergebnis erzeugen oder importieren.", "ReachQ – PDF-Export", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "ReachQ-Korrekturplan als PDF speichern",
            Filter = "PDF-Dokument (*.pdf)|*.pdf",
            FileName = SafeFileName(ProjectNameBox.Text) + $"_V{_revision:00}_Korrekturplan.pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };
        if (dialog.ShowDialog(HostWindow) != true) return;
        try
        {
            // Cockpit texts are passed as shown; ticks are read fresh from the task file, not from
            // the checkboxes.
            PreflightPdfExporter.Export(dialog.FileName, ProjectNameBox.Text, _revision, ResultDecisionText.Text, ResultPlatformText.Text, ResultTitleText.Text, report, LoadCompletedTasks(), TrialService.Current.IsDemo);
            AnalysisStatusText.Text = "Korrekturplan als PDF exportiert – bereit für den zweiten Bildschirm.";
            MessageBox.Show(HostWindow, "Der ReachQ-Korrekturplan wurde gespeichert:\n" + dialog.FileName, "ReachQ – PDF fertig", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(HostWindow, ex.Message, "ReachQ – PDF-Export fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The marker must match a whole trimmed line, ignoring case; the first non-empty line after it
    /// is returned.
    /// </summary>
    private static string? FirstContentAfter(string[] lines, string marker)
    {
        var index = Array.FindIndex(lines, line => line.Equals(marker, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? NextNonEmpty(lines, index + 1) : null;
    }
    private static string? NextNonEmpty(string[] lines, int start)
    {
        // Returns the first non-empty line from start onward, or null when none follows.
        for (var index = start; index < lines.Length; index++) if (!string.IsNullOrWhiteSpace(lines[index])) return lines[index];
        return null;
    }
    private static string GetResultsFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReachQ", "Preflight-Ergebnisse");
    /// <summary>
    /// For example, "Demo" at revision 2 gives "Demo_V02_KI-Ergebnis.txt"; the "00" format pads to
    /// two digits and lets larger numbers grow.
    /// </summary>
    private string GetResultPath() => Path.Combine(GetResultsFolder(), SafeFileName(ProjectNameBox.Text) + $"_V{_revision:00}_KI-Ergebnis.txt");
    private string GetReviewPath() => Path.Combine(GetResultsFolder(), SafeFileName(ProjectNameBox.Text) + $"_V{_revision:00}_Aufgaben.json");
    /// <summary>
    /// The unversioned names are read only when revision 1 has no versioned file.
    /// </summary>
    private string GetLegacyResultPath() => Path.Combine(GetResultsFolder(), SafeFileName(ProjectNameBox.Text) + "_KI-Ergebnis.txt");
    private string GetLegacyReviewPath() => Path.Combine(GetResultsFolder(), SafeFileName(ProjectNameBox.Text) + "_Aufgaben.json");
    /// <summary>
    /// Shows the stored report for the current project and revision; it is called at the end of
    /// ApplyState.
    /// </summary>
    private void LoadStoredResultForProject()
    {
        try
        {
            var path = GetResultPath();
            if (!File.Exists(path) && _revision == 1 && File.Exists(GetLegacyResultPath())) path = GetLegacyResultPath();
            // When no file exists, the output box, task list and cockpit are reset.
            if (!File.Exists(path))
            {
                // Nothing of another project's report stays to be shown or exported.
                AnalysisOutputBox.Text = "Noch keine KI-Analyse vorhanden.";
                _currentRequiredTasks.Clear();
                ResultCockpit.Visibility = Visibility.Collapsed;
                return;
            }
            var text = File.ReadAllText(path);
            AnalysisOutputBox.Text = text;
            PopulateResultCockpit(text);
            AnalysisStatusText.Text = "Gespeichertes KI-Ergebnis und Aufgabenstatus geladen.";
        }
        catch { ResultCockpit.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Samples count frames by seeking the shared player and rendering it. If no duration is known
    /// yet, the file is reopened and the call waits up to 30 seconds for MediaOpened or
    /// MediaFailed; the wait throws TimeoutException when the time runs out. Seek times are the
    /// slice centres: a 100 s film with count 10 gives 5, 15, … 95 s. Each frame costs at least 500
    /// ms of delays, so ten take five seconds or more.
    /// </summary>
    private async Task<List<string>> CaptureFramesAsync(string videoPath, int count)
    {
        if (!PreviewPlayer.NaturalDuration.HasTimeSpan)
        {
            // Continuations run asynchronously, so the awaiting code does not resume inside the
            // MediaOpened or MediaFailed handler.
            var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RoutedEventHandler onOpened = (_, _) => opened.TrySetResult(true);
            EventHandler<ExceptionRoutedEventArgs> onFailed = (_, e) => opened.TrySetException(new InvalidOperationException("Das Video konnte nicht geöffnet werden: " + e.ErrorException.Message));
            PreviewPlayer.MediaOpened += onOpened;
            PreviewPlayer.MediaFailed += onFailed;
            try
            {
                PreviewPlayer.Stop();
                // Clearing Source first makes the next assignment a real property change even when
                // the URI is the same as before.
                PreviewPlayer.Source = null;
                PreviewPlayer.Source = new Uri(videoPath);
                PreviewPlayer.Play();
                await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            finally
            {
                // The handlers are detached in finally so later opens of this player do not
                // complete a finished task.
                PreviewPlayer.MediaOpened -= onOpened;
                PreviewPlayer.MediaFailed -= onFailed;
            }
        }
        PreviewPlayer.Pause();
        // Media without a duration after opening stops the capture with an error.
        if (!PreviewPlayer.NaturalDuration.HasTimeSpan) throw new InvalidOperationException("Die Videolänge konnte nicht bestimmt werden.");
        var duration = PreviewPlayer.NaturalDuration.TimeSpan;
        var frames = new List<string>();
        for (var i = 0; i < count; i++)
        {
            var seconds = duration.TotalSeconds * (i + 0.5) / count;
            PreviewPlayer.Position = TimeSpan.FromSeconds(seconds);
            PreviewPlayer.Play();
            await Task.Delay(420);
            PreviewPlayer.Pause();
            await Task.Delay(80);
            frames.Add(RenderFrameAsDataUrl());
        }
        // The player is left paused at the start once all frames are taken.
        PreviewPlayer.Position = TimeSpan.Zero;
        return frames;
    }

    /// <summary>
    /// Draws the player through a VisualBrush into a bitmap 640 units wide. Height follows the
    /// aspect ratio but is at least 240: 1920×1080 gives 360 and 1080×1920 gives 1138. Unknown
    /// dimensions of 0 become 1, giving 640×640. Uniform stretch keeps proportions inside the
    /// bitmap.
    /// </summary>
    private string RenderFrameAsDataUrl()
    {
        var width = Math.Max(1, PreviewPlayer.NaturalVideoWidth);
        var height = Math.Max(1, PreviewPlayer.NaturalVideoHeight);
        const int targetWidth = 640;
        var targetHeight = Math.Max(240, (int)Math.Round(targetWidth * height / (double)width));
        var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(targetWidth, targetHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var brush = new System.Windows.Media.VisualBrush(PreviewPlayer) { Stretch = System.Windows.Media.Stretch.Uniform };
            context.DrawRectangle(brush, null, new Rect(0, 0, targetWidth, targetHeight));
        }
        renderTarget.Render(visual);
        // The JPEG is returned as a data URL; the API call sends it as is, and
        // CreateAnalysisPackage strips the prefix.
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 72 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        return "data:image/jpeg;base64," + Convert.ToBase64String(memory.ToArray());
    }

    /// <summary>
    /// Sends the prompt, every frame and, if set, the thumbnail in one user message to the
    /// Responses API. Both flags are false because no video or audio file is sent. The reply text
    /// is collected from all output_text parts and joined with newlines.
    /// </summary>
    private static async Task<string> AnalyzeWithOpenAiAsync(string apiKey, PreflightState state, IReadOnlyList<string> frames)
    {
        var prompt = BuildAnalysisPrompt(state, audioAvailable: false, videoAvailable: false);
        var content = new List<object> { new { type = "input_text", text = prompt } };
        content.AddRange(frames.Select(frame => new { type = "input_image", image_url = frame, detail = "high" }));
        if (state.HasThumbnail && File.Exists(state.ThumbnailPath))
        {
            var bytes = await File.ReadAllBytesAsync(state.ThumbnailPath);
            // Every extension other than ".png" is labelled image/jpeg.
            var mime = Path.GetExtension(state.ThumbnailPath).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg";
            content.Add(new { type = "input_image", image_url = $"data:{mime};base64,{Convert.ToBase64String(bytes)}", detail = "high" });
        }
        var body = JsonSerializer.Serialize(new
        {
            model = "gpt-4.1-mini",
            input = new object[] { new { role = "user", content } },
            max_output_tokens = 5000
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/responses");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        // A non-success status becomes an exception carrying the numeric code and the API error
        // text.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"OpenAI API: {(int)response.StatusCode} · {ReadApiError(json)}");
        using var document = JsonDocument.Parse(json);
        var texts = new List<string>();
        // Output items without content, and parts of other types, are skipped; no text at all is
        // treated as a failure.
        if (document.RootElement.TryGetProperty("output", out var output))
            foreach (var item in output.EnumerateArray())
                if (item.TryGetProperty("content", out var parts))
                    foreach (var part in parts.EnumerateArray())
                        if (part.TryGetProperty("type", out var type) && type.GetString() == "output_text" && part.TryGetProperty("text", out var text)) texts.Add(text.GetString() ?? "");
        if (texts.Count == 0) throw new InvalidOperationException("Die KI-Antwort enthielt keinen auswertbaren Analysetext.");
        return string.Join(Environment.NewLine, texts);
    }
    /// <summary>
    /// Returns error.message from the JSON body; if the body cannot be read that way, it returns
    /// the raw text cut to 300 characters.
    /// </summary>
    private static string ReadApiError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? "Unbekannter Fehler";
        }
        catch { return json.Length > 300 ? json[..300] : json; }
    }

    /// <summary>
    /// In this raw string with double dollar signs, single braces are literal and double braces
    /// interpolate; the bools appear as True or False. Parsing depends on this layout: section
    /// numbers, the "Empfohlener Haupttitel" line, the PRIORITÄT headings, numbered tasks and
    /// section 6 after the tasks are what PopulateResultCockpit looks for.
    /// </summary>
    private static string BuildAnalysisPrompt(PreflightState s, bool audioAvailable, bool videoAvailable) => $$"""
Du bist ReachQ, ein professionelles Preflight-System für strategische Videoveröffentlichungen. Analysiere das Material zusammen mit dem verbindlichen Briefing. ORIGINALVIDEO VERFÜGBAR: {{videoAvailable}}. AUDIO VERFÜGBAR: {{audioAvailable}}. Wenn das Originalvideo verfügbar ist, verwende video/originalvideo als verbindliche Quelle für Bildfolge, Schnitt, Bewegung, Texteinblendungen und audiovisuelle Synchronität. Einzelbilder dienen dann nur zur Orientierung und dürfen bei Widersprüchen oder technisch schwarzen Frames nicht das Originalvideo ersetzen. Wenn Audio verfügbar ist, analysiere zusätzlich die vollständige zeitlich unveränderte Datei audio/tonspur_16khz_mono.wav. Wenn Bild oder Audio nicht verfügbar ist, behaupte niemals, diese Ebene wahrgenommen zu haben, und kennzeichne betroffene Aussagen als nicht abschließend bewertbar. Gib Prognosen ausschließlich als begründete Bandbreiten und mit Konfidenz aus.

PROJEKT: {{s.ProjectName}}
TITELENTWURF: {{s.Title}}
KERNBOTSCHAFT: {{s.Description}}
28-TAGE-ZIEL: {{s.SuccessMetric}}
ZIELGRUPPENPROBLEM: {{s.Problem}}
NUTZENVERSPRECHEN: {{s.Benefit}}
CTA: {{s.Action}}
MARKT: {{s.Market}}
ZIEL B2B/FACHPUBLIKUM: {{s.AudienceB2B || s.AudienceExperts}}
AKTIVE SUCHE: {{s.ActiveSearch}}
FEED-ENTDECKUNG: {{s.FeedDiscovery}}
LANDINGPAGE: {{s.HasLandingPage}}
KURZFASSUNG: {{s.NeedShortVersion}}
THUMBNAIL DURCH REACHQ: {{s.GenerateThumbnail}}
MUSIC IMPACT – EMOTION EINSTIEG: {{s.OpeningEmotion}}
MUSIC IMPACT – WENDEPUNKT: {{s.TurningPoint}}
MUSIC IMPACT – PRODUKT-/MARKENEMOTION: {{s.ProductEmotion}}
MUSIC IMPACT – FINALE EMOTION/HANDLUNG: {{s.FinalEmotion}}
MUSIC IMPACT – KOMPOSITORISCHE DRAMATURGIE: {{s.MusicIntent}}
SPRACHE/VOICE-OVER: {{s.HasVoiceOver}}
BEWUSSTER BILD-TON-KONTRAST: {{s.IntentionalContrast}}

Liefere auf Deutsch exakt diese Abschnitte:
1. ENTSCHEIDUNG: Freigeben / mit Auflagen freigeben / überarbeiten / stoppen.
2. STRATEGISCHER FIT: Problem, Nutzen, Zielgruppe und CTA.
3. PLATTFORMWEICHE: YouTube, LinkedIn, Website/Landingpage, Instagram/TikTok jeweils 0–100; Hauptplattform und Veröffentlichungskette.
4. VISUELLE FILMANALYSE: Einstieg, Verständlichkeit, Dramaturgie, Tempo, Wiederholungen und sichtbare Schwachstellen. Verweise auf Positionen als Prozent der Filmlänge.
5. KONKRETE ÄNDERUNGSLISTE: Erstelle einen ausführbaren Umbauplan. Gliedere zwingend in PRIORITÄT 1, PRIORITÄT 2, PRIORITÄT 3 und PRIORITÄT 4. Nummeriere jede Maßnahme als "1. Kurzer Aufgabenname". Schreibe unmittelbar darunter jeweils fünf eigene Zeilen: "Position: ...", "Änderung: ...", "Zweck: ...", "Zielwert: ..." und "Abnahme: ...". Positionen müssen als Prozent der Filmlänge und – soweit aus der Laufzeit ableitbar – als Zeitfenster angegeben werden. Nenne konkret, welche Szene verschoben, gekürzt, entfernt, vergrößert, beschriftet oder neu ergänzt werden soll. Zielwerte müssen messbar sein, zum Beispiel Hook innerhalb der ersten 5 Sekunden, Nutzenversprechen bis 15 %, CTA in den letzten 10 %, maximale Dauer eines unkommentierten Dashboardbildes oder lesbare Mindestanzahl gleichzeitiger UI-Elemente. Die Abnahme beschreibt eindeutig, woran der Nutzer erkennt, dass die Aufgabe erledigt ist.
6. PROGNOSE: Stelle IST-Fassung und erwartete SOLL-Fassung nach Umsetzung der PRIORITÄT-1-Maßnahmen gegenüber. Nenne für Reichweite, Zuschauerbindung und Conversion-Chance jeweils eine begründete Bandbreite, Annahmen und Konfidenz. Keine Erfolgsgarantie.
7. TITEL: fünf professionelle Titelvarianten ohne Clickbait. Schreibe danach eine eigene Zeile "Empfohlener Haupttitel" ohne weiteren Text und in die unmittelbar folgende Zeile nur den empfohlenen Haupttitel selbst.
8. THUMBNAIL: drei konkrete Konzepte mit Motiv, kurzem Text, Komposition und Begründung. Falls ReachQ-Erstellung gewählt wurde, formuliere zusätzlich einen fertigen Bildgenerierungs-Prompt.
9. MESSPLAN: Prüfpunkte nach 48 Stunden, 7 Tagen und 28 Tagen.
10. MUSIC IMPACT: Beginne zwingend mit "Emotional-Fit-Score: X/100" und einer Konfidenz. Vergleiche kompositorische Absicht und erkannte Wirkung. Beurteile emotionale Verlaufskurve, musikalische Dynamik, Höhepunkte, Entlastungen, Sprache/Voice-over, mögliche Maskierung, Markenpassung und Handlungswirkung des Finales. Führe Bild und Ton auf gemeinsamer Zeitachse zusammen: Nenne passende Verstärkungen, unbeabsichtigte Widersprüche und bewusst wirksame Kontraste jeweils mit Prozentposition und Zeitcode. Gib konkrete musikalische oder schnittbezogene Korrekturen an. Bewerte nicht die künstlerische Qualität der Komposition, sondern die Wirkung der kreativen Entscheidungen auf Zielgruppe und strategisches Ziel.
""";

    /// <summary>
    /// Local gate 1 check. It lists empty required fields, computes a completion percentage, ranks
    /// five platforms by additive fit points, and shows the decision, reasons and open items.
    /// </summary>
    private void Evaluate(bool showDialog)
    {
        var state = Capture();
        var missing = new List<string>();
        if (Blank(state.ProjectName)) missing.Add("Projektname");
        if (Blank(state.VideoPath) || !File.Exists(state.VideoPath)) missing.Add("Videodatei");
        if (Blank(state.Title)) missing.Add("Titel");
        if (Blank(state.Description)) missing.Add("Kernbotschaft");
        if (!state.HasGoal) missing.Add("strategisches Ziel");
        if (!state.HasAudience) missing.Add("Zielgruppe");
        if (Blank(state.Problem)) missing.Add("Zielgruppenproblem");
        if (Blank(state.Benefit)) missing.Add("Nutzenversprechen");
        if (Blank(state.Action)) missing.Add("CTA");
        if (Blank(state.Market)) missing.Add("Sprache / Markt");
        if (Blank(state.OpeningEmotion)) missing.Add("Emotion im Einstieg");
        if (Blank(state.TurningPoint)) missing.Add("dramaturgischer Wendepunkt");
        if (Blank(state.ProductEmotion)) missing.Add("Produkt-/Markenemotion");
        if (Blank(state.FinalEmotion)) missing.Add("Emotion im Finale");
        if (Blank(state.MusicIntent)) missing.Add("kompositorische Dramaturgie");
        // With 15 required checks, filled starts at 16 minus the missing ones, and the four extras
        // add up to 4. All present plus all extras gives 20/20 = 100 %; all present without extras
        // gives 16/20 = 80 %. The clamp keeps the value between 0 and 100.
        var filled = 16 - missing.Count;
        if (state.RightsCleared) filled++;
        if (state.HasThumbnail || state.GenerateThumbnail) filled++;
        if (state.HasDescription) filled++;
        if (state.FinalCut) filled++;
        CompletionText.Text = Math.Clamp((int)Math.Round(filled / 20.0 * 100), 0, 100) + " %";
        // Example: B2B audience, lead goal and landing page give LinkedIn 5 + 4 = 9 and Website 5
        // + 4 = 9. OrderByDescending is stable, so the tie keeps array order, making LinkedIn the
        // main platform and Website the second.
        int youtube = 0, linkedin = 0, website = 0, instagram = 0, tiktok = 0;
        if (state.ActiveSearch) youtube += 4;
        if (state.GoalReach) { youtube += 2; instagram += 2; tiktok += 2; }
        if (state.GoalExplain) { youtube += 3; website += 3; linkedin += 2; }
        if (state.GoalTrust) { youtube += 2; linkedin += 3; website += 2; }
        if (state.GoalLeads) { linkedin += 4; website += 5; }
        if (state.GoalCustomers) { linkedin += 2; website += 3; }
        if (state.AudienceB2B || state.AudienceExperts) linkedin += 5;
        if (state.AudienceB2C) { youtube += 2; instagram += 3; tiktok += 3; }
        if (state.AudienceCustomers) website += 3;
        if (state.FeedDiscovery) { linkedin += 2; instagram += 3; tiktok += 3; }
        if (state.HasLandingPage) website += 4;
        if (state.NeedShortVersion) { linkedin += 1; instagram += 3; tiktok += 3; }
        var ranked = new (string Platform, int Score)[] { ("YouTube", youtube), ("LinkedIn", linkedin), ("Website/Landingpage", website), ("Instagram/Reels", instagram), ("TikTok", tiktok) }.OrderByDescending(x => x.Score).ToArray();
        var main = ranked[0];
        // With no other positive score, the result is the default tuple with Score 0, and the
        // second-platform text is left out.
        var second = ranked.FirstOrDefault(x => x.Platform != main.Platform && x.Score > 0);
        // Blockers add three items that do not count as missing, so the completion percentage and
        // the decision can differ.
        var blockers = new List<string>(missing);
        if (!state.RightsCleared) blockers.Add("Rechteklärung");
        if (!state.HasThumbnail && !state.GenerateThumbnail) blockers.Add("Thumbnail oder ReachQ-Thumbnail-Erstellung");
        if (!state.HasDescription) blockers.Add("Veröffentlichungsbeschreibung");
        // The material counts as ready only with no blockers, and even then only when the
        // final-cut box is ticked.
        DecisionText.Text = blockers.Count == 0
            ? (state.FinalCut ? "ANALYSEBEREIT – NOCH NICHT FREIGEGEBEN" : "NICHT ANALYSEBEREIT: SCHNITT FINALISIEREN")
            : "BRIEFING / MATERIAL UNVOLLSTÄNDIG";
        // A main score of 0 means no ticked box contributed any points.
        PlatformText.Text = main.Score == 0 ? "Noch keine belastbare Plattformempfehlung." : $"Hauptplattform: {main.Platform} ({main.Score} Fit-Punkte)" + (second.Score > 0 ? $" · Ergänzend: {second.Platform} ({second.Score})" : "");
        var reasons = new List<string>();
        if (state.AudienceB2B || state.AudienceExperts) reasons.Add("Fach- bzw. Entscheiderzielgruppe stärkt LinkedIn");
        if (state.ActiveSearch) reasons.Add("aktive Themensuche stärkt YouTube");
        if (state.GoalLeads) reasons.Add("Lead-Ziel verlangt einen klaren Conversion-Pfad");
        if (state.HasLandingPage) reasons.Add("Landingpage ermöglicht messbare Weiterleitung");
        if (state.FeedDiscovery) reasons.Add("Feed-Entdeckung verlangt kurze aufmerksamkeitsstarke Varianten");
        if (state.GenerateThumbnail) reasons.Add("ReachQ erstellt nach der Filmanalyse zielgruppen- und plattformgerechte Thumbnail-Varianten");
        ReasonText.Text = reasons.Count == 0 ? "Die Begründung entsteht aus Ziel, Zielgruppe, Suchverhalten und gewünschter Handlung." : "Begründung: " + string.Join(" · ", reasons) + ".";
        MissingText.Text = blockers.Count == 0
            ? "Tor 1 bestanden: Das Material kann analysiert werden. Eine Veröffentlichungsfreigabe liegt ausdrücklich noch nicht vor; sie entsteht erst durch Tor 2 nach der Hybridanalyse."
            : "Noch offen: " + string.Join(", ", blockers) + ".";
        if (showDialog) MessageBox.Show(HostWindow, "Die strategische Vorbewertung wurde aktualisiert. Die endgültige Prognose folgt nach der Video-, Titel- und Thumbnailanalyse.", "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Re-evaluates, then saves; the path in the message is built the same way as in
    /// PersistBriefing.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Evaluate(false);
        var state = Capture();
        PersistBriefing(state);
        var projectFile = Path.Combine(ProjectsFolder, SafeFileName(state.ProjectName) + ".reachq.json");
        MessageBox.Show(HostWindow, "Das Briefing wurde als eigenes Preflight-Projekt gespeichert:\n" + projectFile, "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Writes the same JSON to the last-state file and the per-project file, creating both folders
    /// first; the revision is included, the API key is not.
    /// </summary>
    private static void PersistBriefing(PreflightState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        Directory.CreateDirectory(ProjectsFolder);
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(StatePath, json);
        File.WriteAllText(Path.Combine(ProjectsFolder, SafeFileName(state.ProjectName) + ".reachq.json"), json);
    }

    /// <summary>
    /// Loading applies the briefing, including its stored report, and makes it the last-used state,
    /// but does not rewrite its project file.
    /// </summary>
    private void LoadBriefing_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(ProjectsFolder);
        var dialog = new OpenFileDialog
        {
            Title = "ReachQ-Preflight-Briefing laden",
            InitialDirectory = ProjectsFolder,
            Filter = "ReachQ-Preflight (*.reachq.json)|*.reachq.json|JSON-Dateien (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(HostWindow) != true) return;
        try
        {
            // A file that deserializes to null is reported as an invalid briefing; JSON errors
            // reach the same message box.
            var state = JsonSerializer.Deserialize<PreflightState>(File.ReadAllText(dialog.FileName)) ?? throw new InvalidOperationException("Die Datei enthält kein gültiges ReachQ-Briefing.");
            ApplyState(state);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            Evaluate(false);
            MessageBox.Show(HostWindow, "Briefing geladen: " + state.ProjectName, "ReachQ Preflight", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(HostWindow, ex.Message, "ReachQ – Briefing laden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Startup restore: with no file, only Evaluate runs. A file that deserializes to null returns
    /// before Evaluate. Read or parse errors are ignored and the defaults are evaluated.
    /// </summary>
    private void LoadState()
    {
        if (!File.Exists(StatePath)) { Evaluate(false); return; }
        try
        {
            var state = JsonSerializer.Deserialize<PreflightState>(File.ReadAllText(StatePath));
            if (state == null) return;
            ApplyState(state);
        }
        catch { }
        Evaluate(false);
    }

    /// <summary>
    /// Copies a briefing into the controls. The revision is set first and
    /// LoadStoredResultForProject runs last, so the result lookup sees the new project name and
    /// revision. Once the control is loaded, control changes may also trigger InputChanged.
    /// </summary>
    private void ApplyState(PreflightState s)
    {
        // A stored revision below 1 becomes 1.
        _revision = Math.Max(1, s.Revision);
        RevisionText.Text = _revision.ToString();
        ProjectNameBox.Text = s.ProjectName; TitleBox.Text = s.Title;
        VideoPathBox.Text = s.VideoPath; ThumbnailPathBox.Text = s.ThumbnailPath;
        if (File.Exists(s.VideoPath))
        {
            PreviewPlayer.Source = new Uri(s.VideoPath);
            PreviewPlayer.Pause();
        }
        DescriptionBox.Text = s.Description; SuccessBox.Text = s.SuccessMetric;
        ProblemBox.Text = s.Problem; BenefitBox.Text = s.Benefit; ActionBox.Text = s.Action; MarketBox.Text = s.Market;
        GoalReach.IsChecked = s.GoalReach; GoalTrust.IsChecked = s.GoalTrust; GoalExplain.IsChecked = s.GoalExplain; GoalLeads.IsChecked = s.GoalLeads; GoalCustomers.IsChecked = s.GoalCustomers;
        AudienceB2B.IsChecked = s.AudienceB2B; AudienceExperts.IsChecked = s.AudienceExperts; AudienceB2C.IsChecked = s.AudienceB2C; AudienceCustomers.IsChecked = s.AudienceCustomers;
        ActiveSearch.IsChecked = s.ActiveSearch; FeedDiscovery.IsChecked = s.FeedDiscovery; HasLandingPage.IsChecked = s.HasLandingPage; NeedShortVersion.IsChecked = s.NeedShortVersion; FinalCut.IsChecked = s.FinalCut;
        HasThumbnail.IsChecked = s.HasThumbnail; GenerateThumbnail.IsChecked = s.GenerateThumbnail; HasDescription.IsChecked = s.HasDescription; HasSubtitles.IsChecked = s.HasSubtitles; RightsCleared.IsChecked = s.RightsCleared;
        OpeningEmotionBox.Text = s.OpeningEmotion; TurningPointBox.Text = s.TurningPoint; ProductEmotionBox.Text = s.ProductEmotion; FinalEmotionBox.Text = s.FinalEmotion;
        MusicIntentBox.Text = s.MusicIntent; HasVoiceOver.IsChecked = s.HasVoiceOver; IntentionalContrast.IsChecked = s.IntentionalContrast;
        LoadStoredResultForProject();
    }
    /// <summary>
    /// A blank name becomes "Unbenanntes Projekt", and every invalid file-name character becomes
    /// '_': "Kunde/Film: A" gives "Kunde_Film_ A".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Unbenanntes Projekt" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
        return text;
    }
    /// <summary>
    /// Text fields are trimmed, but the video and thumbnail paths are taken exactly as typed.
    /// </summary>
    private PreflightState Capture() => new() { Revision = _revision, ProjectName = ProjectNameBox.Text.Trim(), Title = TitleBox.Text.Trim(), VideoPath = VideoPathBox.Text, ThumbnailPath = ThumbnailPathBox.Text, Description = DescriptionBox.Text.Trim(), SuccessMetric = SuccessBox.Text.Trim(), Problem = ProblemBox.Text.Trim(), Benefit = BenefitBox.Text.Trim(), Action = ActionBox.Text.Trim(), Market = MarketBox.Text.Trim(), GoalReach = On(GoalReach), GoalTrust = On(GoalTrust), GoalExplain = On(GoalExplain), GoalLeads = On(GoalLeads), GoalCustomers = On(GoalCustomers), AudienceB2B = On(AudienceB2B), AudienceExperts = On(AudienceExperts), AudienceB2C = On(AudienceB2C), AudienceCustomers = On(AudienceCustomers), ActiveSearch = On(ActiveSearch), FeedDiscovery = On(FeedDiscovery), HasLandingPage = On(HasLandingPage), NeedShortVersion = On(NeedShortVersion), FinalCut = On(FinalCut), HasThumbnail = On(HasThumbnail), GenerateThumbnail = On(GenerateThumbnail), HasDescription = On(HasDescription), HasSubtitles = On(HasSubtitles), RightsCleared = On(RightsCleared), OpeningEmotion = OpeningEmotionBox.Text.Trim(), TurningPoint = TurningPointBox.Text.Trim(), ProductEmotion = ProductEmotionBox.Text.Trim(), FinalEmotion = FinalEmotionBox.Text.Trim(), MusicIntent = MusicIntentBox.Text.Trim(), HasVoiceOver = On(HasVoiceOver), IntentionalContrast = On(IntentionalContrast) };
    /// <summary>
    /// An indeterminate (null) checkbox counts as unticked.
    /// </summary>
    private static bool On(CheckBox box) => box.IsChecked == true;
    private static bool Blank(string value) => string.IsNullOrWhiteSpace(value);
}
