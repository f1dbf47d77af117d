/*
 * Reads a land measure (acres, optionally roods and poles) out of OCR text rows of a manuscript
 * deed. It collects every number that sits just before a unit word as evidence and groups equal
 * values. Each row's Variant splits that evidence into direct readings (below 10,000) and derived
 * ones. Acreage is resolved first, and its rows fix a vertical window in which roods and poles are
 * sought. Quantities come from a numeral or from spelled tens and units words matched with a
 * tolerance.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using GallaLor;
using PDFtoImage;
using RapidOcrNet;
using SkiaSharp;
using TesseractOCR;

namespace GallaLor.functions
{
    sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Accepts text of at most 48 characters with two to five letter runs of two or more
        /// letters, at least two of them three-letter-or-longer words outside the stop list. For
        /// example "John Smith" passes with two content words, while "SAID COUNTY" fails with none.
        /// </summary>
        static bool LooksLikeShortIdentityReading(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 48) return false;
            var tokens = Regex.Matches(text, @"[A-Za-z]{2,}")
                .Cast<Match>()
                .Select(m => m.Value.ToUpperInvariant())
                .ToArray();
            if (tokens.Length is < 2 or > 5) return false;
            var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "AND","THE","OF","TO","FOR","SAID","COUNTY","STATE","WITNESS","DEED","HEIRS","ASSIGNS",
                "BEFORE","SIGNED","PRESENCE"
            };
            if (tokens.Count(t => t.Length >= 3 && !stop.Contains(t)) < 2) return false;
            return !tokens.All(stop.Contains);
        }

        /// <summary>
        /// Null text counts as empty. With no explicit maxDistance, the allowance is 2 for expected
        /// words of six or more letters and 1 otherwise, and Similar judges each letter run.
        /// </summary>
        static bool RowContainsNearToken(string text, string expected, int? maxDistance = null)
        {
            var allowance = maxDistance ?? (expected.Length >= 6 ? 2 : 1);
            return Regex.Matches(text ?? string.Empty, @"[A-Za-z]{2,}")
                .Cast<Match>()
                .Any(m => Similar(m.Value, expected, allowance));
        }

        /// <summary>
        /// Acreage is the anchor: it must resolve with corroboration across readings, capped at
        /// 100,000, before any rood or pole is looked for. On any failure tract stays empty.
        /// </summary>
        static bool TryResolveManuscriptLandMeasure(
            IReadOnlyList<ManuscriptRow> rows,
            out string tract)
        {
            tract = string.Empty;
            if (!TryResolveManuscriptUnit(rows, "ACRE", "ACRES", 2, true, out var acres, 100_000))
                return false;

            var acreRows = rows
                .Where(r => RowSupportsManuscriptUnitValue(r.Text, "ACRE", "ACRES", 2, acres, 100_000))
                .Select(r => r.Y)
                .OrderBy(y => y)
                .ToArray();
            // Takes the median Y of the rows that confirm the acreage. For Ys 300, 320 and 900 it
            // picks acreRows[1] = 320, so one stray row cannot move the window. Rows within 110 of
            // that Y form the land window; with no confirming row, every row is used.
            int? landY = acreRows.Length == 0 ? null : acreRows[acreRows.Length / 2];
            var land = landY is int y
                ? rows.Where(r => Math.Abs(r.Y - y) <= 110).ToList()
                : rows;
            // Only a value of exactly 1 takes the singular label. The joined result reads like "40
            // acres, 2 roods, 30 poles".
            var parts = new List<string> { $"{acres} {(acres == 1 ? "acre" : "acres")}" };
            // Roods and poles are searched only inside the land window and need no second reading.
            // Roods are bounded 0 to 3 and poles 0 to 999, both by maxQuantity and by the range
            // check.
            var hasRood = TryResolveManuscriptUnit(land, "ROOD", "ROODS", 2, false, out var roods, 3)
                && roods >= 0 && roods <= 3;
            var hasPole = TryResolveManuscriptUnit(land, "POLE", "POLES", 2, false, out var poles, 999)
                && poles >= 0 && poles <= 999;
            if (hasRood) parts.Add($"{roods} {(roods == 1 ? "rood" : "roods")}");
            if (hasPole) parts.Add($"{poles} {(poles == 1 ? "pole" : "poles")}");

            // Two extra checks apply here. Some row across all rows, with Variant below 10,000,
            // must show the same acreage within unit distance 1, which is tighter than the 2 used
            // to resolve it. Some row in the land window must also carry a near anchor word.
            if (!hasRood && !hasPole)
            {
                // Without roods or poles the acreage must be corroborated
                // elsewhere in the Land Measure block; otherwise the extractor
                // would manufacture land size.
                if (!rows.Where(r => r.Variant < 10_000)
                    .Any(r => RowSupportsManuscriptUnitValue(r.Text, "ACRE", "ACRES", 1, acres, 100_000)))
                    return false;

                // The allowance gives CONTAINING, BEGINNING, THENCE and SURVEY a distance of 2,
                // and TRACT and LAND a distance of 1.
                string[] landAnchors = { "CONTAINING", "BEGINNING", "THENCE", "TRACT", "SURVEY", "LAND" };
                if (!land.Any(r => landAnchors.Any(anchor =>
                    RowContainsNearToken(r.Text, anchor, anchor.Length >= 6 ? 2 : 1))))
                    return false;
            }

            tract = string.Join(", ", parts);
            return true;
        }

        /// <summary>
        /// Every unit word within maxDistance of singular or plural yields a reading from up to
        /// three tokens before it. The readings are grouped by value, and the best group must then
        /// pass the acceptance rules for its mode.
        /// </summary>
        static bool TryResolveManuscriptUnit(
            IReadOnlyList<ManuscriptRow> rows,
            string singular,
            string plural,
            int maxDistance,
            bool requireMultipleVariants,
            out int quantity,
            int maxQuantity = int.MaxValue)
        {
            quantity = 0;
            var evidence = new List<ManuscriptQuantityEvidence>();

            foreach (var row in rows)
            {
                // Letters and digits split apart, so "40acres" yields "40" and "acres".
                var tokens = Regex.Matches(row.Text, @"[A-Za-z]+|\d+")
                    .Cast<Match>()
                    .Select(m => m.Value)
                    .ToArray();
                for (var i = 0; i < tokens.Length; i++)
                {
                    var unitWord = Regex.Replace(
                        tokens[i],
                        "[^A-Za-z]",
                        string.Empty).ToUpperInvariant();
                    var unitDistance = Math.Min(Distance(unitWord, singular), Distance(unitWord, plural));
                    if (unitDistance > maxDistance)
                        continue;

                    // The window holds at most three preceding tokens. For "containing forty five
                    // acres" it is ["containing", "forty", "five"].
                    var start = Math.Max(0, i - 3);
                    if (!TryParseWrittenQuantity(
                        tokens.Skip(start).Take(i - start).ToArray(),
                        out var candidate,
                        out var quality))
                        continue;

                    // Zero readings and readings above maxQuantity are dropped before they count
                    // as evidence.
                    if (candidate > 0 && candidate <= maxQuantity)
                        evidence.Add(new ManuscriptQuantityEvidence(
                            candidate, row.Variant, unitDistance, quality, row.Score));
                }
            }

            if (evidence.Count == 0) return false;

            // Groups rank by distinct direct base variants, then by all base variants, then by an
            // exact unit word, best quantity quality, highest row score and count. First takes the
            // top group.
            var best = evidence
                .GroupBy(e => e.Value)
                .Select(g => new
                {
                    Value = g.Key,
                    BaseVariants = g.Select(e => BaseIdentityVariant(e.Variant)).Distinct().Count(),
                    DirectVariants = g.Where(e => e.Variant < 10_000)
                        .Select(e => BaseIdentityVariant(e.Variant))
                        .Distinct()
                        .Count(),
                    HasDerivedSupport = g.Any(e => e.Variant >= 10_000),
                    ExactUnit = g.Any(e => e.UnitDistance == 0),
                    MinUnitDistance = g.Min(e => e.UnitDistance),
                    BestQuality = g.Max(e => e.QuantityQuality),
                    Score = g.Max(e => e.Score),
                    Count = g.Count()
                })
                .OrderByDescending(g => g.DirectVariants)
                .ThenByDescending(g => g.BaseVariants)
                .ThenByDescending(g => g.ExactUnit)
                .ThenByDescending(g => g.BestQuality)
                .ThenByDescending(g => g.Score)
                .ThenByDescending(g => g.Count)
                .First();

            // For acres the winner needs at least one direct reading, plus either two distinct
            // base variants or some derived reading.
            if (requireMultipleVariants &&
                (best.DirectVariants == 0 ||
                 (best.BaseVariants < 2 && !best.HasDerivedSupport)))
                return false;

            // A value seen only in derived readings is accepted only with derived support and a
            // unit word within distance 2.
            if (!requireMultipleVariants && best.DirectVariants == 0)
            {
                if (!best.HasDerivedSupport || best.MinUnitDistance > 2 || best.BestQuality < 2)
                    return false;
            }

            if (!requireMultipleVariants && best.DirectVariants > 0 &&
                best.BaseVariants < 2 && !best.HasDerivedSupport)
            {
                // A single uncorroborated reading is accepted only with the
                // exact unit word and a sound quantity.
                if (!best.ExactUnit || best.BestQuality < 2)
                    return false;
            }

            quantity = best.Value;
            return true;
        }

        /// <summary>
        /// Scans like TryResolveManuscriptUnit but returns on the first reading equal to
        /// expectedValue and ignores quality. Null text counts as empty.
        /// </summary>
        static bool RowSupportsManuscriptUnitValue(
            string text,
            string singular,
            string plural,
            int maxDistance,
            int expectedValue,
            int maxQuantity)
        {
            var tokens = Regex.Matches(text ?? string.Empty, @"[A-Za-z]+|\d+")
                .Cast<Match>()
                .Select(m => m.Value)
                .ToArray();
            for (var i = 0; i < tokens.Length; i++)
            {
                var unitWord = Regex.Replace(
                    tokens[i],
                    "[^A-Za-z]",
                    string.Empty).ToUpperInvariant();
                if (Math.Min(Distance(unitWord, singular), Distance(unitWord, plural)) > maxDistance)
                    continue;

                var start = Math.Max(0, i - 3);
                if (TryParseWrittenQuantity(
                        tokens.Skip(start).Take(i - start).ToArray(),
                        out var candidate,
                        out _) &&
                    candidate > 0 && candidate <= maxQuantity && candidate == expectedValue)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The last token before the unit decides the method. If it parses as an integer, that
        /// value wins with quality 3. Otherwise spelled words are read right to left.
        /// </summary>
        static bool TryParseWrittenQuantity(
            string[] tokens,
            out int value,
            out int quality)
        {
            value = 0;
            quality = 0;
            if (tokens.Length == 0) return false;

            if (int.TryParse(tokens[^1], out var numeral))
            {
                value = numeral;
                // A printed numeral is authoritative.
                quality = 3;
                return true;
            }

            var units = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["ONE"] = 1, ["TWO"] = 2, ["THREE"] = 3, ["FOUR"] = 4, ["FIVE"] = 5,
                ["SIX"] = 6, ["SEVEN"] = 7, ["EIGHT"] = 8, ["NINE"] = 9
            };
            var tens = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["TEN"] = 10, ["TWENTY"] = 20, ["THIRTY"] = 30, ["FORTY"] = 40,
                ["FIFTY"] = 50, ["SIXTY"] = 60, ["SEVENTY"] = 70, ["EIGHTY"] = 80,
                ["NINETY"] = 90
            };

            var unit = 0;
            var ten = 0;
            var worstQuality = 0;
            // Walking backwards, the first units word fills unit, and a tens word fills ten and
            // stops the scan. For ["containing", "forty", "five"], five gives 5 and forty gives
            // 40, so the value is 45 and "containing" is never reached.
            foreach (var raw in tokens.Reverse())
            {
                var token = Regex.Replace(raw, "[^A-Za-z]", string.Empty).ToUpperInvariant();
                // Digit tokens strip to empty and are skipped, so only words build a spelled
                // quantity.
                if (token.Length == 0) continue;

                if (unit == 0 && TryMatchUniqueNumberWord(token, units, out var unitValue, out var unitQuality))
                {
                    unit = unitValue;
                    // worstQuality keeps the largest match distance, so any inexact word lowers
                    // quality from 3 to 2.
                    worstQuality = Math.Max(worstQuality, unitQuality);
                    continue;
                }

                if (ten == 0 && TryMatchUniqueNumberWord(token, tens, out var tenValue, out var tenQuality))
                {
                    ten = tenValue;
                    worstQuality = Math.Max(worstQuality, tenQuality);
                    break;
                }
            }

            value = ten + unit;
            // A window with no recognised number word fails.
            if (value <= 0) return false;
            quality = worstQuality == 0 ? 3 : 2;
            return true;
        }

        /// <summary>
        /// Ranks the vocabulary by distance, breaking ties by ordinal key. A token matches only
        /// when its best distance is at most 1 and strictly better than the runner-up, so a token
        /// equally close to two words is rejected. The distance out-value is what the caller uses
        /// as quality.
        /// </summary>
        static bool TryMatchUniqueNumberWord(
            string token,
            IReadOnlyDictionary<string, int> vocabulary,
            out int value,
            out int distance)
        {
            value = 0;
            distance = int.MaxValue;
            var matches = vocabulary
                .Select(kv => new { kv.Key, kv.Value, Distance = Distance(token, kv.Key) })
                .OrderBy(x => x.Distance)
                .ThenBy(x => x.Key, StringComparer.Ordinal)
                .ToList();
            if (matches.Count == 0 || matches[0].Distance > 1) return false;
            if (matches.Count > 1 && matches[1].Distance == matches[0].Distance) return false;
            value = matches[0].Value;
            distance = matches[0].Distance;
            return true;
        }
    }
}
