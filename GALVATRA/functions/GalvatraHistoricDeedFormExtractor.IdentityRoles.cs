/*
 * Reads grantor and grantee names from the image of a historic deed page, and separately decides
 * whether the page's text reads as a plain grant-and-convey deed. Identity extraction tries
 * several strategies in a fixed order. First come word anchors found on the page. Next, when the
 * opening reads "KNOW ALL MEN ... PRESENTS", a two-grantor layout is tried. Then come fixed-region
 * templates A and B. The OCR word boxes decide which templates are tried and in what order. Each
 * strategy hands its regions to the shared identity helpers, and a result is kept only when
 * LooksSupportedParty accepts every name.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns true with instrument set to "Deed" only when the text passes several checks in turn.
    /// It must have no keyword of another deed type and no WARRANT ... FOREVER phrasing. It must
    /// have a GRANT/SELL word with CONVEY to its right on the same label line. Below that line, it
    /// needs at least two of the three property words and two of the four habendum words.
    /// </summary>
    private static bool TryResolveHistoricGenericDeed(IReadOnlyList<WordBox> words, string? mainText, out string instrument)
    {
        instrument = string.Empty;
        // Whitespace, including line breaks, is collapsed to single spaces so that multi-word
        // phrases such as "DEED OF TRUST" still match when OCR split them across lines.
        var plain = Regex.Replace(mainText ?? string.Empty, @"\s+", " ");
        if (Regex.IsMatch(plain, @"(?i)\b(?:DEED\s+OF\s+TRUST|TRUSTEE|BENEFICIARY|MINERAL|ROYALTY|EASEMENT|RIGHT\s*[- ]?OF\s*[- ]?WAY|SHERIFF|TAX\s+DEED|QUITCLAIM)\b"))
            return false;
        // The (?s) flag lets '.' cross any remaining line breaks. A word starting with WARRANT
        // followed within 80 characters by FOREVER marks warranty language, and such pages are
        // left to other handling.
        if (Regex.IsMatch(plain, @"(?is)\bWARRANT\w*\b.{0,80}\bFOREVER\b"))
            return false;

        // Candidates are ordered top to bottom, so the first GRANT/SELL word with a CONVEY partner
        // on its line becomes the anchor.
        var candidates = words
            .Where(w => Similar(w.Text, "GRANT", 2) || Similar(w.Text, "SELL", 1))
            .OrderBy(w => w.Y)
            .ToList();
        WordBox? probe = null;
        WordBox? convey = null;
        foreach (var candidate in candidates)
        {
            // Only the leftmost CONVEY to the right of the candidate on the same label line is
            // taken.
            var nearby = words
                .Where(w => w.X > candidate.X
                    && Similar(w.Text, "CONVEY", 2)
                    && OnSameLabelLine(candidate, w))
                .OrderBy(w => w.X)
                .FirstOrDefault();
            if (nearby is null)
                continue;
            probe = candidate;
            convey = nearby;
            break;
        }

        if (probe is null || convey is null)
            return false;

        // Every later test looks only at words below the CONVEY anchor, because Y grows downward
        // in the bitmap.
        var hasPremises = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "PREMISES", 2));
        var hasRights = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "RIGHTS", 2));
        var hasAppurtenances = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "APPURTENANCES", 3));
        // Two of three is enough. For example, PREMISES and RIGHTS found without APPURTENANCES
        // gives a count of 2 and passes.
        if (new[] { hasPremises, hasRights, hasAppurtenances }.Count(value => value) < 2)
            return false;

        var hasHeirs = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "HEIRS", 2));
        var hasAssigns = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "ASSIGNS", 2));
        var hasForever = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "FOREVER", 2));
        var hasDefend = words.Any(w => w.Y > convey.Y
            && Similar(w.Text, "DEFEND", 2));
        // The same rule applies to the closing words: two of HEIRS, ASSIGNS, FOREVER and DEFEND
        // must be present.
        if (new[] { hasHeirs, hasAssigns, hasForever, hasDefend }.Count(value => value) < 2)
            return false;

        instrument = "Deed";
        return true;
    }

    /// <summary>
    /// The `using` declaration keeps the trace open until the method returns, so the measurement
    /// covers the whole identity resolution for this page.
    /// </summary>
    private bool TimedTryResolveHistoricIdentityRoles(SKBitmap source, IReadOnlyList<WordBox> words, string? detailFolder, int pageNumber, out string grantor, out string grantee)
    {
        using var _ = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-fallback-identity-model");
        return TryResolveHistoricIdentityRoles(source, words, out grantor, out grantee);
    }

    /// <summary>
    /// The order of attempts matters because the first success wins. On failure both outputs are
    /// empty, except when a template attempt left values behind before the later strategies also
    /// failed.
    /// </summary>
    private bool TryResolveHistoricIdentityRoles(SKBitmap source, IReadOnlyList<WordBox> words, out string grantor, out string grantee)
    {
        grantor = string.Empty;
        grantee = string.Empty;
        // The recognizer is created lazily on the first call and cached in the instance field for
        // later pages. If creation fails, the method returns false without trying any strategy.
        if (_historicIdentityRecognizer is null && !GalvatraHistoricV6Recognizer.TryCreateIdentity(out _historicIdentityRecognizer))
            return false;
        // This guards the case where creation reported success but left the field null.
        if (_historicIdentityRecognizer is null)
            return false;

        if (TryResolveAnchoredOpeningIdentityRoles(source, words, out grantor, out grantee))
            return true;

        // When the two-grantor opening is detected, that layout is tried before the A/B templates.
        // In that case grantee stays empty, since only the grantor is read.
        var hasKnowPresentsTwoGrantors = LooksLikeTwoGrantorOpeningTemplate(source, words);
        if (hasKnowPresentsTwoGrantors && TryResolveTwoGrantorOpeningIdentity(source, out grantor))
            return true;

        var hasKnowPresentsGrant = LooksLikeTemplateAOpening(source, words);
        var hasPresentsDollars = LooksLikeTemplateBOpening(source, words);

        // In low-memory mode a template runs only when its own opening was detected. B goes first,
        // and the untested fallbacks below are skipped.
        if (GalvatraRuntimeTuning.LowMemoryMode)
        {
            if (hasPresentsDollars && TryResolveIdentityTemplateB(source, out grantor, out grantee))
                return true;
            if (hasKnowPresentsGrant && TryResolveIdentityTemplateA(source, out grantor, out grantee))
                return true;
            return false;
        }

        // Otherwise both templates are tried, and the detected DOLLARS opening only decides
        // whether B or A goes first.
        if (hasPresentsDollars)
        {
            if (TryResolveIdentityTemplateB(source, out grantor, out grantee))
                return true;
            if (TryResolveIdentityTemplateA(source, out grantor, out grantee))
                return true;
        }
        else
        {
            if (TryResolveIdentityTemplateA(source, out grantor, out grantee))
                return true;
            if (TryResolveIdentityTemplateB(source, out grantor, out grantee))
                return true;
        }

        // The last fallback is tried only if it was not already tried above. Grantee is cleared
        // because the failed template calls may have set it.
        if (!hasKnowPresentsTwoGrantors && TryResolveTwoGrantorOpeningIdentity(source, out grantor))
        {
            grantee = string.Empty;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Template A reads each party by passing two overlapping fixed regions to
    /// ResolvePairedIdentity. Both names must be accepted.
    /// </summary>
    private bool TryResolveIdentityTemplateA(SKBitmap source, out string grantor, out string grantee)
    {
        grantor = ResolvePairedIdentity(
            source,
            Rect.From(source, 0.1049, 0.134, 0.2017, 0.0399),
            Rect.From(source, 0.121, 0.1425, 0.1856, 0.0356));
        grantee = ResolvePairedIdentity(
            source,
            Rect.From(source, 0.5648, 0.248, 0.234, 0.0413),
            Rect.From(source, 0.5849, 0.2537, 0.2017, 0.0328));
        return LooksSupportedParty(grantor) && LooksSupportedParty(grantee);
    }

    /// <summary>
    /// Template B reads the grantor from one region and the grantee through
    /// ResolveBestInitialedIdentity, which takes the extra argument 205.
    /// </summary>
    private bool TryResolveIdentityTemplateB(SKBitmap source, out string grantor, out string grantee)
    {
        grantor = ResolveSingleIdentity(source, Rect.From(source, 0.1936, 0.077, 0.2299, 0.0513));
        grantee = ResolveBestInitialedIdentity(source, Rect.From(source, 0.407, 0.2055, 0.363, 0.0627), 205);
        return LooksSupportedParty(grantor) && LooksSupportedParty(grantee);
    }

    /// <summary>
    /// Each word must fall inside a band given as a fraction of the page. For example, on a
    /// 3300-pixel-high page, KNOW must lie between Y 231 and 528. GRANT and CONVEY are only limited
    /// vertically, to the 22–30% band.
    /// </summary>
    private static bool LooksLikeTemplateAOpening(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        var hasKnow = words.Any(w =>
            w.Y > source.Height * 0.07 && w.Y < source.Height * 0.16 &&
            w.X > source.Width * 0.30 && w.X < source.Width * 0.56 &&
            Similar(w.Text, "KNOW", 1));
        var hasPresents = words.Any(w =>
            w.Y > source.Height * 0.22 && w.Y < source.Height * 0.30 &&
            w.X > source.Width * 0.24 && w.X < source.Width * 0.46 &&
            Similar(w.Text, "PRESENTS", 2));
        var hasGrant = words.Any(w =>
            w.Y > source.Height * 0.22 && w.Y < source.Height * 0.30 &&
            Similar(w.Text, "GRANT", 1));
        var hasConvey = words.Any(w =>
            w.Y > source.Height * 0.22 && w.Y < source.Height * 0.30 &&
            Similar(w.Text, "CONVEY", 2));
        return hasKnow && hasPresents && hasGrant && hasConvey;
    }

    /// <summary>
    /// All three anchors are required: PRESENTS in the upper right, THAT at the left just below it,
    /// and DOLLARS on the right slightly lower.
    /// </summary>
    private static bool LooksLikeTemplateBOpening(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        var hasHeader = words.Any(w =>
            w.Y < source.Height * 0.11 &&
            w.X > source.Width * 0.50 &&
            Similar(w.Text, "PRESENTS", 2));
        var hasThat = words.Any(w =>
            w.Y > source.Height * 0.06 && w.Y < source.Height * 0.14 &&
            w.X < source.Width * 0.35 &&
            Similar(w.Text, "THAT", 1));
        var hasDollars = words.Any(w =>
            w.Y > source.Height * 0.10 && w.Y < source.Height * 0.18 &&
            w.X > source.Width * 0.58 &&
            Similar(w.Text, "DOLLARS", 2));
        return hasHeader && hasThat && hasDollars;
    }

    /// <summary>
    /// The test looks for the words KNOW, ALL, MEN and PRESENTS reading left to right on one row in
    /// the top 18% of the page. Each word must be the nearest match to the right of the one before
    /// it.
    /// </summary>
    private static bool LooksLikeTwoGrantorOpeningTemplate(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        var maxY = (int)Math.Round(source.Height * 0.18);
        // The row tolerance never drops below 60 pixels. For example, a 3000-pixel page gives
        // round(54)=54, which is raised to 60, while a 5000-pixel page gives 90.
        var rowTolerance = Math.Max(60, (int)Math.Round(source.Height * 0.018));
        var topWords = words.Where(w => w.Y < maxY).ToList();

        foreach (var know in topWords.Where(w => Similar(w.Text, "KNOW", 1)).OrderBy(w => w.Y))
        {
            // Rows are compared by vertical centers, not tops, so words of different heights on
            // the same line still align.
            var center = know.Y + know.Height / 2;
            var all = topWords
                .Where(w => w.X > know.X && Math.Abs((w.Y + w.Height / 2) - center) <= rowTolerance && Similar(w.Text, "ALL", 1))
                .OrderBy(w => w.X)
                .FirstOrDefault();
            if (all is null)
                continue;
            var men = topWords
                .Where(w => w.X > all.X && Math.Abs((w.Y + w.Height / 2) - center) <= rowTolerance && Similar(w.Text, "MEN", 1))
                .OrderBy(w => w.X)
                .FirstOrDefault();
            if (men is null)
                continue;
            var presents = topWords
                .Where(w => w.X > men.X && Math.Abs((w.Y + w.Height / 2) - center) <= rowTolerance && Similar(w.Text, "PRESENTS", 2))
                .OrderBy(w => w.X)
                .FirstOrDefault();
            if (presents is not null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads two names from side-by-side fixed regions. They count as joint grantors only when both
    /// are accepted, share a surname ignoring case, and are not the same full text. The result is
    /// "first and second".
    /// </summary>
    private bool TryResolveTwoGrantorOpeningIdentity(SKBitmap source, out string grantor)
    {
        grantor = string.Empty;
        var first = ResolvePairedIdentity(
            source,
            Rect.From(source, 0.2017, 0.1269, 0.1210, 0.0328),
            Rect.From(source, 0.1936, 0.1240, 0.1372, 0.0385));
        var second = ResolvePairedIdentity(
            source,
            Rect.From(source, 0.4236, 0.1269, 0.1412, 0.0328),
            Rect.From(source, 0.4034, 0.1226, 0.1815, 0.0428));
        if (!LooksSupportedParty(first) || !LooksSupportedParty(second))
            return false;

        if (!TryGetIdentitySurname(first, out var firstSurname) || !TryGetIdentitySurname(second, out var secondSurname))
            return false;
        if (!string.Equals(firstSurname, secondSurname, StringComparison.OrdinalIgnoreCase) || string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            return false;

        grantor = first + " and " + second;
        return true;
    }

    /// <summary>
    /// The regions are anchored to words found on this page rather than fixed positions. PRESENTS
    /// is found near the top, THAT at the left within 6% of page height below it, and a right-side
    /// SAID with UNTO and CONVEY just to its left. The grantor is read from THAT's row and the
    /// grantee from just below SAID.
    /// </summary>
    private bool TryResolveAnchoredOpeningIdentityRoles(SKBitmap source, IReadOnlyList<WordBox> words, out string grantor, out string grantee)
    {
        grantor = string.Empty;
        grantee = string.Empty;

        var presents = words
            .Where(w => w.Y < source.Height * 0.18)
            .Where(w => Similar(w.Text, "PRESENTS", 2))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (presents is null)
            return false;

        var that = words
            .Where(w => w.Y >= presents.Y && w.Y <= presents.Y + source.Height * 0.06)
            .Where(w => w.X < source.Width * 0.35)
            .Where(w => Similar(w.Text, "THAT", 1))
            .OrderBy(w => Math.Abs(w.Y - presents.Y))
            .FirstOrDefault();
        if (that is null)
            return false;

        var said = words
            .Where(w => w.Y > source.Height * 0.16 && w.Y < source.Height * 0.34)
            .Where(w => w.X > source.Width * 0.68)
            .Where(w => Similar(w.Text, "SAID", 1))
            .Where(w =>
            {
                // The row tolerance is at least 50 pixels, or twice the word height if that is
                // larger. UNTO must lie within 11% of the page width to the left of SAID, and
                // CONVEY within 24%.
                var tol = Math.Max(50, w.Height * 2);
                var hasUnto = words.Any(x => Math.Abs(x.Y - w.Y) <= tol && x.X < w.X && (w.X - x.X) < source.Width * 0.11 && Similar(x.Text, "UNTO", 1));
                var hasConvey = words.Any(x => Math.Abs(x.Y - w.Y) <= tol && x.X < w.X && (w.X - x.X) < source.Width * 0.24 && Similar(x.Text, "CONVEY", 2));
                return hasUnto && hasConvey;
            })
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (said is null)
            return false;

        // Every left and top edge is clamped to stay at least 2 pixels inside the bitmap.
        var openingLeft = Math.Clamp(that.X - (int)Math.Round(source.Width * 0.042), 0, source.Width - 2);
        var openingTop = Math.Clamp(that.Y - (int)Math.Round(source.Height * 0.015), 0, source.Height - 2);
        // The right edge reaches at least 78% of the width, or further if PRESENTS ends further
        // right. It also stays at least 120 pixels past the left edge. For example, on a
        // 2500-pixel-wide page it reaches at least 1950.
        var openingRight = Math.Clamp(Math.Max(presents.X + presents.Width + (int)Math.Round(source.Width * 0.08), (int)Math.Round(source.Width * 0.78)), openingLeft + 120, source.Width);
        var openingBottom = Math.Min(source.Height, openingTop + (int)Math.Round(source.Height * 0.044));

        var grantorLeft = Math.Clamp(that.X - (int)Math.Round(source.Width * 0.021), 0, source.Width - 2);
        var grantorTop = Math.Clamp(that.Y - (int)Math.Round(source.Height * 0.011), 0, source.Height - 2);
        var grantorRight = Math.Clamp((int)Math.Round(source.Width * 0.765), grantorLeft + 120, source.Width);
        var grantorBottom = Math.Min(source.Height, grantorTop + (int)Math.Round(source.Height * 0.036));

        // Rect is built from left, top, width and height here. The minimum heights of 80 and 70
        // pixels apply when the bottom was cut short by the page edge.
        var openingRect = new Rect(openingLeft, openingTop, openingRight - openingLeft, Math.Max(80, openingBottom - openingTop));
        var grantorRect = new Rect(grantorLeft, grantorTop, grantorRight - grantorLeft, Math.Max(70, grantorBottom - grantorTop));

        var labelLeft = Math.Clamp(that.X - (int)Math.Round(source.Width * 0.021), 0, source.Width - 2);
        var labelTop = Math.Clamp(said.Y + (int)Math.Round(source.Height * 0.0025), 0, source.Height - 2);
        // These values are already widths and heights, clamped so the region cannot extend past
        // the right or bottom edge. For example, 2500*0.224 gives 560, limited to the width
        // remaining after labelLeft.
        var labelRight = Math.Clamp((int)Math.Round(source.Width * 0.224), 120, source.Width - labelLeft);
        var labelBottom = Math.Clamp((int)Math.Round(source.Height * 0.026), 65, source.Height - labelTop);

        var nameLeft = Math.Clamp(that.X - (int)Math.Round(source.Width * 0.015), 0, source.Width - 2);
        var nameTop = Math.Clamp(said.Y + (int)Math.Round(source.Height * 0.0036), 0, source.Height - 2);
        var nameRight = Math.Clamp((int)Math.Round(source.Width * 0.206), 120, source.Width - nameLeft);
        var nameBottom = Math.Clamp((int)Math.Round(source.Height * 0.024), 60, source.Height - nameTop);

        var potentialGrantor = ResolvePairedIdentity(
            source,
            openingRect,
            grantorRect);

        var potentialGrantee = ResolvePairedIdentity(
            source,
            new Rect(labelLeft, labelTop, labelRight, labelBottom),
            new Rect(nameLeft, nameTop, nameRight, nameBottom));

        // Both names must be accepted before the more costly surname check runs.
        if (!LooksSupportedParty(potentialGrantor) || !LooksSupportedParty(potentialGrantee))
            return false;

        // The grantee check uses a wider region than the grantee read: it starts further left and
        // is at least 160 pixels wide. Its edges are clamped the same way as the regions above.
        var granteePlaceRect = new Rect(
            Math.Clamp(that.X - (int)Math.Round(source.Width * 0.042), 0, source.Width - 2),
            Math.Clamp(said.Y + (int)Math.Round(source.Height * 0.0048), 0, source.Height - 2),
            Math.Clamp((int)Math.Round(source.Width * 0.309), 160, source.Width - Math.Clamp(that.X - (int)Math.Round(source.Width * 0.042), 0, source.Width - 2)),
            Math.Clamp((int)Math.Round(source.Height * 0.027), 65, source.Height - Math.Clamp(said.Y + (int)Math.Round(source.Height * 0.0048), 0, source.Height - 2)));

        // The surname of each candidate must be confirmed against its own region, or neither name
        // is returned.
        if (!HistoricModelCorroboratesIdentitySurname(source, grantorRect, potentialGrantor) ||
            !HistoricModelCorroboratesIdentitySurname(source, granteePlaceRect, potentialGrantee))
            return false;

        grantor = potentialGrantor;
        grantee = potentialGrantee;
        return true;
    }
}
