/*
 * Computes crop rectangles for party fields on a scanned historic deed page from OCR word boxes
 * and judges OCR'd party readings. Anchor words are found by comparing text with keywords through
 * Similar and limiting them to fractions of the page height. Band edges are then derived from
 * anchor positions, with minimum sizes and clamps to the bitmap. When anchors are missing, the
 * band builders fall back to other anchors or fixed page fractions. NeedsBroadGranteeFallback and
 * PreferHistoricPartyCandidate weigh readings through LooksSupportedParty and NameShapeScore, and
 * BuildBroadGranteeBand widens a tight grantee band.
 */
using System.Text.RegularExpressions;
using SkiaSharp;
using ClosedXML.Excel;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Takes the leftmost literal PRESENTS in the top 60% of the page. Failing that, it tries
        /// each top-half word resembling PRE or containing OF, left to right, and builds a
        /// synthetic PRESENTS box around it. The first candidate that gets a PARTIES-like prefix
        /// wins.
        /// </summary>
        private static WordBox FindHistoricPresentsAnchor(IReadOnlyList<WordBox> words, SKBitmap source) =>
            words.Where(w => w.Text.Equals("PRESENTS", StringComparison.OrdinalIgnoreCase) && w.Y < source.Height * 0.6)
                .OrderBy(w => w.X)
                .FirstOrDefault()
            ?? words.Where(w => w.Y < source.Height * 0.5 && (Similar(w.Text, "PRE", 1) || w.Text.Contains("OF", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(w => w.X)
                .Select(these =>
                {
                    int theseCenter = these.Y + these.Height / 2;
                    // Ordering by -X picks the PARTIES-like word closest on the left, on roughly
                    // the same line, ending before the candidate's X plus 25.
                    WordBox? prefix = words.Where(w => w != these && Similar(w.Text, "PARTIES", 2))
                        .Where(w => Math.Abs((w.Y + w.Height / 2) - theseCenter) <= Math.Max(100, Math.Max(w.Height, these.Height) * 3))
                        .Where(w => w.X + w.Width < these.X + 25)
                        .OrderBy(w => -w.X).FirstOrDefault();
                    // With no prefix this candidate is dropped, and FirstOrDefault moves on to the
                    // next one.
                    if (prefix is null) return null;
                    int right = prefix.X + prefix.Width;
                    WordBox? suffix = words.Where(w => w != these && w.X > these.X)
                        .Where(w => Math.Abs((w.Y + w.Height / 2) - theseCenter) <= Math.Max(80, Math.Max(w.Height, these.Height) * 2))
                        .Where(w => !Similar(w.Text, "THIS", 2)).OrderBy(w => w.X).FirstOrDefault();
                    if (suffix is not null) right = Math.Max(right, suffix.X + suffix.Width);
                    // The box spans from the prefix to the suffix's right edge; for example, a
                    // prefix at X=100 with W=200 and a suffix at X=500 with W=150 give width 550.
                    return new WordBox("PRESENTS", prefix.Confidence, prefix.X, Math.Min(prefix.Y, suffix?.Y ?? prefix.Y), Math.Max(prefix.Width, right - prefix.X), Math.Max(prefix.Height, suffix?.Height ?? prefix.Height));
                })
                .FirstOrDefault(candidate => candidate is not null);

        /// <summary>
        /// Picks the topmost word in the top 42% of the page that matches the expected text within
        /// the given distance.
        /// </summary>
        private static WordBox? FindTopAnchor(IEnumerable<WordBox> words, SKBitmap source, string expected, int distance) =>
            words.Where(w => w.Y < source.Height * 0.42 && Similar(w.Text, expected, distance))
                .OrderBy(w => w.Y).FirstOrDefault();

        private static Rect? BuildGrantorBand(SKBitmap source, WordBox? that, WordBox? presents, WordBox? dollars)
        {
            if (that is not null)
            {
                // The left edge sits max(35, 2.5% of width) before THIS but never left of 10% of
                // width; at width 2000 with THIS.X=300 this gives 250.
                int left = Math.Clamp(that.X - Math.Max(35, (int)Math.Round(source.Width * .025)), (int)(source.Width * .10), source.Width - 2);
                int top = Math.Clamp(that.Y - Math.Max(55, that.Height * 2), 0, source.Height - 2);
                int right = Math.Min((int)(source.Width * .96), that.X + (int)(source.Width * .78));
                int height = Math.Max(180, that.Height * 7);
                // A dollars word below the top caps the band just above it, keeping the height
                // within 150 to 320.
                if (dollars is not null && dollars.Y > top) height = Math.Clamp(dollars.Y - top - 8, 150, 320);
                height = Math.Clamp(height, 100, source.Height - top);
                int fallbackWidth = right - left;
                // A band narrower than max(220, 18% of width), which is 360 at width 2000, is
                // discarded in favour of the PRESENTS fallback.
                if (fallbackWidth >= Math.Max(220, (int)Math.Round(source.Width * .18)))
                    return new Rect(left, top, fallbackWidth, height);
            }

            // Inverted or otherwise scrambled conveyance proof can erase the THIS anchor.
            // PRESENTS is still above this conveyance's structured grantor line in this form
            // family.  Crop forward from it rather than skipping the page entirely.
            if (presents is null) return null;
            // The top starts inside the bottom of PRESENTS, overlapping it by max(8, a quarter of
            // its height).
            int fallbackTop = Math.Clamp(presents.Y + presents.Height - Math.Max(8, presents.Height / 4), 0, source.Height - 2);
            int fallbackHeight = Math.Max(170, presents.Height * 3);
            // Here dollars can only shrink the height, and never below 140.
            if (dollars is not null && dollars.Y > fallbackTop) fallbackHeight = Math.Min(fallbackHeight, Math.Max(140, dollars.Y - fallbackTop - 8));
            fallbackHeight = Math.Clamp(fallbackHeight, 140, source.Height - fallbackTop);
            return new Rect((int)(source.Width * .10), fallbackTop, (int)(source.Width * .86), fallbackHeight);
        }

        private static Rect? BuildGranteeBand(SKBitmap source, IReadOnlyList<WordBox> words, WordBox? presents, WordBox? dollars)
        {
            // Keeps only words in the top 45% that have a positive ConveyanceTokenScore.
            var tokens = words.Where(w => w.Y < source.Height * .45)
                .Select(w => (Word: w, Score: ConveyanceTokenScore(w.Text))).Where(x => x.Score > 0).ToList();
            // Rows are 70-pixel buckets of Y, so Y values 140 to 209 share a row. A row needs a
            // summed score of at least 3 or at least two tokens; the highest score wins, and ties
            // go to the higher row.
            var row = tokens.GroupBy(x => x.Word.Y / 70)
                .Select(g => new { Y = g.Average(x => x.Word.Y + x.Word.Height / 2.0), Score = g.Sum(x => x.Score), Count = g.Count(), Height = Math.Max(12, (int)Math.Round(g.Average(x => x.Word.Height))) })
                .Where(g => g.Score >= 3 || g.Count >= 2).OrderByDescending(g => g.Score).ThenBy(g => g.Y).FirstOrDefault();
            if (row is not null)
            {
                int tolerance = Math.Max(35, row.Height * 2);
                // Takes the rightmost SAID-like word whose center is within tolerance of the row
                // center.
                WordBox? sp = words.Where(w => Similar(w.Text, "SAID", 1) && Math.Abs((w.Y + w.Height / 2.0) - row.Y) <= tolerance)
                                   .OrderByDescending(w => w.X).FirstOrDefault();
                // A SAID past 62% of the width is treated as the grantor sitting on the right.
                bool grantorOnRight = sp is not null && sp.X > source.Width * .62;
                var county = words.Where(w => Math.Abs((w.Y + w.Height / 2.0) - row.Y) <= tolerance)
                    .Where(w => Similar(w.Text, "COUNTY", 2) || Similar(w.Text, "STATE", 2)).OrderBy(w => w.Y).FirstOrDefault();
                // The header row supplies enough evidence that the two party cells belong to
                // one conveyance table.  Keep the OCR'd cell values inside a band that extends
                // through the County/State row.  Human review decides
                // whether the values themselves are valid/legible.
                int top = Math.Clamp((int)Math.Round(row.Y) - Math.Max(34, row.Height * 2), 0, source.Height - 2);
                int cellBottom = Math.Min(source.Height, top + Math.Max(260, row.Height * 10));
                // A COUNTY or STATE word can only push the bottom lower, to its Y plus max(70, 3
                // row heights).
                int bottom = county is null ? cellBottom : Math.Max(cellBottom, Math.Min(source.Height, county.Y + Math.Max(70, row.Height * 3)));
                // With no SAID the left edge is 34% of the width. With the grantor on the right it
                // is 10%; otherwise it starts just past SAID plus a small gap.
                int left = sp is null
                    ? (int)Math.Round(source.Width * .34)
                    : grantorOnRight ? (int)Math.Round(source.Width * .10) : Math.Min(source.Width - 2, sp.X + sp.Width + Math.Max(8, sp.Height / 3));
                int right = (int)Math.Round(source.Width * .96);
                // If fewer than 40 pixels would remain, the band is stretched to the full width.
                if (right <= left + 40) right = source.Width;
                return new Rect(left, top, Math.Max(40, right - left), Math.Max(55, Math.Min(bottom - top, source.Height - top)));
            }
            // Without a header row, the band is placed below dollars or else PRESENTS.
            var anchor = dollars ?? presents;
            if (anchor is null) return null;
            // The fallback top lies max(215, 6 anchor heights) below the anchor.
            int fallbackTop = Math.Clamp(anchor.Y + Math.Max(215, anchor.Height * 6), 0, source.Height - 2);
            int fallbackHeight = Math.Min(source.Height - fallbackTop, Math.Max(100, anchor.Height * 4));
            return new Rect((int)(source.Width * .34), fallbackTop, (int)(source.Width * .62), Math.Max(55, fallbackHeight));
        }

        private static void DumpWordLayoutIfEnabled(string detailFolder, IReadOnlyList<WordBox> words)
        {
            // Runs only when the environment variable is exactly "1".
            if (!string.Equals(Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_DIAGNOSTICS"), "1", StringComparison.Ordinal)) return;
            // Writes tab-separated X, Y, width, height and text in top-to-bottom, left-to-right
            // order; any write failure is swallowed so extraction continues.
            try { File.WriteAllLines(Path.Combine(detailFolder, "galvatra-historic-word-layout.txt"), words.OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => $"{w.X}\t{w.Y}\t{w.Width}\t{w.Height}\t{w.Text}")); } catch { }
        }

        /// <summary>
        /// Keeps the tight band's top but forces its left edge into 8% to 28% of the width and its
        /// right edge to 95%. The height is 7.2% of the page, held between 260 and 380; for
        /// example, a 5000-pixel page gives 360.
        /// </summary>
        private static Rect BuildBroadGranteeBand(SKBitmap source, Rect tight)
        {
            int maxLeft = (int)Math.Round(source.Width * 0.28);
            int left = Math.Clamp(Math.Clamp(tight.X, (int)Math.Round(source.Width * 0.08), maxLeft), 0, source.Width - 2);
            int right = Math.Clamp((int)Math.Round(source.Width * 0.95), left + 40, source.Width);
            int top = Math.Clamp(tight.Y, 0, source.Height - 2);
            int height = Math.Clamp((int)Math.Round(source.Height * 0.072), 260, Math.Min(380, source.Height - top));
            return new Rect(left, top, right - left, height);
        }

        /// <summary>
        /// Returns true when the reading is unsupported, has non-ASCII letters, has at most one
        /// letter token, or has NameShapeScore below 3.
        /// </summary>
        private static bool NeedsBroadGranteeFallback(string value)
        {
            if (!LooksSupportedParty(value)) return true;
            if (value.Any(ch => char.IsLetter(ch) && ch > 127)) return true;
            // Letter runs may include apostrophes, periods and hyphens, which are then stripped,
            // so "O'Neil J." yields ONeil and J.
            var tokens = Regex.Matches(value, @"\p{L}[\p{L}'.-]*").Select(m => Regex.Replace(m.Value, @"[^\p{L}]", string.Empty)).Where(t => t.Length > 0).ToArray();
            if (tokens.Length <= 1) return true;
            // Two tokens with a second token of at most two letters count as truncated unless a
            // letter-period initial appears: "SMITH JO" needs the fallback, while "SMITH J."
            // passes on to the score check.
            if (tokens.Length == 2 && tokens[1].Length <= 2 && !Regex.IsMatch(value, @"\b[A-Z]\.", RegexOptions.IgnoreCase)) return true;
            return NameShapeScore(value) < 3;
        }

        /// <summary>
        /// Returns true when the candidate reading should replace the current one; an unsupported
        /// candidate never wins, and an unsupported current one always loses.
        /// </summary>
        private static bool PreferHistoricPartyCandidate(string candidate, string current)
        {
            if (!LooksSupportedParty(candidate)) return false;
            if (!LooksSupportedParty(current)) return true;
            int candidateScore = NameShapeScore(candidate), currentScore = NameShapeScore(current);
            // A lead of two or more NameShapeScore points wins outright.
            if (candidateScore >= currentScore + 2) return true;
            // Prefer a reading without marks over one with marks when its token quality is no worse.
            bool currentHasMarks = current.Any(ch => char.IsLetter(ch) && ch > 127);
            bool candidateHasMarks = candidate.Any(ch => char.IsLetter(ch) && ch > 127);
            return currentHasMarks && !candidateHasMarks && candidateScore >= currentScore;
        }

        /// <summary>
        /// Always returns a band. It anchors on a witness word or else a PERSONALLY/APPEARED word
        /// between 55% and 90% of the height, and otherwise uses fixed fractions.
        /// </summary>
        private static Rect BuildSignaturePartyBand(SKBitmap source, WordBox? witness, IReadOnlyList<WordBox> words)
        {
            var appeared = words.Where(w => w.Y > source.Height * .55 && w.Y < source.Height * .9)
                .Where(w => Similar(w.Text, "PERSONALLY", 3) || Similar(w.Text, "APPEARED", 3))
                .OrderBy(w => w.Y).FirstOrDefault();
            int top; int height;
            if (witness is not null)
            {
                // The top sits max(25, witness height) above the witness word.
                top = Math.Clamp(witness.Y - Math.Max(25, witness.Height), 0, source.Height - 2);
                int nameBottom = appeared is not null && appeared.Y > top
                    ? appeared.Y - 15 // Stop before the appeared line so general-syntax names stay unambiguous.
                    : top + Math.Max(300, (int)Math.Round(source.Height * .14));
                // The height is at least 150, but never runs past the page bottom.
                height = Math.Min(Math.Max(nameBottom - top, 150), source.Height - top);
            }
            else if (appeared is not null)
            {
                // The bottom stops 15 pixels above the appeared word. The top is the later of 54%
                // of the page and 17% of the page above that bottom.
                int geometricBottom = Math.Max(1, appeared.Y - 15);
                top = Math.Max((int)Math.Round(source.Height * .54), geometricBottom - (int)Math.Round(source.Height * .17));
                top = Math.Clamp(top, 0, source.Height - 2);
                height = Math.Clamp(geometricBottom - top, 150, source.Height - top);
            }
            else
            {
                // Real mortgage pages often carry a seal/ink smear that defeats both the witness OCR
                // and the legal-anchor OCR.  Fall back to a fixed signature block instead
                // of abandoning the party fields on an otherwise extractable page.
                top = (int)Math.Round(source.Height * .58);
                height = Math.Clamp((int)Math.Round(source.Height * .17), 180, source.Height - top);
            }
            // Every branch shares the same horizontal span, from 12% to 95% of the width.
            return new Rect((int)(source.Width * .12), top, (int)(source.Width * .83), height);
        }

        /// <summary>
        /// Returns null when no PERSONALLY/APPEARED word lies between 60% and 90% of the page
        /// height.
        /// </summary>
        private static Rect? BuildAcknowledgmentPartyBand(SKBitmap source, IReadOnlyList<WordBox> words)
        {
            var appeared = words.Where(w => w.Y > source.Height * .6 && w.Y < source.Height * .9)
                .Where(w => Similar(w.Text, "PERSONALLY", 3) || Similar(w.Text, "APPEARED", 3))
                .OrderBy(w => w.Y).FirstOrDefault();
            if (appeared is null) return null;
            // Keep the typed party name and appeared line in one human-reviewed band.
            int top = Math.Clamp(appeared.Y - Math.Max(25, appeared.Height), 0, source.Height - 2);
            // The height is at least 180 or six word heights, clamped between 120 and the page
            // bottom.
            int height = Math.Clamp(Math.Max(180, appeared.Height * 6), 120, source.Height - top);
            return new Rect((int)(source.Width * .14), top, (int)(source.Width * .81), height);
        }
    }
}
