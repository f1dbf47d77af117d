/*
 * Reads a day number and a month name from an image region whose text is light on a dark
 * background. The day path tries three readers in turn and keeps the first result from 1 to 31.
 * The first is a two-blob reading: the tens digit comes from shape alone and the unit digit from
 * Tesseract votes. The second is a single-stroke test that can only return 1. The third is
 * RapidOCR voting over inverted crops. The month path writes inverted, thresholded, rotated PNGs
 * to the detail folder, reads them back with Tesseract under a letters-only whitelist, and
 * fuzzy-maps each text to a month name to tally votes. The whitelist is set before each batch of
 * reads and reset to empty in a finally block, so the shared engine is left cleared.
 */
using RapidOcrNet;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TesseractOCR;
using TesseractOCR.Enums;
using Pix = TesseractOCR.Pix;

namespace GallaLor.functions;

// Reads date stamps printed on reverse-coloured paper.  The digits are
// recovered geometrically first; OCR votes across variants confirm them.
internal static class GalvatraReverseStampFieldReader
{
    /// <summary>
    /// Decides whether a region is mostly dark, which the readers here treat as reverse print. It
    /// samples a grid, counts gray values below 150 and returns true when at least 58% of the
    /// samples are dark. Example: a 400x200 region gives step 2, so 200x100 = 20000 samples, and at
    /// least 11600 must be dark.
    /// </summary>
    public static bool IsReversePolarity(SKBitmap source, int x, int y, int width, int height)
    {
        if (source.Width <= 0 || source.Height <= 0 || width <= 0 || height <= 0)
        {
            return false;
        }

        // Clamping keeps every GetPixel call inside the bitmap. A region starting off the image is
        // pulled onto the last row or column and shrunk, but never below one pixel.
        x = Math.Clamp(x, 0, source.Width - 1);
        y = Math.Clamp(y, 0, source.Height - 1);
        width = Math.Clamp(width, 1, source.Width - x);
        height = Math.Clamp(height, 1, source.Height - y);

        const int threshold = 150;
        long foreground = 0;
        long total = 0;
        // The step keeps the shorter side near 80 samples. For example, a shorter side of 240
        // pixels samples every third pixel.
        var step = Math.Max(1, Math.Min(width, height) / 80);
        for (var row = y; row < y + height; row += step)
        {
            for (var column = x; column < x + width; column += step)
            {
                if (Gray(source.GetPixel(column, row)) < threshold)
                {
                    foreground++;
                }
                total++;
            }
        }

        // The ceiling rounds the required count up; for example, 101 samples need 59 dark ones,
        // not 58.
        return total > 0 && foreground >= Math.Ceiling(total * 0.58);
    }

    /// <summary>
    /// Returns a day from 1 to 31, or 0 when no stage is confident. The two-component stage only
    /// yields 10 to 31, and the single-component stage only yields 1. The whole-day stage runs only
    /// when the first two give nothing, and it always gives 0 when rapid is null.
    /// </summary>
    public static int ReadDay(
        Engine engine,
        SKBitmap source,
        string detailFolder,
        int pageNumber,
        string prefix,
        int glyphX,
        int glyphY,
        int glyphWidth,
        int glyphHeight,
        RapidOcr? rapid)
    {
        var twoComponent = ReadTwoComponentDay(engine, source, detailFolder, pageNumber, prefix, glyphX, glyphY, glyphWidth, glyphHeight);
        if (twoComponent is >= 1 and <= 31)
        {
            return twoComponent;
        }

        var singleComponent = ReadSingleComponentDay(source, glyphX, glyphY, glyphWidth, glyphHeight);
        if (singleComponent is >= 1 and <= 31)
        {
            return singleComponent;
        }

        var whole = ReadWholeDay(source, detailFolder, pageNumber, prefix, glyphX, glyphY, glyphWidth, glyphHeight, rapid);
        return whole is >= 1 and <= 31 ? whole : 0;
    }

    /// <summary>
    /// Returns Empty when the region is under 45x55 or no OCR text maps to a month. Each variant is
    /// read in two segmentation modes, so four thresholds by three angles allow up to 24 votes in
    /// all.
    /// </summary>
    public static MonthResult ReadMonth(
        Engine engine,
        SKBitmap source,
        string detailFolder,
        int pageNumber,
        string prefix,
        int x,
        int y,
        int width,
        int height,
        RapidOcr? rapid)
    {
        if (width < 45 || height < 55)
        {
            return MonthResult.Empty;
        }

        var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The counter advances before every variant, including skipped ones, so file numbers 01 to
        // 12 always map to the same threshold and angle pair. Threshold 0 keeps the inverted grey
        // image without binarising it.
        var file = 0;
        foreach (var threshold in new[] { 0, 130, 170, 210 })
        {
            foreach (var angle in new[] { -5f, 0f, 5f })
            {
                var variant = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{prefix}-month-reverse-{++file:00}.png");
                if (!CreateInvertedVariant(source, variant, x, y, width, height, threshold, angle, removeRules: true))
                {
                    continue;
                }

                var rawCandidates = new List<string>();
                try
                {
                    // The whitelist is set inside the try, so the finally clears it even when
                    // Process throws.
                    engine.SetVariable("tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
                    foreach (var mode in new[] { PageSegMode.SingleWord, PageSegMode.RawLine })
                    {
                        using var image = Pix.Image.LoadFromFile(variant);
                        using var page = engine.Process(image, mode);
                        if (!string.IsNullOrWhiteSpace(page.Text))
                        {
                            rawCandidates.Add(page.Text.Trim());
                        }
                    }
                }
                finally
                {
                    engine.SetVariable("tessedit_char_whitelist", string.Empty);
                }

                foreach (var raw in rawCandidates)
                    if (TryMapMonth(raw, out var month, out var score))
                    {
                        // Summed TryMapMonth scores only serve to break ties between months with
                        // equal vote counts.
                        votes[month] = votes.GetValueOrDefault(month) + 1;
                        scores[month] = scores.GetValueOrDefault(month) + score;
                    }
            }
        }

        if (votes.Count == 0)
        {
            return MonthResult.Empty;
        }

        var ordered = votes
            .Select(pair => new { Month = pair.Key, Votes = pair.Value, Score = scores.GetValueOrDefault(pair.Key) })
            .OrderByDescending(item => item.Votes)
            .ThenByDescending(item => item.Score)
            .ToList();

        var top = ordered[0];
        var second = ordered.Count > 1 ? ordered[1].Votes : 0;
        // A month is accepted with at least 3 votes and, when a rival exists, at least 1.45 times
        // the rival's votes rounded up; a rival with 4 votes means 6 are needed. A month that
        // fails this is still returned, with Accepted false.
        var accepted = top.Votes >= 3 && (second == 0 || top.Votes >= Math.Ceiling(second * 1.45));
        return new MonthResult(top.Month, top.Votes, top.Score, accepted);
    }

    // Handles one vertical stroke, commonly rendered as "1" or an
    // italic vertical "/".
    private static int ReadSingleComponentDay(
        SKBitmap source,
        int glyphX,
        int glyphY,
        int glyphWidth,
        int glyphHeight)
    {
        // Pads the glyph box and clips the crop at the image edges. A crop smaller than 25x35
        // yields 0.
        var pad = Math.Max(6, glyphWidth / 6);
        var topPad = Math.Max(8, glyphHeight / 6);
        var x = Math.Max(0, glyphX - pad);
        var y = Math.Max(0, glyphY - topPad);
        var width = Math.Min(source.Width - x, glyphWidth + pad * 2);
        var height = Math.Min(source.Height - y, glyphHeight + topPad * 2);
        if (width < 25 || height < 35)
        {
            return 0;
        }

        // Pixels brighter than 150 count as ink, because the digits are light on a dark ground.
        var mask = BuildReverseMask(source, x, y, width, height, 150);
        // Keeps only blobs large enough to be a stroke but not spanning most of the crop, with
        // limits scaled by the glyph height.
        var components = mask.Components
            .Where(component => component.PixelCount >= Math.Max(90, glyphHeight * 3) &&
                component.Width >= 8 &&
                component.Height >= Math.Max(24, glyphHeight / 2) &&
                component.Width <= width * 0.75 &&
                component.Height <= height * 0.90)
            .OrderByDescending(component => component.PixelCount)
            .ToList();

        // Exactly one surviving blob is required; two usually mean a two-digit day, and none means
        // nothing usable.
        if (components.Count != 1)
        {
            return 0;
        }

        var value = components[0];
        // A blob wider than 0.72 of its height is too broad to be a single stroke.
        if (value.Width / (double)Math.Max(1, value.Height) > 0.72)
        {
            return 0;
        }

        // The top band covers the top quarter of the blob's height (eighths 0 to 2), and the
        // bottom band covers the last quarter (eighths 6 to 8).
        var top = MeasureBand(mask.Foreground, value, 0, 2);
        var bottom = MeasureBand(mask.Foreground, value, 6, 8);
        if (top.Count == 0 || bottom.Count == 0)
        {
            return 0;
        }

        // Rejects a broad top, where the top band spans more than 58% of the width. It also
        // rejects a stroke whose top does not sit right of its bottom by at least 12% of the
        // width. Example: width 20 with band means 14 and 8 gives lean 0.3, which passes.
        var topExtent = (top.MaxX - top.MinX + 1) / (double)Math.Max(1, value.Width);
        var lean = (top.MeanX - bottom.MeanX) / Math.Max(1, value.Width);
        if (topExtent > 0.58 || lean < 0.12)
        {
            return 0;
        }

        return 1;
    }

    private static int ReadTwoComponentDay(
        Engine engine,
        SKBitmap source,
        string detailFolder,
        int pageNumber,
        string prefix,
        int glyphX,
        int glyphY,
        int glyphWidth,
        int glyphHeight)
    {
        // The horizontal pad is narrower than in the single-stroke reader (a twelfth of the glyph
        // width rather than a sixth). A crop under 35x45 yields 0.
        var pad = Math.Max(8, glyphWidth / 12);
        var topPad = Math.Max(12, glyphHeight / 7);
        var x = Math.Max(0, glyphX - pad);
        var y = Math.Max(0, glyphY - topPad);
        var width = Math.Min(source.Width - x, glyphWidth + pad * 2);
        var height = Math.Min(source.Height - y, glyphHeight + topPad * 2);
        if (width < 35 || height < 45)
        {
            return 0;
        }

        var mask = BuildReverseMask(source, x, y, width, height, 150);
        // Ordering by left edge makes the first blob the tens digit and the second the unit digit.
        var components = mask.Components
            .Where(component => component.PixelCount >= Math.Max(60, glyphHeight * 2) &&
                component.Width >= Math.Max(6, glyphWidth / 20) &&
                component.Height >= Math.Max(18, glyphHeight / 3) &&
                component.Width <= width * 0.82 &&
                component.Height <= height * 0.92)
            .OrderBy(component => component.MinX)
            .ToList();

        // Touching or broken digits give a count other than two, and the reader then yields 0.
        if (components.Count != 2)
        {
            return 0;
        }

        var tenValue = ClassifyDayTens(mask.Foreground, components[0]);
        if (tenValue is < 1 or > 3)
        {
            return 0;
        }

        // The unit digit comes only from Tesseract confidence voting. A value of -1 means no digit
        // won clearly.
        var unitValue = ClassifyDigitByConfidence(engine, mask.Foreground, components[1], detailFolder, $"page-{pageNumber:000}-galvatra-{prefix}-day-component");
        if (unitValue is < 0 or > 9)
        {
            return 0;
        }

        var day = tenValue * 10 + unitValue;
        // Combined values outside 10 to 31 are dropped; for example, tens 3 with unit 5 gives 35,
        // which returns 0.
        return day is >= 10 and <= 31 ? day : 0;
    }

    /// <summary>
    /// Always returns 1, 2 or 3, judged only from the blob's box ratio and its top and bottom
    /// bands. Example: a blob 12 wide and 40 high has ratio 0.30 and gives 1.
    /// </summary>
    private static int ClassifyDayTens(bool[,] foreground, InkComponent component)
    {
        // Italic 1 is a lean vertical form. Italic 2 has a major lateral
        // shift between its top and bottom arm. Italic 3 is fallback.
        if (component.Width / (double)Math.Max(1, component.Height) <= 0.42)
        {
            return 1;
        }

        var top = MeasureBand(foreground, component, 0, 2);
        var bottom = MeasureBand(foreground, component, 6, 8);
        if (top.Count > 0 && bottom.Count > 0)
        {
            // Example: width 30, top MinX 10, bottom MinX 0 gives a shift of 0.33. Band means of
            // 18 and 12 give a lean of 0.2, so the result is 2.
            var shift = (top.MinX - bottom.MinX) / (double)Math.Max(1, component.Width);
            var lean = (top.MeanX - bottom.MeanX) / Math.Max(1d, component.Width);
            return shift >= 0.25 && lean >= 0.12 ? 2 : 3;
        }

        return 3;
    }

    /// <summary>
    /// Redraws the blob as black on white with a 12-pixel margin and renders it at seven angles,
    /// scaled sevenfold. Each render is read in three segmentation modes, so there are up to 21
    /// reads. Mean confidence is summed per digit.
    /// </summary>
    private static int ClassifyDigitByConfidence(
        Engine engine,
        bool[,] foreground,
        InkComponent component,
        string detailFolder,
        string prefix)
    {
        using var normalised = new SKBitmap(component.Width + 24, component.Height + 24, SKColorType.Gray8, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(normalised))
        {
            canvas.Clear(SKColors.White);
        }

        for (var row = component.MinY; row <= component.MaxY; row++)
        for (var column = component.MinX; column <= component.MaxX; column++)
        {
            if (foreground[column, row])
            {
                // Every ink pixel inside the bounding box is copied, including pixels of other
                // blobs that fall inside that box.
                normalised.SetPixel(column - component.MinX + 12, row - component.MinY + 12, SKColors.Black);
            }
        }

        var angles = new[] { -8f, -5f, -2f, 0f, 2f, 5f, 8f };
        var scores = new Dictionary<int, double>();
        var counts = new Dictionary<int, int>();
        var file = 0;
        try
        {
            engine.SetVariable("tessedit_char_whitelist", "0123456789");
            foreach (var angle in angles)
            {
                var raw = Path.Combine(detailFolder, $"{prefix}-{++file:00}.png");
                if (!SaveRotatedGlyph(normalised, raw, angle, 7))
                {
                    continue;
                }

                foreach (var mode in new[] { PageSegMode.SingleChar, PageSegMode.SingleWord, PageSegMode.RawLine })
                {
                    using var image = Pix.Image.LoadFromFile(raw);
                    using var page = engine.Process(image, mode);
                    // Non-digits are stripped, and only reads left with exactly one digit are
                    // counted.
                    var digits = Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty);
                    if (digits.Length != 1 || !int.TryParse(digits, out var value))
                    {
                        continue;
                    }

                    // Negative confidences are clamped to zero, so such a read raises the digit's
                    // count but not its score.
                    var confidence = Math.Max(0d, page.MeanConfidence);
                    scores[value] = scores.GetValueOrDefault(value) + confidence;
                    counts[value] = counts.GetValueOrDefault(value) + 1;
                }
            }
        }
        finally
        {
            engine.SetVariable("tessedit_char_whitelist", string.Empty);
        }

        if (scores.Count == 0)
        {
            return -1;
        }

        var ordered = scores
            .Select(pair => new { Digit = pair.Key, Score = pair.Value, Count = counts.GetValueOrDefault(pair.Key) })
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Count)
            .ToList();
        var top = ordered[0];
        var second = ordered.Count > 1 ? ordered[1].Score : 0;

        // Returns -1 when the top digit has fewer than two reads, a total score under 1, or less
        // than 1.35 times the runner-up's score. Example: top 2.0 against 1.6 needs 2.16, so it
        // fails.
        if (top.Count < 2 || top.Score < 1 || (second > 0 && top.Score < second * 1.35))
        {
            return -1;
        }

        return top.Digit;
    }

    /// <summary>
    /// Runs RapidOCR on twelve inverted variants of the whole box, without rule removal. Each
    /// variant whose text strips to a number from 1 to 31 adds one vote, and a variant that throws
    /// is simply skipped.
    /// </summary>
    private static int ReadWholeDay(
        SKBitmap source,
        string detailFolder,
        int pageNumber,
        string prefix,
        int x,
        int y,
        int width,
        int height,
        RapidOcr? rapid)
    {
        if (rapid is null)
        {
            return 0;
        }

        var votes = new Dictionary<int, int>();
        var file = 0;
        foreach (var threshold in new[] { 0, 130, 170, 210 })
        {
            foreach (var angle in new[] { -5f, 0f, 5f })
            {
                var variant = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{prefix}-day-reverse-{++file:00}.png");
                if (!CreateInvertedVariant(source, variant, x, y, width, height, threshold, angle, removeRules: false))
                {
                    continue;
                }

                try
                {
                    // A low TextScore keeps faint detections. The angle classifier is off, so
                    // rotation comes only from the variants.
                    var result = rapid.Detect(
                        variant,
                        RapidOcrOptions.Default with
                        {
                            TextScore = 0.02f,
                            DoAngle = false,
                            ImgResize = 2048,
                            MaxSideLen = 4096
                        });

                    // Blocks are joined in the order returned, so separate "2" and "5" blocks read
                    // as 25.
                    var raw = string.Join("", result.TextBlocks.Select(block => block.Text));
                    var digits = Regex.Replace(raw, @"\D", string.Empty);
                    if (digits.Length is >= 1 and <= 2 &&
                        int.TryParse(digits, out var day) &&
                        day is >= 1 and <= 31)
                    {
                        votes[day] = votes.GetValueOrDefault(day) + 1;
                    }
                }
                catch
                {
                    // Ignore missing OCR models or native exceptions for one variant.
                }
            }
        }

        if (votes.Count == 0)
        {
            return 0;
        }

        // Ties on vote count go to the smaller day. A winner needs at least 3 votes and 1.5 times
        // the runner-up's votes rounded up; 4 votes against 3 needs 5, so it fails.
        var ordered = votes.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).ToList();
        var top = ordered[0].Value;
        var second = ordered.Count > 1 ? ordered[1].Value : 0;
        if (top < 3 || (second != 0 && top < Math.Ceiling(second * 1.50)))
        {
            return 0;
        }

        return ordered[0].Key;
    }

    /// <summary>
    /// Marks pixels brighter than the threshold as ink, then clears rule rows before labelling. A
    /// rule row is one where ink covers at least 52% of the width; that row and its neighbours are
    /// cleared, so a line crossing the crop cannot join the digits into one component.
    /// </summary>
    private static ReverseMask BuildReverseMask(
        SKBitmap source,
        int x,
        int y,
        int width,
        int height,
        int threshold)
    {
        // The array is indexed [column, row], matching every other method that reads the mask.
        var local = new bool[width, height];
        for (var row = 0; row < height; row++)
        for (var column = 0; column < width; column++)
        {
            local[column, row] = Gray(source.GetPixel(x + column, y + row)) > threshold;
        }

        for (var row = 0; row < height; row++)
        {
            var count = 0;
            for (var column = 0; column < width; column++)
            {
                if (local[column, row])
                {
                    count++;
                }
            }

            if (count >= width * 0.52)
            {
                // A neighbouring row cleared here is later counted as empty, so it triggers no
                // clearing of its own.
                for (var clearRow = Math.Max(0, row - 1); clearRow <= Math.Min(height - 1, row + 1); clearRow++)
                for (var column = 0; column < width; column++)
                {
                    local[column, clearRow] = false;
                }
            }
        }

        return new ReverseMask(local, FindComponents(local, width, height));
    }

    /// <summary>
    /// Labels 8-connected blobs by breadth-first flood fill, so diagonally touching pixels join one
    /// blob. It records each blob's inclusive bounds and pixel count. Blobs are listed in row-major
    /// order of their first pixel.
    /// </summary>
    private static List<InkComponent> FindComponents(bool[,] foreground, int width, int height)
    {
        var visited = new bool[width, height];
        var components = new List<InkComponent>();
        int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        int[] dy = { 0, 0, 1, -1, 1, -1, 1, -1 };

        for (var row = 0; row < height; row++)
        for (var column = 0; column < width; column++)
        {
            if (!foreground[column, row] || visited[column, row])
            {
                continue;
            }

            var queue = new Queue<(int X, int Y)>();
            queue.Enqueue((column, row));
            // Marking pixels as visited on enqueue puts each pixel in the queue once.
            visited[column, row] = true;
            var minX = column;
            var maxX = column;
            var minY = row;
            var maxY = row;
            var count = 0;
            while (queue.Count > 0)
            {
                var (cx, cy) = queue.Dequeue();
                count++;
                minX = Math.Min(minX, cx);
                maxX = Math.Max(maxX, cx);
                minY = Math.Min(minY, cy);
                maxY = Math.Max(maxY, cy);

                for (var i = 0; i < 8; i++)
                {
                    var nx = cx + dx[i];
                    var ny = cy + dy[i];
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height || visited[nx, ny] || !foreground[nx, ny])
                    {
                        continue;
                    }

                    visited[nx, ny] = true;
                    queue.Enqueue((nx, ny));
                }
            }

            components.Add(new InkComponent(minX, minY, maxX, maxY, count));
        }

        return components;
    }

    /// <summary>
    /// Profiles the rows between eighths bandStart and bandEnd of the blob's height, end excluded
    /// and never fewer than one row. For height 40, band 0-2 covers MinY to MinY+9. X values are
    /// relative to MinX, and any ink in the box counts. An empty band returns Count 0, which
    /// callers check.
    /// </summary>
    private static BandProfile MeasureBand(bool[,] foreground, InkComponent component, int bandStart, int bandEnd)
    {
        var y0 = component.MinY + (component.Height * bandStart) / 8;
        var y1 = component.MinY + (component.Height * bandEnd) / 8;
        var minX = int.MaxValue;
        var maxX = int.MinValue;
        var sum = 0L;
        var count = 0;
        for (var row = y0; row < Math.Max(y0 + 1, y1); row++)
        for (var column = component.MinX; column <= component.MaxX; column++)
        {
            if (!foreground[column, row])
            {
                continue;
            }

            var localX = column - component.MinX;
            minX = Math.Min(minX, localX);
            maxX = Math.Max(maxX, localX);
            sum += localX;
            count++;
        }

        return count == 0 ? new BandProfile(0, 0, 0, 0) : new BandProfile(minX, maxX, sum / (double)count, count);
    }

    /// <summary>
    /// Inverts the crop so light ink becomes dark text on white. A positive threshold binarises the
    /// inverted value. Example: with threshold 130, an original gray of 200 inverts to 55 and
    /// becomes black, while the dark ground becomes white.
    /// </summary>
    private static bool CreateInvertedVariant(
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
        x = Math.Clamp(x, 0, source.Width - 1);
        y = Math.Clamp(y, 0, source.Height - 1);
        width = Math.Clamp(width, 1, source.Width - x);
        height = Math.Clamp(height, 1, source.Height - y);
        using var glyph = new SKBitmap(width, height, SKColorType.Gray8, SKAlphaType.Opaque);
        for (var row = 0; row < height; row++)
        for (var column = 0; column < width; column++)
        {
            var raw = 255 - Gray(source.GetPixel(x + column, y + row));
            if (threshold > 0)
            {
                raw = raw < threshold ? 0 : 255;
            }

            glyph.SetPixel(column, row, new SKColor((byte)raw, (byte)raw, (byte)raw));
        }

        // Rows where more than 70% of pixels are darker than 75 are painted white along with their
        // neighbours. Only the month reader asks for this.
        if (removeRules)
        {
            for (var row = 0; row < glyph.Height; row++)
            {
                var dark = 0;
                for (var column = 0; column < glyph.Width; column++)
                {
                    if (glyph.GetPixel(column, row).Red < 75)
                    {
                        dark++;
                    }
                }

                if (dark > glyph.Width * 0.70)
                {
                    for (var clearRow = Math.Max(0, row - 1); clearRow <= Math.Min(glyph.Height - 1, row + 1); clearRow++)
                    for (var column = 0; column < glyph.Width; column++)
                    {
                        glyph.SetPixel(column, clearRow, SKColors.White);
                    }
                }
            }
        }

        return SaveRotatedGlyph(glyph, outputPath, angle, 4);
    }

    /// <summary>
    /// Stretches the glyph by the integer scale and rotates it about the centre on a canvas of the
    /// same size. The rotated corners are clipped, and uncovered areas stay white. The PNG
    /// overwrites any existing file. The method returns true on every path that completes, and
    /// encoding or file errors surface as exceptions.
    /// </summary>
    private static bool SaveRotatedGlyph(SKBitmap glyph, string outputPath, float angle, int scale)
    {
        using var scaled = new SKBitmap(glyph.Width * scale, glyph.Height * scale, SKColorType.Gray8, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(scaled))
        {
            canvas.Clear(SKColors.White);
            canvas.Translate(scaled.Width / 2f, scaled.Height / 2f);
            canvas.RotateDegrees(angle);
            canvas.DrawBitmap(glyph, new SKRect(-scaled.Width / 2f, -scaled.Height / 2f,
                scaled.Width / 2f, scaled.Height / 2f));
        }

        using var image = SKImage.FromBitmap(scaled);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        data.SaveTo(stream);
        return true;
    }

    /// <summary>
    /// Full names are fuzzy-matched, and their first three letters serve as abbreviations.
    /// </summary>
    private static readonly string[] Months =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };

    /// <summary>
    /// Scores each run of 2 to 12 letters against every month and keeps the best score of at least
    /// 0.62. A strictly higher score is needed to replace the current best, so the earlier month
    /// wins ties. Example: "JUME" scores 0.667 on the abbreviations JUN and JUL, but 0.75 on
    /// full-name similarity with JUNE, so June wins.
    /// </summary>
    private static bool TryMapMonth(string raw, out string month, out double score)
    {
        month = string.Empty;
        score = 0;
        foreach (Match match in Regex.Matches(raw ?? string.Empty, @"[A-Za-z]{2,12}"))
        {
            var token = match.Value.ToUpperInvariant();
            foreach (var candidate in Months)
            {
                var abbreviation = candidate[..3].ToUpperInvariant();
                double candidateScore = 0;
                // For tokens of three or more letters, the score is the higher of the abbreviation
                // score (1 - distance/3, used only when the distance is at most 1) and full-name
                // similarity. Two-letter tokens score 2/3 when they start or end the abbreviation.
                if (token.Length >= 3)
                {
                    var distance = Levenshtein(token[..3], abbreviation);
                    if (distance <= 1)
                    {
                        candidateScore = 1d - distance / 3d;
                    }

                    candidateScore = Math.Max(candidateScore, Similarity(token, candidate.ToUpperInvariant()));
                }
                else if (token.Length == 2 && (abbreviation.StartsWith(token, StringComparison.Ordinal) ||
                    abbreviation.EndsWith(token, StringComparison.Ordinal)))
                {
                    candidateScore = 2d / 3d;
                }

                if (candidateScore >= 0.62 && candidateScore > score)
                {
                    month = candidate;
                    score = candidateScore;
                }
            }
        }

        return month.Length > 0;
    }

    /// <summary>
    /// Integer luma using 0.299, 0.587 and 0.114 weights scaled by 1000, giving 0 to 255; pure red
    /// gives 76.
    /// </summary>
    private static int Gray(SKColor pixel) => (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000;

    /// <summary>
    /// Gives 1 minus the edit distance over the longer length; an empty string gives 0.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            return 0;
        }

        var distance = Levenshtein(left, right);
        var longest = Math.Max(left.Length, right.Length);
        return 1d - distance / (double)longest;
    }

    /// <summary>
    /// Edit distance with unit costs, kept in two rolling rows and compared case-sensitively.
    /// Callers upper-case both sides first. Example: "JUM" against "JUN" gives 1.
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
                current[column] = Math.Min(
                    Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + cost);
            }

            previous = current;
        }

        return previous[^1];
    }

    /// <summary>
    /// The mask and the components use coordinates local to the crop, not to the source bitmap.
    /// </summary>
    private sealed record ReverseMask(bool[,] Foreground, IReadOnlyList<InkComponent> Components);

    /// <summary>
    /// Bounds are inclusive, so a single pixel has width and height 1.
    /// </summary>
    private sealed record InkComponent(
        int MinX,
        int MinY,
        int MaxX,
        int MaxY,
        int PixelCount)
    {
        public int Width => MaxX - MinX + 1;

        public int Height => MaxY - MinY + 1;
    }

    private sealed record BandProfile(int MinX, int MaxX, double MeanX, int Count);

    /// <summary>
    /// Empty carries no month. A non-empty result with Accepted false still names the best-voted
    /// month.
    /// </summary>
    internal sealed record MonthResult(string Month, int Votes, double Score, bool Accepted)
    {
        public static MonthResult Empty { get; } = new(string.Empty, 0, 0, false);
    }
}
