/*
 * Builds an A4 German-language correction plan as a PDF from a plain-text analysis report, using
 * MigraDocCore for layout and PdfSharpCore to render and save it. Export configures the styles,
 * header and footer, and an optional demo banner, then adds a three-cell summary table. It cuts
 * numbered sections out of the report with ExtractSection and lays each out with AddSection and
 * AddReportText. Section 5 goes through AddActionPlan instead, which turns its numbered actions
 * into checkbox tables. Checkbox state comes from a set of keys built from the priority label and
 * the action text. After a page break, the whole report is repeated in smaller type.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;

namespace ReachQ.Services;

public static class PreflightPdfExporter
{
    /// <summary>
    /// The palette shared by every method. Orange marks accents and P2 actions, Red marks demo
    /// output, rejected decisions and P1, and Green marks approved decisions and low priorities.
    /// </summary>
    private static readonly Color Orange = new Color(242, 140, 40);
    private static readonly Color Ink = new Color(26, 34, 43);
    private static readonly Color Muted = new Color(91, 104, 119);
    private static readonly Color Pale = new Color(241, 244, 247);
    private static readonly Color Red = new Color(181, 55, 55);
    private static readonly Color Green = new Color(42, 126, 78);

    /// <summary>
    /// Writes the finished PDF to path. Decision only picks the summary colour. Completed holds
    /// action keys in the form "PRIORITÄT n · action text" and decides which boxes print as [X].
    /// </summary>
    public static void Export(
        string path,
        string project,
        int revision,
        string decision,
        string platform,
        string title,
        string report,
        IReadOnlySet<string> completed,
        bool isDemo)
    {
        var document = new Document();
        document.Info.Title = "ReachQ Korrekturplan – " + project;
        document.Info.Subject = "Strategischer Video-Preflight und ausführbarer Korrekturplan";
        document.Info.Author = "ReachQ";
        // Registers the ReachQHeading style that AddSection, AddActionPlan and the full-analysis
        // heading refer to by name, so it has to be added to this document.
        ConfigureStyles(document);
        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.65);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.65);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.65);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.65);
        // The primary header and footer of the single section repeat on every rendered page.
        AddHeaderAndFooter(section, project, revision, isDemo);

        if (isDemo)
        {
            var banner = section.AddParagraph("REACHQ DEMO · TESTAUSGABE");
            banner.Format.Alignment = ParagraphAlignment.Center;
            banner.Format.Font.Size = 12;
            banner.Format.Font.Bold = true;
            banner.Format.Font.Color = Red;
            banner.Format.Shading.Color = new Color(255, 235, 235);
            banner.Format.SpaceAfter = Unit.FromPoint(10);
        }

        var brandLine = section.AddParagraph();
        brandLine.Format.SpaceAfter = Unit.FromPoint(2);
        var brand = brandLine.AddFormattedText("ReachQ ", TextFormat.Bold);
        brand.Font.Size = 21;
        brand.Font.Color = Ink;
        var accent = brandLine.AddFormattedText("PREFLIGHT", TextFormat.Bold);
        accent.Font.Size = 21;
        accent.Font.Color = Orange;

        var subtitle = section.AddParagraph("KORREKTURPLAN FÜR MAXIMALE VIDEO-PERFORMANCE");
        subtitle.Format.Font.Size = 9;
        subtitle.Format.Font.Color = Muted;
        subtitle.Format.SpaceAfter = Unit.FromPoint(16);

        AddSummary(section, decision, platform, title);
        AddSection(section, "1 · MANAGEMENT-URTEIL", ExtractSection(report, 1));
        AddSection(section, "2 · STRATEGISCHER FIT", ExtractSection(report, 2));
        AddSection(section, "3 · PLATTFORMWEICHE", ExtractSection(report, 3));
        AddSection(section, "4 · VIDEO-UMBAU", ExtractSection(report, 4));
        // Report section 10 is placed between sections 4 and 5 rather than in numeric order.
        AddSection(section, "MUSIC IMPACT · AUDIOVISUELLER ABGLEICH", ExtractSection(report, 10));
        AddActionPlan(section, ExtractSection(report, 5), completed);
        AddSection(section, "6 · ERWARTETE WIRKUNG", ExtractSection(report, 6));
        // Report sections 7 and 8 share one heading and are separated by a blank line. Blank lines
        // are dropped later, so they render as consecutive paragraphs.
        AddSection(section, "7 · TITEL UND THUMBNAIL", ExtractSection(report, 7) + "\n\n" + ExtractSection(report, 8));
        // The printed numbering is shifted here: report section 9 appears as heading 8.
        AddSection(section, "8 · MESSPLAN", ExtractSection(report, 9));

        section.AddPageBreak();
        var fullHeading = section.AddParagraph("VOLLANALYSE");
        fullHeading.Style = "ReachQHeading";
        var note = section.AddParagraph("Ungekürzte KI-Ausgabe als Nachschlagewerk");
        note.Format.Font.Color = Muted;
        note.Format.SpaceAfter = Unit.FromPoint(10);
        // Renders the untrimmed report, so every line appears again at 8.5 pt, including the parts
        // shown above.
        AddReportText(section, report, compact: true);

        // Layout only happens during RenderDocument, so every style and paragraph must already be
        // in the document before this point.
        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    private static void ConfigureStyles(Document document)
    {
        // Normal is the base that ReachQHeading and every plain paragraph inherit, so font and
        // spacing changes here affect the whole PDF.
        var normal = document.Styles["Normal"];
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 10;
        normal.Font.Color = Ink;
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = 1.15;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);

        var heading = document.Styles.AddStyle("ReachQHeading", "Normal");
        heading.Font.Name = "Segoe UI";
        heading.Font.Size = 15;
        heading.Font.Bold = true;
        heading.Font.Color = Orange;
        heading.ParagraphFormat.SpaceBefore = Unit.FromPoint(18);
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(8);
        // KeepWithNext stops a heading from being left alone at the bottom of a page, apart from
        // its content.
        heading.ParagraphFormat.KeepWithNext = true;
    }

    private static void AddHeaderAndFooter(Section section, string project, int revision, bool isDemo)
    {
        // For example, project "Alpha", revision 3 and demo mode give "REACHQ  |  Alpha  |
        // VERSION 3  |  DEMO".
        var header = section.Headers.Primary.AddParagraph(
            $"REACHQ  |  {project}  |  VERSION {revision}" + (isDemo ? "  |  DEMO" : ""));
        header.Format.Font.Name = "Segoe UI";
        header.Format.Font.Size = 8;
        header.Format.Font.Color = Muted;
        header.Format.Borders.Bottom.Width = Unit.FromPoint(0.5);
        header.Format.Borders.Bottom.Color = Orange;
        header.Format.SpaceAfter = Unit.FromPoint(4);

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Name = "Segoe UI";
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Muted;
        footer.AddText(isDemo ? "ReachQ DEMO · Testausgabe  ·  Seite " : "ReachQ Korrekturplan  ·  Seite ");
        // The page field is filled in during rendering with each page's own number.
        footer.AddPageField();
    }

    private static void AddSummary(Section section, string decision, string platform, string title)
    {
        var table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.6);
        table.Borders.Color = new Color(205, 211, 218);
        // Three columns of 5.7 cm make 17.1 cm, which fits the 17.7 cm text width left by A4's 21
        // cm minus two margins of 1.65 cm.
        table.AddColumn(Unit.FromCentimeter(5.7));
        table.AddColumn(Unit.FromCentimeter(5.7));
        table.AddColumn(Unit.FromCentimeter(5.7));
        var row = table.AddRow();
        AddSummaryCell(row.Cells[0], "ENTSCHEIDUNG", decision, DecisionColor(decision));
        AddSummaryCell(row.Cells[1], "HAUPTPLATTFORM", platform, Orange);
        AddSummaryCell(row.Cells[2], "EMPFOHLENER TITEL", title, Ink);
        table.Rows.LeftIndent = Unit.Zero;
        // This empty paragraph only adds spacing between the table and the next heading.
        section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(2);
    }

    /// <summary>
    /// Stacks a small muted label above a bold value. Only the value takes the given colour.
    /// </summary>
    private static void AddSummaryCell(Cell cell, string label, string value, Color color)
    {
        cell.Shading.Color = Pale;
        cell.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Top;
        cell.Format.LeftIndent = Unit.FromPoint(6);
        cell.Format.RightIndent = Unit.FromPoint(6);
        var eyebrow = cell.AddParagraph(label);
        eyebrow.Format.Font.Size = 8;
        eyebrow.Format.Font.Bold = true;
        eyebrow.Format.Font.Color = Muted;
        eyebrow.Format.SpaceBefore = Unit.FromPoint(7);
        var content = cell.AddParagraph(value);
        content.Format.Font.Size = 11;
        content.Format.Font.Bold = true;
        content.Format.Font.Color = color;
        content.Format.SpaceAfter = Unit.FromPoint(7);
    }

    private static void AddSection(Section section, string heading, string content)
    {
        var title = section.AddParagraph(heading);
        title.Style = "ReachQHeading";
        AddReportText(section, content, compact: false);
    }

    private static void AddReportText(Section section, string content, bool compact)
    {
        // Removing carriage returns lets CRLF and LF text split the same way. Blank lines are
        // skipped, so spacing comes only from SpaceAfter.
        foreach (var rawLine in content.Replace("\r", "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var paragraph = section.AddParagraph();
            paragraph.Format.Font.Size = compact ? 8.5 : 10;
            paragraph.Format.SpaceAfter = Unit.FromPoint(compact ? 3 : 5);
            // Subheading detection only restyles the paragraph. The line text itself is kept
            // unchanged.
            if (LooksLikeSubheading(line))
            {
                paragraph.Format.Font.Bold = true;
                paragraph.Format.Font.Color = Ink;
                paragraph.Format.SpaceBefore = Unit.FromPoint(6);
                paragraph.Format.KeepWithNext = true;
            }

            // This is a hanging indent: the dash sits at 0.15 cm and wrapped lines align at 0.45
            // cm.
            if (line.StartsWith("-"))
            {
                paragraph.Format.LeftIndent = Unit.FromCentimeter(0.45);
                paragraph.Format.FirstLineIndent = Unit.FromCentimeter(-0.3);
            }
            paragraph.AddText(line);
        }
    }

    private static void AddActionPlan(Section section, string content, IReadOnlySet<string> completed)
    {
        var heading = section.AddParagraph("5 · AKTIONSPLAN");
        heading.Style = "ReachQHeading";
        var intro = section.AddParagraph("Auf dem zweiten Bildschirm öffnen und Maßnahme für Maßnahme abarbeiten.");
        intro.Format.Font.Color = Muted;
        intro.Format.SpaceAfter = Unit.FromPoint(9);

        // TrimEntries lets the StartsWith and IndexOf checks below ignore indentation.
        var lines = content.Replace("\r", "").Split('\n', StringSplitOptions.TrimEntries);
        // Actions that appear before any priority line are treated as priority 1.
        var priority = "PRIORITÄT 1";
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (line.StartsWith("PRIORITÄT ", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "Priorität 2 – Dringend" is cut at the en dash, trimmed and
                // upper-cased to "PRIORITÄT 2", which is the form PriorityCaption, PriorityColor
                // and the completion key expect.
                priority = line.Split('–', '-', ':')[0].Trim().ToUpperInvariant();
                var groupHeading = section.AddParagraph(PriorityCaption(priority));
                groupHeading.Format.Font.Bold = true;
                groupHeading.Format.Font.Size = 12;
                groupHeading.Format.Font.Color = PriorityColor(priority);
                groupHeading.Format.SpaceBefore = Unit.FromPoint(12);
                groupHeading.Format.SpaceAfter = Unit.FromPoint(6);
                groupHeading.Format.KeepWithNext = true;
                continue;
            }
            var number = line.IndexOf(". ", StringComparison.Ordinal);
            // An action line starts with one or two digits followed by ". ", such as "12. Hook
            // kürzen", where the dot sits at index 2. Other lines are skipped here unless the
            // inner loop has already taken them as details.
            if (number is < 1 or > 2 || !int.TryParse(line[..number], out _))
            {
                continue;
            }

            var action = line[(number + 2)..].Trim();
            var details = new List<string>();
            // Collects the following lines as details until the next priority or numbered line.
            // Index moves to the last line taken, so the outer loop resumes after them. Blank
            // lines are passed over but not kept.
            for (var next = index + 1; next < lines.Length; next++)
            {
                if (lines[next].StartsWith("PRIORITÄT ", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                var nextNumber = lines[next].IndexOf(". ", StringComparison.Ordinal);
                if (nextNumber is >= 1 and <= 2 && int.TryParse(lines[next][..nextNumber], out _))
                {
                    break;
                }
                if (!string.IsNullOrWhiteSpace(lines[next]))
                {
                    details.Add(lines[next]);
                }
                index = next;
            }

            // For example, "PRIORITÄT 1 · Hook kürzen". It must equal the caller's entry exactly,
            // including the action text, for the box to print as checked.
            var key = priority + " · " + action;
            // Each action gets its own two-column table of 1 cm plus 16.1 cm, which is the same
            // 17.1 cm width as the summary.
            var table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.6);
            table.Borders.Color = new Color(210, 216, 223);
            table.AddColumn(Unit.FromCentimeter(1));
            table.AddColumn(Unit.FromCentimeter(16.1));
            var row = table.AddRow();
            row.TopPadding = Unit.FromPoint(7);
            row.BottomPadding = Unit.FromPoint(7);
            row.Cells[0].Shading.Color = Pale;
            row.Cells[0].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Top;
            var checkbox = row.Cells[0].AddParagraph(completed.Contains(key) ? "[X]" : "[ ]");
            checkbox.Format.Font.Bold = true;
            checkbox.Format.Font.Size = 12;
            checkbox.Format.Alignment = ParagraphAlignment.Center;
            var actionTitle = row.Cells[1].AddParagraph(action);
            actionTitle.Format.Font.Bold = true;
            actionTitle.Format.Font.Size = 10.5;
            actionTitle.Format.Font.Color = Ink;
            foreach (var detail in details)
            {
                var detailParagraph = row.Cells[1].AddParagraph(detail);
                detailParagraph.Format.Font.Size = 9;
                // Detail lines starting with "Änderung:" stand out in bold Ink. Every other detail
                // line is muted.
                detailParagraph.Format.Font.Color = detail.StartsWith("Änderung:", StringComparison.OrdinalIgnoreCase) ? Ink : Muted;
                if (detail.StartsWith("Änderung:", StringComparison.OrdinalIgnoreCase))
                {
                    detailParagraph.Format.Font.Bold = true;
                }
            }
            // This empty paragraph keeps consecutive action tables from touching.
            section.AddParagraph().Format.SpaceAfter = Unit.FromPoint(2);
        }
    }

    private static string ExtractSection(string report, int number)
    {
        // Lines are trimmed so that indented section headings are still recognised.
        var lines = report.Replace("\r", "").Split('\n').Select(line => line.Trim()).ToArray();
        // The first section heading with the number counts as the section start; a missing
        // section yields a fixed placeholder text instead of an empty string.
        var start = Array.FindIndex(lines, line => IsSectionHeading(line, out var value) && value == number);
        if (start < 0)
        {
            return "Dieser Bereich wurde im importierten Bericht nicht separat erkannt.";
        }
        // The end is the first later section heading with a higher number, so numbered actions
        // (for example "6. Hook kürzen" in section 5) and decimal figures do not cut it short.
        var end = Array.FindIndex(lines, start + 1, line => IsSectionHeading(line, out var other) && other > number);
        if (end < 0) end = lines.Length;
        // The heading line itself is left out. For example, section 4 runs up to the "5. …"
        // heading that follows it.
        return string.Join(Environment.NewLine, lines[(start + 1)..end]).Trim();
    }

    /// <summary>
    /// A section heading is a one- or two-digit number, ". " and upper-case text up to the first
    /// colon or spaced dash, as the prompt writes them ("6. PROGNOSE: ..."); "6. Hook kürzen" and
    /// "12.5 % Bindung" are none.
    /// </summary>
    internal static bool IsSectionHeading(string line, out int number)
    {
        number = 0;
        var dot = line.IndexOf(". ", StringComparison.Ordinal);
        if (dot is < 1 or > 2 || !int.TryParse(line[..dot], out number)) return false;
        // Only the text before the first colon or spaced dash is tested, so mixed-case text after
        // "PROGNOSE:" does not disqualify the heading.
        var heading = line[(dot + 2)..].Split([":", " – ", " - "], StringSplitOptions.None)[0];
        // At least one letter is required, and digits, spaces and punctuation are allowed among
        // the upper-case letters.
        return heading.Any(char.IsLetter) && heading.All(character => !char.IsLetter(character) || char.IsUpper(character));
    }

    /// <summary>
    /// A line counts as a subheading when it is under 70 characters, does not end with a full stop,
    /// and is either all upper-case or starts with a known label. For example, "CTA: Jetzt
    /// abonnieren" qualifies through its prefix.
    /// </summary>
    private static bool LooksLikeSubheading(string line) =>
        line.Length < 70 && !line.EndsWith('.') && (line.All(character => !char.IsLetter(character) || char.IsUpper(character)) ||
        new[] { "Problem", "Nutzen", "Zielgruppe", "CTA", "Hauptplattform", "Freigabestatus" }.Any(value => line.StartsWith(value, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// "FREIGEGEBEN" gives Green, while "NICHT FREIGEGEBEN" or any text without "FREIGEB" gives
    /// Red.
    /// </summary>
    private static Color DecisionColor(string decision) =>
        decision.Contains("FREIGEB", StringComparison.OrdinalIgnoreCase) && !decision.Contains("NICHT", StringComparison.OrdinalIgnoreCase) ? Green : Red;

    /// <summary>
    /// An unrecognised label such as "PRIORITÄT 5" is printed unchanged.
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
    /// Priority 4 and any unrecognised label are shown in Green.
    /// </summary>
    private static Color PriorityColor(string priority) => priority switch
    {
        "PRIORITÄT 1" => Red,
        "PRIORITÄT 2" => Orange,
        "PRIORITÄT 3" => new Color(164, 112, 38),
        _ => Green
    };
}
