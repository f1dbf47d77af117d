/*
 * Resolves deed party names from OCR output of a page. Grantors come from
 * TryResolveFirstInstrumentFocusedGrantors, which picks capitalized words repeated in the first
 * instrument's text and finds fuzzy-matching word boxes on the page. It crops same-row clusters
 * around those boxes, re-reads them with a lazily created recognizer stored in
 * _historicV6Recognizer, and turns the readings into evidence through
 * AddPrintedV6IdentityEvidence, ExtractPrintedIdentityCandidates and
 * FirstInstrumentSupportsIdentity. Evidence is grouped, ranked and reduced to at most two names.
 * The grantee comes from TryResolveFirstInstrumentTextGrantee, which uses text patterns alone.
 */
using RapidOcrNet;
using SkiaSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns true with one name, or two names joined by " and ", only when some re-read crop
    /// yields a candidate that the first instrument's own text supports. Otherwise it returns false
    /// and grantors stays empty.
    /// </summary>
    private bool TryResolveFirstInstrumentFocusedGrantors(
        SKBitmap source,
        IReadOnlyList<WordBox> words,
        string firstInstrumentText,
        out string grantors)
    {
        grantors = string.Empty;
        if (string.IsNullOrWhiteSpace(firstInstrumentText))
            return false;

        // The recognizer is created on first use and cached in the field for later calls; if
        // creation fails, the method gives up at once.
        if (_historicV6Recognizer is null
            && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer))
            return false;

        var recognizer = _historicV6Recognizer;
        if (recognizer is null)
            return false;

        // Clusters must sit above the topmost "Filed" word; with no such word the cap is 92% of
        // page height, e.g. 2760 for a 3000-pixel page.
        var signatureSearchMaxY = (int)(source.Height * 0.92);
        var filedY = words
            .Where(w => w.Text.TrimEnd('.').Equals("Filed", StringComparison.OrdinalIgnoreCase))
            .Select(w => w.Y)
            .DefaultIfEmpty(signatureSearchMaxY)
            .Min();

        var witnessY = words
            .Where(w => System.Text.RegularExpressions.Regex.IsMatch(
                w.Text.TrimEnd('.'),
                @"(?i)^(?:witness|witnesses)$"))
            .Select(w => w.Y)
            .DefaultIfEmpty((int)(source.Height * 0.45))
            .Min();

        // Keeps words of 4 to 18 characters that start with a capital, contain a lowercase letter,
        // are not stop or deed vocabulary, and occur at least twice (case-insensitively). Most
        // frequent and then longest come first, e.g. "Smith" seen three times ranks above "Jones"
        // seen twice. Only 3 are kept in low-memory mode, otherwise 10.
        var identityTokens = System.Text.RegularExpressions.Regex
            .Matches(firstInstrumentText, @"[A-Za-z][A-Za-z'-]{2,17}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .Where(t => t.Length >= 4
                && !IsIdentityStopToken(t)
                && !System.Text.RegularExpressions.Regex.IsMatch(
                    t,
                    @"(?i)^(?:Texas|County|State|August|record|recorded|Filed|Book|Page|Block|Survey|Ranch|Deeds|Notary|Public|white|brick|road|corner|tract|described|known)$"))
            .GroupBy(t => t.ToUpperInvariant())
            .Select(g => (Word: g.First(), Hits: g.Count()))
            .Where(x => x.Hits >= 2 && x.Word.Length > 1 && char.IsUpper(x.Word[0]) && x.Word.Skip(1).Any(char.IsLower))
            .Where(x => x.Word is not
                ("STATE" or "COUNTY" or "TEXAS" or "BEFORE" or "PERSONALLY" or "DESCRIBED" or "KNOWN" or "INSTRUMENT" or "RECORD"))
            .OrderByDescending(x => x.Hits)
            .ThenByDescending(x => x.Word.Length)
            .Take(GalvatraRuntimeTuning.LowMemoryMode ? 3 : 10)
            .ToList();

        if (identityTokens.Count == 0)
            return false;

        var evidence = new List<PrintedV6IdentityEvidence>();
        foreach (var token in identityTokens)
        {
            // Small token agreement is deliberately fuzzy, but short
            // tokens get a tighter edit allowance.
            var allowance = token.Word.Length >= 7 ? 2 : 1;
            // Page words are normalized and compared to the token within the edit allowance, and
            // must lie inside the page body.
            var firstMatches = words.Where(w => Similar(
                    NormalizeHistoricOcrText(w.Text.TrimEnd('.')),
                    token.Word,
                    allowance)
                && IsInsidePageBody(source, w));
            // In low-memory mode only the first matching box per token is used.
            if (GalvatraRuntimeTuning.LowMemoryMode)
                firstMatches = firstMatches.Take(1);
            foreach (var surnameBox in firstMatches)
            {
                // The row band is the box center plus or minus max(18, box height): a box at Y=400
                // with height 30 has center 415 and collects words centered from 385 to 445.
                var surnameCenter = surnameBox.Y + surnameBox.Height / 2;
                var yTolerance = Math.Max(18, surnameBox.Height);
                var rowMembers = words
                    .Where(w => (w.Y + w.Height / 2) < filedY)
                    .Where(w => Math.Abs((w.Y + w.Height / 2) - surnameCenter) <= yTolerance)
                    .OrderBy(w => w.X)
                    .ToList();
                if (rowMembers.Count == 0)
                    continue;

                // The surname box itself can be missing from the row when its center lies at or
                // below the "Filed" cap, so that match is skipped.
                var surnameIndex = rowMembers.FindIndex(w => ReferenceEquals(w, surnameBox));
                if (surnameIndex < 0)
                    continue;

                // Start at the known surname and walk left through
                // same-row printed identity words.
                for (int minimumStart = GalvatraRuntimeTuning.LowMemoryMode ? 2 : 3, dx = 1; dx <= minimumStart; dx++)
                {
                    var start = Math.Max(0, surnameIndex - dx);
                    var cluster = rowMembers.Skip(start).Take(surnameIndex - start + 1).ToList();
                    if (cluster.Count < 2)
                        continue;

                    // Padding is 24 pixels left, 30 right and 12 above and below, clamped to the
                    // bitmap bounds.
                    var left = Math.Max(0, cluster.Min(w => w.X) - 24);
                    var top = Math.Max(0, cluster.Min(w => w.Y) - 12);
                    var right = Math.Min(source.Width, cluster.Max(w => w.X + w.Width) + 30);
                    var bottom = Math.Min(source.Height, cluster.Max(w => w.Y + w.Height) + 12);
                    var width = right - left;
                    var height = bottom - top;
                    // Crops outside 90–620 pixels wide or 35–180 pixels high are skipped, e.g. a
                    // cluster that pads out to 650 pixels wide.
                    if (width < 90 || width > 620 || height < 35 || height > 180)
                        continue;

                    try
                    {
                        var result = recognizer.RecognizeWithAlternatives(source, left, top, width, height, 0);
                        AddPrintedV6IdentityEvidence(
                            evidence,
                            result.Reading.Text,
                            surnameBox.Y,
                            result.Reading.Confidence,
                            firstInstrumentText);

                        // Up to 8 alternatives are scored at 72% of the main confidence with a
                        // 0.20 floor. Because evidence under 0.32 is dropped, alternatives only
                        // count when the main confidence is at least about 0.445, e.g. 0.50 gives
                        // 0.36.
                        foreach (var alternative in result.Alternatives.Take(8))
                            AddPrintedV6IdentityEvidence(
                                evidence,
                                alternative.Text,
                                surnameBox.Y,
                                Math.Max(0.20, result.Reading.Confidence * 0.72),
                                firstInstrumentText);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // PhysicalRows counts distinct page rows for a name: sorted Y values closer than 37 pixels
        // merge, so Ys 400, 410 and 900 make 2 rows. This keeps repeated reads of one spot from
        // outweighing a name found at two places. Names with no text-supported evidence are
        // dropped. Ranking is by rows, then supported count, then initials form ("J. B." before
        // first names), then best score.
        var resolved = evidence
            .GroupBy(e => e.Canonical, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ResolvedPrintedIdentity(
                g.Key,
                g.Select(e => e.Y).OrderBy(y => y).Aggregate(
                    new List<int>(),
                    (ys, y) =>
                    {
                        if (ys.All(v => Math.Abs(v - y) > 36))
                            ys.Add(y);
                        return ys;
                    }).Count,
                g.Count(e => e.TextSupport),
                g.Max(e => e.Score)))
            .Where(r => r.TextSupport > 0)
            .OrderByDescending(r => r.PhysicalRows)
            .ThenByDescending(r => r.TextSupport)
            .ThenByDescending(r => System.Text.RegularExpressions.Regex.IsMatch(r.Canonical, @"^[A-Z]\.\s+[A-Z]\."))
            .ThenByDescending(r => r.Score)
            .ToList();

        if (resolved.Count == 0)
            return false;

        var selected = new List<string>();
        // Greedy pick in rank order, skipping a name 0.82 or more similar to one already chosen,
        // and stopping at two.
        foreach (var candidate in resolved)
        {
            if (selected.Any(existing => PartySimilarity(existing, candidate.Canonical) >= 0.82))
                continue;
            selected.Add(candidate.Canonical);
            if (selected.Count == 2)
                break;
        }
        if (selected.Count == 0)
            return false;

        grantors = string.Join(" and ", selected);
        return true;
    }

    /// <summary>
    /// Starts at 1 for a plausible cluster and adds 2 for two or three boxes, 5 for
    /// letter-punctuation-letter initials, 4 for a kinship or honorific word and 2 per capitalized
    /// word (at most 4), then subtracts 2 for boilerplate words. For "J. B. Smith" over 3 boxes the
    /// score is 1+2+5+2 = 10; text failing the shape check scores 0.
    /// </summary>
    private static int PrintedIdentityClusterScore(string text, int boxCount)
    {
        if (!LooksLikePrintedIdentityCluster(text))
            return 0;

        var score = 1;
        if (boxCount is 2 or 3)
            score += 2;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"[A-Za-z]\s*[\.,]\s*[A-Za-z]"))
            score += 5;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?i)\b(?:wife|husband|mrs|mr)\b"))
            score += 4;
        var surnameWordCount = System.Text.RegularExpressions.Regex.Matches(text, @"\b[A-Z][a-z]{2,}\b").Count;
        score += Math.Min(4, surnameWordCount * 2);
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?i)\b(?:known|names|said|the|to|be|are|both|this|day|county|state|before|personally)\b"))
            score -= 2;
        return score;
    }

    /// <summary>
    /// Rejects blank text, text over 90 characters, text with notarial or recording words, and text
    /// with fewer than 3 letters. What remains passes on initials, a kinship word, or any run of
    /// four letters.
    /// </summary>
    private static bool LooksLikePrintedIdentityCluster(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 90)
            return false;

        if (System.Text.RegularExpressions.Regex.IsMatch(
                text,
                @"(?i)\b(?:county|state|witness|personally|subscribed|foregoing|instrument|purpose|consideration|filed|record|notary|public)\b"))
            return false;

        var letters = text.Count(char.IsLetter);
        if (letters < 3)
            return false;

        return System.Text.RegularExpressions.Regex.IsMatch(text, @"\b[A-Za-z]\.?\s*[A-Za-z]\.?\b")
            || System.Text.RegularExpressions.Regex.IsMatch(text, @"(?i)\b(?:wife|husband|mrs|mr)\b")
            || System.Text.RegularExpressions.Regex.Matches(text, @"[A-Za-z]{4,}").Count >= 1;
    }

    /// <summary>
    /// Blank text or a score under 0.32 adds nothing. Otherwise each extracted candidate accepted
    /// by LooksSupportedParty becomes evidence carrying the crop's surname Y and whether the
    /// instrument text supports it.
    /// </summary>
    private static void AddPrintedV6IdentityEvidence(
        List<PrintedV6IdentityEvidence> evidence,
        string? text,
        int y,
        double score,
        string firstInstrumentText)
    {
        if (string.IsNullOrWhiteSpace(text) || score < 0.32)
            return;

        foreach (var candidateText in ExtractPrintedIdentityCandidates(text))
        {
            if (!LooksSupportedParty(candidateText))
                continue;

            var textSupport = FirstInstrumentSupportsIdentity(firstInstrumentText, candidateText);
            evidence.Add(new PrintedV6IdentityEvidence(
                candidateText,
                y,
                score,
                textSupport));
        }
    }

    /// <summary>
    /// Whitespace is collapsed first. Initials-plus-surname forms are emitted first as "A. B.
    /// Surname", then capitalized first-last pairs. The case-insensitive set stops duplicates
    /// across both passes. Results are produced lazily as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> ExtractPrintedIdentityCandidates(string text)
    {
        var normalized = System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\s+", " ");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            normalized,
            @"(?<![A-Za-z])(?<a>[A-Z])\s*\.?\s*(?<b>[A-Z])\s*\.?\s+(?<last>[A-Z][A-Za-z'-]{2,17})"))
        {
            var candidate = $"{match.Groups["a"].Value}. {match.Groups["b"].Value}. {TitleIdentity(match.Groups["last"].Value)}";
            if (seen.Add(candidate))
                yield return candidate;
        }

        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            normalized,
            @"(?<![A-Za-z])(?<first>[A-Z][a-z]{2,13})\s+(?<last>[A-Z][A-Za-z'-]{2,17})"))
        {
            var candidate = TitleIdentity(match.Groups["first"].Value) + " " + TitleIdentity(match.Groups["last"].Value);
            if (seen.Add(candidate))
                yield return candidate;
        }
    }

    /// <summary>
    /// Needs at least two letter tokens, and the last one (the surname) must appear as a whole word
    /// in the text. For an initials form, the initials must precede the surname with optional ".",
    /// "," or "?" separators, e.g. "J, B. Smith" supports "J. B. Smith". Otherwise the first name
    /// must directly precede the surname. Either way, a surname seen twice or more is enough.
    /// </summary>
    private static bool FirstInstrumentSupportsIdentity(string text, string canonical)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(canonical))
            return false;

        var tokens = System.Text.RegularExpressions.Regex.Matches(canonical, @"[A-Za-z]+")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .ToArray();
        if (tokens.Length < 2)
            return false;

        var surname = tokens[^1];
        var surnameHits = System.Text.RegularExpressions.Regex.Matches(
            text,
            @"(?i)\b" + System.Text.RegularExpressions.Regex.Escape(surname) + @"\b").Count;
        if (surnameHits == 0)
            return false;

        // Accept the exact initials-and-surname pattern, or a surname that
        // occurs more than once in the first instrument.
        if (tokens.Length >= 3 && tokens[0].Length == 1 && tokens[1].Length == 1)
        {
            var initialPattern =
                $@"(?i)\b{System.Text.RegularExpressions.Regex.Escape(tokens[0])}\s*[\.,?]?\s*{System.Text.RegularExpressions.Regex.Escape(tokens[1])}\s*[\.,?]?\s+{System.Text.RegularExpressions.Regex.Escape(surname)}\b";
            return System.Text.RegularExpressions.Regex.IsMatch(text, initialPattern) || surnameHits >= 2;
        }

        var first = tokens[0];
        return System.Text.RegularExpressions.Regex.IsMatch(
            text,
            $@"(?i)\b{System.Text.RegularExpressions.Regex.Escape(first)}\s+{System.Text.RegularExpressions.Regex.Escape(surname)}\b")
            || surnameHits >= 2;
    }

    /// <summary>
    /// Collects names after "unto the said" (or "scid") and before "his/her/their heir", each made
    /// of 1 to 3 initials or digits and a surname. The ignore-case option also lets lowercase
    /// letters match. Candidates whose surname has 3 or more letters and occurs at least twice in
    /// the text are kept; the one with the most hits wins, with ties broken by NameShapeScore.
    /// </summary>
    private static bool TryResolveFirstInstrumentTextGrantee(string text, out string grantee)
    {
        grantee = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var targets = new List<string>();
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            text,
            @"(?is)\bunto\s+the\s+s(?:aid|cid)\s+(?<name>(?:[A-Z0-9]\s*[\.,?]?\s*){1,3}[A-Z][A-Za-z'-]{2,17})"))
        {
            var candidate = NormalizeTextIdentity(match.Groups["name"].Value);
            if (LooksSupportedParty(candidate))
                targets.Add(candidate);
        }

        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            text,
            @"(?is)\bsaid\s+(?<name>(?:[A-Z0-9]\s*[\.,?]?\s*){1,3}[A-Z][A-Za-z'-]{2,17})\s*,?\s+(?:his|her|their)\s+heir"))
        {
            var candidate = NormalizeTextIdentity(match.Groups["name"].Value);
            if (LooksSupportedParty(candidate))
                targets.Add(candidate);
        }

        if (targets.Count == 0)
            return false;

        var selected = targets
            .Select(value => new
            {
                Value = value,
                Surname = System.Text.RegularExpressions.Regex.Matches(value, @"[A-Za-z]+")
                    .Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => m.Value)
                    .LastOrDefault() ?? string.Empty
            })
            .Where(x => x.Surname.Length >= 3)
            .Select(x => new
            {
                x.Value,
                Hits = System.Text.RegularExpressions.Regex.Matches(
                    text,
                    @"(?i)\b" + System.Text.RegularExpressions.Regex.Escape(x.Surname) + @"\b").Count
            })
            .Where(x => x.Hits >= 2)
            .OrderByDescending(x => x.Hits)
            .ThenByDescending(x => NameShapeScore(x.Value))
            .ToList();
        if (selected.Count == 0)
            return false;

        grantee = selected[0].Value;
        return true;
    }

    /// <summary>
    /// Collapses whitespace and trims edge punctuation. A two-initial form has its initials mapped
    /// through NormalizeHistoricInitial, e.g. "7. B. jones" becomes "T. B. " plus the titled
    /// surname. If an initial maps to nothing, or neither pattern fits, the cleaned text is
    /// returned as is.
    /// </summary>
    private static string NormalizeTextIdentity(string raw)
    {
        var cleaned = System.Text.RegularExpressions.Regex
            .Replace(raw ?? string.Empty, @"\s+", " ")
            .Trim(' ', ',', '.', ';', ':');

        var initialsMatch = System.Text.RegularExpressions.Regex.Match(
            cleaned,
            @"(?i)^(?<a>[A-Za-z0-9])\s*[\.,?]?\s*(?<b>[A-Za-z0-9])\s*[\.,?]?\s+(?<last>[A-Za-z'-]{3,18})$");
        if (initialsMatch.Success)
        {
            var first = NormalizeHistoricInitial(initialsMatch.Groups["a"].Value);
            var second = NormalizeHistoricInitial(initialsMatch.Groups["b"].Value);
            if (first.Length == 1 && second.Length == 1)
                return $"{first}. {second}. {TitleIdentity(initialsMatch.Groups["last"].Value)}";
        }

        var match = System.Text.RegularExpressions.Regex.Match(
            cleaned,
            @"(?i)^(?<first>[A-Za-z]{3,14})\s+(?<last>[A-Za-z'-]{3,18})$");
        return match.Success
            ? TitleIdentity(match.Groups["first"].Value) + " " + TitleIdentity(match.Groups["last"].Value)
            : cleaned;
    }

    private static string NormalizeHistoricInitial(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Only the first character is used.
        var c = char.ToUpperInvariant(value[0]);
        return c switch
        {
            // Manuscript initials frequently lose orientation: a
            // rotated T can come out as `7`. Normalize only these
            // exact-initial shape confusions.
            '7' => "T",
            '0' => "O",
            '1' => "I",
            '8' => "S",
            _ => char.IsLetter(c) ? c.ToString() : string.Empty
        };
    }

    /// <summary>
    /// Counts how many of the ten deed words have a fuzzy match among the text's words of three or
    /// more letters. Words of six or more letters allow two edits and shorter ones allow one. At
    /// least two distinct matched words are required.
    /// </summary>
    private static bool LooksPotentiallyHistoricManuscript(string text)
    {
        var tokens = System.Text.RegularExpressions.Regex
            .Matches(text ?? string.Empty, @"[A-Za-z]{3,}")
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(m => m.Value)
            .ToArray();
        var deedHits = 0;
        foreach (var expected in new[] { "DEED", "ACRE", "ROOD", "POLE", "COUNTY", "STATE", "HEIRS", "ASSIGNS", "WITNESS", "RECORD" })
        {
            var allowance = expected.Length >= 6 ? 2 : 1;
            if (tokens.Any(t => Similar(t, expected, allowance)))
                deedHits++;
        }

        return deedHits >= 2;
    }
}
