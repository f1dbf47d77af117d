/*
 * Reads the grantor names of a deed's first instrument. It first tries the focused resolver, and
 * only if that fails does it read printed names from the signing area with the shared V6
 * recognizer. The area runs from a WITNESS-like word down to a FILED-like word in the OCR word
 * boxes. Anchor keywords in that area are merged into bands, and each band's words are grouped
 * into rows. Runs of adjacent words become scored crop rectangles, and the best crops are
 * recognized and turned into evidence. Names seen on two separate rows, or on one row with
 * TextSupport, are joined with " and ".
 */
using System.Linq.Expressions;
using System.Drawing.Imaging;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Layout;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    private bool TryResolveFirstInstrumentV6Grantors(SKBitmap source, IReadOnlyList<WordBox> words, string firstInstrumentText, out string grantors)
    {
        if (TryResolveFirstInstrumentFocusedGrantors(source, words, firstInstrumentText, out grantors))
        {
            return true;
        }

        grantors = string.Empty;
        // The recognizer is created at most once and kept in the _historicV6Recognizer field, so
        // later calls reuse it; if creation fails, the method gives up.
        if (_historicV6Recognizer == null && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)) return false;
        if (_historicV6Recognizer == null) return false;
        // filedY is the highest FILED-like word below the top quarter of the page, or 92% of the
        // height if there is none (a 3000 px page gives 2760).
        int filedY = words.Where(w => w.Y > source.Height * 0.25 && Similar(w.Text, "FILED", 1)).Select(w => w.Y).DefaultIfEmpty((int)(source.Height * 0.92)).Min();
        // witnessY defaults to 45% of the height when no WITNESS-like word lies above filedY.
        int witnessY = words.Where(w => w.Y < filedY && Similar(w.Text, "WITNESS", 2)).Select(w => w.Y).DefaultIfEmpty((int)(source.Height * 0.45)).Min();
        List<int> anchors = words
            .Where(w => w.Y >= witnessY - 50 && w.Y < filedY)
            .Where(w => Similar(w.Text, "WITNESS", 2) || Similar(w.Text, "PERSONALLY", 2) || Similar(w.Text, "SUBSCRIBED", 2) || Similar(w.Text, "WIFE", 1) || Similar(w.Text, "WHOSE", 1) || Similar(w.Text, "BEFORE", 1))
            .Select(w => w.Y)
            .OrderBy(y => y)
            .ToList();

        List<int> clusteredAnchors = new();
        foreach (int y in anchors)
        {
            // An anchor is kept only if it is more than 45 px from every anchor already kept.
            // Sorted anchors at 100, 130 and 160 keep 100 and 160.
            if (clusteredAnchors.All(existing => Math.Abs(existing - y) > 45)) clusteredAnchors.Add(y);
        }
        if (clusteredAnchors.Count == 0) return false;

        List<PrintedV6CropCandidate> crops = new();
        foreach (int anchorY in clusteredAnchors)
        {
            // The band spans from 70 px above the anchor to 90 px below it. Boxes under 3 px wide
            // or 8 px tall are dropped.
            List<WordBox> band = words
                .Where(w => w.Y < filedY && w.Y + w.Height >= anchorY - 70 && w.Y <= anchorY + 90)
                .Where(w => w.Width >= 3 && w.Height >= 8)
                .ToList();
            if (band.Count == 0) continue;

            int medianHeight = band.Select(w => w.Height).OrderBy(h => h).ElementAt(band.Count / 2);
            // The tolerance is the upper median height times 0.85, but at least 12. A median of 20
            // gives 17.
            int tolerance = Math.Max(12, (int)Math.Round(medianHeight * 0.85));
            List<List<WordBox>> rows = new();
            foreach (WordBox word in band.OrderBy(w => w.Y + w.Height / 2).ThenBy(w => w.X))
            {
                int center = word.Y + word.Height / 2;
                // Each word joins the row whose average centre is nearest and within the
                // tolerance; if no row qualifies, it starts a new row.
                List<WordBox> row = rows
                    .Where(r => Math.Abs(center - (int)Math.Round(r.Average(x => x.Y + x.Height / 2.0))) <= tolerance)
                    .OrderBy(r => Math.Abs(center - (int)Math.Round(r.Average(x => x.Y + x.Height / 2.0))))
                    .FirstOrDefault();
                if (row == null)
                {
                    row = new List<WordBox>();
                    rows.Add(row);
                }
                row.Add(word);
            }

            foreach (List<WordBox> row in rows.OrderBy(r => r.Min(x => x.Y)).Take(7))
            {
                List<WordBox> ordered = row.OrderBy(w => w.X).ToList();
                for (int start = 0; start < ordered.Count; start++)
                {
                    // Every run of 2 to 4 neighbouring words becomes a candidate. It is padded by
                    // 45 px on each side and 30 px above and below, then clamped to the image.
                    for (int count = 2; count <= 4 && start + count <= ordered.Count; count++)
                    {
                        List<WordBox> line = ordered.Skip(start).Take(count).ToList();
                        int x = Math.Max(0, line.Min(w => w.X) - 45);
                        int y = Math.Max(0, line.Min(w => w.Y) - 30);
                        int right = Math.Min(source.Width, line.Max(w => w.X + w.Width) + 45);
                        int bottom = Math.Min(source.Height, line.Max(w => w.Y + w.Height) + 30);
                        int width = right - x;
                        int height = bottom - y;
                        if (width < 70 || width > 620 || height < 28 || height > 190) continue;
                        string raw = string.Join(" ", line.Select(w => w.Text));
                        int score = PrintedIdentityClusterScore(raw, count);
                        if (score <= 0) continue;
                        crops.Add(new PrintedV6CropCandidate(x, y, width, height, score, raw));
                    }
                }
            }
        }

        // Identical rectangles keep only their best score. Each 70 px vertical bucket keeps up to
        // four, preferring the narrower crop on a tie. The overall list is then capped at 6 crops
        // in low-memory mode, otherwise 20.
        crops = crops
            .GroupBy(c => (c.X, c.Y, c.Width, c.Height))
            .Select(g => g.OrderByDescending(c => c.Score).First())
            .GroupBy(c => c.Y / 70)
            .SelectMany(g => g.OrderByDescending(c => c.Score).ThenBy(c => c.Width).Take(4))
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Y)
            .Take(GalvatraRuntimeTuning.LowMemoryMode ? 6 : 20)
            .ToList();

        List<PrintedV6IdentityEvidence> evidence = new();
        foreach (PrintedV6CropCandidate crop in crops)
        {
            try
            {
                HistoricV6Reading recognized = _historicV6Recognizer.Recognize(source, crop.X, crop.Y, crop.Width, crop.Height);
                AddPrintedV6IdentityEvidence(evidence, recognized.Text, crop.Y, recognized.Confidence, firstInstrumentText);
            }
            catch
            {
                // One damaged handwriting/signature crop should not prevent safer printed rows from resolving.
            }
        }

        List<ResolvedPrintedIdentity> resolved = evidence
            .GroupBy(e => e.Canonical, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Y positions of one name that lie within 42 px of each other count as one
                // physical row, so 500, 520 and 600 give two rows.
                List<int> ys = g.Select(e => e.Y).OrderBy(y => y).Aggregate(new List<int>(), (rowsFound, y) =>
                {
                    if (rowsFound.All(v => Math.Abs(v - y) > 42)) rowsFound.Add(y);
                    return rowsFound;
                });
                return new ResolvedPrintedIdentity(g.Key, ys.Count, g.Count(e => e.TextSupport), g.Max(e => e.Score));
            })
            .Where(r => r.PhysicalRows >= 2 || (r.PhysicalRows >= 1 && r.TextSupport > 0))
            .OrderByDescending(r => r.PhysicalRows)
            .ThenByDescending(r => r.TextSupport)
            .ThenByDescending(r => r.Score)
            .Take(2)
            .ToList();

        if (resolved.Count == 0) return false;
        grantors = string.Join(" and ", resolved.Select(r => r.Canonical));
        // A joined result under five characters returns false, yet it is still left in grantors.
        return grantors.Length >= 5;
    }
}
