/*
 * Finds a deed's historic execution date and filed date by cropping fixed regions of the page
 * image and reading them with two pretrained recognizers, checked against Tesseract OCR. Each
 * resolver gathers date votes from several crops, using each crop's top reading and its
 * alternatives. It keeps a date only if enough separate crops agree, then confirms its parts with
 * separate evidence: month, day and year for the execution date, and day plus month for the filed
 * date. Both resolvers create the shared recognizer fields on first use and reuse them on later
 * calls. Diagnostic readings are passed to DumpReadingsIfEnabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns true only when one date wins the band vote and is then confirmed by month text
    /// (outside low-memory mode), by both day crops and by the year crop. Any failed check leaves
    /// date at default and returns false.
    /// </summary>
    private bool TryResolveHistoricExecutionDateWithDateModel(
        TesseractOCR.Engine engine,
        SkiaSharp.SKBitmap source,
        IReadOnlyList<WordBox> words,
        string detailFolder,
        int pageNumber,
        out DateTime date)
    {
        // The trace scope is disposed when the method exits, so the timing covers every early
        // return as well.
        using var _ = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-execution-date-model-total");
        date = default;

        // Anchors on a word whose centre lies at 51–62% of page width and 4.3–6.0% of page height
        // and that passes Similar against "SIGNED" with argument 2. The topmost such word is used.
        // Without it, no crop is read.
        var signed = words
            .Where(w => (w.X + w.Width / 2.0) / source.Width is >= 0.51 and <= 0.62 && (w.Y + w.Height / 2.0) / source.Height is >= 0.043 and <= 0.060)
            .Where(w => Similar(w.Text, "SIGNED", 2))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (signed is null) return false;

        // Recognizers are created once and kept in fields for later pages. In low-memory mode the
        // second recognizer is neither created nor required, and the month check below is skipped.
        if (_historicDateRecognizer is null && !GalvatraHistoricV6Recognizer.TryCreateDate(out _historicDateRecognizer)) return false;
        if (_historicDateRecognizer is null) return false;
        if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is null && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)) return false;
        if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is null) return false;

        // Two overlapping crops of the date area give two separate views, and votes are counted by
        // band index.
        var bands = new[]
        {
            Rect.From(source, 0.310, 0.037, 0.433, 0.0455),
            Rect.From(source, 0.348, 0.0348, 0.388, 0.0420)
        };

        // Each date maps to the set of band indices that produced it, so repeated alternatives
        // within one band count only once. primarySupport records the same thing for each band's
        // top reading only.
        var votes = new Dictionary<DateTime, HashSet<int>>();
        var primarySupport = new Dictionary<DateTime, HashSet<int>>();
        var observations = new Dictionary<int, List<string>>();
        var readings = new List<Reading>();
        for (var bi = 0; bi < bands.Length; bi++)
        {
            // A band that throws is skipped and adds no votes, which usually makes the two-band
            // threshold below fail.
            try
            {
                var band = bands[bi];
                using var crop = Crop(source, band, 0);
                // In low-memory mode no alternatives are requested, so only the top reading can
                // vote.
                var result = _historicDateRecognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, GalvatraRuntimeTuning.LowMemoryMode ? 0 : 10);
                var candidates = new List<string> { result.Reading.Text };
                candidates.AddRange(result.Alternatives.Take(9).Select(a => a.Text));
                for (var ci = 0; ci < candidates.Count; ci++)
                {
                    var textValue = candidates[ci] ?? string.Empty;
                    readings.Add(new Reading(textValue, "historic-date-v2", bi + 1, "historic-execution-date-model"));
                    // Only the date part is kept as the vote key, so readings of the same day that
                    // differ in time of day still agree.
                    if (!TryFindAnyDate(textValue, out var parsed)) continue;
                    if (!votes.TryGetValue(parsed.Date, out var set)) { set = new HashSet<int>(); votes[parsed.Date] = set; }
                    set.Add(bi);
                    if (ci == 0)
                    {
                        if (!primarySupport.TryGetValue(parsed.Date, out var primarySet))
                        {
                            primarySet = new HashSet<int>();
                            primarySupport[parsed.Date] = primarySet;
                        }
                        primarySet.Add(bi);
                    }
                }

                // The second recognizer's top reading and up to seven alternatives are kept per
                // band as month evidence.
                if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is not null)
                {
                    var monthResult = _historicV6Recognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, 8);
                    var monthCandidates = new List<string> { monthResult.Reading.Text };
                    monthCandidates.AddRange(monthResult.Alternatives.Take(7).Select(a => a.Text));
                    observations[bi] = monthCandidates;
                    foreach (var monthReading in monthCandidates) readings.Add(new Reading(monthReading, "historic-v6", bi + 1, "historic-execution-date-model"));
                }
            }
            catch { }
        }

        // There are only two bands, so a date survives only if both bands' top readings parse to
        // it. For example, if band 1 reads 3/14/1921 as its top reading but band 2 has that date
        // only as an alternative, PrimaryViews is 1 and the date is dropped.
        var ranked = votes
            .Select(p => new { Date = p.Key, Views = p.Value.Count, PrimaryViews = primarySupport.TryGetValue(p.Key, out var ps) ? ps.Count : 0 })
            .Where(x => x.Views >= 2 && x.PrimaryViews >= 2)
            .OrderByDescending(x => x.Views)
            .ThenByDescending(x => x.PrimaryViews)
            .ThenBy(x => x.Date)
            .ToList();
        readings.Add(new Reading($"date-candidates={ranked.Count}", "diagnostic", 0, "historic-execution-date-model"));
        if (ranked.Count == 0) { DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings); return false; }
        // Two candidates with equal counts are rejected rather than picked by date order.
        if (ranked.Count > 1 && ranked[0].Views == ranked[1].Views && ranked[0].PrimaryViews == ranked[1].PrimaryViews) { readings.Add(new Reading("date-candidate-tie", "diagnostic", 0, "historic-execution-date-model")); DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings); return false; }
        var candidateDate = ranked[0].Date;
        if (!GalvatraRuntimeTuning.LowMemoryMode)
        {
            // Counts the bands where any month observation contains a word that TryNormalizeMonth
            // maps to the candidate's month. At least one band is needed.
            var monthSupport = observations.Count(pair => pair.Value.Any(text => HistoricTextSupportsMonth(text, candidateDate.Month)));
            readings.Add(new Reading($"candidate={candidateDate:M/d/yyyy};month-support={monthSupport}", "diagnostic", 0, "historic-execution-date-model"));
            if (monthSupport < 1) { DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings); return false; }
        }

        var eng = GetHistoricEngine(engine);
        // Two crops of the day area are each read as a single raw text line.
        var dayBands = new[]
        {
            Rect.From(source, 0.34835, 0.0359, 0.353, 0.033),
            Rect.From(source, 0.33365, 0.0359, 0.368, 0.033)
        };
        var daySupport = 0;
        for (var dayBandIndex = 0; dayBandIndex < dayBands.Length; dayBandIndex++)
        {
            try
            {
                using var rawDayCrop = Crop(source, dayBands[dayBandIndex], 195);
                // The crop is upscaled to 4000 px wide before OCR.
                using var dayCrop = ResizeExecutionEvidence(rawDayCrop, 4000);
                // Recognize takes a file path, so the crop is saved in the detail folder with the
                // band number (01 or 02) in the file name.
                var temp = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-historic-execution-day-model-{dayBandIndex + 1:00}.png");
                Save(dayCrop, temp); var text = Recognize(eng, temp, TesseractOCR.Enums.PageSegMode.RawLine);
                readings.Add(new Reading(text, "tess-historic-rawline", dayBandIndex + 1, "historic-execution-date-model")); if (HistoricExecutionTextSupportsDay(text, candidateDate.Day)) daySupport++;
            }
            catch { }
        }
        readings.Add(new Reading($"day-support={daySupport}", "diagnostic", 0, "historic-execution-date-model"));
        // Both day crops must show the candidate day. A crop that threw counts as no support.
        if (daySupport < 2) { DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings); return false; }

        var yearSupport = false;
        try
        {
            // A single crop of the year area, read as sparse text.
            var yearBand = Rect.From(source, 0.34835, 0.0325, 0.324, 0.0287);
            using var rawYearCrop = Crop(source, yearBand, 195);
            using var yearCrop = ResizeExecutionEvidence(rawYearCrop, 4000);
            var yearPath = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-historic-execution-year-model.png");
            Save(yearCrop, yearPath); var yearText = Recognize(eng, yearPath, TesseractOCR.Enums.PageSegMode.SparseText);
            // The digit lookarounds stop the year from matching inside a longer digit run. For
            // example, 1921 does not match in "19215".
            readings.Add(new Reading(yearText, "tess-historic-sparse", 1, "historic-execution-date-model")); yearSupport = Regex.IsMatch(yearText ?? string.Empty, $@"(?<!\d){candidateDate.Year}(?!\d)");
        }
        catch { }
        readings.Add(new Reading($"year-support={yearSupport}", "diagnostic", 0, "historic-execution-date-model"));
        if (!yearSupport) { DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings); return false; }
        // Readings are dumped on success as well, so a run that was accepted can be inspected too.
        DumpReadingsIfEnabled(detailFolder, "historic-execution-date-model", readings);
        date = candidateDate;
        return true;
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose. Width is at least 200 px, and height
    /// keeps the aspect ratio with a minimum of 80 px. For example, a 350×60 crop with a target of
    /// 4000 becomes 4000×686 (60·4000/350 ≈ 685.7). Math.Max(1, …) avoids dividing by zero on a
    /// zero-width source. The canvas is cleared to white before the source is drawn with Mitchell
    /// cubic resampling.
    /// </summary>
    private static SkiaSharp.SKBitmap ResizeExecutionEvidence(SkiaSharp.SKBitmap source, int targetWidth)
    {
        var width = Math.Max(200, targetWidth);
        var height = Math.Max(80, (int)Math.Round(source.Height * (width / (double)Math.Max(1, source.Width))));
        var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(SkiaSharp.SKColors.White);
        canvas.DrawBitmap(source, new SkiaSharp.SKRect(0, 0, source.Width, source.Height), new SkiaSharp.SKRect(0, 0, bitmap.Width, bitmap.Height), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
        return bitmap;
    }

    private static bool HistoricExecutionTextSupportsDay(string text, int candidateDay)
    {
        // Matches one or two digits that may be followed by a single letter and are not next to
        // other digits. So "14th" yields 14, but no part of "1921" matches.
        foreach (Match match in Regex.Matches(text ?? string.Empty, @"(?<!\d)(?<day>\d{1,2})(?:[A-Za-z])?(?!\d)"))
        {
            if (!int.TryParse(match.Groups["day"].Value, out var dayValue)) continue;
            if (dayValue == candidateDay) return true;
        }

        return false;
    }

    private static bool HistoricTextSupportsMonth(string text, int candidateMonth)
    {
        // Each run of 3–10 letters is tried as a month name through TryNormalizeMonth. Longer runs
        // are matched as pieces of up to 10 letters.
        foreach (Match match in Regex.Matches(text ?? string.Empty, @"[A-Za-z]{3,10}"))
        {
            if (TryNormalizeMonth(match.Value, out var monthValue) && monthValue == candidateMonth) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the footer filed-date line at three padding levels. The vote is looser than for the
    /// execution date, but it needs day-and-month support from the second recognizer outside
    /// low-memory mode. Like the execution resolver, it creates the shared recognizers on first
    /// use.
    /// </summary>
    private bool TryResolveHistoricFiledDateWithDateModel(
        SkiaSharp.SKBitmap source,
        IReadOnlyList<WordBox> words,
        string detailFolder,
        int pageNumber,
        out DateTime date)
    {
        using var _ = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-filed-date-model-total");
        date = default;

        // The band comes from BuildFooterFiledDateLineBand. If no band is found, nothing is
        // recognized.
        var dateBand = BuildFooterFiledDateLineBand(source, words);
        if (!dateBand.HasValue) return false;

        if (_historicDateRecognizer is null && !GalvatraHistoricV6Recognizer.TryCreateDate(out _historicDateRecognizer)) return false;
        if (_historicDateRecognizer is null) return false;
        if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is null && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)) return false;
        if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is null) return false;

        var votes = new Dictionary<DateTime, HashSet<int>>();
        var datePrimarySupport = new Dictionary<DateTime, HashSet<int>>();
        var observations = new Dictionary<int, List<string>>();
        var readings = new List<Reading>();
        // Each padding value is a separate variant numbered 1–3. Votes are keyed by that number,
        // so the three crops act as three voters.
        foreach (var pad in new[] { 0, 160, 195 })
        {
            var variant = pad switch { 0 => 1, 160 => 2, _ => 3 };
            try
            {
                using var crop = Crop(source, dateBand.Value, pad);
                var result = _historicDateRecognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, GalvatraRuntimeTuning.LowMemoryMode ? 0 : 10);
                var candidates = new List<string> { result.Reading.Text };
                candidates.AddRange(result.Alternatives.Take(9).Select(a => a.Text));
                for (var ci = 0; ci < candidates.Count; ci++)
                {
                    var textValue = candidates[ci] ?? string.Empty;
                    readings.Add(new Reading(textValue, "historic-date-v1", variant, "historic-footer-filed-date-model"));
                    if (!TryFindAnyDate(textValue, out var parsed)) continue;
                    if (!votes.TryGetValue(parsed.Date, out var set)) { set = new HashSet<int>(); votes[parsed.Date] = set; }
                    set.Add(variant);
                    if (ci == 0)
                    {
                        if (!datePrimarySupport.TryGetValue(parsed.Date, out var primarySet))
                        {
                            primarySet = new HashSet<int>();
                            datePrimarySupport[parsed.Date] = primarySet;
                        }
                        primarySet.Add(variant);
                    }
                }

                if (!GalvatraRuntimeTuning.LowMemoryMode && _historicV6Recognizer is not null)
                {
                    var monthResult = _historicV6Recognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, 8);
                    var monthCandidates = new List<string> { monthResult.Reading.Text };
                    monthCandidates.AddRange(monthResult.Alternatives.Take(7).Select(a => a.Text));
                    observations[variant] = monthCandidates;
                    foreach (var monthReading in monthCandidates) readings.Add(new Reading(monthReading, "historic-v6", variant, "historic-footer-filed-date-model"));
                }
            }
            catch { }
        }

        // Readings are dumped before ranking, so the dump holds no outcome diagnostics.
        DumpReadingsIfEnabled(detailFolder, "historic-footer-filed-date-model", readings);
        var ranked = votes
            .Select(pair =>
            {
                var primaryViews = datePrimarySupport.TryGetValue(pair.Key, out var primarySet) ? primarySet.Count : 0;
                return new { Date = pair.Key, Variants = pair.Value.Count, PrimaryVariants = primaryViews };
            })
            .Where(x => GalvatraRuntimeTuning.LowMemoryMode ? x.Variants >= 2 && x.PrimaryVariants >= 2 : x.Variants >= 2 && x.PrimaryVariants >= 1)
            .OrderByDescending(x => x.Variants)
            .ThenByDescending(x => x.PrimaryVariants)
            .ThenBy(x => x.Date)
            .ToList();
        if (ranked.Count == 0) return false;
        // A tie can happen here. For example, date A is the top reading in variant 1 and date B in
        // variant 2, and each appears as an alternative in the other two variants, giving both
        // 3/1. Such a tie is rejected.
        if (ranked.Count > 1 && ranked[0].Variants == ranked[1].Variants && ranked[0].PrimaryVariants == ranked[1].PrimaryVariants) return false;
        var candidate = ranked[0].Date;
        if (!GalvatraRuntimeTuning.LowMemoryMode)
        {
            // At least two of the up to three variants must show both the day and the month.
            var monthSupport = observations.Count(pair => pair.Value.Any(text => HistoricTextSupportsDayMonth(text, candidate)));
            if (monthSupport < 2) return false;
        }
        date = candidate;
        return true;
    }

    /// <summary>
    /// True when the text has a standalone number equal to the candidate day and a letter run
    /// naming the candidate month. The month run counts if TryNormalizeMonth maps it to that month,
    /// or if it has at least 3 letters, is within 2 characters of the length of Months[month − 1],
    /// and has a Distance of at most 2 from it, compared in upper case.
    /// </summary>
    private static bool HistoricTextSupportsDayMonth(string text, DateTime candidate)
    {
        // Runs of whitespace are collapsed to single spaces before the number and word scans.
        var normalized = Regex.Replace(text ?? string.Empty, "\\s+", " ");
        var hasDay = Regex.Matches(normalized, @"(?<!\d)\d{1,2}(?!\d)").Cast<Match>().Any(m => int.TryParse(m.Value, out var day) && day == candidate.Day);
        if (!hasDay) return false;
        return Regex.Matches(normalized, @"[A-Za-z]{3,10}").Cast<Match>().Any(m =>
        {
            var clean = Regex.Replace(m.Value, "[^A-Za-z]", string.Empty);
            if (TryNormalizeMonth(clean, out var month) && month == candidate.Month) return true;
            var expected = Months[candidate.Month - 1];
            return clean.Length >= 3 && Math.Abs(clean.Length - expected.Length) <= 2 && Distance(clean.ToUpperInvariant(), expected.ToUpperInvariant()) <= 2;
        });
    }
}
