using System.Text;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

/// <summary>
/// Normalises Tesseract/RapidOCR text and splits PdfOcrProcessor's combined text into its sections:
/// "===== PAGE n =====" (main page OCR), "===== PAGE n HEADER OCR =====" and "===== PAGE n DETAIL OCR =====".
/// </summary>
public static class PdfOcrTextCleaner
{
    /// <summary>
    /// The kind group is empty for a plain "===== PAGE n =====" line, so main sections get the same
    /// key (string.Empty) that ExtractMainOcrText asks for. For example, "===== PAGE 3 header ocr
    /// =====" gives "header", which is upper-cased later.
    /// </summary>
    private static readonly Regex SectionMarker = new(
        @"^=====\s*PAGE\s+\d+(?:\s+(?<kind>HEADER|DETAIL)\s+OCR)?\s*=====$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Plain quotes, dashes and spaces, no control characters, no lines of bare OCR noise and at most one
    /// blank line in a row; section marker and "GALVATRA ..." evidence lines are kept as they are.
    /// </summary>
    public static string CleanRawOcr(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var lines = new List<string>();
        foreach (var raw in SplitLines(text))
        {
            // Markers and evidence lines skip CleanLine, so their exact text survives for
            // SectionMarker to match again in ExtractSections.
            var line = raw.Trim();
            if (!IsMarkerLine(line))
            {
                line = CleanLine(line);
            }

            // A blank line is dropped at the start or right after another blank. For example, "a",
            // "", "", "b" becomes "a", "", "b".
            if (line.Length == 0 && (lines.Count == 0 || lines[^1].Length == 0))
            {
                continue;
            }

            lines.Add(line);
        }

        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The main page OCR with its "===== PAGE n =====" lines; text before any marker counts as main text.</summary>
    public static string ExtractMainOcrText(string? combinedText) => ExtractSections(combinedText, string.Empty, keepMarkers: true);

    /// <summary>The bodies of the "===== PAGE n HEADER OCR =====" sections.</summary>
    public static string ExtractHeaderOcrText(string? combinedText) => ExtractSections(combinedText, "HEADER", keepMarkers: false);

    /// <summary>The bodies of the "===== PAGE n DETAIL OCR =====" sections.</summary>
    public static string ExtractDetailOcrText(string? combinedText) => ExtractSections(combinedText, "DETAIL", keepMarkers: false);

    private static string ExtractSections(string? combinedText, string kind, bool keepMarkers)
    {
        var lines = new List<string>();
        var current = string.Empty;
        // The input is cleaned before matching so marker lines are trimmed. Because current starts
        // empty, text before the first marker is treated as main text.
        foreach (var line in SplitLines(CleanRawOcr(combinedText)))
        {
            var marker = SectionMarker.Match(line);
            if (marker.Success)
            {
                current = marker.Groups["kind"].Value.ToUpperInvariant();
            }

            // The marker line itself belongs to the section it opens, and it is kept only when
            // keepMarkers is set.
            if (current == kind && (keepMarkers || !marker.Success))
            {
                lines.Add(line);
            }
        }

        // Cleaning again collapses the blank lines that meet where other sections were left out.
        return CleanRawOcr(string.Join(Environment.NewLine, lines));
    }

    private static bool IsMarkerLine(string line) =>
        SectionMarker.IsMatch(line) || line.StartsWith("GALVATRA ", StringComparison.OrdinalIgnoreCase);

    private static string CleanLine(string line)
    {
        var builder = new StringBuilder(line.Length);
        foreach (var ch in line)
        {
            switch (ch)
            {
                case '\u2018' or '\u2019' or '\u201A' or '\u201B' or '\u2032' or '\u00B4':
                    builder.Append('\'');
                    break;
                case '\u201C' or '\u201D' or '\u201E' or '\u2033':
                    builder.Append('"');
                    break;
                case '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2015' or '\u2212':
                    builder.Append('-');
                    break;
                case '\uFB00': builder.Append("ff"); break;
                case '\uFB01': builder.Append("fi"); break;
                case '\uFB02': builder.Append("fl"); break;
                case '\uFB03': builder.Append("ffi"); break;
                case '\uFB04': builder.Append("ffl"); break;
                case '\u2026': builder.Append("..."); break;
                // These characters produce no output.
                case '\uFFFD' or '\uFEFF' or '\u200B':
                    break;
                default:
                    // Any other whitespace becomes one space, and remaining control characters are
                    // dropped.
                    if (char.IsWhiteSpace(ch))
                    {
                        builder.Append(' ');
                    }
                    else if (!char.IsControl(ch))
                    {
                        builder.Append(ch);
                    }

                    break;
            }
        }

        // The whitespace mapping can leave runs of spaces. For example, a tab next to a space
        // gives two spaces, which become one here.
        var cleaned = Regex.Replace(builder.ToString(), @" {2,}", " ").Trim();

        // Rules, underscores and speckle read as punctuation carry nothing.
        return cleaned.Any(char.IsLetterOrDigit) ? cleaned : string.Empty;
    }

    /// <summary>
    /// Handles "\r\n", a lone "\r" and "\n" the same way.
    /// </summary>
    private static string[] SplitLines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}
