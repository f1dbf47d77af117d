/*
 * Builds a grantor string from OCR text rows by turning identity mentions into candidate names and
 * keeping only those found in at least two vertical row bands. Surviving names are scored, merged
 * when their first and last names lie within distance 1, and may be topped up by a consensus
 * identity and, when only one remains, by a recovered second signer. Up to three names, ordered
 * top to bottom, are joined with " and ".
 */
using System.IO.Compression;
using ClosedXML.Excel;
using SkiaSharp;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        private static bool TryResolveManuscriptGrantor(
            IReadOnlyList<ManuscriptRow> rows,
            int sourceWidth,
            int sourceHeight,
            out string grantor)
        {
            // Every false return leaves grantor empty, so callers can read it without checking the
            // result.
            grantor = string.Empty;
            // Every later stage draws on this mention list, so an empty list ends the search
            // immediately.
            var mentions = ExtractManuscriptIdentityMentions(rows);
            if (mentions.Count == 0)
                return false;

            // With sourceHeight 2000, only mentions whose Y lies between 1100 and 1800 inclusive
            // pass the band test, and both names must have at least four characters.
            var candidates = mentions
                .Where(m => m.Variant >= 10000)
                // A grantor line appears inside the form, below the farmer/province
                // header. The lessor's signature can also be read from the Spent Act
                // tabulation that follows the fixed form, so date/signature text marks
                // the boundary between the grantor line and that repeated sign block.
                .Where(m => m.Y >= sourceHeight * 0.55
                    && m.Y <= sourceHeight * 0.90)
                .Where(m => m.First.Length >= 4 && m.Last.Length >= 4)
                // OCR often glues the descriptive line that follows a mark onto the
                // surname, producing a surname followed by "By his". Such tokens are
                // not accepted as forename or surname.
                .Where(m => !IsIdentityStopToken(m.First)
                    && !IsIdentityStopToken(m.Last))
                .ToList();

            // Holds one entry per candidate that passes the two-band test; the same name can still
            // appear several times here.
            var resolved = new List<ResolvedManuscriptIdentity>();
            foreach (var candidate in candidates)
            {
                // Keeps each row for which TryMatchIdentityRow succeeds against the candidate,
                // together with its distance and its exact-surname flag.
                var sanitizedMatches = rows
                    .Select(r =>
                    {
                        return TryMatchIdentityRow(r.Text, candidate.First, candidate.Last, out var distance, out var exactLast)
                            ? new { Row = r, Distance = distance, ExactLast = exactLast }
                            : null;
                    })
                    .Where(v => v != null)
                    .Select(v => v!)
                    .ToList();

                // A name is only accepted once its location is corroborated by
                // name-bearing evidence in at least two separate row bands.
                var uniqueRowBands = new List<int>();
                foreach (var y in sanitizedMatches
                    .Select(v => v.Row.Y)
                    .OrderBy(y => y))
                {
                    // Rows are visited in rising Y and a row opens a new band only if it lies more
                    // than 45 units from every band already kept. For example, Y values 100, 130
                    // and 200 give two bands (100 and 200).
                    if (uniqueRowBands.All(existing => Math.Abs(existing - y) > 45))
                        uniqueRowBands.Add(y);
                }

                // A candidate matched in only one band, or in none, is dropped entirely and adds
                // nothing to the result.
                if (uniqueRowBands.Count >= 2)
                {
                    // The middle initial is kept only when it is repeated across
                    // identity variants or separate row bands; otherwise it is
                    // likely a neighbouring fragment glued on by OCR.
                    var middle = candidate.Middle;
                    if (!string.IsNullOrEmpty(middle))
                    {
                        // This evidence needs both names within distance 1 of the candidate and
                        // the same middle initial, compared without regard to case.
                        var evidence = mentions
                            .Where(m => Distance(m.First, candidate.First) <= 1
                                && Distance(m.Last, candidate.Last) <= 1
                                && string.Equals(m.Middle, middle, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        // Counts the distinct values BaseIdentityVariant gives for the evidence,
                        // so several mentions sharing one base value count once.
                        int evidenceVariants = evidence
                            .Select(m => BaseIdentityVariant(m.Variant))
                            .Distinct()
                            .Count();

                        var signatureRows = new List<int>();
                        foreach (var y in evidence
                            .Select(m => m.Y)
                            .OrderBy(y => y))
                        {
                            if (signatureRows.All(existing => Math.Abs(existing - y) > 45))
                                signatureRows.Add(y);
                        }

                        // This looser set ignores the surname and matches only the forename and
                        // the middle initial.
                        var nearbyRows = mentions
                            .Where(m => Distance(m.First, candidate.First) <= 1
                                && string.Equals(m.Middle, middle, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        var rowBands = new List<int>();
                        foreach (var y in nearbyRows
                            .Select(m => m.Y)
                            .OrderBy(y => y))
                        {
                            if (rowBands.All(existing => Math.Abs(existing - y) > 45))
                                rowBands.Add(y);
                        }

                        // The initial survives if any one of the three tests reaches 2: distinct
                        // variants, signature bands or forename-only bands.
                        if (evidenceVariants < 2
                            && signatureRows.Count < 2
                            && rowBands.Count < 2)
                        {
                            middle = string.Empty;
                        }
                    }

                    // A lower total distance is preferred later, when equal names and
                    // near-duplicates are ranked against each other.
                    int totalDistance = sanitizedMatches.Sum(v => v.Distance);
                    // Uses the same 45-unit band rule as above, applied only to rows whose match
                    // reported an exact surname.
                    var exactRows = new List<int>();
                    foreach (var y in sanitizedMatches
                        .Where(v => v.ExactLast)
                        .Select(v => v.Row.Y)
                        .OrderBy(y => y))
                    {
                        if (exactRows.All(existing => Math.Abs(existing - y) > 45))
                            exactRows.Add(y);
                    }

                    int exactRowBands = exactRows.Count;
                    // FirstRelevantY is the smallest Y among matched rows at or below 55% of the
                    // height, or the mention's own Y when none qualify. It later sets the
                    // top-to-bottom order of the printed names.
                    resolved.Add(new ResolvedManuscriptIdentity(
                        TitleIdentity(candidate.First),
                        middle.ToUpperInvariant(),
                        TitleIdentity(candidate.Last),
                        uniqueRowBands.Count,
                        exactRowBands,
                        totalDistance,
                        sanitizedMatches
                            .Where(v => v.Row.Y >= sourceHeight * 0.55)
                            .Select(v => v.Row.Y)
                            .DefaultIfEmpty(candidate.Y)
                            .Min()));
                }
            }

            // Collapse OCR-equivalent name claims before judging ambiguity.
            var resolvedCandidates = resolved
                .GroupBy(r => (
                    r.First.ToUpperInvariant(),
                    r.Middle.ToUpperInvariant(),
                    r.Last.ToUpperInvariant()))
                .Select(g => g
                    .OrderByDescending(r => r.PhysicalOccurrences)
                    .ThenByDescending(r => r.ExactSurnameRows)
                    .ThenBy(r => r.TotalDistance)
                    .First())
                .OrderByDescending(r => r.PhysicalOccurrences)
                .ThenBy(r => r.TotalDistance)
                .ThenBy(r => r.FirstRelevantY)
                .ToList();

            // Merges entries whose first and last names are both within distance 1 of each other,
            // so OCR variants of one person collapse into one entry.
            var deduped = new List<ResolvedManuscriptIdentity>();
            foreach (var candidate in resolvedCandidates
                .OrderByDescending(r => r.PhysicalOccurrences)
                .ThenByDescending(r => r.ExactSurnameRows)
                .ThenBy(r => r.TotalDistance)
                .ThenByDescending(r => !string.IsNullOrEmpty(r.Middle))
                .ThenByDescending(r => r.First.Length))
            {
                // Each candidate is compared against the entries already kept, and the first one
                // that matches on both names is the one it competes with.
                int existingIndex = deduped.FindIndex(existing =>
                    Distance(existing.First, candidate.First) <= 1
                    && Distance(existing.Last, candidate.Last) <= 1);

                if (existingIndex < 0)
                {
                    deduped.Add(candidate);
                    continue;
                }

                var existing = deduped[existingIndex];
                // The rule ranks by more physical bands, then more exact-surname bands, then lower
                // total distance, then having a middle initial when the kept entry has none.
                bool candidateBetter = candidate.PhysicalOccurrences > existing.PhysicalOccurrences
                    || (candidate.PhysicalOccurrences == existing.PhysicalOccurrences
                        && candidate.ExactSurnameRows > existing.ExactSurnameRows)
                    || (candidate.PhysicalOccurrences == existing.PhysicalOccurrences
                        && candidate.ExactSurnameRows == existing.ExactSurnameRows
                        && candidate.TotalDistance < existing.TotalDistance)
                    || (candidate.PhysicalOccurrences == existing.PhysicalOccurrences
                        && candidate.ExactSurnameRows == existing.ExactSurnameRows
                        && candidate.TotalDistance == existing.TotalDistance
                        && !string.IsNullOrEmpty(candidate.Middle)
                        && string.IsNullOrEmpty(existing.Middle));
                if (candidateBetter)
                    deduped[existingIndex] = candidate;
            }
            resolved = deduped
                .OrderBy(r => r.FirstRelevantY)
                .ToList();

            // A consensus identity is added only when it differs from every resolved entry by more
            // than distance 1 on the first name or on the last name.
            if (TryResolveConsensusManuscriptIdentity(
                mentions,
                sourceHeight,
                resolved,
                out var consensus)
                && consensus != null
                && resolved.All(existing =>
                    Distance(existing.First, consensus.First) > 1
                    || Distance(existing.Last, consensus.Last) > 1))
            {
                resolved.Add(consensus);
            }

            // OCR sometimes preserves one grantor's physical mark but loses the
            // second grantor's mark entirely. Recover an independently corroborated
            // second signer so the generated document prints both grantors from the
            // same scanned source that the reader sees on the overlay.
            if (resolved.Count == 1
                && TryRecoverSecondaryManuscriptGrantor(
                    rows,
                    mentions,
                    resolved[0],
                    sourceHeight,
                    out var secondary)
                && secondary != null)
            {
                // Recovery is tried only when exactly one grantor remains, so a second signer is
                // never added on top of two or more names.
                resolved.Add(secondary);
            }

            // Sorts again because the consensus and secondary entries were appended at the end of
            // the list.
            resolved = resolved
                .OrderBy(r => r.FirstRelevantY)
                .ToList();

            if (resolved.Count == 0)
                return false;

            // Keeps at most the three topmost names.
            resolved = resolved
                .Take(3)
                .ToList();

            // Each name prints as "First Last", or as "First M. Last" when the middle initial
            // survived, with " and " between names.
            grantor = string.Join(
                " and ",
                resolved.Select(r => string.IsNullOrEmpty(r.Middle)
                    ? $"{r.First} {r.Last}"
                    : $"{r.First} {r.Middle}. {r.Last}"));
            // Returns false when the joined text is shorter than five characters, but grantor
            // keeps that short text.
            return grantor.Length >= 5;
        }
    }
}
