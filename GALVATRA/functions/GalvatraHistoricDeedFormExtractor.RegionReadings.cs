/*
 * Collects several OCR readings of one rectangular region of a scanned page and picks a party name
 * that the readings agree on. ReadRegionCandidates crops the region with shift values 0, 160 and
 * 195 and saves each crop as a PNG, because Tesseract reads from the file. It gathers RapidOcr and
 * Tesseract readings, adding layout-seeded rows, row slices, upscaled and thresholded passes and
 * localized detection according to the tag, longText and LowMemoryMode. Each Reading carries text,
 * an engine label, a variant number and an occurrence tag, which SelectSupportedParty uses to rank
 * agreement. Recognition errors are swallowed so one failing pass does not stop the others.
 */
using RapidOcrNet;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractPix = TesseractOCR.Pix;

namespace GallaLor.functions;
internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// With longText false the region is read as short lines; with longText true only sparse and
    /// auto page modes are used. layoutWords is optional, and without it the layout-seeded pass is
    /// skipped.
    /// </summary>
    private IReadOnlyList<Reading> ReadRegionCandidates(TesseractOCR.Engine engine, SKBitmap source,
        string detailFolder, int pageNumber, string tag, Rect rect, bool longText,
        IReadOnlyList<WordBox>? layoutWords = null)
    {
        // Disposed when the method returns, so the measured span includes the low-memory fallback
        // and the diagnostic dump.
        using var performance = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-region-" + tag);
        var readings = new List<Reading>();
        var variant = 0;
        if (!GalvatraRuntimeTuning.LowMemoryMode && !longText && layoutWords != null)
            AddLayoutSeededReadings(source, rect, layoutWords, readings, tag);
        foreach (var shift in new[] { 0, 160, 195 })
        {
            // The pre-increment numbers the three crops 1, 2 and 3, so page 7 with tag
            // historic-grantor writes page-007-galvatra-historic-grantor-01.png.
            var path = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{tag}-{++variant:00}.png");
            using var crop = Crop(source, rect, shift);
            Save(crop, path);
            if (!longText)
            {
                if (!GalvatraRuntimeTuning.LowMemoryMode)
                {
                    try
                    {
                        var rapid = GetRecognizer().GetTextLine(crop, CancellationToken.None);
                        var rapidText = CleanRapidReading(rapid.ToString());
                        // A line with no character scores averages to 0, which always fails the
                        // 0.25 floor below.
                        var rapidConfidence = rapid.CharScores is { Length: > 0 } ? rapid.CharScores.Average() : 0;
                        if (rapidText.Length >= 2 && rapidConfidence >= 0.25)
                            readings.Add(new Reading(rapidText, "rapid", variant, tag));
                    }
                    catch
                    {
                    }
                }

                // The same saved crop is read twice, as one line and as sparse text, and each
                // result counts as a separate tess reading.
                var singleLine = Recognize(engine, path, PageSegMode.SingleLine);
                if (singleLine.Length >= 2) readings.Add(new Reading(singleLine, "tess", variant, tag));
                var row = Recognize(engine, path, PageSegMode.SparseText);
                if (row.Length >= 2) readings.Add(new Reading(row, "tess", variant, tag));
                if (!GalvatraRuntimeTuning.LowMemoryMode)
                {
                    // Row slices are taken only for the first two shifts, not for 195.
                    if (shift is 0 or 160)
                        AddRowSliceReadings(crop, readings, variant, tag);
                }
                if (!GalvatraRuntimeTuning.LowMemoryMode && shift == 0 && IsHistoricPartyOccurrence(tag))
                    AddEnhancedTesseractReadings(engine, crop, detailFolder,
                        pageNumber, tag, readings);
                // Runs only at shift 0 and only for the two main party tags, after the rapid,
                // tess, slice, enhanced and any layout readings for that shift are already in the
                // list, and only when they lack strong support.
                if (!GalvatraRuntimeTuning.LowMemoryMode && shift == 0 && (tag == "historic-grantor" || tag == "historic-grantee")
                    && !HasStrongRegionPartySupport(readings, tag == "historic-grantee", tag))
                    AddLocalizedDetectionReadings(crop, readings, variant, tag);
            }
            else
            {
                var paragraph = Recognize(engine, path, PageSegMode.SparseText);
                if (paragraph.Length >= 2) readings.Add(new Reading(paragraph, "tess", variant, tag));
                // The footer county tag gets the auto-mode pass on all three shifts; other
                // long-text tags get it only on the first.
                if ((shift == 0 || tag == "historic-footer-county"))
                {
                    var auto = Recognize(engine, path, PageSegMode.Auto);
                    if (auto.Length >= 2) readings.Add(new Reading(auto, "tess-auto", variant,
                        tag == "historic-footer-county" ? $"{tag}-variant-{variant}" : tag));
                    if (IsHistoricDateOccurrence(tag) || tag == "historic-footer-county")
                        AddEnhancedTesseractReadings(engine, crop, detailFolder,
                            pageNumber, tag, readings);
                }
            }
        }

        // In low-memory mode the enhanced pass is skipped inside the loop, so a single one runs
        // here on an unshifted crop when a party tag still lacks support. Grantee mode is chosen
        // by substring here, so historic-grantee-repeat also counts as grantee.
        if (GalvatraRuntimeTuning.LowMemoryMode && !longText && IsHistoricPartyOccurrence(tag)
            && !HasStrongRegionPartySupport(readings, tag.Contains("grantee", StringComparison.OrdinalIgnoreCase), tag))
        {
            using var enhancedSource = Crop(source, rect, 0);
            AddEnhancedTesseractReadings(engine, enhancedSource, detailFolder, pageNumber, tag, readings);
        }

        DumpReadingsIfEnabled(detailFolder, tag, readings);
        return readings;
    }

    private static void DumpReadingsIfEnabled(string detailFolder, string tag, IReadOnlyList<Reading> readings)
    {
        // The dump is written only when the variable is exactly "1".
        if (!string.Equals(Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_DIAGNOSTICS"), "1", StringComparison.Ordinal))
            return;
        try
        {
            // One tab-separated line per reading: occurrence, engine, variant, then text with
            // carriage returns turned into spaces and line feeds into " | ".
            File.WriteAllLines(Path.Combine(detailFolder, "galvatra-" + tag + "-readings.txt"),
                readings.Select(r => $"{r.Occurrence}\t{r.Engine}\t{r.Variant}\t{r.Text.Replace("\r", " ").Replace("\n", " | ")}"));
        }
        catch
        {
        }
    }

    private void AddEnhancedTesseractReadings(TesseractOCR.Engine engine, SKBitmap crop,
        string detailFolder, int pageNumber, string occurrence, List<Reading> readings)
    {
        var ocr = GetHistoricEngine(engine);
        // Threshold 0 means no binarization. Grantor and grantee always get 0, 130 and 190; other
        // tags get 0 and 130, or only 0 in low-memory mode.
        var variants = GalvatraRuntimeTuning.LowMemoryMode
            ? (occurrence == "historic-grantor" || occurrence == "historic-grantee" ? new[] { 0, 130, 190 } : new[] { 0 })
            : (occurrence == "historic-grantor" || occurrence == "historic-grantee" ? new[] { 0, 130, 190 } : new[] { 0, 130 });
        var scale = 2.0;
        if (GalvatraRuntimeTuning.LowMemoryMode)
        {
            // In low-memory mode the 2x scale is capped so the result stays within 2200 by 1600,
            // with a floor of 0.25. For a 1500x400 crop, 2200/1500 gives 1.467 and 1600/400 gives
            // 4, so the scale is 1.467 and the output is 2200x587.
            scale = Math.Min(scale, 2200.0 / Math.Max(1, crop.Width));
            scale = Math.Min(scale, 1600.0 / Math.Max(1, crop.Height));
            scale = Math.Max(0.25, scale);
        }
        // The enlarged image is never smaller than 80x40.
        var width = Math.Max(80, (int)Math.Round(crop.Width * scale));
        var height = Math.Max(40, (int)Math.Round(crop.Height * scale));
        foreach (var threshold in variants)
        {
            // A fresh resample is made for each threshold, so each binarization starts from an
            // unthresholded image.
            using var enlarged = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(enlarged))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(crop, new SKRect(0, 0, crop.Width, crop.Height),
                    new SKRect(0, 0, enlarged.Width, enlarged.Height),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
            if (threshold > 0) ApplyBinaryThreshold(enlarged, threshold);

            // The threshold is zero-padded in the file name, giving enhanced-000, -130 and -190.
            var path = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{occurrence}-enhanced-{threshold:000}.png");
            Save(enlarged, path);
            var text = Recognize(ocr, path, PageSegMode.SparseText);
            if (text.Length >= 2)
                readings.Add(new Reading(text, "tess-historic-2x", 2000 + threshold, occurrence));
        }
    }

    private static bool IsHistoricPartyOccurrence(string tag) => tag is "historic-grantor" or "historic-grantee"
        or "historic-signature" or "historic-ack-party" or "historic-grantee-repeat";

    private static bool IsHistoricDateOccurrence(string tag) => tag is "historic-witness" or "historic-execution-signed"
        or "historic-footer" or "historic-footer-filed";


    private TesseractOCR.Engine GetHistoricEngine(TesseractOCR.Engine fallback)
    {
        // The historic engine is built once and reused. If the model file is missing or
        // construction throws, the field stays null and later calls try again.
        if (_historicEngine != null) return _historicEngine;
        var historicData = GalvatraModelStore.ResolveHistoricTessdataDirectory();
        var historicModel = Path.Combine(historicData, "eng.traineddata");
        if (!File.Exists(historicModel)) return fallback;
        try
        {
            _historicEngine = new TesseractOCR.Engine(
                historicData, Language.English, EngineMode.Default);
            return _historicEngine;
        }
        catch
        {
            return fallback;
        }
    }

    private void AddLayoutSeededReadings(SKBitmap source, Rect field, IReadOnlyList<WordBox> layoutWords,
        List<Reading> readings, string occurrence)
    {
        // Keeps words that overlap the field on both axes and are at least 3x4, sorted by vertical
        // center and then left to right.
        var words = layoutWords
            .Where(w => w.X < field.X + field.Width && w.X + w.Width > field.X)
            .Where(w => w.Y < field.Y + field.Height && w.Y + w.Height > field.Y)
            .Where(w => w.Width >= 3 && w.Height >= 4)
            .OrderBy(w => w.Y + w.Height / 2)
            .ThenBy(w => w.X)
            .ToList();
        if (words.Count == 0) return;
        // Median word height: sorted heights 10, 12, 20 and 30 give index 4/2 = 2, so 20; the
        // tolerance is then max(10, round(17.0)) = 17.
        var lineHeight = words.Select(w => w.Height).OrderBy(h => h).ElementAt(words.Count / 2);
        var tolerance = Math.Max(10, (int)Math.Round(lineHeight * 0.85));
        var rows = new List<List<WordBox>>();
        foreach (var word in words)
        {
            var center = word.Y + word.Height / 2;
            // Each word joins the existing row whose average center is nearest and within the
            // tolerance, or starts a new row. Row averages shift as words are added, so the
            // grouping depends on word order.
            var row = rows.Where(r => Math.Abs(center - (int)Math.Round(r.Average(x => x.Y + x.Height / 2.0))) <= tolerance)
                .OrderBy(r => Math.Abs(center - (int)Math.Round(r.Average(x => x.Y + x.Height / 2.0))))
                .FirstOrDefault();
            if (row == null)
            {
                row = new List<WordBox>();
                rows.Add(row);
            }
            row.Add(word);
        }

        var index = 0;
        // At most the ten topmost rows are read; the Count filter keeps every row because rows are
        // never empty.
        foreach (var line in rows.Where(r => r.Count >= 1).OrderBy(r => r.Min(w => w.Y)).Take(10))
        {
            // The row box grows by 22 px each side and by max(10, lineHeight/2) above and below,
            // clipped to the field; with lineHeight 20 that is 10 px.
            var rx = Math.Max(field.X, line.Min(w => w.X) - 22);
            var ry = Math.Max(field.Y, line.Min(w => w.Y) - Math.Max(10, lineHeight / 2));
            var rr = Math.Min(field.X + field.Width, line.Max(w => w.X + w.Width) + 22);
            var rb = Math.Min(field.Y + field.Height, line.Max(w => w.Y + w.Height) + Math.Max(10, lineHeight / 2));
            // Rows whose clipped box is narrower than 80 or shorter than 12 are skipped.
            if (rr - rx < 80 || rb - ry < 12) continue;
            foreach (var pad in new[] { 0, 175 })
            {
                using var padded = Crop(source, new Rect(rx, ry, rr - rx, rb - ry), pad);
                try
                {
                    var rapid = GetRecognizer().GetTextLine(padded, CancellationToken.None);
                    var text = CleanRapidReading(rapid.ToString());
                    var confidence = rapid.CharScores is { Length: > 0 } ? rapid.CharScores.Average() : 0;
                    if (text.Length >= 2 && confidence >= 0.30 && !IsImplausibleHistoricOcr(text))
                        readings.Add(new Reading(text, "rapid-layout", 1000 + index * 10 + pad, occurrence));
                }
                catch
                {
                }
            }
            index++;
        }
    }

    private void AddRowSliceReadings(SKBitmap crop, List<Reading> readings, int variant, string occurrence)
    {
        // Crops under 120x70 are not sliced.
        if (crop.Height < 70 || crop.Width < 120) return;
        // Slices are 42% of the crop height, at least 55 and at most the full height. A 200 px
        // crop gives 84 px slices at tops 0, 58 and 116, which overlap.
        var sliceHeight = Math.Clamp((int)Math.Round(crop.Height * 0.42), 55, crop.Height);
        var maxTop = Math.Max(0, crop.Height - sliceHeight);
        var tops = new[] { 0, (int)Math.Round(maxTop * 0.5), maxTop };
        for (var i = 0; i < tops.Length; i++)
        {
            using var slice = new SKBitmap(crop.Width, sliceHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(slice))
            {
                canvas.Clear(SKColors.White);
                // The source and target rectangles are the same size, so the band is copied
                // without scaling.
                canvas.DrawBitmap(crop, new SKRect(0, tops[i], crop.Width, tops[i] + sliceHeight),
                    new SKRect(0, 0, crop.Width, sliceHeight));
            }

            try
            {
                var rapid = GetRecognizer().GetTextLine(slice, CancellationToken.None);
                var text = CleanRapidReading(rapid.ToString());
                var confidence = rapid.CharScores is { Length: > 0 } ? rapid.CharScores.Average() : 0;
                if (text.Length >= 2 && confidence >= 0.30 && !IsImplausibleHistoricOcr(text))
                    readings.Add(new Reading(text, "rapid-row", variant * 10 + i + 1, occurrence));
            }
            catch
            {
            }
        }
    }

    private static string Recognize(TesseractOCR.Engine engine, string path, PageSegMode mode)
    {
        try
        {
            using var image = TesseractPix.Image.LoadFromFile(path);
            using var page = engine.Process(image, mode);
            // Runs of tabs and spaces collapse to one space while line breaks are kept. Any
            // failure yields an empty string, which the callers' length checks of two or more
            // reject.
            return System.Text.RegularExpressions.Regex.Replace(page.Text ?? string.Empty, @"[\t ]+", " ").Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SelectSupportedParty(IReadOnlyList<Reading> readings, bool granteeMode, string requiredOccurrence)
    {
        var candidates = new List<Reading>();
        foreach (var reading in readings)
        {
            // Each line is tried on its own, and so is the whole text with all whitespace
            // collapsed into one line.
            var segments = reading.Text.Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Append(System.Text.RegularExpressions.Regex.Replace(reading.Text, @"\s+", " "));
            foreach (var segment in segments)
            {
                // A space is inserted at each lowercase-to-uppercase join, so "JohnSmith" becomes
                // "John Smith".
                var expanded = System.Text.RegularExpressions.Regex.Replace(segment, @"(?<=[a-z])(?=[A-Z])", " ");
                var value = NormalizeHistoricParty(expanded, granteeMode);
                if (LooksSupportedParty(value))
                    candidates.Add(new Reading(value, reading.Engine, reading.Variant, reading.Occurrence));
            }
        }

        // Distinct uses Reading's equality and removes repeated candidates before support is
        // counted.
        candidates = candidates.Distinct().ToList();
        if (candidates.Count == 0) return string.Empty;
        var ranked = candidates
            .Select(seed =>
            {
                var matches = candidates.Where(other => PartySimilarity(seed.Text, other.Text) >= 0.58).ToList();
                var engines = matches.Select(x => x.Engine).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                var variants = matches.Select(x => x.Variant).Distinct().Count();
                var occurrences = matches.Select(x => x.Occurrence).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                var hasPrimary = matches.Any(x => x.Occurrence.Equals(requiredOccurrence, StringComparison.OrdinalIgnoreCase));
                var similarity = matches.Sum(x => PartySimilarity(seed.Text, x.Text));
                return new
                {
                    Seed = seed,
                    Support = matches.Count,
                    Engines = engines,
                    Variants = variants,
                    Occurrences = occurrences,
                    HasPrimary = hasPrimary,
                    Similarity = similarity
                };
            })
            .Where(x => x.HasPrimary && x.Support >= 2 && (x.Occurrences >= 2 || x.Engines >= 2 || x.Variants >= 3))
            .OrderByDescending(x => x.Occurrences)
            .ThenByDescending(x => x.Support)
            .ThenByDescending(x => x.Engines)
            .ThenByDescending(x => x.Similarity)
            .ThenByDescending(x => NameShapeScore(x.Seed.Text))
            .ToList();
        if (ranked.Count == 0) return string.Empty;
        var best = ranked[0];
        // If the top two tie on occurrences, support and engines but their texts are under 0.45
        // similar, the result is treated as ambiguous and nothing is returned.
        if (ranked.Count > 1 && best.Occurrences == ranked[1].Occurrences && best.Support == ranked[1].Support
            && best.Engines == ranked[1].Engines
            && PartySimilarity(best.Seed.Text, ranked[1].Seed.Text) < 0.45) return string.Empty;
        return best.Seed.Text;
    }
}
