/*
 * Rereads chosen regions of a scanned deed page with the field-held historic recognizer and
 * returns the new readings as extra rows, without changing the input rows. Only input rows from
 * variants 2600 and 3000 are used as anchors. They are picked by vertical bands, given as
 * fractions of the page height, and by near-matches to deed words. Six passes then run in order: a
 * general anchor pass, land-measure windows, wife windows, day-and-month windows, party-name
 * windows, and initialed-name windows. Each pass appends to one list. Main readings carry the
 * source variant plus 10000, and alternatives carry plus 20000 plus their rank.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns an empty list when no recognizer can be had; otherwise the list holds every reading
    /// that passed its confidence gate, in pass order.
    /// </summary>
    private System.Collections.Generic.List<ManuscriptRow> ReadHistoricV6Candidates(SKBitmap source, System.Collections.Generic.IReadOnlyList<ManuscriptRow> rows)
    {
        var candidates = new List<ManuscriptRow>();
        // The recognizer is created on first use and stored in the field through the out argument,
        // so later calls reuse it; if creation fails this call yields nothing.
        if (_historicV6Recognizer is null && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer))
            return candidates;
        // Covers a TryCreate that reports success but leaves the field null.
        if (_historicV6Recognizer is null)
            return candidates;

        // Y positions of rows that mention a date, meaning an "A.D." form or a month name within
        // one edit. The date-window selections below test rows against these positions.
        var dateYs = rows
            .Where(r => r.Variant is 2600 or 3000)
            .Where(r => Regex.IsMatch(r.Text, @"(?i)\bA\.?\s*D\.?\b") || Months.Any(m => RowContainsNearToken(r.Text, m, 1)))
            .Select(r => r.Y)
            .ToArray();

        // Shared pool for every pass: rows of the two source variants, at least three characters
        // long, minus scanner-watermark text.
        var raw = rows
            .Where(r => r.Variant is 2600 or 3000)
            .Where(r => r.Text.Length >= 3 && !Regex.IsMatch(r.Text, @"(?i)CamScanner"))
            .ToList();

        // Seven selections are joined in this order: the top 18% band (6 rows), land words (8),
        // short identity text at 68–93% (8), rows from 70 px above to 260 px below a date row or
        // near WITNESS (8), party words (8), long lines at 70–93% (8), and a broad keyword
        // catch-all (6). Token tolerance is 2 for words of six letters or more, such as EXAMINED,
        // and 1 for shorter ones, such as WIFE.
        var manuscriptAnchorMatches =
            raw.Where(r => r.Y < source.Height * 0.18)
                .OrderByDescending(r => r.Variant)
                .ThenByDescending(r => r.Score)
                .Take(6)
            .Concat(raw.Where(r => new[] { "ACRE", "ROOD", "POLE", "FIFTY" }.Any(a => RowContainsNearToken(r.Text, a, a.Length >= 6 ? 2 : 1)))
                .OrderByDescending(r => r.Variant)
                .ThenByDescending(r => r.Score)
                .Take(8))
            .Concat(raw.Where(r => r.Y >= source.Height * 0.68 && r.Y <= source.Height * 0.93)
                .Where(r => LooksLikeShortIdentityReading(r.Text))
                .OrderByDescending(r => r.Variant)
                .ThenByDescending(r => r.Score)
                .Take(8))
            .Concat(raw.Where(r => dateYs.Any(y => r.Y >= y - 70 && r.Y <= y + 260) || RowContainsNearToken(r.Text, "WITNESS", 2))
                .OrderByDescending(r => r.Variant)
                .ThenBy(r => r.Y)
                .Take(8))
            .Concat(raw.Where(r => new[] { "WIFE", "COUNTY", "EXAMINED", "SAID" }.Any(a => RowContainsNearToken(r.Text, a, a.Length >= 6 ? 2 : 1)))
                .OrderByDescending(r => r.Variant)
                .ThenByDescending(r => r.Score)
                .Take(8))
            .Concat(raw.Where(r => r.Y >= source.Height * 0.7 && r.Y <= source.Height * 0.93 && r.Text.Length >= 8)
                .OrderByDescending(r => r.Score)
                .ThenByDescending(r => r.Variant)
                .Take(8))
            .Concat(raw.Where(r =>
                    (r.Y < source.Height * 0.14 && r.Text.Length >= 8) ||
                    dateYs.Any(y => r.Y >= y - 60 && r.Y <= y + 260) ||
                    new[] { "DEED", "ACRE", "ROOD", "POLE", "FIFTY", "WIFE", "COUNTY", "HEIRS", "ASSIGNS", "EXAMINED", "MARCH", "WITNESS" }
                        .Any(a => RowContainsNearToken(r.Text, a, a.Length >= 6 ? 2 : 1)) ||
                    Regex.IsMatch(r.Text, @"(?i)\bA\.?\s*D\.?\b"))
                .OrderByDescending(r => r.Score)
                .ThenByDescending(r => r.Variant)
                .Take(6));

        // The same row can come from several selections, so rows are deduplicated by variant and
        // box, keeping the first. The cap of 32 (out of up to 52) favours the selections joined
        // earliest.
        foreach (var row in manuscriptAnchorMatches.GroupBy(r => new { r.Variant, r.X, r.Y, r.Width, r.Height }).Select(g => g.First()).Take(32))
        {
            // A recognizer failure on one region skips only that region; the empty catch below
            // lets the loop go on.
            try
            {
                // Narrow lower-page regions that read like a short identity are the only ones in
                // this pass for which ranked alternatives are requested.
                var areaSample = (row.Width <= source.Width * 0.42 &&
                                  row.Y >= source.Height * 0.55 &&
                                  row.Y <= source.Height * 0.9 &&
                                  LooksLikeShortIdentityReading(row.Text));
                // Other regions wrap a plain Recognize result with an empty alternative list, so
                // the code below handles both cases the same way.
                var aggregate = areaSample
                    ? _historicV6Recognizer.RecognizeWithAlternatives(source, row.X, row.Y, row.Width, row.Height, maxAlternatives: 6)
                    : new HistoricV6Result(_historicV6Recognizer.Recognize(source, row.X, row.Y, row.Width, row.Height), Array.Empty<HistoricV6Alternative>());
                var reading = aggregate.Reading;
                if (reading.Confidence < 0.42 || string.IsNullOrWhiteSpace(reading.Text) || Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                    continue;
                // The stored box is the anchor's own box. The variant is offset so these rows can
                // be told apart from the source rows, for example 2600 becomes 12600.
                candidates.Add(new ManuscriptRow(reading.Text, row.X, row.Y, row.Width, row.Height, row.Variant + 10000, reading.Confidence));
                // Alternatives are kept only when the main reading also still looks like a short
                // identity.
                if (areaSample && LooksLikeShortIdentityReading(reading.Text))
                {
                    var alternativeRank = 0;
                    foreach (var alternative in aggregate.Alternatives)
                    {
                        // The rank counts skipped alternatives too, so variant numbers can have
                        // gaps: the third alternative of a 2600 row is 22603 even if the second
                        // was dropped.
                        alternativeRank++;
                        if (string.IsNullOrWhiteSpace(alternative.Text) ||
                            string.Equals(alternative.Text, reading.Text, StringComparison.OrdinalIgnoreCase) ||
                            !LooksLikeShortIdentityReading(alternative.Text) ||
                            Regex.IsMatch(alternative.Text, @"(?i)CamScanner"))
                        {
                            continue;
                        }

                        // Alternatives are ranked below the main reading at 72% of its confidence;
                        // a 0.60 reading gives 0.432.
                        candidates.Add(new ManuscriptRow(
                            alternative.Text,
                            row.X,
                            row.Y,
                            row.Width,
                            row.Height,
                            row.Variant + 20000 + alternativeRank,
                            Math.Max(0.2, reading.Confidence * 0.72)));
                    }
                }
            }
            catch
            {
            }
        }

        // Y positions of ACRE or FIFTY rows, used to keep only ROOD and POLE rows that lie near a
        // land description.
        var landAnchorYs = raw.Where(r => RowContainsNearToken(r.Text, "ACRE", 2) || RowContainsNearToken(r.Text, "FIFTY", 2))
            .Select(r => r.Y)
            .ToArray();
        // If no land row exists, every ROOD or POLE row qualifies. Integer division by 45 groups
        // rows into bands, so Y 90 to 134 share band 2. Each band keeps one row, preferring a
        // close ROOD match, then score, and at most 4 bands are read.
        foreach (var anchor in raw.Where(r => RowContainsNearToken(r.Text, "ROOD", 2) || RowContainsNearToken(r.Text, "POLE", 2))
            .Where(r => landAnchorYs.Length == 0 || landAnchorYs.Any(y => Math.Abs(r.Y - y) <= 220))
            .GroupBy(r => new { r.Variant, Band = r.Y / 45 })
            .Select(g => g.OrderByDescending(r => RowContainsNearToken(r.Text, "ROOD", 1)).ThenByDescending(r => r.Score).First())
            .OrderByDescending(r => RowContainsNearToken(r.Text, "ROOD", 1))
            .ThenByDescending(r => r.Score)
            .Take(4))
        {
            try
            {
                // The window grows mostly to the left and right and a little downward, then is
                // clamped to the page. For X=500, Y=1000, W=600, H=80: pads 180, 150, 12 and 25
                // give a box from 320 to 1250 across and 988 to 1105 down.
                var left = Math.Max(180, anchor.Width / 5);
                var right = Math.Max(150, anchor.Width / 8);
                var up = Math.Max(12, anchor.Height / 8);
                var down = Math.Max(25, anchor.Height / 4);
                var leftBound = Math.Max(0, anchor.X - left);
                var topBound = Math.Max(0, anchor.Y - up);
                var rightBound = Math.Min(source.Width, anchor.X + anchor.Width + right);
                var bottomBound = Math.Min(source.Height, anchor.Y + anchor.Height + down);
                var reading = _historicV6Recognizer.Recognize(source, leftBound, topBound, rightBound - leftBound, bottomBound - topBound);
                if (reading.Confidence >= 0.42 && !string.IsNullOrWhiteSpace(reading.Text) && !Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                    candidates.Add(new ManuscriptRow(reading.Text, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, anchor.Variant + 10000, reading.Confidence));
            }
            catch
            {
            }
        }

        // WIFE rows between 55% and 90% of the height, one per variant and 45 px band, best 4 by
        // score.
        foreach (var anchor in raw.Where(r => r.Y >= source.Height * 0.55 && r.Y <= source.Height * 0.9)
            .Where(r => RowContainsNearToken(r.Text, "WIFE", 2))
            .GroupBy(r => new { r.Variant, Band = r.Y / 45 })
            .Select(g => g.OrderByDescending(r => r.Score).First())
            .OrderByDescending(r => r.Score)
            .Take(4))
        {
            try
            {
                // The window reaches at least 280 px to the right of the anchor, with only small
                // pads on the other sides.
                var left = Math.Max(24, anchor.Width / 24);
                var right = Math.Max(280, anchor.Width / 2);
                var up = Math.Max(20, anchor.Height / 4);
                var down = Math.Max(10, anchor.Height / 10);
                var leftBound = Math.Max(0, anchor.X - left);
                var topBound = Math.Max(0, anchor.Y - up);
                var rightBound = Math.Min(source.Width, anchor.X + anchor.Width + right);
                var bottomBound = Math.Min(source.Height, anchor.Y + anchor.Height + down);
                var reading = _historicV6Recognizer.Recognize(source, leftBound, topBound, rightBound - leftBound, bottomBound - topBound);
                if (reading.Confidence >= 0.42 && !string.IsNullOrWhiteSpace(reading.Text) && !Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                    candidates.Add(new ManuscriptRow(reading.Text, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, anchor.Variant + 10000, reading.Confidence));
            }
            catch
            {
            }
        }

        // Rows with the word DAY plus a month name anchor the date windows, one per band, at most
        // 4.
        foreach (var anchor in raw.Where(r => Regex.IsMatch(r.Text, @"(?i)\bDAY\b") && Months.Any(m => RowContainsNearToken(r.Text, m, 1)))
            .GroupBy(r => new { r.Variant, Band = r.Y / 45 })
            .Select(g => g.OrderByDescending(r => r.Score).First())
            .OrderByDescending(r => r.Score)
            .Take(4))
        {
            try
            {
                // There is only a small left pad and no downward extension; the bottom stays at
                // the row's own lower edge.
                var left = Math.Max(10, anchor.Width / 80);
                var right = Math.Max(70, anchor.Width / 12);
                var up = Math.Max(20, anchor.Height / 5);
                var leftBound = Math.Max(0, anchor.X - left);
                var topBound = Math.Max(0, anchor.Y - up);
                var rightBound = Math.Min(source.Width, anchor.X + anchor.Width + right);
                var bottomBound = Math.Min(source.Height, anchor.Y + anchor.Height);
                // Alternatives are always requested here, and below they are not filtered by the
                // short-identity test.
                var aggregate = _historicV6Recognizer.RecognizeWithAlternatives(source, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, maxAlternatives: 6);
                var reading = aggregate.Reading;
                // This gate is 0.40, slightly looser than the 0.42 used by the land and wife
                // passes.
                if (reading.Confidence >= 0.40 && !string.IsNullOrWhiteSpace(reading.Text) && !Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                {
                    candidates.Add(new ManuscriptRow(reading.Text, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, anchor.Variant + 10000, reading.Confidence));
                    var alternativeRank = 0;
                    foreach (var alternative in aggregate.Alternatives)
                    {
                        alternativeRank++;
                        if (string.IsNullOrWhiteSpace(alternative.Text) ||
                            string.Equals(alternative.Text, reading.Text, StringComparison.OrdinalIgnoreCase) ||
                            Regex.IsMatch(alternative.Text, @"(?i)CamScanner"))
                        {
                            continue;
                        }

                        candidates.Add(new ManuscriptRow(
                            alternative.Text,
                            leftBound,
                            topBound,
                            rightBound - leftBound,
                            bottomBound - topBound,
                            anchor.Variant + 20000 + alternativeRank,
                            Math.Max(0.2, reading.Confidence * 0.72)));
                    }
                }
            }
            catch
            {
            }
        }

        // Y positions of rows containing AND, WIFE or HUSBAND, which mark where party names sit.
        var manuscriptPartyCueYs = raw.Where(r => RowContainsNearToken(r.Text, "AND", 1) || RowContainsNearToken(r.Text, "WIFE", 2) || RowContainsNearToken(r.Text, "HUSBAND", 2))
            .Select(r => r.Y)
            .ToArray();
        // Party candidates come from two zones. The first is the top 22%, within 90 px of a party
        // cue. The second is 60–78% of the height with no cue needed. Both exclude rows that
        // HasManuscriptTargetToken accepts, keep up to 2 rows per variant and band, and take the
        // best 10 per zone.
        var manuscriptPartyRows =
            raw.Where(r => r.Y < source.Height * 0.22)
                .Where(r => LooksLikeShortIdentityReading(r.Text))
                .Where(r => manuscriptPartyCueYs.Any(y => Math.Abs(r.Y - y) <= 90))
                .Where(r => !HasManuscriptTargetToken(r))
                .GroupBy(r => new { r.Variant, Band = r.Y / 45 })
                .SelectMany(g => g.OrderByDescending(r => r.Score).Take(2))
                .OrderByDescending(r => r.Score)
                .Take(10)
            .Concat(raw.Where(r => r.Y >= source.Height * 0.6 && r.Y <= source.Height * 0.78)
                .Where(r => LooksLikeShortIdentityReading(r.Text))
                .Where(r => !HasManuscriptTargetToken(r))
                .GroupBy(r => new { r.Variant, Band = r.Y / 45 })
                .SelectMany(g => g.OrderByDescending(r => r.Score).Take(2))
                .OrderByDescending(r => r.Score)
                .Take(10));

        // Rows found in both zones are read only once.
        foreach (var row in manuscriptPartyRows
            .GroupBy(r => new { r.Variant, r.X, r.Y, r.Width, r.Height })
            .Select(g => g.First()))
        {
            try
            {
                int left;
                int right;
                int up;
                int down;
                int x;
                int y;
                int right2;
                int bottom;
                // For top-zone rows the window grows outward, mostly right (at least 260 px) and
                // upward (at least 30 px).
                if (row.Y < source.Height * 0.22)
                {
                    left = Math.Max(24, row.Width / 18);
                    right = Math.Max(260, (int)Math.Round(row.Width * 0.60));
                    up = Math.Max(30, (int)Math.Round(row.Height * 0.38));
                    down = Math.Max(5, row.Height / 20);
                    x = Math.Max(0, row.X - left);
                    y = Math.Max(0, row.Y - up);
                    right2 = Math.Min(source.Width, row.X + row.Width + right);
                    bottom = Math.Min(source.Height, row.Y + row.Height + down);
                }
                else
                {
                    // Lower rows are instead shrunk inward by 6% left, 8% right, 5% top and 10%
                    // bottom, to cut off neighbouring lines.
                    left = Math.Max(2, (int)Math.Round(row.Width * 0.06));
                    right = Math.Max(2, (int)Math.Round(row.Width * 0.08));
                    up = Math.Max(1, (int)Math.Round(row.Height * 0.05));
                    down = Math.Max(1, (int)Math.Round(row.Height * 0.10));
                    // The clamps keep the shrunk box inside the page and at least 1 px wide and
                    // tall.
                    var tightLeft = Math.Clamp(row.X + left, 0, source.Width - 2);
                    var tightTop = Math.Clamp(row.Y + up, 0, source.Height - 2);
                    var tightRight = Math.Clamp(row.X + row.Width - right, tightLeft + 1, source.Width);
                    var tightBottom = Math.Clamp(row.Y + row.Height - down, tightTop + 1, source.Height);
                    // Too small a shrunk box falls back to the row's own clamped box. For X=100,
                    // Y=2000, W=120, H=40, the shrunk box is 103 by 34, under 35 tall, so the full
                    // row box is used.
                    if (tightRight - tightLeft < 80 || tightBottom - tightTop < 35)
                    {
                        tightLeft = Math.Max(0, row.X);
                        tightTop = Math.Max(0, row.Y);
                        tightRight = Math.Min(source.Width, row.X + row.Width);
                        tightBottom = Math.Min(source.Height, row.Y + row.Height);
                    }
                    x = tightLeft;
                    y = tightTop;
                    right2 = tightRight;
                    bottom = tightBottom;
                }

                // Every party window requests alternatives, but only those that look like a short
                // identity are kept below.
                var aggregate = _historicV6Recognizer.RecognizeWithAlternatives(source, x, y, right2 - x, bottom - y, maxAlternatives: 6);
                var reading = aggregate.Reading;
                if (reading.Confidence < 0.42 || string.IsNullOrWhiteSpace(reading.Text) || Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                    continue;
                candidates.Add(new ManuscriptRow(reading.Text, x, y, right2 - x, bottom - y, row.Variant + 10000, reading.Confidence));
                var alternativeIndex = 0;
                foreach (var alternative in aggregate.Alternatives)
                {
                    alternativeIndex++;
                    if (string.IsNullOrWhiteSpace(alternative.Text) ||
                        string.Equals(alternative.Text, reading.Text, StringComparison.OrdinalIgnoreCase) ||
                        !LooksLikeShortIdentityReading(alternative.Text) ||
                        Regex.IsMatch(alternative.Text, @"(?i)CamScanner"))
                    {
                        continue;
                    }

                    candidates.Add(new ManuscriptRow(
                        alternative.Text,
                        x,
                        y,
                        right2 - x,
                        bottom - y,
                        row.Variant + 20000 + alternativeIndex,
                        Math.Max(0.2, reading.Confidence * 0.72)));
                }
            }
            catch
            {
            }
        }

        // Rows at 82–90% of the height shaped like a word, a single letter with an optional
        // period, and another word of three or more letters; one per 55 px band, best 4.
        var manuscriptInitialedNameRows = raw.Where(r => r.Y >= source.Height * 0.82 && r.Y <= source.Height * 0.9)
            .Where(r => Regex.IsMatch(r.Text ?? string.Empty, @"(?i)\b[A-Za-z]{3,}\s+[A-Za-z]\.?\s+[A-Za-z]{3,}\b"))
            .GroupBy(r => new { r.Variant, Band = r.Y / 55 })
            .Select(g => g.OrderByDescending(r => r.Score).First())
            .OrderByDescending(r => r.Score)
            .Take(4);
        foreach (var row in manuscriptInitialedNameRows)
        {
            try
            {
                // The left edge moves right of the row's start, and the window reaches at least
                // 600 px further right. For X=1500, W=400 it spans from 1680 to 2500, or to the
                // page edge if that comes first.
                var left = Math.Max(180, row.Width / 5);
                var right = Math.Max(600, (int)Math.Round(row.Width * 0.65));
                var up = Math.Max(30, row.Height / 3);
                var down = Math.Max(25, row.Height / 5);
                // Clamping to the width minus 2 keeps a start position inside the page even for
                // rows near the right edge.
                var leftBound = Math.Min(source.Width - 2, row.X + left);
                var topBound = Math.Max(0, row.Y - up);
                var rightBound = Math.Min(source.Width, row.X + row.Width + right);
                var bottomBound = Math.Min(source.Height, row.Y + row.Height + down);
                // Windows under 80 by 40 px are skipped without a read.
                if (rightBound - leftBound < 80 || bottomBound - topBound < 40)
                    continue;

                var aggregate = _historicV6Recognizer.RecognizeWithAlternatives(source, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, maxAlternatives: 6);
                var reading = aggregate.Reading;
                if (reading.Confidence < 0.40 || string.IsNullOrWhiteSpace(reading.Text) || Regex.IsMatch(reading.Text, @"(?i)CamScanner"))
                    continue;
                candidates.Add(new ManuscriptRow(reading.Text, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, row.Variant + 10000, reading.Confidence));

                try
                {
                    // A second read on a separate cropped bitmap, disposed after use. Its result
                    // is kept only at 0.45 or higher and only if it still has the initialed-name
                    // shape. It is stored with page coordinates, not crop coordinates.
                    using var tight = Crop(source, new Rect(leftBound, topBound, rightBound - leftBound, bottomBound - topBound), 145);
                    var tightReading = _historicV6Recognizer.Recognize(tight, 0, 0, tight.Width, tight.Height);
                    if (tightReading.Confidence >= 0.45 &&
                        !string.IsNullOrWhiteSpace(tightReading.Text) &&
                        !Regex.IsMatch(tightReading.Text, @"(?i)CamScanner") &&
                        Regex.IsMatch(tightReading.Text, @"(?i)\b[A-Za-z]{3,}\s+[A-Za-z]\.?\s+[A-Za-z]{3,}\b"))
                    {
                        candidates.Add(new ManuscriptRow(tightReading.Text, leftBound, topBound, rightBound - leftBound, bottomBound - topBound, row.Variant + 10000, tightReading.Confidence));
                    }
                }
                catch
                {
                    // The combined whole-window aggregate above remains valid when a tighter OCR pass fails.
                }

                // A failed crop read does not stop these alternatives, which are ranked from the
                // whole-window aggregate.
                var alternativeIndex = 0;
                foreach (var alternative in aggregate.Alternatives)
                {
                    alternativeIndex++;
                    if (string.IsNullOrWhiteSpace(alternative.Text) ||
                        string.Equals(alternative.Text, reading.Text, StringComparison.OrdinalIgnoreCase) ||
                        Regex.IsMatch(alternative.Text, @"(?i)CamScanner")) continue;
                    candidates.Add(new ManuscriptRow(
                        alternative.Text,
                        leftBound,
                        topBound,
                        rightBound - leftBound,
                        bottomBound - topBound,
                        row.Variant + 20000 + alternativeIndex,
                        Math.Max(0.2, reading.Confidence * 0.72)));
                }
            }
            catch
            {
            }
        }

        // Readings from different passes are not merged here, so the same text can appear more
        // than once for overlapping windows.
        return candidates;
    }

}
