/*
 * Picks a county name from the TexasCounties list out of several text readings of a deed, and
 * checks whether one party name recurs across readings. In each reading, the words next to a fuzzy
 * match of COUNTY are tested as candidates, and the closest COUNTY followed by a fuzzy TEXAS is
 * preferred; when no such pair exists, two regex patterns add more candidates. Strict matches go
 * to one pool and looser footer matches to a second pool. A value from the strict pool wins only
 * if it shows up in two distinct readings and has no tie; otherwise the footer pool is tried under
 * stricter rules. HasStrongRegionPartySupport counts lines that resemble one selected party and
 * needs hits from at least two engine groups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    static bool TryResolveHistoricCounty(IReadOnlyList<Reading> readings, out string county)
    {
        county = string.Empty;
        (string Value, string RegionKey)[] direct = [];
        List<(string Value, string RegionKey, string Occurrence)> anchored = [];
        // These words are compared against the letters-only uppercase form of a candidate and are
        // skipped, so common deed vocabulary next to COUNTY is never taken as a county name.
        string[] ignored =
        [
            "COUNTY", "STATE", "TEXAS", "CLERK", "DEPUTY", "RECORD", "FILED", "NOTARY",
            "PUBLIC", "OFFICE", "DISTRICT", "COURT", "DAY", "BOOK", "PAGE", "THE",
            "OF", "AND", "RECORDED"
        ];

        foreach (var reading in readings)
        {
            var clean = Regex.Replace(reading.Text ?? string.Empty, @"\s+", " ");
            // Sources below are counted by distinct keys, so readings that share occurrence,
            // engine, variant and collapsed text count as one source.
            var regionKey = $"{reading.Occurrence}|{reading.Engine}|{reading.Variant}|{clean}";
            // Words are runs of 2 to 25 letters, apostrophes or hyphens that start with a letter,
            // and their character offsets are kept for the gap and footer tests.
            var words = Regex.Matches(clean, @"[A-Za-z][A-Za-z'-]{1,24}")
                .Cast<Match>()
                .Select(m => new
                {
                    Text = Regex.Replace(m.Value, @"[^A-Za-z'-]", string.Empty),
                    Index = m.Index,
                    End = m.Index + m.Length
                })
                .Where(w => w.Text.Length >= 2)
                .ToList();
            // Tolerates misread markers: a 5 to 8 letter token within Distance 2 of COUNTY still
            // counts.
            var countyMarkers = words
                .Select((w, i) => new
                {
                    Marker = Regex.Replace(w.Text, @"[^A-Za-z]", string.Empty).ToUpperInvariant(),
                    Word = w,
                    WordIndex = i
                })
                .Where(x => x.Marker.Length is >= 5 and <= 8
                    && Distance(x.Marker, "COUNTY") <= 2)
                .ToList();
            var stateAnchors = words
                .Select(w => new
                {
                    Token = Regex.Replace(w.Text, @"[^A-Za-z]", string.Empty).ToUpperInvariant(),
                    Index = w.Index
                })
                .Where(x => x.Token.Length is >= 4 and <= 7
                    && Distance(x.Token, "TEXAS") <= 2)
                .ToList();

            // A TEXAS token after the marker scores the characters between them, while one before
            // the marker gets 1000 added so the 28 limit drops it. In "Harris County, Texas" the
            // marker ends at 13 and Texas starts at 15, giving a gap of 2. Ties go to the later
            // marker.
            var preferredMarker = countyMarkers
                .SelectMany(marker => stateAnchors.Select(state => new
                {
                    Marker = marker,
                    Gap = state.Index >= marker.Word.End
                        ? state.Index - marker.Word.End
                        : marker.Word.Index - state.Index + 1000
                }))
                .Where(x => x.Gap <= 28)
                .OrderBy(x => x.Gap)
                .ThenByDescending(x => x.Marker.Word.Index)
                .FirstOrDefault();
            // With a COUNTY-TEXAS pair, only that marker's neighbours are tried; otherwise every
            // marker's are.
            IEnumerable<int> indexes = preferredMarker == null
                ? countyMarkers.Select(x => x.WordIndex)
                : [preferredMarker.Marker.WordIndex];
            foreach (var markerIndex in indexes)
            foreach (var neighbor in HistoricCountyNeighbors(words.Select(w => w.Text).ToArray(), markerIndex))
            {
                var cleanedNeighbor = Regex.Replace(neighbor, @"[^A-Za-z' -]", string.Empty).Trim();
                if (cleanedNeighbor.Length < 3)
                    continue;
                var compact = Regex.Replace(cleanedNeighbor, @"[^A-Za-z]", string.Empty).ToUpperInvariant();
                if (ignored.Contains(compact, StringComparer.OrdinalIgnoreCase))
                    continue;
                if ((compact.Length is >= 4 and <= 7) && Distance(compact, "TEXAS") <= 2)
                    continue;
                // A marker counts as footer when the occurrence name has this prefix or the marker
                // starts in the last 30% of the text, for example at index 70 or later in a
                // 100-character reading.
                var footerNeighbor = reading.Occurrence.StartsWith(
                        "historic-footer-county",
                        StringComparison.OrdinalIgnoreCase)
                    || words[markerIndex].Index >= clean.Length * 0.7;
                // The same neighbour can be added to both pools; the loose pool is fed only in
                // footer context.
                if (footerNeighbor && TryNormalizeTexasCountyLoose(cleanedNeighbor, out var footerDirect))
                    anchored.Add((footerDirect, regionKey, reading.Occurrence));
                if (TryNormalizeTexasCounty(cleanedNeighbor, out var normalized))
                    direct = direct.Append((normalized, regionKey)).ToArray();
            }

            // This fallback runs only when no COUNTY-TEXAS pair was found. It captures a word
            // before, or after (with an optional OF), any word of 4 to 8 letters starting with C,
            // in either case.
            if (preferredMarker == null)
            foreach (var pattern in new[]
            {
                @"(?i)\b(?<county>[A-Za-z][A-Za-z'-]{2,20})\s+C[A-Za-z]{3,7}\b",
                @"(?i)\bC[A-Za-z]{3,7}\s+(?:OF\s+)?(?<county>[A-Za-z][A-Za-z'-]{2,20})\b"
            })
            {
                foreach (Match match in Regex.Matches(clean, pattern))
                {
                    var rawCounty = Regex.Replace(match.Groups["county"].Value, @"[^A-Za-z'-]", string.Empty);
                    var compact = Regex.Replace(rawCounty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();
                    if (rawCounty.Length < 3 || ignored.Contains(compact, StringComparer.OrdinalIgnoreCase))
                        continue;
                    if ((compact.Length is >= 4 and <= 7) && Distance(compact, "TEXAS") <= 2)
                        continue;
                    var footerMatch = reading.Occurrence.StartsWith(
                            "historic-footer-county",
                            StringComparison.OrdinalIgnoreCase)
                        || match.Index >= clean.Length * 0.7;
                    if (footerMatch && TryNormalizeTexasCountyLoose(rawCounty, out var footerDirect))
                        anchored.Add((footerDirect, regionKey, reading.Occurrence));
                    if (TryNormalizeTexasCounty(rawCounty, out var normalized))
                        direct = direct.Append((normalized, regionKey)).ToArray();
                }
            }
        }

        if (direct.Length > 0)
        {
            // Values are grouped case-insensitively, and each needs at least two distinct sources,
            // so one reading repeating a name is not enough.
            var candidates = direct
                .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    Value = g.Key,
                    Sources = g.Select(x => x.RegionKey).Distinct(StringComparer.Ordinal).Count(),
                    Hits = g.Count()
                })
                .Where(x => x.Sources >= 2)
                .OrderByDescending(x => x.Sources)
                .ThenByDescending(x => x.Hits)
                .ThenBy(x => x.Value)
                .ToList();
            // The leader is accepted only if it differs from the runner-up in Sources or Hits. Two
            // values at 3 sources and 4 hits each are a tie, which falls through to the footer
            // pool even though the list is also ordered by name.
            if (candidates.Count > 0 && (
                candidates.Count == 1
                || candidates[0].Sources != candidates[1].Sources
                || candidates[0].Hits != candidates[1].Hits))
            {
                county = candidates[0].Value;
                return true;
            }
        }
        // Footer values need at least two distinct occurrences as well as two sources, and they
        // are ranked by occurrences first.
        var occurrenceCounties = anchored
            .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Value = g.Key,
                Occurrences = g.Select(x => x.Occurrence).Distinct(StringComparer.Ordinal).Count(),
                Sources = g.Select(x => x.RegionKey).Distinct(StringComparer.Ordinal).Count(),
                Hits = g.Count()
            })
            .Where(x => x.Sources >= 2 && x.Occurrences >= 2)
            .OrderByDescending(x => x.Occurrences)
            .ThenByDescending(x => x.Sources)
            .ThenByDescending(x => x.Hits)
            .ThenBy(x => x.Value)
            .ToList();
        if (occurrenceCounties.Count == 0)
            return false;
        // A full tie on all three counts returns false and leaves county empty.
        if (occurrenceCounties.Count > 1
            && occurrenceCounties[0].Occurrences == occurrenceCounties[1].Occurrences
            && occurrenceCounties[0].Sources == occurrenceCounties[1].Sources
            && occurrenceCounties[0].Hits == occurrenceCounties[1].Hits)
        {
            return false;
        }
        county = occurrenceCounties[0].Value;
        return true;
    }

    /// <summary>
    /// Yields the one-word and two-word phrases ending just before the marker, then skips a single
    /// OF after it and yields the one-word and two-word phrases there, removing case-insensitive
    /// duplicates. For tokens Fort, Bend, County, Texas with the marker at 2, it yields Bend, Fort
    /// Bend and Texas; the two-word phrase after the marker would run past the end, so it is not
    /// produced.
    /// </summary>
    static IEnumerable<string> HistoricCountyNeighbors(string[] tokens, int markerIndex)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var count = 1; count <= 2; count++)
        {
            var before = markerIndex - count;
            if (before >= 0)
            {
                var value = string.Join(" ", tokens.Skip(before).Take(count));
                if (seen.Add(value))
                    yield return value;
            }
        }
        var after = markerIndex + 1;
        if (after < tokens.Length
            && tokens[after].Equals("OF", StringComparison.OrdinalIgnoreCase))
        {
            after++;
        }
        for (var count = 1; count <= 2 && after + count <= tokens.Length; count++)
        {
            var value = string.Join(" ", tokens.Skip(after).Take(count));
            if (seen.Add(value))
                yield return value;
        }
    }

    /// <summary>
    /// Compares the letters-only uppercase input with each compacted TexasCounties name whose
    /// length is within 3, and keeps the best two by Distance, then length difference, then name.
    /// </summary>
    static bool TryNormalizeTexasCounty(string raw, out string county)
    {
        county = string.Empty;
        var compact = Regex.Replace(raw ?? string.Empty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();
        if (compact.Length < 3)
            return false;
        var candidates = TexasCounties
            .Select(name => new
            {
                Name = name,
                Compact = Regex.Replace(name, @"[^A-Za-z]", string.Empty).ToUpperInvariant()
            })
            .Select(x => new
            {
                x.Name,
                Distance = Distance(compact, x.Compact),
                LengthDelta = Math.Abs(compact.Length - x.Compact.Length)
            })
            .Where(x => x.LengthDelta <= 3)
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.LengthDelta)
            .ThenBy(x => x.Name)
            .Take(2)
            .ToList();
        if (candidates.Count == 0)
            return false;
        // Short inputs of 3 or 4 letters allow a Distance of only 1, while 5 letters or more allow
        // 2.
        var maxDistance = compact.Length >= 5 ? 2 : 1;
        if (candidates[0].Distance > maxDistance)
            return false;
        // The match is rejected unless it is strictly better than the runner-up, so an input
        // equally close to two counties yields nothing.
        if (candidates.Count > 1 && candidates[1].Distance <= candidates[0].Distance)
            return false;
        county = candidates[0].Name;
        return true;
    }

    /// <summary>
    /// A looser variant used only in footer context: it needs at least 5 letters and a length
    /// within 1 of the county name, allows Distance up to 3, and still rejects ties.
    /// </summary>
    static bool TryNormalizeTexasCountyLoose(string raw, out string county)
    {
        county = string.Empty;
        var compact = Regex.Replace(
                raw ?? string.Empty,
                @"[^A-Za-z]",
                string.Empty)
            .ToUpperInvariant();
        if (compact.Length < 5)
            return false;
        var candidates = TexasCounties
            .Select(name => new
            {
                Name = name,
                Compact = Regex.Replace(name, @"[^A-Za-z]", string.Empty).ToUpperInvariant()
            })
            .Select(x => new
            {
                x.Name,
                Distance = Distance(compact, x.Compact),
                LengthDelta = Math.Abs(compact.Length - x.Compact.Length)
            })
            .Where(x => x.LengthDelta <= 1)
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.LengthDelta)
            .ThenBy(x => x.Name)
            .Take(2)
            .ToList();
        if (candidates.Count == 0 || candidates[0].Distance > 3)
            return false;
        if (candidates.Count > 1 && candidates[1].Distance <= candidates[0].Distance)
            return false;
        county = candidates[0].Name;
        return true;
    }

    /// <summary>
    /// Returns true only when the party picked by SelectSupportedParty passes LooksSupportedParty
    /// and at least 3 line matches come from at least 2 engine groups.
    /// </summary>
    static bool HasStrongRegionPartySupport(
        IReadOnlyList<Reading> readings,
        bool granteeMode,
        string requiredOccurrence)
    {
        var primary = SelectSupportedParty(readings, granteeMode, requiredOccurrence);
        if (!LooksSupportedParty(primary))
            return false;
        var support = 0;
        var engines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reading in readings)
        {
            // Each line is tested separately, along with the whole reading collapsed to one line,
            // so a single reading can add several support hits.
            var lines = reading.Text.Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Append(Regex.Replace(reading.Text, @"\s+", " "));
            foreach (var raw in lines)
            {
                // Adds a space at each lower-to-upper case change so that run-together names can
                // be compared.
                var text = NormalizeHistoricParty(
                    Regex.Replace(raw, @"(?<=[a-z])(?=[A-Z])", " "),
                    granteeMode);
                if (!LooksSupportedParty(text) || PartySimilarity(primary, text) < 0.68)
                    continue;
                support++;
                // Engine names starting with rapid or tess each collapse into one group, so
                // variants of the same engine do not count as separate engines.
                engines.Add(reading.Engine.StartsWith("rapid", StringComparison.OrdinalIgnoreCase)
                    ? "rapid"
                    : reading.Engine.StartsWith("tess", StringComparison.OrdinalIgnoreCase)
                        ? "tess"
                        : reading.Engine);
            }
        }
        return support >= 3 && engines.Count >= 2;
    }
}
