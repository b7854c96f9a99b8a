/*
 * Exports a preflight report as a PDF into the test profile folder and reads the file back,
 * counting the checkbox cells in the raw page content streams to prove that every action of the
 * change list made it into the plan.
 */
using System.Text;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.IO;
using ReachQ.Services;

namespace ReachQ.Tests;

public class PreflightPdfExporterTests
{
    /// <summary>
    /// Section 5 holds four actions under two priorities. "6. Endcard setzen" is a task numbered 6
    /// and must not be taken for section "6. PROGNOSE".
    /// </summary>
    private const string Report = """
        1. ENTSCHEIDUNG
        ÜBERARBEITEN
        2. STRATEGISCHER FIT
        Problem: Händler verlieren Zeit bei der Inventur.
        3. PLATTFORMWEICHE
        Hauptplattform: YouTube
        4. VISUELLE FILMANALYSE
        Einstieg: Das Produkt erscheint erst bei 20 %.
        5. KONKRETE ÄNDERUNGSLISTE
        PRIORITÄT 1 – zwingend
        1. Hook kürzen
        Position: 0–10 %
        Änderung: Vorspann entfernen.
        2. CTA ergänzen
        Position: 90–100 %
        PRIORITÄT 2 – dringend
        1. Untertitel ergänzen
        6. Endcard setzen
        6. PROGNOSE
        Reichweite: 800–1.500 Aufrufe.
        """;

    [Fact]
    public void Export_WritesEveryActionOfThePlanThenTheFullAnalysisOnAnotherPage()
    {
        var path = Path.Combine(TestProfile.DataFolder, "Korrekturplan.pdf");

        // The checked set names an action as priority, a middle dot and then the title, so only
        // "Hook kürzen" should come out ticked.
        PreflightPdfExporter.Export(path, "Rollout", 2, "ÜBERARBEITEN", "Hauptplattform: YouTube", "Inventur in 5 Minuten", Report,
            new HashSet<string> { "PRIORITÄT 1 · Hook kürzen" }, isDemo: true);

        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.True(document.PageCount >= 2);
        // Each action of the plan gets a checkbox cell, "[X]" or "[ ]"; a task numbered 6 is no
        // section heading.
        var text = string.Concat(document.Pages.Cast<PdfPage>().SelectMany(page => page.Contents.Elements)
            .Select(item => Encoding.Latin1.GetString(((PdfDictionary)((PdfReference)item).Value).Stream.UnfilteredValue)));
        // Splitting on the marker gives one more piece than there are matches: four checkbox
        // cells, one for each action of Hook, CTA, subtitles and end card.
        Assert.Equal(4, text.Split(" Td ([").Length - 1);
    }
}
