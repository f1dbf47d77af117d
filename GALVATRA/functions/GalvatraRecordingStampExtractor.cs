/*
 * Finds the day, month and year written after the FILED and RECORDED labels on a scanned page and
 * turns each complete date into evidence lines. Word boxes from a shared Tesseract layout read
 * locate the two labels. Each label's row is then searched for the THE, DAY, OF and year words
 * that bound the day, month and year fields. Each field is cropped, thresholded at several levels,
 * enlarged and re-read many times, and the readings vote; light-on-dark fields go to a
 * reverse-polarity reader, and a lazily loaded RapidOcr engine adds month votes. A chronology pass
 * then uses the recorded date and any execution date in the page text to settle an uncertain filed
 * month before results are emitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;

namespace GallaLor.functions
{
    /// <summary>
    /// Reads the FILED and RECORDED stamp dates from one page image.
    /// </summary>
    internal sealed class GalvatraRecordingStampExtractor : IDisposable
    {
        /// <summary>
        /// Month names in calendar order. The order decides ties in TryMapMonth, where a later
        /// month must score strictly higher to replace an earlier one. The same names feed
        /// TryDate's invariant-culture parsing and the chronology candidate searches.
        /// </summary>
        private static readonly string[] Months =
        [
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December"
        ];

        /// <summary>
        /// Created on first use by GetLocalizedOcr and reused for the life of this instance;
        /// Dispose releases it. It stays null while the model files are absent, so every later
        /// request checks the disk again.
        /// </summary>
        private RapidOcrNet.RapidOcr? _localizedOcr;

        /// <summary>
        /// Extracts FILED and RECORDED calendar evidence beside an existing OCR engine.
        /// </summary>
        public IReadOnlyList<string> Extract(
            TesseractOCR.Engine engine,
            string sourceImage,
            string detailFolder,
            int pageNumber,
            string samePageText,
            SKBitmap? sharedSource = null)
        {
            // A missing image yields no evidence rather than an exception.
            if (!File.Exists(sourceImage))
            {
                return Array.Empty<string>();
            }

            // A page with no recognized words has no labels to anchor on, so it yields no
            // evidence.
            var words = ReadWords(engine, sourceImage);
            if (words.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Each anchor may be null on its own; a missing label only skips that row, and the
            // other row can still produce evidence.
            var anchors = FindStampAnchors(words);
            var filedWord = anchors.FiledWord;
            var recordedWord = anchors.RecordedWord;
            var filed = filedWord is null
                ? null
                : ReadRow(engine, sourceImage, detailFolder, pageNumber, words, filedWord, true, samePageText, sharedSource);
            var recorded = recordedWord is null
                ? null
                : ReadRow(engine, sourceImage, detailFolder, pageNumber, words, recordedWord, false, samePageText, sharedSource);

            // When the page text carries an execution date, it bounds the earliest plausible filed
            // date during the chronology pass.
            var executionDate = FindStructuredExecutionDate(samePageText);
            // Must run before AddEvidence, because it can switch a row's month to accepted or back
            // to rejected.
            ResolveChronologyMonth(filed, recorded, executionDate);

            // FILED lines always come before RECORDED lines, and each row contributes either four
            // lines or none.
            var evidence = new List<string>();
            AddEvidence(evidence, "FILED", filed);
            AddEvidence(evidence, "RECORDED", recorded);
            return evidence;
        }

        /// <summary>
        /// Picks one FILED word and one RECORDED word that plausibly belong to the same stamp. A
        /// pairing is kept only when RECORDED lies between 25 px above and 550 px below FILED and
        /// within 650 px horizontally. Lower pairs on the page win, then the pair whose vertical
        /// gap is closest to three FILED heights (at least 80). Example: FILED at Y=1000 with
        /// height 30 and RECORDED at Y=1120 give a gap of 120, which is 30 away from the target of
        /// 90. With no valid pair, the lowest, most confident word of each kind is used on its own.
        /// </summary>
        private static (StampWord? FiledWord, StampWord? RecordedWord) FindStampAnchors(IReadOnlyList<StampWord> words)
        {
            // FILED allows one edit, so OCR slips such as FILFD still count.
            var filedCandidates = words
                .Where(word => SimilarWord(word.Text, "FILED", 1))
                .OrderByDescending(word => word.Y)
                .ThenByDescending(word => word.Confidence)
                .ToList();
            var recordedCandidates = words
                .Where(word => IsRecordedAnchor(word.Text))
                .OrderByDescending(word => word.Y)
                .ThenByDescending(word => word.Confidence)
                .ToList();
            var pairs = filedCandidates
                .SelectMany(filed => recordedCandidates, (filed, recorded) => new { filed, recorded })
                .Select(item => new { item, dy = item.recorded.Y - item.filed.Y })
                .Where(item => item.dy >= -25
                    && item.dy <= 550
                    && Math.Abs(item.item.recorded.X - item.item.filed.X) <= 650)
                .OrderByDescending(item => Math.Max(item.item.filed.Y, item.item.recorded.Y))
                .ThenBy(item => Math.Abs(item.dy - Math.Max(80, item.item.filed.Height * 3)))
                .Select(item => (item.item.filed, item.item.recorded))
                .ToList();
            if (pairs.Count > 0)
            {
                return pairs[0];
            }

            return (filedCandidates.FirstOrDefault(), recordedCandidates.FirstOrDefault());
        }

        private StampRow? ReadRow(
            TesseractOCR.Engine engine,
            string source,
            string detailFolder,
            int pageNumber,
            IReadOnlyList<StampWord> allWords,
            StampWord anchor,
            bool filed,
            string samePageText,
            SKBitmap? sharedSource)
        {
            // Rows are matched by vertical centers. With anchor height 30, the center is Y+15 and
            // the tolerance is max(58, 60)=60. A word joins the row when its center is within 60
            // px and its left edge lies between 20 px left of the label and 2300 px right of it;
            // the row is sorted left to right.
            var center = anchor.Y + anchor.Height / 2;
            var rowTolerance = Math.Max(58, anchor.Height * 2);
            var row = allWords
                .Where(word => word.X >= anchor.X - 20
                    && word.X <= anchor.X + 2300
                    && Math.Abs(word.Y + word.Height / 2 - center) <= rowTolerance)
                .OrderBy(word => word.X)
                .ToList();
            // THE must sit right of the label and within max(50, anchor height) of the center. Up
            // to two edits are allowed because the word is short.
            var theWord = row.Where(word =>
                word.X > anchor.X
                && Math.Abs(word.Y + word.Height / 2 - center) <= Math.Max(50, anchor.Height)
                && SimilarWord(word.Text, "THE", 2))
                .OrderBy(word => word.X)
                .FirstOrDefault();
            // DAY is searched only right of THE, or right of the label when THE was not found,
            // although a missing THE still drops the row just below.
            var dayLabel = row.Where(word =>
                word.X > (theWord?.X ?? anchor.X)
                && Math.Abs(word.Y + word.Height / 2 - center) <= Math.Max(55, anchor.Height * 2)
                && SimilarWord(word.Text, "DAY", 1))
                .OrderBy(word => word.X)
                .FirstOrDefault();
            // Without both THE and DAY the day field has no left and right bounds, so the whole
            // row is dropped rather than read partially.
            if (theWord is null || dayLabel is null)
            {
                return null;
            }

            var prefix = filed ? "filed" : "recorded";
            // The prefix becomes part of every crop file name, which keeps filed and recorded
            // crops apart in the detail folder.
            var day = ReadDayConsensus(engine, source, detailFolder, pageNumber, prefix, theWord, dayLabel, row, sharedSource);
            var yearWord = FindYearWord(row, dayLabel, center, anchor.Height);
            // A year of 0 means unread, and both ResolveChronologyMonth and AddEvidence treat it
            // as missing.
            var year = yearWord is null ? 0 : ReadYearConsensus(engine, source, detailFolder, pageNumber, prefix, yearWord, samePageText, sharedSource);
            // OF must start past DAY, allowing at most 90 px of DAY's width less 8 px of slack,
            // and before the year word when there is one.
            var ofWord = row.Where(word => word.X >= dayLabel.X + Math.Min(dayLabel.Width, 90) - 8
                && word.X < (yearWord?.X ?? int.MaxValue)
                && SimilarWord(word.Text, "OF", 1))
                .OrderBy(word => word.X)
                .FirstOrDefault();
            // The rightmost A, D or AD before the year marks where the month ends, so those
            // letters stay out of the month crop.
            var boundaryWord = row.Where(word => word.X > (ofWord?.X ?? dayLabel.X + dayLabel.Width)
                && word.X < (yearWord?.X ?? int.MaxValue)
                && IsAdBoundaryWord(word.Text))
                .OrderByDescending(word => word.X)
                .FirstOrDefault();
            // The month span runs from just after OF (or 15 px after DAY) to 5 px before the
            // boundary word, or else to 20 px before the year. Example: OF at X=600 with width 40
            // and a year at X=900 give 645 to 880, a span of 235 px. With neither a boundary word
            // nor a year the span is zero and the month is skipped.
            var monthLeft = ofWord is null ? dayLabel.X + dayLabel.Width + 15 : ofWord.X + ofWord.Width + 5;
            var monthRight = boundaryWord is not null ? boundaryWord.X - 5 : (yearWord is null ? monthLeft : yearWord.X - 20);
            // Spans narrower than 55 px are not read and yield an empty, unaccepted month.
            var month = monthRight - monthLeft >= 55
                ? ReadMonthConsensus(engine, source, detailFolder, pageNumber, prefix, monthLeft, monthRight, anchor, center, sharedSource)
                : MonthEvidence.Empty;
            return new StampRow(day, year, month, filed);
        }

        /// <summary>
        /// Takes the rightmost year-like word right of DAY within max(70, twice the anchor height)
        /// of the row center, so a year at the end of the line beats earlier digit groups.
        /// </summary>
        private static StampWord? FindYearWord(IReadOnlyList<StampWord> row, StampWord dayLabel, int center, int anchorHeight)
        {
            return row.Where(word => word.X > dayLabel.X + dayLabel.Width
                && Math.Abs(word.Y + word.Height / 2 - center) <= Math.Max(70, anchorHeight * 2)
                && LooksYearLike(word))
                .OrderBy(word => word.X)
                .LastOrDefault();
        }

        /// <summary>
        /// A word counts as a year when its digits alone number 3 to 5 and start with 17, 18, 19 or
        /// 20, so both 1987 and a clipped 198 pass. Failing that, the first two symbols must each
        /// hold one digit and together form one of those centuries, which accepts words whose later
        /// characters were misread as letters.
        /// </summary>
        private static bool LooksYearLike(StampWord word)
        {
            var compact = Regex.Replace(word.Text ?? string.Empty, @"\D", string.Empty);
            if (compact.Length is >= 3 and <= 5
                && (compact.StartsWith("17", StringComparison.Ordinal)
                    || compact.StartsWith("18", StringComparison.Ordinal)
                    || compact.StartsWith("19", StringComparison.Ordinal)
                    || compact.StartsWith("20", StringComparison.Ordinal)))
            {
                return true;
            }

            if (word.Symbols.Count >= 2)
            {
                var first = Regex.Replace(word.Symbols[0].Text, @"\D", string.Empty);
                var second = Regex.Replace(word.Symbols[1].Text, @"\D", string.Empty);
                return first.Length == 1 && second.Length == 1 && (first + second) is "17" or "18" or "19" or "20";
            }

            return false;
        }

        /// <summary>
        /// Finds the day number between THE and DAY. If exactly one word there is 1 or 2 digits,
        /// lies in 1 to 31 and has confidence of at least 70, it is taken directly; otherwise the
        /// field is cropped and voted on. Returns 0 when no reading wins.
        /// </summary>
        private int ReadDayConsensus(
            TesseractOCR.Engine engine,
            string sourcePath,
            string detailFolder,
            int pageNumber,
            string prefix,
            StampWord theWord,
            StampWord dayLabel,
            IReadOnlyList<StampWord> row,
            SKBitmap? sharedSource)
        {
            var confidentDays = row
                .Where(word => word.X >= theWord.X + theWord.Width - 5 && word.X < dayLabel.X)
                .Select(word =>
                {
                    var compact = Regex.Replace(word.Text ?? string.Empty, @"\D", string.Empty);
                    return new { word, compact };
                })
                .Where(item => item.compact.Length is 1 or 2
                    && int.TryParse(item.compact, out var numericValue)
                    && numericValue is >= 1 and <= 31
                    && item.word.Confidence >= 70f)
                .Select(item => new { item.word, value = int.Parse(item.compact, CultureInfo.InvariantCulture) })
                .ToList();
            // Two or more confident numbers are ambiguous and, like none at all, fall through to
            // the voting path.
            if (confidentDays.Count == 1)
            {
                return confidentDays[0].value;
            }

            // The page bitmap is decoded only when the caller did not share one. The using
            // declaration disposes only that decoded copy, never the shared bitmap.
            using var ownedSource = sharedSource is null ? SKBitmap.Decode(sourcePath) : null;
            var source = sharedSource ?? ownedSource;
            if (source is null)
            {
                return 0;
            }

            // The largest word between THE and DAY, other than those labels, is taken as the day
            // field; ranking by area favors the written entry over stray marks.
            var dayField = row
                .Where(word => word.X >= theWord.X + theWord.Width - 5
                    && word.X < dayLabel.X
                    && !SimilarWord(word.Text, "THE", 2)
                    && !SimilarWord(word.Text, "DAY", 1))
                .OrderByDescending(word => word.Width * word.Height)
                .FirstOrDefault();
            // Light-on-dark fields go to the reverse reader, and its answer is final: values
            // outside 1 to 31 become 0 instead of falling back to the normal crops.
            if (dayField is not null
                && GalvatraReverseStampFieldReader.IsReversePolarity(
                    source,
                    dayField.X,
                    dayField.Y,
                    dayField.Width,
                    dayField.Height))
            {
                RapidOcrNet.RapidOcr? reverseOcr = null;
                // If the RapidOcr models fail to load, reverseOcr stays null and the reverse
                // reader is still called without it.
                try { reverseOcr = GetLocalizedOcr(); }
                catch { }
                var reverse = GalvatraReverseStampFieldReader.ReadDay(
                    engine,
                    source,
                    detailFolder,
                    pageNumber,
                    prefix,
                    dayField.X,
                    dayField.Y,
                    dayField.Width,
                    dayField.Height,
                    reverseOcr);
                return reverse is >= 1 and <= 31 ? reverse : 0;
            }

            // With a day field, the crop hugs it with margins of 12 to 18 px. Without one, the
            // crop spans the gap between THE and DAY, padded 24 px above and 30 px below.
            var left = dayField is not null ? dayField.X - 12 : theWord.X + theWord.Width + 3;
            var right = dayField is not null ? dayField.X + dayField.Width + 14 : dayLabel.X + 3;
            var top = dayField is not null
                ? dayField.Y - 18
                : Math.Min(theWord.Y, dayLabel.Y) - 24;
            var bottom = dayField is not null
                ? dayField.Y + dayField.Height + 18
                : Math.Max(theWord.Y + theWord.Height, dayLabel.Y + dayLabel.Height) + 30;
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            // Width is at least 45 and height at least 70 before clipping at the right and bottom
            // edges. A crop pressed against an edge can shrink below 30 by 40 and is then
            // abandoned.
            var width = Math.Min(source.Width - left, Math.Max(45, right - left));
            var height = Math.Min(source.Height - top, Math.Max(70, bottom - top));
            if (width < 30 || height < 40)
            {
                return 0;
            }

            // Three horizontal shifts times six thresholds give 18 crops, each read in three
            // segmentation modes, for up to 54 votes.
            var votes = ReadNumericVariants(
                engine,
                source,
                detailFolder,
                $"page-{pageNumber:000}-galvatra-{prefix}-day",
                left,
                top,
                width,
                height,
                minimum: 1,
                maximum: 31,
                xOffsets: [-10, 0, 10],
                thresholds: [0, 130, 150, 170, 190, 210],
                angles: [0f]);
            // Needs at least three votes and a lead of 1.45 times the runner-up. Example: 12 votes
            // for 14 against 8 for 4 passes, since ceil(8*1.45)=12; with 11 votes the result is 0.
            return SelectNumericConsensus(votes, minimumVotes: 3, dominance: 1.45);
        }

        /// <summary>
        /// Reads the year from crops around the year word plus century-and-suffix votes, prefers
        /// years already named in the page text, and falls back to the word's own text when voting
        /// is inconclusive. Returns 0 when nothing qualifies.
        /// </summary>
        private int ReadYearConsensus(
            TesseractOCR.Engine engine,
            string sourcePath,
            string detailFolder,
            int pageNumber,
            string prefix,
            StampWord yearWord,
            string samePageText,
            SKBitmap? sharedSource)
        {
            using var ownedSource = sharedSource is null ? SKBitmap.Decode(sourcePath) : null;
            var source = sharedSource ?? ownedSource;
            if (source is null)
            {
                return 0;
            }

            // Pads the word by 8 px on the left, 20 px on the right and 22 px above and below,
            // clipped to the page.
            var left = Math.Max(0, yearWord.X - 8);
            var top = Math.Max(0, yearWord.Y - 22);
            var width = Math.Min(source.Width - left, yearWord.Width + 28);
            var height = Math.Min(source.Height - top, yearWord.Height + 44);
            var votes = ReadNumericVariants(
                engine,
                source,
                detailFolder,
                $"page-{pageNumber:000}-galvatra-{prefix}-year",
                left,
                top,
                width,
                height,
                minimum: 1700,
                maximum: DateTime.Now.Year + 1,
                xOffsets: [-6, 0, 6],
                thresholds: [0, 130, 150, 170, 190, 210],
                angles: [0f]);
            // Suffix votes go into the same list, so suffix readings and whole readings of the
            // same year are counted together.
            AddSymbolSuffixYearVotes(engine, source, detailFolder, pageNumber, prefix, yearWord, votes);
            var contextYears = FindContextYears(samePageText);
            var selected = SelectYearConsensus(votes, contextYears);
            if (selected != 0)
            {
                return selected;
            }

            // Fallback: the word's own four-digit text is used only if at least two crop readings
            // agree with it, or if it was read at confidence 90 or more and the page text already
            // names that year.
            return TryExactYear(yearWord.Text, out var exact)
                && (votes.Count(vote => vote.Value == exact) >= 2
                    || (yearWord.Confidence >= 90f && contextYears.Contains(exact)))
                ? exact
                : 0;
        }

        /// <summary>
        /// Handles years whose first two characters read cleanly as a century but whose last two
        /// did not. The century comes from the first two symbols. The crop starts 5 px left of the
        /// third symbol and ends 12 px past the word, and only exact two-digit readings count.
        /// </summary>
        private static void AddSymbolSuffixYearVotes(
            TesseractOCR.Engine engine,
            SKBitmap source,
            string detailFolder,
            int pageNumber,
            string prefix,
            StampWord yearWord,
            List<NumericVote> destination)
        {
            if (yearWord.Symbols.Count < 3)
            {
                return;
            }

            var first = Regex.Replace(yearWord.Symbols[0].Text, @"\D", string.Empty);
            var second = Regex.Replace(yearWord.Symbols[1].Text, @"\D", string.Empty);
            var century = first + second;
            if (century is not "17" and not "18" and not "19" and not "20")
            {
                return;
            }

            var suffix = yearWord.Symbols[2];
            var left = Math.Max(0, suffix.X - 5);
            // The crop covers both the word and the third symbol vertically, with 18 px of
            // padding, clipped to the page.
            var top = Math.Max(0, Math.Min(yearWord.Y, suffix.Y) - 18);
            var right = Math.Min(source.Width, Math.Max(yearWord.X + yearWord.Width + 12, suffix.X + suffix.Width + 12));
            var bottom = Math.Min(source.Height, Math.Max(yearWord.Y + yearWord.Height, suffix.Y + suffix.Height) + 18);
            var width = right - left;
            var height = bottom - top;
            if (width < 25 || height < 35)
            {
                return;
            }

            // Four shifts times six thresholds give 24 crops, each read in three modes.
            var suffixVotes = ReadNumericVariants(
                engine,
                source,
                detailFolder,
                $"page-{pageNumber:000}-galvatra-{prefix}-year-suffix",
                left,
                top,
                width,
                height,
                minimum: 0,
                maximum: 99,
                xOffsets: [-3, 0, 3, 6],
                thresholds: [0, 130, 150, 170, 190, 210],
                angles: [0f],
                requireTwoDigits: true);
            foreach (var vote in suffixVotes)
            {
                // Example: century 19 and suffix 87 vote for 1987. The 0.1 confidence bump ranks
                // these votes slightly above whole-year readings of equal count. The 1700–2200
                // range here is wider than the whole-year cap.
                var year = int.Parse(century, CultureInfo.InvariantCulture) * 100 + vote.Value;
                if (year is >= 1700 and <= 2200)
                {
                    destination.Add(new NumericVote(year, vote.Confidence + 0.1f));
                }
            }
        }

        /// <summary>
        /// Reads the month between the given X bounds in three stages that share one vote tally.
        /// First Tesseract reads thresholded crops; if that tally is not accepted, the
        /// reverse-polarity reader is tried; finally RapidOcr reads the same crops and adds its
        /// readings to the tally. Only the reverse stage returns its own result.
        /// </summary>
        private MonthEvidence ReadMonthConsensus(
            TesseractOCR.Engine engine,
            string sourcePath,
            string detailFolder,
            int pageNumber,
            string prefix,
            int left,
            int right,
            StampWord anchor,
            int center,
            SKBitmap? sharedSource)
        {
            using var ownedSource = sharedSource is null ? SKBitmap.Decode(sourcePath) : null;
            var source = sharedSource ?? ownedSource;
            if (source is null)
            {
                return MonthEvidence.Empty;
            }

            // The crop is centered on the row, at least 105 px tall (or four anchor heights) and
            // at least 60 px wide, with 8 px extra on the left.
            var cropLeft = Math.Max(0, left - 8);
            var top = Math.Max(0, center - Math.Max(70, anchor.Height * 2));
            var width = Math.Min(source.Width - cropLeft, Math.Max(60, right - left + 16));
            var height = Math.Min(source.Height - top, Math.Max(105, anchor.Height * 4));
            if (width < 45 || height < 55)
            {
                return MonthEvidence.Empty;
            }

            var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var normalCrops = new List<string>();
            var variantNumber = 0;
            // Four thresholds and a single angle give four crops. The grayscale crop (threshold 0)
            // keeps faint ink that thresholding can drop.
            foreach (var threshold in new[] { 0, 150, 190, 210 })
            {
                foreach (var angle in new[] { 0f })
                {
                    // File names are numbered from 01 and are rewritten if the same page and
                    // prefix are read again.
                    var output = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{prefix}-month-{++variantNumber:00}.png");
                    if (!CreateVariant(source, output, cropLeft, top, width, height, threshold, angle, removeRules: true))
                    {
                        continue;
                    }
                    // Only unrotated crops are kept for the RapidOcr stage; with the single angle
                    // 0, that is every crop written.
                    if (angle == 0)
                    {
                        normalCrops.Add(output);
                    }

                    try
                    {
                        // Sets a letters-only whitelist on the shared engine; the finally block
                        // clears it so later reads with the engine are not restricted.
                        engine.SetVariable("tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
                        // Each crop is read as a single word and as a raw line, so one crop can
                        // cast two votes.
                        foreach (var mode in new[] { PageSegMode.SingleWord, PageSegMode.RawLine })
                        {
                            using var image = Image.LoadFromFile(output);
                            using var page = engine.Process(image, mode);
                            if (!string.IsNullOrWhiteSpace(page.Text))
                            {
                                AddMonthVote(page.Text.Trim());
                            }
                        }
                    }
                    finally
                    {
                        engine.SetVariable("tessedit_char_whitelist", string.Empty);
                    }
                }
            }

            var normal = BuildMonthEvidence();
            if (normal.Accepted)
            {
                return normal;
            }

            // An accepted result from the reverse reader replaces the tally entirely rather than
            // adding to it.
            if (GalvatraReverseStampFieldReader.IsReversePolarity(source, cropLeft, top, width, height))
            {
                var reverse = GalvatraReverseStampFieldReader.ReadMonth(engine, source, detailFolder, pageNumber, prefix, cropLeft, top, width, height, null);
                if (reverse.Accepted)
                {
                    return new MonthEvidence(reverse.Month, reverse.Votes, reverse.Score, true);
                }
            }

            // Model loading failures are swallowed, and the month then rests on the Tesseract
            // tally alone.
            RapidOcrNet.RapidOcr? localizedMonthOcr = null;
            try { localizedMonthOcr = GetLocalizedOcr(); }
            catch { }
            if (localizedMonthOcr is not null)
            {
                foreach (var crop in normalCrops)
                {
                    try
                    {
                        // Each detected block's text is mapped to a month. A crop whose detection
                        // throws adds nothing, and the loop moves on.
                        var detection = localizedMonthOcr.Detect(crop, RapidOcrNet.RapidOcrOptions.Default with
                        {
                            TextScore = 0.05f,
                            DoAngle = false,
                            ImgResize = 2048,
                            MaxSideLen = 4096
                        });
                        foreach (var value in detection.TextBlocks.Select(block => block.Text))
                        {
                            AddMonthVote(value);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return BuildMonthEvidence();

            // Counts one vote per mapped reading and adds up the match scores, which later break
            // ties between months with equal votes.
            void AddMonthVote(string raw)
            {
                if (!TryMapMonth(raw, out var month, out var score))
                {
                    return;
                }

                votes[month] = votes.GetValueOrDefault(month) + 1;
                scores[month] = scores.GetValueOrDefault(month) + score;
            }

            // Accepts the top month when it has at least three votes and at least 1.45 times the
            // runner-up's count. Example: 5 votes for March against 3 for May needs ceil(4.35)=5
            // and passes, while 4 would not. An unaccepted result still carries the leading month
            // and its votes for the chronology pass.
            MonthEvidence BuildMonthEvidence()
            {
                if (votes.Count == 0)
                {
                    return MonthEvidence.Empty;
                }

                var ranked = votes
                    .Select(pair => new { Month = pair.Key, Votes = pair.Value, Score = scores.GetValueOrDefault(pair.Key) })
                    .OrderByDescending(item => item.Votes)
                    .ThenByDescending(item => item.Score)
                    .ToList();
                var first = ranked[0];
                var runnerUp = ranked.Count > 1 ? ranked[1].Votes : 0;
                var accepted = first.Votes >= 3 && (runnerUp == 0 || first.Votes >= Math.Ceiling(runnerUp * 1.45d));
                return new MonthEvidence(first.Month, first.Votes, first.Score, accepted);
            }
        }

        /// <summary>
        /// Scores each run of 2 to 12 letters in the text against every month and keeps the single
        /// best score of at least 0.62. Runs of three or more letters score either by their first
        /// three letters against the abbreviation (0 or 1 edit gives 1 or 0.67) or by whole-word
        /// similarity, whichever is higher. Two-letter runs score 0.67 if they begin or end the
        /// abbreviation. Example: JNNE first gives January 0.67, then June replaces it with 0.75,
        /// because its similarity to JUNE is 1-1/4.
        /// </summary>
        private static bool TryMapMonth(string raw, out string month, out double score)
        {
            month = string.Empty;
            score = 0d;
            foreach (Match match in Regex.Matches(raw ?? string.Empty, @"[A-Za-z]{2,12}"))
            {
                var value = match.Value.ToUpperInvariant();
                foreach (var candidate in Months)
                {
                    var abbreviation = candidate[..3].ToUpperInvariant();
                    var candidateScore = 0d;
                    if (value.Length >= 3)
                    {
                        var distance = Levenshtein(value[..3], abbreviation);
                        if (distance <= 1)
                        {
                            candidateScore = 1d - (distance / 3d);
                        }
                        candidateScore = Math.Max(candidateScore, Similarity(value, candidate.ToUpperInvariant()));
                    }
                    else if (value.Length == 2 && (abbreviation.StartsWith(value, StringComparison.Ordinal)
                        || abbreviation.EndsWith(value, StringComparison.Ordinal)))
                    {
                        candidateScore = 2d / 3d;
                    }

                    // Because the test is strictly greater, an earlier month or earlier letter run
                    // keeps a tie.
                    if (candidateScore >= 0.62d && candidateScore > score)
                    {
                        month = candidate;
                        score = candidateScore;
                    }
                }
            }

            return month.Length > 0;
        }

        /// <summary>
        /// Writes one crop per offset, threshold and angle, and reads each crop in three
        /// segmentation modes. Every reading whose digits parse into the given range is kept, with
        /// the page's mean confidence. The caller decides the winner.
        /// </summary>
        private static List<NumericVote> ReadNumericVariants(
            TesseractOCR.Engine engine,
            SKBitmap source,
            string detailFolder,
            string prefix,
            int x,
            int y,
            int width,
            int height,
            int minimum,
            int maximum,
            IReadOnlyList<int> xOffsets,
            IReadOnlyList<int> thresholds,
            IReadOnlyList<float> angles,
            bool requireTwoDigits = false)
        {
            var votes = new List<NumericVote>();
            var variant = 0;
            try
            {
                // Sets a digits-only whitelist; the finally block clears it even when a read
                // throws, since the engine is shared with the layout and month reads.
                engine.SetVariable("tessedit_char_whitelist", "0123456789");
                foreach (var xOffset in xOffsets)
                {
                    foreach (var threshold in thresholds)
                    {
                        foreach (var angle in angles)
                        {
                            // The shifted start is clamped to the page, and shifts that leave less
                            // than 20 px of width are skipped.
                            var cropX = Math.Clamp(x + xOffset, 0, Math.Max(0, source.Width - 1));
                            var cropWidth = Math.Min(width, source.Width - cropX);
                            if (cropWidth < 20)
                            {
                                continue;
                            }
                            var output = Path.Combine(detailFolder, $"{prefix}-{++variant:000}.png");
                            if (!CreateVariant(source, output, cropX, y, cropWidth, height, threshold, angle, removeRules: false))
                            {
                                continue;
                            }
                            foreach (var mode in new[] { PageSegMode.SingleChar, PageSegMode.SingleWord, PageSegMode.RawLine })
                            {
                                using var image = Image.LoadFromFile(output);
                                using var page = engine.Process(image, mode);
                                // All non-digits are stripped, so "1 4" or "1.4" reads as 14, and
                                // an empty result fails the parse.
                                var compact = Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty);
                                // Suffix reads accept exactly two digits only, so a lone 7 cannot
                                // turn into the year 1907.
                                if (requireTwoDigits && compact.Length != 2)
                                {
                                    continue;
                                }
                                if (!int.TryParse(compact, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                                    || value < minimum
                                    || value > maximum)
                                {
                                    continue;
                                }

                                votes.Add(new NumericVote(value, page.MeanConfidence));
                            }
                        }
                    }
                }
            }
            finally
            {
                engine.SetVariable("tessedit_char_whitelist", string.Empty);
            }

            return votes;
        }

        /// <summary>
        /// Groups votes by value and ranks them by count, then by average confidence. The top value
        /// is returned only if it has at least minimumVotes and its count reaches the runner-up's
        /// count times dominance, rounded up; otherwise the result is 0.
        /// </summary>
        private static int SelectNumericConsensus(
            IReadOnlyList<NumericVote> votes,
            int minimumVotes,
            double dominance)
        {
            if (votes.Count == 0)
            {
                return 0;
            }

            var ranked = votes
                .GroupBy(vote => vote.Value)
                .Select(group => new { Value = group.Key, Count = group.Count(), Confidence = group.Average(vote => vote.Confidence) })
                .OrderByDescending(item => item.Count)
                .ThenByDescending(item => item.Confidence)
                .ToList();
            var first = ranked[0];
            var secondCount = ranked.Count > 1 ? ranked[1].Count : 0;
            if (first.Count < minimumVotes)
            {
                return 0;
            }
            if (secondCount > 0 && first.Count < Math.Ceiling(secondCount * dominance))
            {
                return 0;
            }
            return first.Value;
        }

        /// <summary>
        /// Works like SelectNumericConsensus but uses the page text. Checked in rank order, a year
        /// named in the page text wins when it has at least three votes and 45 percent of the
        /// leader's count; for example, with a leader of 10 votes a context year needs ceil(4.5)=5.
        /// Otherwise the leader needs four votes and a 1.55 lead, so 9 against 6 fails because
        /// ceil(9.3)=10.
        /// </summary>
        private static int SelectYearConsensus(IReadOnlyList<NumericVote> votes, HashSet<int> contextYears)
        {
            if (votes.Count == 0)
            {
                return 0;
            }

            var ranked = votes
                .GroupBy(vote => vote.Value)
                .Select(group => new { Value = group.Key, Count = group.Count(), Confidence = group.Average(vote => vote.Confidence) })
                .OrderByDescending(item => item.Count)
                .ThenByDescending(item => item.Confidence)
                .ToList();
            foreach (var contextual in ranked.Where(item => contextYears.Contains(item.Value)))
            {
                var best = ranked[0].Count;
                if (contextual.Count >= 3 && contextual.Count >= Math.Ceiling(best * 0.45d))
                {
                    return contextual.Value;
                }
            }

            var first = ranked[0];
            var secondCount = ranked.Count > 1 ? ranked[1].Count : 0;
            return first.Count >= 4 && (secondCount == 0 || first.Count >= Math.Ceiling(secondCount * 1.55d))
                ? first.Value
                : 0;
        }

        /// <summary>
        /// Crops the region and converts it to gray using 299/587/114 luma weights, thresholding it
        /// when threshold is above 0 and optionally whitening ruled lines. It then draws the crop
        /// four times larger, rotated by angle about its center on white, and saves it as a PNG at
        /// outputPath, replacing any existing file.
        /// </summary>
        private static bool CreateVariant(
            SKBitmap source,
            string outputPath,
            int x,
            int y,
            int width,
            int height,
            int threshold,
            float angle,
            bool removeRules)
        {
            // Coordinates are clamped so the crop is at least 1 by 1 and lies inside the source,
            // whatever the caller passed.
            x = Math.Clamp(x, 0, source.Width - 1);
            y = Math.Clamp(y, 0, source.Height - 1);
            width = Math.Clamp(width, 1, source.Width - x);
            height = Math.Clamp(height, 1, source.Height - y);
            using var cropped = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    var color = source.GetPixel(x + column, y + row);
                    var luma = (color.Red * 299 + color.Green * 587 + color.Blue * 114) / 1000;
                    if (threshold > 0)
                    {
                        luma = luma < threshold ? 0 : 255;
                    }
                    cropped.SetPixel(column, row, new SKColor((byte)luma, (byte)luma, (byte)luma));
                }
            }

            if (removeRules)
            {
                for (var row = 0; row < cropped.Height; row++)
                {
                    var dark = 0;
                    for (var column = 0; column < cropped.Width; column++)
                    {
                        if (cropped.GetPixel(column, row).Red < 75)
                        {
                            dark++;
                        }
                    }
                    // A row with more than 70 percent dark pixels (red below 75) is treated as a
                    // printed rule and whitened, together with the rows above and below it. Rows
                    // are processed top to bottom in place, so the row just below a rule is
                    // already white when it is checked.
                    if (dark > cropped.Width * 0.7d)
                    {
                        for (var scan = Math.Max(0, row - 1); scan <= Math.Min(cropped.Height - 1, row + 1); scan++)
                        {
                            for (var column = 0; column < cropped.Width; column++)
                            {
                                cropped.SetPixel(column, scan, SKColors.White);
                            }
                        }
                    }
                }
            }

            // The fourfold enlargement gives the OCR engines taller glyphs; DrawBitmap scales the
            // crop into the destination rectangle.
            const int scale = 4;
            using var enlarged = new SKBitmap(cropped.Width * scale, cropped.Height * scale, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(enlarged))
            {
                canvas.Clear(SKColors.White);
                canvas.Translate(enlarged.Width / 2f, enlarged.Height / 2f);
                canvas.RotateDegrees(angle);
                canvas.DrawBitmap(cropped, new SKRect(-enlarged.Width / 2f, -enlarged.Height / 2f, enlarged.Width / 2f, enlarged.Height / 2f));
            }

            using var image = SKImage.FromBitmap(enlarged);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // FileShare.Read lets other readers open the crop while it is being written.
            using var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            data.SaveTo(stream);
            return true;
        }

        /// <summary>
        /// Looks for a whole line of the form GALVATRA EXECUTION DATE = M/D/YYYY in the page text,
        /// ignoring case. Returns null when no such line exists or when the date is invalid, such
        /// as 2/30/2001.
        /// </summary>
        private static DateTime? FindStructuredExecutionDate(string text)
        {
            var match = Regex.Match(text ?? string.Empty, @"(?im)^GALVATRA\s+EXECUTION\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
            return match.Success && DateTime.TryParseExact(match.Groups["date"].Value, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Collects years from 1700 to 2099 on GALVATRA lines for the execution date and for stamp
        /// or certificate FILED and RECORDED dates. Both the DATE = M/D/YYYY form and the YEAR =
        /// YYYY form are read, and duplicate years collapse in the set.
        /// </summary>
        private static HashSet<int> FindContextYears(string text)
        {
            var years = new HashSet<int>();
            foreach (Match match in Regex.Matches(text ?? string.Empty, @"(?im)^GALVATRA\s+(?:EXECUTION|STAMP\s+(?:FILED|RECORDED)|CERT\s+(?:FILED|RECORDED))\s+(?:DATE\s*=\s*\d{1,2}/\d{1,2}/|YEAR\s*=\s*)(?<year>(?:17|18|19|20)\d{2})"))
            {
                if (int.TryParse(match.Groups["year"].Value, out var year))
                {
                    years.Add(year);
                }
            }
            return years;
        }

        /// <summary>
        /// Repairs months using the rule that filed is on or before recorded, and on or after
        /// execution when that date is known. Both rows need valid days and nonzero years. When the
        /// recorded date is settled and the filed month is unaccepted or breaks the rule, the filed
        /// month is set if exactly one month fits. If the filed month conflicted and several months
        /// or none fit, it is marked unaccepted.
        /// </summary>
        private static void ResolveChronologyMonth(StampRow? filed, StampRow? recorded, DateTime? execution)
        {
            if (filed is null || recorded is null || filed.Day is < 1 or > 31 || recorded.Day is < 1 or > 31 || filed.Year == 0 || recorded.Year == 0)
            {
                return;
            }

            if (recorded.Month.Accepted && TryDate(recorded.Year, recorded.Month.Month, recorded.Day, out var recordedDate))
            {
                var conflictsWithRecording = filed.Month.Accepted
                    && TryDate(filed.Year, filed.Month.Month, filed.Day, out var filedDate)
                    && (filedDate > recordedDate || (execution is not null && filedDate < execution.Value.Date));
                if (!filed.Month.Accepted || conflictsWithRecording)
                {
                    // Example: recorded March 3 2001, filed day 28 of 2001, execution February 1
                    // 2001. January 28 falls before the execution date and March 28 falls after
                    // the recording, so only February fits and is accepted. Without the execution
                    // date January would also fit, and nothing would change.
                    var candidates = Months.Where(month =>
                    {
                        if (!TryDate(filed.Year, month, filed.Day, out var candidate))
                        {
                            return false;
                        }

                        if (execution is not null && candidate < execution.Value.Date)
                        {
                            return false;
                        }
                        return candidate <= recordedDate;
                    }).ToList();
                    if (candidates.Count == 1)
                    {
                        filed.Month = filed.Month with
                        {
                            Month = candidates[0],
                            Votes = Math.Max(1, filed.Month.Votes),
                            Accepted = true
                        };
                    }
                    else if (conflictsWithRecording)
                    {
                        filed.Month = filed.Month with { Accepted = false };
                    }
                }
            }

            // A recorded month with at least two votes is confirmed only when the filed date
            // leaves exactly one possible recorded month and that month matches the voted one.
            // Example: filed December 15 2000 and recorded day 20 of 2000 leave only December.
            if (!recorded.Month.Accepted && filed.Month.Accepted && recorded.Month.Votes >= 2)
            {
                var candidates = Months.Where(month => TryDate(filed.Year, filed.Month.Month, filed.Day, out var filedDate)
                    && TryDate(recorded.Year, month, recorded.Day, out var candidateDate)
                    && filedDate <= candidateDate).ToList();
                if (candidates.Count == 1 && candidates[0].Equals(recorded.Month.Month, StringComparison.OrdinalIgnoreCase))
                {
                    recorded.Month = recorded.Month with { Accepted = true };
                }
            }
        }

        /// <summary>
        /// Builds text such as "March 5 2001" and parses it with invariant English month names, so
        /// impossible dates such as April 31, or February 29 in a non-leap year, fail.
        /// </summary>
        private static bool TryDate(int year, string month, int day, out DateTime date)
            => DateTime.TryParseExact($"{month} {day} {year}", "MMMM d yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        /// <summary>
        /// Emits day, month name, year and M/d/yyyy date lines only for a row whose month is
        /// accepted and whose parts form a real date from 1700 to 2200; any other row adds nothing.
        /// </summary>
        private static void AddEvidence(List<string> evidence, string label, StampRow? row)
        {
            if (row is null || row.Day is < 1 or > 31 || !row.Month.Accepted || row.Year is < 1700 or > 2200
                || !TryDate(row.Year, row.Month.Month, row.Day, out var date))
            {
                return;
            }

            evidence.Add($"GALVATRA STAMP {label} DAY={date.Day}");
            evidence.Add(FormattableString.Invariant($"GALVATRA STAMP {label} MONTH={date:MMMM}"));
            evidence.Add($"GALVATRA STAMP {label} YEAR={date.Year}");
            evidence.Add(FormattableString.Invariant($"GALVATRA STAMP {label} DATE={date:M/d/yyyy}"));
        }

        /// <summary>
        /// Converts the word and symbol boxes returned by GalvatraPageLayoutCache into local
        /// records, so the rest of the class works only with StampWord and SymbolBox.
        /// </summary>
        private static List<StampWord> ReadWords(TesseractOCR.Engine engine, string imagePath)
        {
            return GalvatraPageLayoutCache.ReadWords(engine, imagePath)
                .Select(word => new StampWord(
                    word.Text,
                    word.Confidence,
                    word.X,
                    word.Y,
                    word.Width,
                    word.Height,
                    word.Symbols.Select(symbol => new SymbolBox(symbol.Text, symbol.Confidence, symbol.X, symbol.Y, symbol.Width, symbol.Height)).ToList()))
                .ToList();
        }

        /// <summary>
        /// Loads the detection, orientation, recognition and dictionary files from models/v5 under
        /// the application folder on first use. Throws FileNotFoundException when any of them is
        /// missing; callers catch the exception and continue without this engine.
        /// </summary>
        private RapidOcrNet.RapidOcr GetLocalizedOcr()
        {
            if (_localizedOcr is not null)
            {
                return _localizedOcr;
            }

            var root = Path.Combine(AppContext.BaseDirectory, "models", "v5");
            var detection = Path.Combine(root, "ch_PP-OCRv5_mobile_det.onnx");
            var angle = Path.Combine(root, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx");
            var recognition = Path.Combine(root, "latin_PP-OCRv5_rec_mobile_infer.onnx");
            var dictionary = Path.Combine(root, "ppocrv5_latin_dict.txt");
            if (!File.Exists(detection) || !File.Exists(angle) || !File.Exists(recognition) || !File.Exists(dictionary))
            {
                throw new FileNotFoundException("GALVATRA localized handwriting OCR models were not found beside the application.");
            }

            _localizedOcr = new RapidOcrNet.RapidOcr();
            _localizedOcr.InitModels(detection, angle, recognition, dictionary, numThread: 0);
            return _localizedOcr;
        }

        /// <summary>
        /// Requires letters only, at least seven of them, within two edits of RECORDED. RECORD
        /// itself is excluded even though it is two edits away.
        /// </summary>
        private static bool IsRecordedAnchor(string value)
        {
            var normal = NormalizeLetters(value);
            return normal.Length >= 7 && normal != "RECORD" && Levenshtein(normal, "RECORDED") <= 2;
        }

        /// <summary>
        /// Non-letters are stripped first, so A.D. matches as AD.
        /// </summary>
        private static bool IsAdBoundaryWord(string value)
        {
            var normal = NormalizeLetters(value);
            return normal is "A" or "D" or "AD";
        }

        /// <summary>
        /// A word with no letters never matches, so digits and punctuation are not mistaken for
        /// short labels.
        /// </summary>
        private static bool SimilarWord(string value, string expected, int maxDistance)
        {
            var normal = NormalizeLetters(value);
            return normal.Length > 0 && Levenshtein(normal, expected) <= maxDistance;
        }

        private static string NormalizeLetters(string value)
            => Regex.Replace(value ?? string.Empty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();

        /// <summary>
        /// Requires exactly four digits after stripping, in the range 1700 through next calendar
        /// year.
        /// </summary>
        private static bool TryExactYear(string value, out int year)
        {
            year = 0;
            var compact = Regex.Replace(value ?? string.Empty, @"\D", string.Empty);
            return compact.Length == 4
                && int.TryParse(compact, out year)
                && year >= 1700
                && year <= DateTime.Now.Year + 1;
        }

        /// <summary>
        /// Scales edit distance by the longer length: MARH against MARCH is 1 edit in 5, giving
        /// 0.8. Empty input scores 0.
        /// </summary>
        private static double Similarity(string left, string right)
        {
            if (left.Length == 0 || right.Length == 0)
            {
                return 0d;
            }
            var distance = Levenshtein(left, right);
            return 1d - (distance / (double)Math.Max(left.Length, right.Length));
        }

        /// <summary>
        /// Computes edit distance with unit costs for insert, delete and substitute, keeping only
        /// two rows of the table. An empty left string returns the right string's length.
        /// </summary>
        private static int Levenshtein(string left, string right)
        {
            var previous = Enumerable.Range(0, right.Length + 1).ToArray();
            for (var row = 1; row <= left.Length; row++)
            {
                var current = new int[right.Length + 1];
                current[0] = row;
                for (var column = 1; column <= right.Length; column++)
                {
                    var cost = left[row - 1] == right[column - 1] ? 0 : 1;
                    current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + cost);
                }
                previous = current;
            }
            return previous[^1];
        }

        /// <summary>
        /// One recognized character and its box, used for the century and suffix checks.
        /// </summary>
        private sealed record SymbolBox(string Text, float Confidence, int X, int Y, int Width, int Height);

        /// <summary>
        /// A recognized word with its pixel box, confidence and characters.
        /// </summary>
        private sealed record StampWord(string Text, float Confidence, int X, int Y, int Width, int Height, IReadOnlyList<SymbolBox> Symbols);

        /// <summary>
        /// One OCR reading of a numeric crop with the engine's mean confidence for that read.
        /// </summary>
        private sealed record NumericVote(int Value, float Confidence);

        /// <summary>
        /// Holds one label's results. Day and year are fixed once read, and 0 means unread. Month
        /// can be set so the chronology pass can replace it.
        /// </summary>
        private sealed class StampRow
        {
            public StampRow(int day, int year, MonthEvidence month, bool filed)
            {
                Day = day;
                Year = year;
                Month = month;
                Filed = filed;
            }

            public int Day { get; }
            public int Year { get; }
            public MonthEvidence Month { get; set; }
            public bool Filed { get; }
        }

        /// <summary>
        /// Holds the leading month name, its vote count, its summed match score, and whether it
        /// passed voting or the chronology pass.
        /// </summary>
        private sealed record MonthEvidence(string Month, int Votes, double Score, bool Accepted = false)
        {
            public static MonthEvidence Empty { get; } = new(string.Empty, 0, 0d);
        }

        /// <summary>
        /// Releases the lazily created RapidOcr engine. The Tesseract engine passed into Extract is
        /// not disposed here.
        /// </summary>
        public void Dispose()
        {
            _localizedOcr?.Dispose();
        }
    }
}
