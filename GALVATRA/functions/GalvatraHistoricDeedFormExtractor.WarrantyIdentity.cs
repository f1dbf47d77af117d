/*
 * Reads a grantee identity of the form "X. Y. Surname" from scanned deed pages, and checks a known
 * identity's surname against the page. It crops regions placed relative to anchor words from
 * earlier OCR and reads them with a recognizer held in _historicV6Recognizer, which callers create
 * on first use through TryCreate; if creation fails they return false.
 * TryResolveRepeatedWarrantyGrantee anchors on a WARRANT/FOREVER pair, reads six crop variants and
 * passes the collected fragments to TryResolveWarrantyIdentityFragments, which votes across
 * variants. TryResolveWrappedRepeatedGrantee anchors on UNTO SAID and reads each initial and the
 * surname from its own crop, the second initial through Tesseract. Every returned identity first
 * passes NormalizeTextIdentity and LooksSupportedParty.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns true when the primary reading or one of up to 11 alternatives of the cropped rect
    /// holds a 3–16 letter run that differs from the surname's letters by at most one in length and
    /// at most 1 by Distance. For example, surname "O'Neil" becomes "ONEIL" and a reading "ONELL"
    /// matches. Any exception during cropping or recognition yields false.
    /// </summary>
    private bool HistoricModelCorroboratesIdentitySurname(
        SKBitmap source,
        Rect rect,
        string identity)
    {
        // && binds tighter than ||, so TryCreate runs only while the field is null; the last check
        // also rejects a TryCreate that reported success but left the field null.
        if (!TryGetIdentitySurname(identity, out var surname)
            || _historicV6Recognizer is null
                && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)
            || _historicV6Recognizer is null)
        {
            return false;
        }

        try
        {
            using var crop = Crop(source, rect, 0);
            var historic = _historicV6Recognizer.RecognizeExactWithAlternatives(
                crop,
                0,
                0,
                crop.Width,
                crop.Height,
                12);
            // Surnames with fewer than 3 letters are rejected, because the pattern below never
            // matches runs shorter than 3.
            var expected = Regex.Replace(surname, "[^A-Za-z]", string.Empty).ToUpperInvariant();
            if (expected.Length < 3)
            {
                return false;
            }
            // The primary reading comes first. A null text is treated as empty so Regex.Matches
            // does not receive null.
            foreach (var text in new[] { historic.Reading.Text }.Concat(
                historic.Alternatives.Take(11).Select(alternative => alternative.Text)))
            {
                foreach (Match match in Regex.Matches(
                    text ?? string.Empty,
                    "[A-Za-z]{3,16}"))
                {
                    var observed = match.Value.ToUpperInvariant();
                    if (Math.Abs(observed.Length - expected.Length) <= 1
                        && Distance(observed, expected) <= 1)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Reads the grantee next to a "WARRANT ... FOREVER" phrase in the middle band of the page,
    /// using 2 crop rectangles × 3 preprocessing variants. Fragments from every variant are pooled
    /// so that agreement between variants, not one reading, decides the result.
    /// </summary>
    private bool TryResolveRepeatedWarrantyGrantee(
        SKBitmap source,
        IReadOnlyList<WordBox> words,
        out string grantee)
    {
        grantee = string.Empty;
        if (_historicV6Recognizer is null
            && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)
            || _historicV6Recognizer is null)
        {
            return false;
        }

        // Takes the topmost word that is Similar to WARRANT with tolerance 2 and whose Y lies
        // strictly between 48% and 72% of the page height.
        var warrant = words
            .Where(w => w.Y > source.Height * 0.48
                && w.Y < source.Height * 0.72)
            .Where(w => Similar(w.Text, "WARRANT", 2))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (warrant is null)
        {
            return false;
        }
        // FOREVER must lie to the right of the anchor and within max(65, 3 × anchor height)
        // vertically. For an anchor 30 px tall, that limit is 90 px.
        var forever = words.Any(w => Math.Abs(w.Y - warrant.Y)
            <= Math.Max(65, warrant.Height * 3)
            && w.X > warrant.X
            && Similar(w.Text, "FOREVER", 2));
        if (!forever)
        {
            return false;
        }

        // Two slightly shifted rectangles placed relative to the anchor, so a misplaced crop in
        // one can be outvoted by the other.
        var cropRects = new[]
        {
            RelativeToAnchorRect(
                source,
                warrant,
                0.1906,
                -0.0032,
                0.1513,
                0.0225),
            RelativeToAnchorRect(
                source,
                warrant,
                0.197,
                -0.0053,
                0.142,
                0.0257)
        };
        // Scale, height factor and blur are passed to BuildWarrantyIdentityCrop; the first variant
        // leaves the crop unscaled and unblurred.
        var cropVariants = new[]
        {
            (Scale: 1.0, Height: 1.0, Blur: 0.0),
            (Scale: 1.8, Height: 1.0, Blur: 0.03),
            (Scale: 1.8, Height: 0.8, Blur: 0.03)
        };
        var fragments = new List<WarrantyIdentityFragment>();
        // Runs 1 through 6 across rect × variant. Each fragment carries it so that resolution
        // counts distinct variants rather than repeated alternatives.
        var variant = 0;
        foreach (var rect in cropRects)
        {
            foreach (var cropVariant in cropVariants)
            {
                variant++;
                try
                {
                    using var crop = BuildWarrantyIdentityCrop(
                        source,
                        rect,
                        cropVariant.Scale,
                        cropVariant.Height,
                        cropVariant.Blur);
                    var result = _historicV6Recognizer.RecognizeExactWithAlternatives(
                        crop,
                        0,
                        0,
                        crop.Width,
                        crop.Height,
                        12);
                    // Rank 0 is the primary reading and ranks 1–8 are alternatives, so the rank
                    // weights follow list position.
                    var rankedTexts = new List<string?> { result.Reading.Text };
                    rankedTexts.AddRange(result.Alternatives
                        .Take(8)
                        .Select(alternative => alternative.Text));
                    for (var rank = 0; rank < rankedTexts.Count; rank++)
                    {
                        foreach (var fragment in ExtractWarrantyIdentityFragments(
                            rankedTexts[rank]))
                        {
                            fragments.Add(new WarrantyIdentityFragment(
                                fragment.First,
                                fragment.Second,
                                fragment.Surname,
                                variant,
                                rank));
                        }
                    }
                }
                catch
                {
                }
                // After variant 4 (all three variants of the first rect plus the first of the
                // second), an early resolve is tried. On success the last two variants are
                // skipped; otherwise the final call uses all six.
                if (variant == 4
                    && TryResolveWarrantyIdentityFragments(fragments, out grantee))
                {
                    return true;
                }
            }
        }

        return TryResolveWarrantyIdentityFragments(fragments, out grantee);
    }

    /// <summary>
    /// Scores each candidate letter or surname by summing, per variant, the best
    /// WarrantyIdentityRankWeight among its fragments. A value repeated in several alternatives of
    /// one variant therefore counts once for that variant.
    /// </summary>
    private static bool TryResolveWarrantyIdentityFragments(
        IReadOnlyList<WarrantyIdentityFragment> fragments,
        out string grantee)
    {
        grantee = string.Empty;
        if (fragments.Count == 0)
        {
            return false;
        }

        var firsts = fragments
            .Where(f => f.FirstInitial.HasValue)
            .GroupBy(f => char.ToUpperInvariant(f.FirstInitial!.Value))
            .Select(g => new
            {
                Value = g.Key,
                Variants = g.Select(f => f.Variant).Distinct().Count(),
                Score = g.GroupBy(f => f.Variant)
                    .Sum(v => v.Max(f => WarrantyIdentityRankWeight(f.Rank)))
            })
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Variants)
            .ToList();
        // The first initial needs at least 2 supporting variants and a strictly higher score than
        // the runner-up. Equal scores fail even if the variant counts differ.
        if (firsts.Count == 0 || firsts[0].Variants < 2
            || firsts.Count > 1 && firsts[0].Score <= firsts[1].Score)
        {
            return false;
        }
        var seconds = fragments
            .Where(f => f.SecondInitial.HasValue)
            .GroupBy(f => char.ToUpperInvariant(f.SecondInitial!.Value))
            .Select(g => new
            {
                Value = g.Key,
                Variants = g.Select(f => f.Variant).Distinct().Count(),
                Score = g.GroupBy(f => f.Variant)
                    .Sum(v => v.Max(f => WarrantyIdentityRankWeight(f.Rank)))
            })
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Variants)
            .ToList();
        // The second initial is held to a stricter rule: at least 3 supporting variants, and again
        // a strict lead in score.
        if (seconds.Count == 0 || seconds[0].Variants < 3
            || seconds.Count > 1 && seconds[0].Score <= seconds[1].Score)
        {
            return false;
        }

        // Surnames need at least 4 characters and support from 2 variants. They are grouped
        // case-insensitively, with the key taking the casing of the first fragment in its group,
        // and ranked by variant count, then score, then length.
        var surnameCandidates = fragments
            .Where(f => f.Surname.Length >= 4)
            .GroupBy(f => f.Surname, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Value = g.Key,
                Variants = g.Select(f => f.Variant).Distinct().Count(),
                Score = g.GroupBy(f => f.Variant)
                    .Sum(v => v.Max(f => WarrantyIdentityRankWeight(f.Rank)))
            })
            .Where(x => x.Variants >= 2)
            .OrderByDescending(x => x.Variants)
            .ThenByDescending(x => x.Score)
            .ThenByDescending(x => x.Value.Length)
            .ToList();
        if (surnameCandidates.Count == 0)
        {
            return false;
        }
        var surname = surnameCandidates[0].Value;
        // Prefers a candidate exactly one character longer that starts with the winner. For
        // example, if "SMIT" wins and "SMITH" has 2 variants, the result becomes SMITH.
        var extendedSurnameCandidates = surnameCandidates
            .Where(x => x.Value.Length == surname.Length + 1
                && x.Value.StartsWith(surname, StringComparison.OrdinalIgnoreCase)
                && x.Variants >= 2)
            .OrderByDescending(x => x.Variants)
            .ThenByDescending(x => x.Score)
            .ToList();
        if (extendedSurnameCandidates.Count > 0)
        {
            // Two extensions with equal variant counts and equal scores are ambiguous, so the
            // whole resolution fails rather than picking one.
            if (extendedSurnameCandidates.Count > 1
                && extendedSurnameCandidates[0].Variants
                    == extendedSurnameCandidates[1].Variants
                && extendedSurnameCandidates[0].Score
                    == extendedSurnameCandidates[1].Score)
            {
                return false;
            }
            surname = extendedSurnameCandidates[0].Value;
        }
        // Produces text such as "J. R. SMITH" before normalization.
        var identity = $"{firsts[0].Value}. {seconds[0].Value}. {surname}";

        identity = NormalizeTextIdentity(identity);
        if (!LooksSupportedParty(identity))
        {
            return false;
        }
        grantee = identity;
        return true;
    }

    /// <summary>
    /// Handles a grantee that follows "UNTO SAID" near the end of a line, reading the two initials
    /// and the surname from separate crops anchored on SAID.
    /// </summary>
    private bool TryResolveWrappedRepeatedGrantee(
        TesseractOCR.Engine engine,
        SKBitmap source,
        IReadOnlyList<WordBox> words,
        string? detailFolder,
        int pageNumber,
        out string grantee)
    {
        grantee = string.Empty;
        if (_historicV6Recognizer is null
            && !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer)
            || _historicV6Recognizer is null)
        {
            return false;
        }

        // Takes the topmost SAID that lies strictly between 45% and 68% of the page height and has
        // a word Similar to UNTO on its left. That word's right edge must sit less than 20% of the
        // page width before SAID, and the vertical centres must be within max(65, 2 × SAID
        // height).
        var said = words
            .Where(w => w.Y > source.Height * 0.45
                && w.Y < source.Height * 0.68)
            .Where(w => Similar(w.Text, "SAID", 2))
            .Where(s => words.Any(w => w.X < s.X
                && s.X - (w.X + w.Width) < source.Width * 0.20
                && Math.Abs(w.Y + w.Height / 2 - (s.Y + s.Height / 2))
                    <= Math.Max(65, s.Height * 2)
                && Similar(w.Text, "UNTO", 1)))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        // An anchor left of 42% of the page width is rejected.
        if (said is null || said.X < source.Width * 0.42)
        {
            return false;
        }
        // The reads run in order and stop at the first failure. The second initial writes image
        // files into detailFolder.
        if (!TryReadWrappedFirstInitial(source, said, out var first)
            || !TryReadWrappedSecondInitial(
                engine,
                source,
                said,
                detailFolder,
                pageNumber,
                out var second)
            || !TryReadWrappedSurname(source, said, out var surname))
        {
            return false;
        }
        var identity = NormalizeTextIdentity($"{first}. {second}. {surname}");
        if (!LooksSupportedParty(identity))
        {
            return false;
        }
        grantee = identity;
        return true;
    }

    /// <summary>
    /// Reads one letter from a small crop beside SAID. It uses the existing recognizer and does not
    /// create it.
    /// </summary>
    private bool TryReadWrappedFirstInitial(
        SKBitmap source,
        WordBox said,
        out char initial)
    {
        initial = '\0';
        if (_historicV6Recognizer is null)
        {
            return false;
        }
        var rect = RelativeToAnchorRect(
            source,
            said,
            -0.036,
            0.004,
            0.090,
            0.030);
        try
        {
            using var crop = BuildWarrantyIdentityCrop(source, rect, 1, 1, 0);
            var result = _historicV6Recognizer.RecognizeExactWithAlternatives(
                crop,
                0,
                0,
                crop.Width,
                crop.Height,
                6);
            var primary = Regex.Replace(result.Reading.Text ?? string.Empty, "[^A-Za-z]", string.Empty);
            // A primary reading that reduces to exactly one letter is accepted without voting.
            if (primary.Length == 1)
            {
                initial = char.ToUpperInvariant(primary[0]);
                return true;
            }
            var votes = new Dictionary<char, int>();
            // The rank advances even for skipped candidates, so each weight matches the
            // candidate's position in the primary-plus-alternatives list.
            var rank = 0;
            foreach (var candidate in new[] { result.Reading.Text }
                .Concat(result.Alternatives.Take(6).Select(alternative => alternative.Text)))
            {
                var compact = Regex.Replace(candidate ?? string.Empty, "[^A-Za-z]", string.Empty);
                if (compact.Length != 1)
                {
                    rank++;
                    continue;
                }
                var value = char.ToUpperInvariant(compact[0]);
                votes[value] = votes.GetValueOrDefault(value) + WarrantyIdentityRankWeight(rank);
                rank++;
            }
            if (votes.Count == 0)
            {
                return false;
            }
            var ordered = votes.OrderByDescending(x => x.Value).ThenBy(x => x.Key).ToList();
            // A tie for the top vote fails; ordering by Key only makes the list order stable.
            if (ordered.Count > 1 && ordered[0].Value <= ordered[1].Value)
            {
                return false;
            }
            initial = ordered[0].Key;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the second initial with Tesseract in single-character mode from two crops at different
    /// horizontal offsets from SAID. Both crops must yield the same letter.
    /// </summary>
    private static bool TryReadWrappedSecondInitial(
        TesseractOCR.Engine engine,
        SKBitmap source,
        WordBox said,
        string? detailFolder,
        int pageNumber,
        out char initial)
    {
        initial = '\0';
        var votes = new List<char>();
        var offsets = new[] { 0.023, 0.035 };
        var variant = 0;
        foreach (var offset in offsets)
        {
            var rect = RelativeToAnchorRect(
                source,
                said,
                offset,
                0,
                0.038,
                0.034);
            using var crop = Crop(source, rect, 0);
            // Enlarges the crop 8× on a white background with Mitchell cubic sampling; a 40×30
            // crop becomes 320×240.
            using var scaled = new SKBitmap(
                crop.Width * 8,
                crop.Height * 8,
                SKColorType.Rgba8888,
                SKAlphaType.Premul);
            using (var canvas = new SKCanvas(scaled))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(
                    crop,
                    new SKRect(0, 0, crop.Width, crop.Height),
                    new SKRect(0, 0, scaled.Width, scaled.Height),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
            // Requires a non-null detailFolder, because the enlarged image is saved there and
            // reloaded by Tesseract from that path. The variant counter gives the files names
            // ending -01 and -02.
            var path = Path.Combine(detailFolder!, $"page-{pageNumber:000}-galvatra-wrapped-grantee-initial-{++variant:00}.png");
            Save(scaled, path);
            try
            {
                // Limits recognition to uppercase A–Z. The finally block clears the whitelist so
                // later uses of the shared engine are not restricted.
                engine.SetVariable("tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZ");
                using var image = TesseractOCR.Pix.Image.LoadFromFile(path);
                using var page = engine.Process(image, TesseractOCR.Enums.PageSegMode.SingleChar);
                var letter = Regex.Replace(page.Text ?? string.Empty, "[^A-Z]", string.Empty);
                if (letter.Length == 1)
                {
                    votes.Add(letter[0]);
                }
            }
            catch
            {
            }
            finally
            {
                engine.SetVariable("tessedit_char_whitelist", string.Empty);
            }
        }
        // With only two offsets, this requires both crops to have produced a letter.
        if (votes.Count < 2)
        {
            return false;
        }
        var selected = votes.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First();
        // Both letters must agree. 'R' and 'R' gives R, while 'R' and 'B' fails.
        if (selected.Count() < 2)
        {
            return false;
        }
        initial = selected.Key;
        return true;
    }
}
