/*
 * Produces OCR readings for small regions of a historic deed page and supplies the image and text
 * helpers they rely on. Detection runs through a lazily built RapidOcr engine, and the recognizer
 * is built the same way. Both are cached in instance fields until ReleasePartyModels or
 * ReleaseLocalizedDetector disposes them and clears the fields, so the next get builds them again.
 * Each detected block is filtered, added as a reading, then grouped with others into rows. The
 * static helpers crop, downscale, binarize and save bitmaps, clean raw recognizer text, and spot
 * acreage phrases in plain text or in positioned words.
 */
using RapidOcrNet;
using SkiaSharp;
using System.Text.RegularExpressions;

namespace GallaLor.functions
{
    /// <summary>
    /// Local OCR for the recurring historic deed form.  It is locked to
    /// the shared-village-band coordinates so the reusable generic extractor remains
    /// unchanged for every other property.
    /// </summary>
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        private void AddLocalizedDetectionReadings(SKBitmap crop, List<Reading> readings, int variant, string occurrence)
        {
            // PDF alignment text and deed initials can be too small for the default
            // detector settings.  Use the local latin detector with a lower floor but
            // keep only whole-field text, letter pieces, or grouped table rows.
            try
            {
                // The crop is shrunk to this longest-side budget only for detection, and
                // LimitSideLen is set to the same value.
                int detectorSide = GalvatraRuntimeTuning.HistoricDetectorSideLen;
                using var detectorInput = CreateBoundedDetectorInput(crop, detectorSide);
                // CreateBoundedDetectorInput returns null when the crop already fits, so the
                // original crop is used and the using statement disposes nothing.
                var detectionInput = detectorInput ?? crop;

                var options = new RapidOcrNet.RapidOcrOptions
                {
                    DoAngle = false,
                    TextScore = 0.16f,
                    BoxScoreThresh = 0.18f,
                    BoxThresh = 0.18f,
                    UnClipRatio = 1.45f,
                    MinHeight = 4,
                    LimitSideLen = detectorSide
                };
                var detected = GetLocalizedOcr().Detect(detectionInput, options, CancellationToken.None);
                var pieces = new List<DetectedPiece>();
                foreach (var block in detected.TextBlocks)
                {
                    var text = PdfOcrTextCleaner.CleanRawOcr(block.Text ?? string.Empty);
                    text = Regex.Replace(text, @"\s+", " ").Trim();
                    // A block with no character scores gets confidence 0, which the 0.22 floor
                    // below then rejects.
                    var confidence = block.CharScores is { Length: > 0 } ? block.CharScores.Average() : 0.0;
                    // A lone letter such as "J." would fail the plausibility check because it has
                    // fewer than two letters, so it is let through only with a box score of at
                    // least 0.40 and a mean character score of at least 0.55.
                    var singleLetter = Regex.IsMatch(text, @"^[A-Za-z]\.?$") && block.BoxScore >= 0.40f && confidence >= 0.55;
                    if (text.Length == 0 || (!singleLetter && IsImplausibleHistoricOcr(text)))
                        continue;
                    if (block.BoxScore < 0.18f || confidence < 0.22 || block.BoxPoints is not { Length: > 0 })
                        continue;

                    var x = block.BoxPoints.Min(p => p.X);
                    var y = block.BoxPoints.Min(p => p.Y);
                    var right = block.BoxPoints.Max(p => p.X);
                    var bottom = block.BoxPoints.Max(p => p.Y);
                    // Width and height are floored at 1 so degenerate boxes still have a size for
                    // the row grouping below.
                    pieces.Add(new DetectedPiece(text, x, y, Math.Max(1, right - x), Math.Max(1, bottom - y)));
                    // Each surviving block is also kept as its own reading, apart from any row
                    // text it later joins.
                    readings.Add(new Reading(text, "rapid-det", variant, occurrence));
                }
                if (pieces.Count == 0) return;

                // The median height sets the row tolerance; for an even count it takes the upper
                // middle value. Heights 10, 12 and 20 give 12, and the tolerance is then max(7,
                // round(9.6)) = 10.
                var typicalHeight = pieces.Select(p => p.Height).OrderBy(h => h).ElementAt(pieces.Count / 2);
                var tolerance = Math.Max(7, (int)Math.Round(typicalHeight * 0.80));
                var rows = new List<List<DetectedPiece>>();
                // Pieces are visited top to bottom by vertical center, then left to right, so each
                // row fills in reading order.
                foreach (var piece in pieces.OrderBy(p => p.Y + p.Height / 2).ThenBy(p => p.X))
                {
                    var center = piece.Y + piece.Height / 2;
                    // A piece joins the row whose mean center is nearest its own, provided the gap
                    // is within the tolerance; otherwise it starts a new row.
                    var row = rows
                        .Where(r => Math.Abs(center - (int)Math.Round(r.Average(p => p.Y + p.Height / 2.0))) <= tolerance)
                        .OrderBy(r => Math.Abs(center - (int)Math.Round(r.Average(p => p.Y + p.Height / 2.0))))
                        .FirstOrDefault();
                    if (row is null)
                    {
                        row = [];
                        rows.Add(row);
                    }
                    row.Add(piece);
                }

                var rowNumber = 0;
                // Rows are ordered by their topmost piece and at most 14 are read.
                foreach (var row in rows.OrderBy(r => r.Min(p => p.Y)).Take(14))
                {
                    var rowText = string.Join(" ", row.OrderBy(p => p.X).Select(p => p.Text));
                    rowText = Regex.Replace(rowText, @"\s+", " ").Trim();
                    if (rowText.Length < 3 || IsImplausibleHistoricOcr(rowText)) continue;
                    // rowNumber counts only rows that are kept, so with the 14-row cap the id
                    // stays inside the variant's hundred block. Variant 3's second kept row gets
                    // 302.
                    readings.Add(new Reading(rowText, "rapid-det-row", variant * 100 + (++rowNumber), occurrence));
                }
            }
            catch
            {
                // A detector miss must never cause a window-wide OCR pass.
            }
        }

        private void ReleasePartyModels()
        {
            // Dispose failures are swallowed and each field is nulled, so a later getger call
            // starts from a fresh model.
            ReleaseLocalizedDetector();
            try { _recognizer?.Dispose(); } catch { }
            _recognizer = null;
            try { _historicIdentityRecognizer?.Dispose(); } catch { }
            _historicIdentityRecognizer = null;
            try { _historicV6Recognizer?.Dispose(); } catch { }
            _historicV6Recognizer = null;
        }

        private void ReleaseLocalizedDetector()
        {
            if (_localizedOcr is null) return;
            try { _localizedOcr.Dispose(); }
            catch { }
            _localizedOcr = null;
        }

        private RapidOcrNet.RapidOcr GetLocalizedOcr()
        {
            // All four model files must sit under models/v5 in the application's base directory.
            // If any is missing, a FileNotFoundException is thrown and nothing is cached.
            if (_localizedOcr is not null) return _localizedOcr;
            var root = Path.Combine(AppContext.BaseDirectory, "models", "v5");
            var det = Path.Combine(root, "ch_PP-OCRv5_mobile_det.onnx");
            var cls = Path.Combine(root, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx");
            var rec = Path.Combine(root, "latin_PP-OCRv5_rec_mobile_infer.onnx");
            var dict = Path.Combine(root, "ppocrv5_latin_dict.txt");
            if (!File.Exists(det) || !File.Exists(cls) || !File.Exists(rec) || !File.Exists(dict))
                throw new FileNotFoundException("GALVATRA localized historic-deed OCR models were not found beside the application.");
            _localizedOcr = new RapidOcrNet.RapidOcr();
            _localizedOcr.InitModels(det, cls, rec, dict, 1);
            return _localizedOcr;
        }

        private static bool IsImplausibleHistoricOcr(string value)
        {
            // Only ASCII letters count, and null is treated as empty. "12 B" leaves just "B",
            // which is judged implausible.
            var letters = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty);
            if (letters.Length < 2) return true;

            // Real names in the targeted plat/consideration fields do not contain
            // large runs of the same letter.  OCR hallucinations often do.
            if (letters.Length >= 12 && Regex.IsMatch(letters, @"(?i)([a-z])\1{3,}"))
                return true;

            // Repeated "lol" or "yay" is rejected, as is a string of 14 or more letters built from
            // at most four distinct letters. "ABABABABABABAB" has two distinct letters and fails.
            return Regex.IsMatch(letters, @"(?i)(?:lol){2,}|(?:yay){2,}")
                || (letters.Length >= 14 && letters.Select(char.ToUpperInvariant).Distinct().Count() <= 4);
        }

        private RapidOcrNet.TextRecognizer GetRecognizer()
        {
            // Needs only the recognition model and dictionary; the detection and orientation
            // models are loaded by GetLocalizedOcr.
            if (_recognizer is not null) return _recognizer;
            var root = Path.Combine(AppContext.BaseDirectory, "models", "v5");
            var rec = Path.Combine(root, "latin_PP-OCRv5_rec_mobile_infer.onnx");
            var dict = Path.Combine(root, "ppocrv5_latin_dict.txt");
            if (!File.Exists(rec) || !File.Exists(dict))
                throw new FileNotFoundException("GALVATRA localized historic-deed OCR models were not found beside the application.");
            _recognizer = new RapidOcrNet.TextRecognizer();
            _recognizer.InitModel(rec, dict, 1);
            return _recognizer;
        }

        private static SKBitmap? CreateBoundedDetectorInput(SKBitmap source, int maxSide)
        {
            var currentMax = Math.Max(source.Width, source.Height);
            // Returning null means no copy was needed. When a bitmap is returned, the caller owns
            // it and must dispose it.
            if (currentMax <= maxSide) return null;
            // The aspect ratio is kept: 3000x1500 with a budget of 1500 scales by 0.5 to 1500x750.
            var scale = maxSide / (double)currentMax;
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));

            // This bitmap is only a text-region detector input.  The detector's
            // coordinates are converted back to the original high-DPI page crop
            // before cropping/recognition, so lowering the detector budget does
            // not lower recognition detail.
            var resized = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(resized);
            // The white fill puts transparent source areas on white, not on black.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source,
                SKRect.Create(0, 0, source.Width, source.Height),
                SKRect.Create(0, 0, width, height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
            return resized;
        }

        private static void ApplyBinaryThreshold(SKBitmap bitmap, int threshold)
        {
            // The loop edits the local array, and assigning it back to Pixels is what applies the
            // change to the bitmap.
            var pixels = bitmap.Pixels;
            var cutoff = Math.Clamp(threshold, 0, 255);
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // This is an integer luma with the 299/587/114 weights, and alpha is ignored. Take
                // pixel (100,150,200): it gives 140750/1000 = 140, so with a cutoff of 160 it
                // turns black.
                var gray = (p.Red * 299 + p.Green * 587 + p.Blue * 114) / 1000;
                pixels[i] = gray < cutoff ? SKColors.Black : SKColors.White;
            }
            bitmap.Pixels = pixels;
        }

        private static SKBitmap Crop(SKBitmap source, Rect rect, int threshold)
        {
            // The source must be at least 2 pixels wide and 2 pixels high, or Math.Clamp throws
            // because its minimum would exceed its maximum. A rect at X=990 with width 50 on a
            // 1000-wide page keeps x=990 and trims w to 10.
            var x = Math.Clamp(rect.X, 0, source.Width - 2);
            var y = Math.Clamp(rect.Y, 0, source.Height - 2);
            var w = Math.Clamp(rect.Width, 2, source.Width - x);
            var h = Math.Clamp(rect.Height, 2, source.Height - y);

            // Keep a genuinely high-resolution source crop rather than upscaling
            // the whole deed first.
            var output = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(output))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(source, SKRect.Create(x, y, w, h), SKRect.Create(0, 0, w, h));
            }
            // A threshold of 0 or less leaves the crop in color.
            if (threshold > 0)
                ApplyBinaryThreshold(output, threshold);
            return output;
        }

        private static void Save(SKBitmap bitmap, string path)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // FileMode.Create overwrites an existing file, and FileShare.Read lets other readers
            // open it during the write.
            using var stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            data.SaveTo(stream);
        }

        private static string CleanRapidReading(string raw)
        {
            // Takes the text between "Text(" and the first following "),CharScores" in a raw
            // reading string; if that pattern is absent, the whole raw string is used.
            var match = Regex.Match(raw ?? string.Empty, @"Text\((?<text>.*?)\),CharScores", RegexOptions.Singleline);
            var text = match.Success ? match.Groups["text"].Value : raw ?? string.Empty;
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        private static bool LooksLikeMultiTractAcreage(string text)
        {
            var normalized = Regex.Replace(text ?? string.Empty, @"\s+", " ");
            // Each ordinal is counted once, so "FIRST TRACT" appearing twice counts as one, while
            // "FIRST TRACT ... SECOND TRACT" already returns true.
            var tractOrdinals = Regex.Matches(normalized, @"(?i)\b(?:FIRST|SECOND|THIRD|FOURTH|FIFTH|SIXTH)\s+TRACT\b")
                .Cast<Match>()
                .Select(m => m.Value.ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .Count();
            if (tractOrdinals >= 2) return true;

            // The fallback counts separate "Containing ... N acres" phrases, each with its acreage
            // within 80 characters. "Containing 40 acres ... Containing 12-1/2 acres" counts two.
            var tractsWithAcreage = Regex.Matches(normalized,
                @"(?i)\bContaining\b.{0,80}?\b\d+(?:\.\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?\s+acres?\b").Count;
            return tractsWithAcreage >= 2;
        }

        private static bool TryExtractLayoutAcreage(IReadOnlyList<WordBox> words, out string tract)
        {
            tract = string.Empty;
            foreach (var amountWord in words)
            {
                // Each word is tried as an amount: up to four digits, with an optional fraction
                // such as "12-1/2", and at most two non-digit characters around it, so "(40)"
                // yields 40.
                var amountMatch = Regex.Match(amountWord.Text ?? string.Empty,
                    @"^[^0-9]{0,2}(?<amount>\d{1,4}(?:\s*[- ]\s*\d{1,3}\s*/\s*\d{1,3})?)[^0-9/]{0,2}$");
                if (!amountMatch.Success) continue;

                var centerY = amountWord.Y + amountWord.Height / 2.0;
                // Words count as the same line when their vertical center lies within twice the
                // amount's height, with a floor of 32 pixels.
                var tolerance = Math.Max(32, amountWord.Height * 2);
                var sameLine = words
                    .Where(w => Math.Abs((w.Y + w.Height / 2.0) - centerY) <= tolerance)
                    .OrderBy(w => w.X)
                    .ToList();
                // The acre word may start up to 20 pixels inside the amount's right edge and no
                // more than 280 pixels past it; it qualifies if it begins with "acr" or is Similar
                // to "ACRES".
                var acreWord = sameLine
                    .Where(w => w.X >= amountWord.X + amountWord.Width - 20)
                    .Where(w => w.X - (amountWord.X + amountWord.Width) <= 280)
                    .FirstOrDefault(w =>
                    {
                        var letters = Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty);
                        return letters.Length >= 3 && (letters.StartsWith("acr", StringComparison.OrdinalIgnoreCase)
                            || Similar(letters, "ACRES", 2));
                    });
                if (acreWord is null) continue;

                // A following LAND, SURVEY or TRACT word within 900 pixels is required, so a bare
                // number with "acres" elsewhere is not accepted.
                var followingWord = sameLine.Any(w =>
                {
                    if (w.X < acreWord.X) return false;
                    if (w.X - (acreWord.X + acreWord.Width) > 900) return false;
                    var letters = Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty);
                    return Similar(letters, "LAND", 1) || Similar(letters, "SURVEY", 2) || Similar(letters, "TRACT", 1);
                });
                if (!followingWord) continue;

                // Whitespace is removed from the amount, so "12 - 1/2" becomes "12-1/2 acres". The
                // first amount that passes all the checks wins, and an amount of exactly "1" is
                // written as "1 acre".
                var amount = Regex.Replace(amountMatch.Groups["amount"].Value, @"\s+", string.Empty);
                tract = amount + (amount == "1" ? " acre" : " acres");
                return true;
            }

            return false;
        }
    }
}
