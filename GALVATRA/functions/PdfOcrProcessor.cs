/*
 * Converts a PDF into OCR text for later deed parsing: each page is rendered to a grayscale PNG at
 * a fixed DPI, read with Tesseract, cleaned and saved. Pages are then re-read through cropped
 * regions and specialised extractors, whose marker lines are appended under per-page section
 * headings. Process drives the page loop and keeps cross-page state (an accepted tract value,
 * flags for a found historic instrument, grantor and execution date, and whether an earlier page
 * carried a modern deed title) that decides which passes later pages skip. RunDetailPasses orders
 * the extra passes from generic lower-half reads through historic, execution-date and legal-clause
 * extractors to a cascade of recording-stamp fallbacks that stops once filed and recorded dates
 * are both marked. Crop images go to an ocr-detail folder, and the run ends by writing a combined
 * ocr.txt and an ocr-summary.json.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PDFtoImage;
using SkiaSharp;
using Engine = TesseractOCR.Engine;
using Img = TesseractOCR.Pix.Image;
using PageSegMode = TesseractOCR.Enums.PageSegMode;

namespace GallaLor.functions;

public sealed class PdfOcrProcessor
{
    // The page renderer used by the application preview.
    // Keep the OCR and preview DPI identical, otherwise highlight space and OCR
    // character boxes drift onto the wrong document lines.
    private const int RenderDpi = 400;

    /// <summary>
    /// Runs the whole synchronous pipeline on a thread-pool thread. The token cancels the task if
    /// it has not started yet; after that it is only checked at the start of each page, so a page
    /// already being rendered or read finishes its passes first.
    /// </summary>
    public Task<PdfOcrResult> ProcessAsync(
        string inputPdf,
        string outputFolder,
        IProgress<PdfOcrProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Process(inputPdf, outputFolder, progress, cancellationToken), cancellationToken);
    }

    private static PdfOcrResult Process(
        string inputPdf,
        string outputFolder,
        IProgress<PdfOcrProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A blank path or a missing file fails before any output folder or Tesseract engine is
        // created.
        if (string.IsNullOrWhiteSpace(inputPdf) || !File.Exists(inputPdf))
        {
            throw new FileNotFoundException("The selected PDF could not be found.", inputPdf);
        }

        // Resolved before any folders are made, so missing language data aborts the run without
        // leaving empty output directories behind.
        var tessdata = ResolveTessdataDirectory();
        Directory.CreateDirectory(outputFolder);

        var renderedFolder = Path.Combine(outputFolder, "rendered-pages");
        var detailFolder = Path.Combine(outputFolder, "ocr-detail");
        Directory.CreateDirectory(renderedFolder);
        Directory.CreateDirectory(detailFolder);

        int pageCount;
        // Each open uses ReadWrite and Delete sharing so the PDF can stay open or be replaced
        // elsewhere while it is read; the stream is closed before rendering, which reopens the
        // file once per page.
        using (var countStream = new FileStream(inputPdf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            pageCount = Conversion.GetPageCount(countStream);
        }
        var pages = new List<PdfOcrPageResult>();
        var allText = new StringBuilder();
        // These values carry over from page to page. The three historic flags are only ever OR-ed
        // to true, so once any page's detail text holds a marker, it stays accepted for the rest
        // of the document.
        string? acceptedHistoricTract = null;
        bool acceptedHistoricInstrument = false;
        bool acceptedHistoricExecution = false;
        bool acceptedHistoricGrantor = false;
        // Despite its name, this becomes true once any page processed so far matched a modern deed
        // title, because it is OR-ed after every page.
        bool firstPageHadModernInstrumentTitle = false;

        // One engine is shared by every recognition call in the run and disposed when Process
        // returns.
        using var engine = new Engine(tessdata);

        var lowMemory = GalvatraRuntimeTuning.LowMemoryMode;
        // In low-memory mode these stay null, and RunDetailPasses then creates and disposes its
        // own extractor for each call instead of keeping one alive for the whole document.
        using var historicExtractor = lowMemory ? null : new GalvatraHistoricDeedFormExtractor();
        using var executionExtractor = lowMemory ? null : new GalvatraExecutionDateExtractor();
        using var testimonyExtractor = lowMemory ? null : new GalvatraTestimonyExecutionDateExtractor();
        for (var index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pageNumber = index + 1;
            // Rendering progress is the plain fraction of finished pages, raised to at least 1;
            // for index 2 of 4 pages it reports 50.
            progress?.Report(new PdfOcrProgress(
                Math.Max(1, (int)Math.Round((index / (double)Math.Max(1, pageCount)) * 100)),
                $"Rendering page {pageNumber} of {pageCount}...",
                pageNumber,
                pageCount));

            var renderedImage = Path.Combine(renderedFolder, $"page-{pageNumber:000}.png");
            using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "render-page"))
            using (var sourcePdfStream = new FileStream(inputPdf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var renderOptions = new RenderOptions
                {
                    Dpi = RenderDpi,
                    Grayscale = true,
                    UseTiling = true
                };

                // PDFtoImage takes a zero-based page index, while file names and reports use the
                // one-based pageNumber.
                Conversion.SavePng(renderedImage, sourcePdfStream, index, options: renderOptions);
            }

            // Reading progress maps into a 5 to 96 band; for index 0 of 2 pages it is 5 +
            // round(0.125 × 88) = 16. This scale differs from the rendering report above, so the
            // two values are not on one line.
            progress?.Report(new PdfOcrProgress(
                Math.Min(96, 5 + (int)Math.Round(((index + 0.25) / pageCount) * 88)),
                $"Reading page {pageNumber} of {pageCount}...",
                pageNumber,
                pageCount));

            (string Text, float Confidence) recognized;
            using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "main-page-ocr"))
            {
                // Auto segmentation over the whole page gives the main text and the mean
                // confidence that decides later whether the page is weak.
                recognized = Recognize(engine, renderedImage, PageSegMode.Auto);
            }

            // The cleaned main text is what the per-page .txt file holds and what every later
            // heuristic on this page inspects.
            var text = PdfOcrTextCleaner.CleanRawOcr(recognized.Text);
            var textFile = Path.Combine(outputFolder, $"page-{pageNumber:000}.txt");
            File.WriteAllText(textFile, text, Encoding.UTF8);

            allText.AppendLine($"===== PAGE {pageNumber} =====");
            allText.AppendLine(text);

            // The rendered PNG is decoded once here and passed to every crop and extractor on this
            // page, so later passes reuse the same bitmap instead of reading the file again; it is
            // disposed at the end of the iteration.
            using var sourceBitmap = SKBitmap.Decode(renderedImage);
            using var layoutCacheScope = GalvatraPageLayoutCache.BeginPage(renderedImage, detailFolder, pageNumber);

            // Modern Texas deeds commonly open with the instrument title near the top,
            // for example "SPECIAL WARRANTY DEED". Run a title-only crop here so the
            // semantic parser can compare the title class against later language.
            {
                // Crops the top 23% of the page at full width; on a 1000 × 2000 bitmap that is a
                // 1000 × 460 region. Auto and SparseText results are merged, and AppendDistinct
                // drops the second read when it is already contained in the first.
                var headerImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-header.png");
                using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "header-ocr"))
                if (TryCreateCrop(sourceBitmap, headerImage, 0f, 0f, 1f, 0.23f, threshold: false))
                {
                    var headerText = new StringBuilder();
                    AppendDistinct(headerText, Recognize(engine, headerImage, PageSegMode.Auto).Text);
                    AppendDistinct(headerText, Recognize(engine, headerImage, PageSegMode.SparseText).Text);
                    var cleanHeader = PdfOcrTextCleaner.CleanRawOcr(headerText.ToString());
                    if (!string.IsNullOrWhiteSpace(cleanHeader))
                    {
                        allText.AppendLine($"===== PAGE {pageNumber} HEADER OCR =====");
                        allText.AppendLine(cleanHeader);
                    }
                }
            }

            // A page gets detail passes if it mentions witness, acknowledgment, notary, recording
            // or testimony wording, is the last page, or shows a recording stamp line.
            var isDateOrRecordingPage = LooksLikeDateOrRecordingPage(text);
            var isLikelyRecordingPage = index == pageCount - 1 || LooksLikeRecordingStampPage(text);
            // Confidence is scaled by 100 before the comparison, so a mean of 0.65 becomes 65 and
            // marks the page as weak.
            var isWeakMainPage = recognized.Confidence * 100f < 70f;
            // In low-memory mode the costly lower-half passes are dropped when the historic
            // extractor would run on this page anyway.
            bool runGenericLowerPasses = isWeakMainPage
                && (!lowMemory || !ShouldRunHistoricExtractor(text));
            bool runDetailPasses = isLikelyRecordingPage || isDateOrRecordingPage || isWeakMainPage;
            // A page continues an accepted historic deed only when a tract, grantor, instrument
            // and execution date have all been marked on earlier pages and the page itself does
            // not open a new instrument; such pages skip the historic extractor.
            bool continuesAcceptedHistoricInstrument = acceptedHistoricInstrument
                && !string.IsNullOrWhiteSpace(acceptedHistoricTract)
                && acceptedHistoricGrantor
                && acceptedHistoricExecution
                && !LooksLikeHistoricInstrumentOpening(text);
            // Never true on the first page. Later pages skip the historic extractor when an
            // earlier page had a modern title, this page has no title or historic opening of its
            // own, and its text looks like the tail of a modern deed.
            bool modernContinuation = index > 0
                && firstPageHadModernInstrumentTitle
                && !LooksLikeModernInstrumentTitle(text)
                && !LooksLikeHistoricInstrumentOpening(text)
                && LooksLikeModernContinuationPage(text);

            if (runDetailPasses)
            {
                var detailText = RunDetailPasses(
                    engine, renderedImage, sourceBitmap, detailFolder, pageNumber,
                    isLikelyRecordingPage, text, runGenericLowerPasses,
                    skipHistoricExtractor: continuesAcceptedHistoricInstrument || modernContinuation,
                    historicExtractor, executionExtractor, testimonyExtractor);

                if (!string.IsNullOrWhiteSpace(detailText))
                {
                    // The tract filter runs before the flag checks, so a tract line dropped as a
                    // repeat from an earlier page cannot appear in the combined text.
                    detailText = FilterCrossPageHistoricTractEvidence(detailText, text, ref acceptedHistoricTract);
                    acceptedHistoricInstrument |= detailText.Contains("GALVATRA HISTORIC INSTRUMENT=", StringComparison.OrdinalIgnoreCase);
                    acceptedHistoricExecution |= detailText.Contains("GALVATRA HISTORIC EXECUTION DATE=", StringComparison.OrdinalIgnoreCase);
                    acceptedHistoricGrantor |= detailText.Contains("GALVATRA HISTORIC GRANTOR=", StringComparison.OrdinalIgnoreCase);
                    allText.AppendLine($"===== PAGE {pageNumber} DETAIL OCR =====");
                    allText.AppendLine(detailText);
                }
            }

            // Updated only after this page's decisions, so a page's own title never makes it count
            // as a continuation of itself.
            firstPageHadModernInstrumentTitle |= LooksLikeModernInstrumentTitle(text);

            pages.Add(new PdfOcrPageResult(
                pageNumber,
                recognized.Confidence * 100f,
                text.Length,
                renderedImage,
                textFile));
        }

        // The combined text, including the ===== section heading lines, is cleaned once more as a
        // whole before being written.
        var combined = PdfOcrTextCleaner.CleanRawOcr(allText.ToString());
        var combinedFile = Path.Combine(outputFolder, "ocr.txt");
        File.WriteAllText(combinedFile, combined, Encoding.UTF8);

        // Averages the per-page values on a 0 to 100 scale with no weighting by text length; a PDF
        // with zero pages gives 0.
        var meanConfidence = pages.Count == 0 ? 0d : pages.Average(page => page.MeanConfidence);
        var summaryFile = Path.Combine(outputFolder, "ocr-summary.json");
        var summary = new
        {
            sourcePdf = Path.GetFullPath(inputPdf),
            pageCount,
            dpi = RenderDpi,
            averageConfidence = meanConfidence,
            pages = pages.Select(page => new
            {
                page.PageNumber,
                page.MeanConfidence,
                page.CharacterCount,
                page.RenderedImage,
                page.TextFile
            })
        };
        File.WriteAllText(summaryFile, JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        progress?.Report(new PdfOcrProgress(100, "OCR complete.", pageCount, pageCount));

        return new PdfOcrResult(
            Path.GetFullPath(inputPdf),
            Path.GetFullPath(outputFolder),
            pageCount,
            RenderDpi,
            meanConfidence,
            combinedFile,
            summaryFile,
            combined,
            pages);
    }

    /// <summary>
    /// Reloads the image from disk on each call, so a crop must be fully written before it is
    /// recognised. A null text result becomes an empty string.
    /// </summary>
    private static (string Text, float Confidence) Recognize(Engine engine, string imagePath, PageSegMode mode)
    {
        using var image = Img.LoadFromFile(imagePath);
        using var page = engine.Process(image, mode);
        return (page.Text ?? string.Empty, page.MeanConfidence);
    }

    private static string RunDetailPasses(
        Engine engine,
        string sourceImage,
        SKBitmap sourceBitmap,
        string detailFolder,
        int pageNumber,
        bool recordingPriority,
        string mainText,
        bool includeGenericLowerPasses,
        bool skipHistoricExtractor,
        GalvatraHistoricDeedFormExtractor? documentHistoricExtractor,
        GalvatraExecutionDateExtractor? documentExecutionExtractor,
        GalvatraTestimonyExecutionDateExtractor? documentTestimonyExtractor)
    {
        using var _ = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "detail-total");
        var builder = new StringBuilder();

        // Worked out from the main page text alone, before any detail text exists, and reused
        // below both to gate the historic extractor and to shape the low-memory recording sweep.
        var performHistoricExtraction = ShouldRunHistoricExtractor(mainText);
        if (includeGenericLowerPasses)
        {
            var lowerImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-lower.png");
            // The lower crop starts at 48% of the height and runs 52% tall, so it reaches the
            // bottom edge; on a 2000-pixel-tall page it spans rows 960 to 1999.
            if (TryCreateCrop(sourceBitmap, lowerImage, 0f, 0.48f, 1f, 0.52f, threshold: false))
            {
                AppendDistinct(builder, Recognize(engine, lowerImage, PageSegMode.Auto).Text);
                AppendDistinct(builder, Recognize(engine, lowerImage, PageSegMode.SparseText).Text);
            }

            // Two binarised copies of the same lower region are read in addition to the plain
            // crop, each at its own cut-off level.
            foreach (var threshold in new[] { 170, 205 })
            {
                var thresholdImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-lower-t{threshold}.png");
                if (TryCreateCrop(sourceBitmap, thresholdImage, 0f, 0.48f, 1f, 0.52f, threshold: true, invert: false, threshold))
                {
                    AppendDistinct(builder, Recognize(engine, thresholdImage, PageSegMode.SparseText).Text);
                }
            }
        }

        if (performHistoricExtraction && !skipHistoricExtractor)
        {
            using var historicScope = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-extractor");
            try
            {
                // When the caller passes no shared extractor, one is created here and disposed
                // when this block ends; a null in a using declaration is allowed and is simply not
                // disposed.
                using var ownedHistoricExtractor = documentHistoricExtractor is null ? new GalvatraHistoricDeedFormExtractor() : null;
                var extractor = documentHistoricExtractor ?? ownedHistoricExtractor!;
                foreach (var fragment in extractor.Extract(engine, sourceImage, detailFolder, pageNumber, mainText, sourceBitmap))
                {
                    AppendDistinct(builder, fragment);
                }
            }
            catch
            {
                // Historic extraction is an assistive OCR pass; never stop the primary pipeline.
            }
        }

        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "execution-extractors"))
        try
        {
            using var ownedExecutionExtractor = documentExecutionExtractor is null ? new GalvatraExecutionDateExtractor() : null;
            var extractor = documentExecutionExtractor ?? ownedExecutionExtractor!;
            // The testimony extractor is tried only when the execution-date extractor returns
            // nothing or whitespace.
            var executionText = extractor.Extract(engine, sourceImage, detailFolder, pageNumber, sourceBitmap);
            if (string.IsNullOrWhiteSpace(executionText))
            {
                using var ownedTestimonyExtractor = documentTestimonyExtractor is null ? new GalvatraTestimonyExecutionDateExtractor() : null;
                var testimonyExtractor = documentTestimonyExtractor ?? ownedTestimonyExtractor!;
                executionText = testimonyExtractor.Extract(engine, sourceImage, detailFolder, pageNumber, sourceBitmap);
            }
            AppendDistinct(builder, executionText);
        }
        catch
        {
            // Focused execution-line OCR is also assistive; primary OCR remains available.
        }

        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "legal-evidence"))
        try
        {
            // The legal-clause extractor sees the main text plus everything gathered so far in the
            // builder, so its fragments can build on earlier passes.
            var legalText = mainText + Environment.NewLine + builder;
            foreach (var fragment in GalvatraLegalClauseEvidenceExtractor.Extract(engine, sourceImage, legalText))
            {
                AppendDistinct(builder, fragment);
            }
        }
        catch
        {
            // Legal clause OCR is additive; preserve the primary OCR text if a focused region fails.
        }

        // Only recording-priority pages go on to the stamp and certificate cascade; other pages
        // return here.
        if (!recordingPriority)
        {
            return PdfOcrTextCleaner.CleanRawOcr(builder.ToString());
        }

        // This measurement stays open until the method returns, so it covers every recording
        // fallback below, including an early return.
        using var recordingFallbackScope = GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-fallbacks");
        var certificateTextFirstSucceeded = false;
        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-certificate-text-first"))
        try
        {
            foreach (var fragment in GalvatraRecordationCertificateExtractor.Extract(
                engine, sourceImage, detailFolder, pageNumber,
                mainText + Environment.NewLine + builder, sourceBitmap))
            {
                AppendDistinct(builder, fragment);
            }

            var combined = builder.ToString();
            // Success needs both the filed and the recorded certificate markers; one of them alone
            // lets the broader stamp passes run.
            certificateTextFirstSucceeded =
                combined.Contains("GALVATRA CERT FILED DATE=", StringComparison.OrdinalIgnoreCase) &&
                combined.Contains("GALVATRA CERT RECORDED DATE=", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Continue; certificate-specific passes and the legacy passes will still run.
        }
        if (certificateTextFirstSucceeded)
        {
            return PdfOcrTextCleaner.CleanRawOcr(builder.ToString());
        }

        // Examples that match are "Filed for record" and "RECORDED THE 5" or "Recorded day". When
        // both phrases are present on the main page, the low-memory sweep is not narrowed.
        var explicitFiledForRecord = Regex.IsMatch(
            mainText ?? string.Empty,
            @"(?i)\bFILED\s+FOR\s+RECORD\b");
        var explicitRecordedMonthDay = Regex.IsMatch(
            mainText ?? string.Empty,
            @"(?i)\bRECORDED\s+(?:THE\s+)?(?:\d{1,2}|DAY)\b");
        // When true, the broad stamp OCR does a single unthresholded SparseText read, the inverted
        // stamp pass is skipped, and the final line sweep is skipped.
        var lowMemoryTargetedRecordingSweep =
            GalvatraRuntimeTuning.LowMemoryMode &&
            performHistoricExtraction &&
            !(explicitFiledForRecord && explicitRecordedMonthDay);

        var invertedStampImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-stamp-inverted.png");
        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-broad-stamp-ocr"))
        {
        // Threshold 0 means a plain grayscale crop; 165 and 205 binarise it. A plain crop is also
        // read with Auto unless the low-memory sweep applies.
        foreach (var threshold in lowMemoryTargetedRecordingSweep ? new[] { 0 } : new[] { 0, 165, 205 })
        {
        var stampImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-stamp-{threshold:000}.png");
        var thresholdRaster = threshold > 0;
        // The stamp region covers the bottom third; on a 1000 × 2000 page it is x 10, y 1320,
        // width 980, height 660.
        if (TryCreateCrop(sourceBitmap, stampImage, 0.01f, 0.66f, 0.98f, 0.33f, thresholdRaster, false, thresholdRaster ? threshold : 180))
        {
            AppendDistinct(builder, Recognize(engine, stampImage, PageSegMode.SparseText).Text);
            if (threshold == 0 && !lowMemoryTargetedRecordingSweep)
            {
                AppendDistinct(builder, Recognize(engine, stampImage, PageSegMode.Auto).Text);
            }
        }
        }

        // Some county deed marks are white text over a black banner, so an
        // inverted, thresholded copy of the stamp area is read as well.
        if (!lowMemoryTargetedRecordingSweep && TryCreateCrop(
            sourceBitmap,
            invertedStampImage,
            0.01f,
            0.66f,
            0.98f,
            0.33f,
            threshold: true,
            invert: true))
        {
            AppendDistinct(builder, Recognize(engine, invertedStampImage, PageSegMode.SparseText).Text);
            AppendDistinct(builder, Recognize(engine, invertedStampImage, PageSegMode.Auto).Text);
        }
        }

        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-certificate-extractor"))
        try
        {
            // Run again after the stamp OCR because its input text now includes the stamp reads,
            // which can supply the filed and recorded lines it missed the first time.
            foreach (var fragment in GalvatraRecordationCertificateExtractor.Extract(
                engine, sourceImage, detailFolder, pageNumber,
                mainText + Environment.NewLine + builder, sourceBitmap))
            {
                AppendDistinct(builder, fragment);
            }
        }
        catch
        {
            // Targeted OCR is additive; never lose the main OCR output on a failed crop.
        }

        var layoutCertificateText = builder.ToString();
        var layoutCertificateSucceeded =
            layoutCertificateText.Contains("GALVATRA CERT FILED DATE=", StringComparison.OrdinalIgnoreCase) &&
            layoutCertificateText.Contains("GALVATRA CERT RECORDED DATE=", StringComparison.OrdinalIgnoreCase);

        // When the deed form is identifiable, the layout-aware certificate
        // extractor can recover both dates without applying a blind date space.
        // Generic legacy fallbacks are still used when that structured pass
        // fails or the form is not recognizable.
        var classicStampSucceeded = false;
        // The classic extractor works on the inverted stamp image, so it needs that file on disk
        // and runs only when the certificate pass did not mark both dates.
        if (!layoutCertificateSucceeded && File.Exists(invertedStampImage))
        {
            using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-classic-extractor"))
            try
            {
                using var classicExtractor = new GalvatraClassicRecordingStampExtractor();
                var classicResults = classicExtractor.Extract(engine, invertedStampImage, detailFolder, pageNumber,
                    mainText + Environment.NewLine + builder);
                // Classic results are kept only when both stamp markers are present together; a
                // partial result is discarded rather than mixed into the text.
                classicStampSucceeded = classicResults.Any(value => value.Contains("GALVATRA STAMP FILED DATE=", StringComparison.OrdinalIgnoreCase))
                                        && classicResults.Any(value => value.Contains("GALVATRA STAMP RECORDED DATE=", StringComparison.OrdinalIgnoreCase));
                if (classicStampSucceeded)
                {
                    foreach (var fragment in classicResults)
                    {
                        AppendDistinct(builder, fragment);
                    }
                }
            }
            catch
            {
                // The legacy extractor remains a secondary fallback.
            }
        }

        // The legacy extractor is the last structured attempt and runs only when neither the
        // certificate extractor nor the classic extractor marked both dates.
        if (!layoutCertificateSucceeded && !classicStampSucceeded)
        {
            using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-legacy-extractor"))
            try
            {
                using var stampExtractor = new GalvatraRecordingStampExtractor();
                foreach (var fragment in stampExtractor.Extract(engine, sourceImage, detailFolder, pageNumber,
                    mainText + Environment.NewLine + builder, sourceBitmap))
                {
                    AppendDistinct(builder, fragment);
                }
            }
            catch
            {
                // Legacy extraction is tertiary; preserve all already recovered text.
            }
        }

        var combinedRecordingText = builder.ToString();
        // Either a full certificate pair or a full stamp pair counts as success; mixing one
        // certificate marker with one stamp marker does not.
        var extractorSucceeded =
            (combinedRecordingText.Contains("GALVATRA CERT FILED DATE=", StringComparison.OrdinalIgnoreCase) &&
             combinedRecordingText.Contains("GALVATRA CERT RECORDED DATE=", StringComparison.OrdinalIgnoreCase)) ||
            (combinedRecordingText.Contains("GALVATRA STAMP FILED DATE=", StringComparison.OrdinalIgnoreCase) &&
             combinedRecordingText.Contains("GALVATRA STAMP RECORDED DATE=", StringComparison.OrdinalIgnoreCase));

        var recordingStampVisible = LooksLikeRecordingStampPage(mainText + Environment.NewLine + combinedRecordingText);
        var hasRecordingDateSupport = HasRecordingDateSupport(mainText + Environment.NewLine + combinedRecordingText);
        // In low-memory mode, historic-style pages that show no recording stamp line, or no month
        // or year near a filed or recorded marker, skip the line sweep.
        var lowMemoryTargetsSupportExtraction =
            GalvatraRuntimeTuning.LowMemoryMode &&
            performHistoricExtraction &&
            (!recordingStampVisible || !hasRecordingDateSupport);
        var skipLineSweep = lowMemoryTargetedRecordingSweep || lowMemoryTargetsSupportExtraction;

        // Final generic line sweep is deliberately after the certificate extractor.
        // Some deed stamps read "FILED FOR RECORD" before the date; the extractor
        // can combine that line's text with a nearby standard or OCR-damaged day
        // line without guessing over unrelated page numbers such as "Page 15."
        if (!extractorSucceeded && !skipLineSweep)
        {
        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "recording-line-sweep"))
        for (var line = 0; line < 9; line++)
        {
            // Nine bands from 0.64 to 0.952 of the height, each 0.052 tall and stepped by 0.039,
            // so neighbouring bands overlap by 0.013. On a 2000-pixel page the last band starts at
            // row 1904 and is clamped to 96 rows.
            var top = 0.64f + (line * 0.039f);
            foreach (var threshold in new[] { 0, 190 })
            {
                var registrationImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-line-{line + 1:00}-{threshold:000}.png");
                var useThreshold = threshold > 0;
                if (TryCreateCrop(sourceBitmap, registrationImage, 0.02f, top, 0.96f, 0.052f, useThreshold, false, useThreshold ? threshold : 180))
                {
                    var lineText = Recognize(engine, registrationImage, PageSegMode.SingleLine).Text;
                    // A single-line read is kept only when it contains a date or recording
                    // keyword, which keeps noise from empty bands out of the builder.
                    if (LooksUsefulDetailLine(lineText))
                    {
                        AppendDistinct(builder, lineText);
                    }
                }
            }

            var invertedLineImage = Path.Combine(detailFolder, $"page-{pageNumber:000}-line-{line + 1:00}-inv.png");
            if (TryCreateCrop(sourceBitmap, invertedLineImage, 0.02f, top, 0.96f, 0.052f, threshold: true, invert: true))
            {
                var lineText = Recognize(engine, invertedLineImage, PageSegMode.SingleLine).Text;
                if (LooksUsefulDetailLine(lineText))
                {
                    AppendDistinct(builder, lineText);
                }
            }
        }
        }

        return PdfOcrTextCleaner.CleanRawOcr(builder.ToString());
    }

    /// <summary>
    /// Decodes the image file and passes it to the bitmap overload, disposing the decoded bitmap
    /// afterwards.
    /// </summary>
    private static bool TryCreateCrop(
        string sourcePath,
        string outputPath,
        float xRatio,
        float yRatio,
        float widthRatio,
        float heightRatio,
        bool threshold,
        bool invert = false,
        int thresholdLevel = 180)
    {
        using var source = SKBitmap.Decode(sourcePath);
        return TryCreateCrop(source, outputPath, xRatio, yRatio, widthRatio, heightRatio, threshold, invert, thresholdLevel);
    }

    private static bool TryCreateCrop(
        SKBitmap source,
        string outputPath,
        float xRatio,
        float yRatio,
        float widthRatio,
        float heightRatio,
        bool threshold,
        bool invert = false,
        int thresholdLevel = 180)
    {
        // A null or empty bitmap returns false and writes no file, so callers skip recognition for
        // that crop.
        if (source is null || source.Width <= 0 || source.Height <= 0)
        {
            return false;
        }

        // Ratios are rounded to pixels and clamped so the origin stays inside the bitmap and width
        // and height are at least 1 and never run past the right or bottom edge.
        var x = Math.Clamp((int)Math.Round(source.Width * xRatio), 0, source.Width - 1);
        var y = Math.Clamp((int)Math.Round(source.Height * yRatio), 0, source.Height - 1);
        var width = Math.Clamp((int)Math.Round(source.Width * widthRatio), 1, source.Width - x);
        var height = Math.Clamp((int)Math.Round(source.Height * heightRatio), 1, source.Height - y);

        using var cropped = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(cropped))
        {
            // The canvas is cleared to white before drawing, then the source rectangle is copied
            // one-to-one into the crop using Mitchell cubic sampling.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        if (threshold || invert)
        {
            for (var row = 0; row < height; row++)
            {
                for (var col = 0; col < width; col++)
                {
                    var pixel = cropped.GetPixel(col, row);
                    // Integer luma with 299/587/114 weights; a pixel of (200, 100, 50) gives 124,
                    // which the default level 180 turns to 0, and inversion then turns to 255.
                    var gray = (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000;
                    if (threshold)
                    {
                        gray = gray < thresholdLevel ? 0 : 255;
                    }

                    if (invert)
                    {
                        gray = 255 - gray;
                    }

                    // Every pixel is rewritten as opaque gray, so a crop is made fully grayscale
                    // only when thresholding or inversion is requested.
                    cropped.SetPixel(col, row, new SKColor((byte)gray, (byte)gray, (byte)gray));
                }
            }
        }

        using var image = SKImage.FromBitmap(cropped);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // FileMode.Create replaces any crop of the same name, so repeated runs over one output
        // folder overwrite earlier images.
        using var output = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        data.SaveTo(output);
        return true;
    }

    /// <summary>
    /// Empty text returns true. A historic opening clause also returns true. Otherwise the method
    /// returns false when the page shows tract, exhibit, subject-to or acknowledgment headings, or
    /// a closing clause followed within 5000 characters by an acknowledgment or filing line.
    /// </summary>
    private static bool ShouldRunHistoricExtractor(string text)
    {
        var cleaned = text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return true;
        }

        var hasHistoricInstrumentOpening = Regex.IsMatch(
            cleaned,
            @"(?is)(?:\bKNOW\b.{0,100}\bMEN\b.{0,120}\bPRESENTS\b|\bGRANTED\b.{0,80}\bSOLD\b.{0,80}\bCONVEYED\b.{0,180}\bPRESENTS\b|\bBY\s+THESE\s+PRESENTS\b.{0,220}\b(?:GRANT|SELL|CONVEY)\b)");
        if (hasHistoricInstrumentOpening)
        {
            // Old deeds, PDFs, and incomplete modern OCR frequently lose the
            // obvious closing markers. These opening clauses are unambiguous
            // enough to justify the extractor without rescanning page 1 later.
            return true;
        }

        // These patterns are anchored to the start of a line, so the words only count when they
        // open a line of the OCR text.
        var hasCertificate = Regex.IsMatch(
            cleaned,
            @"(?im)^\s*(?:(?:SECOND|THIRD|FOURTH|FIFTH)\s+TRACT\b|SUBJECT\s+TO\b|EXHIBIT\s+[\""' ]?[A-Z0-9]+|(?:SINGLE|JOINT|CORPORATE)\s+ACKNOWLEDGMENT\b)");
        var hasAuthoritativeEndingOrRecording = Regex.IsMatch(
            cleaned,
            @"(?is)\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b.{0,5000}\bBEFORE\s+ME\b")
            || Regex.IsMatch(cleaned, @"(?is)\bBEFORE\s+ME\b.{0,5000}\bFILED\s+FOR\s+RECORD\b")
            || Regex.IsMatch(cleaned, @"(?is)\bWARRANT\s+AND\s+FOREVER\s+DEFEND\b.{0,5000}\bBEFORE\s+ME\b");
        return !(hasCertificate || hasAuthoritativeEndingOrRecording);
    }

    private static bool LooksLikeModernInstrumentTitle(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only the first 700 characters are searched, so a deed title named deep in the body text
        // does not count as a page title.
        var leading = text.Length <= 700 ? text : text[..700];
        return Regex.IsMatch(
            leading,
            @"(?i)\b(?:SPECIAL\s+WARRANTY\s+DEED|GENERAL\s+WARRANTY\s+DEED|WARRANTY\s+DEED|SHERIFF'?S\s+TAX\s+DEED|MINERAL\s+DEED|QUITCLAIM\s+DEED)\b");
    }

    private static bool LooksLikeModernContinuationPage(string text)
    {
        // Whitespace runs are collapsed first so the distance limits in the patterns count
        // characters rather than line breaks. Text under 120 characters is treated as a
        // continuation.
        var compact = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
        if (compact.Length < 120)
        {
            return true;
        }

        if (Regex.IsMatch(compact, @"(?i)\bWARRANT\b.{0,700}\bFOREVER\b.{0,300}\bDEFEND\b"))
        {
            return true;
        }

        // SUBJECT TO counts only within the first 350 characters of the compacted text.
        if (Regex.IsMatch(compact, @"(?i)^.{0,350}\bSUBJECT\s+TO\b"))
        {
            return true;
        }

        if (Regex.IsMatch(compact, @"(?i)\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b.{0,4500}\b(?:WITNESS|BEFORE\s+ME)\b"))
        {
            return true;
        }

        if (Regex.IsMatch(compact, @"(?i)\bFILED\s+FOR\s+RECORD\b|\bCOUNTY\s+CLERK\b"))
        {
            return true;
        }

        return false;
    }

    private static bool LooksLikeHistoricInstrumentOpening(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Collapsing whitespace makes the distance limits count visible characters; for example
        // "KNOW ALL MEN BY THESE PRESENTS" matches.
        var compact = Regex.Replace(text, @"\s+", " ");
        return Regex.IsMatch(
            compact,
            @"(?is)(?:\bKNOW\b.{0,100}\bMEN\b.{0,120}\bPRESENTS\b|\bGRANTED\b.{0,100}\bSOLD\b.{0,100}\bCONVEYED\b|\bBY\s+THESE\s+PRESENTS\b.{0,240}\b(?:GRANT|SELL|CONVEY)\b)");
    }

    private static bool LooksLikeDateOrRecordingPage(string text)
    {
        var cleaned = text ?? string.Empty;
        return Regex.IsMatch(
            cleaned,
            @"(?i)\b(?:WITNESS|ACKNOWLEDG|NOTARY|FILED\s+FOR\s+RECORD|RECORDED|GIVEN\s+UNDER\s+MY\s+HAND|TESTIMONY)\b");
    }

    private static bool HasRecordingDateSupport(string text)
    {
        var compact = Regex.Replace(text ?? string.Empty, @"\s+", " ");
        // RECOR0ED accepts a zero read in place of the D. The window starts 20 characters before
        // each marker and spans up to 220 characters; a month name or a year from 1700 to 2099
        // inside it is enough, so "Filed for record March 3, 1921" returns true.
        foreach (Match marker in Regex.Matches(compact, @"(?i)\b(?:FILED(?:\s+FOR)?\s+RECORD|RECOR(?:D|0)ED(?:\s+THE)?)\b"))
        {
            var start = Math.Max(0, marker.Index - 20);
            var length = Math.Min(compact.Length - start, 220);
            var window = compact.Substring(start, length);
            if (Regex.IsMatch(window, @"(?i)\b(?:JAN(?:UARY)?|FEB(?:RUARY)?|MAR(?:CH)?|APR(?:IL)?|MAY|JUN(?:E)?|JUL(?:Y)?|AUG(?:UST)?|SEP(?:T(?:EMBER)?)?|OCT(?:OBER)?|NOV(?:EMBER)?|DEC(?:EMBER)?)\b") ||
                Regex.IsMatch(window, @"\b(?:17|18|19|20)\d{2}\b"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeRecordingStampPage(string text)
    {
        // Multiline anchors require the filed or recorded wording to start a line; for example
        // "FILED the 4th day of" matches, while a mid-sentence "was filed" does not.
        return Regex.IsMatch(
            text ?? string.Empty,
            @"(?im)(?:^\s*FILED(?:\s+FOR)?\s+RECORD\b|^\s*FILED\b.{0,80}\bDAY\b|^\s*RECOR(?:D|0)ED\s+THE\b|^\s*RECOR(?:D|0)ED\b.{0,80}\bDAY\b)");
    }

    private static bool LooksUsefulDetailLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Month abbreviations carry no word boundary, so any line containing such letters inside a
        // longer word also passes, as does a four-digit year from 1900 to 2099.
        return Regex.IsMatch(
            text,
            @"(?i)(?:FILED|RECORD|RECORDED|WITNESS|TESTIMONY|DAY\s+OF|JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC|\b19\d{2}\b|\b20\d{2}\b)");
    }

    /// <summary>
    /// Blank lines are dropped and non-tract lines kept. The first non-empty tract value seen in
    /// the document becomes the accepted one and is kept. A later identical value is dropped, and a
    /// different value is kept only when this page names a second, third or fourth tract or parcel,
    /// or the value itself carries a tract subheading.
    /// </summary>
    private static string FilterCrossPageHistoricTractEvidence(
        string detailText,
        string mainText,
        ref string? acceptedHistoricTract)
    {
        if (string.IsNullOrWhiteSpace(detailText))
        {
            return string.Empty;
        }

        // Checked against this page's main text, not the detail text, so only this page's own
        // wording can admit a new tract line.
        var deedContainsSecondTract = Regex.IsMatch(
            mainText ?? string.Empty,
            @"(?i)\b(?:SECOND|2ND|THIRD|3RD|FOURTH|4TH)\s+(?:TRACT|PARCEL)\b|\bTRACT\s+(?:TWO|THREE|FOUR)\b|\bPARCEL\s+(?:TWO|THREE|FOUR)\b");
        var lines = new List<string>();
        foreach (var raw in detailText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (!line.StartsWith("GALVATRA HISTORIC TRACT=", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(line);
                continue;
            }

            var value = line["GALVATRA HISTORIC TRACT=".Length..].Trim();
            if (value.Length == 0)
            {
                continue;
            }

            // Written through the ref parameter, so the first accepted tract persists in Process
            // for every later page.
            if (string.IsNullOrWhiteSpace(acceptedHistoricTract))
            {
                acceptedHistoricTract = value;
                lines.Add(line);
                continue;
            }

            if (!value.Equals(acceptedHistoricTract, StringComparison.OrdinalIgnoreCase))
            {
                var secondTractSubheading = Regex.IsMatch(
                    value,
                    @"(?i)\b(?:First|Second|Third|Fourth)\s+Tract\s*:");
                if (deedContainsSecondTract || secondTractSubheading)
                {
                    lines.Add(line);
                }
                // Prior-page tract conveyances must not be repeated on a later
                // signature/recording page, but new second/third tract language
                // must remain visible so the cascade can apply the epoch rule.
                continue;
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static void AppendDistinct(StringBuilder builder, string text)
    {
        // Each fragment is cleaned and trimmed, then skipped when blank or when the builder
        // already contains it, ignoring case. Fragments are separated by a blank line.
        var clean = PdfOcrTextCleaner.CleanRawOcr(text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(clean))
        {
            return;
        }

        if (builder.ToString().Contains(clean, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.AppendLine(clean);
    }

    /// <summary>
    /// Candidates are tried in order: the GALLALOR_TESSDATA variable, a tessdata folder beside the
    /// app, one under the current directory, and one under a GallaLor folder there. The first that
    /// holds eng.traineddata wins, and paths that cannot be made absolute are skipped.
    /// </summary>
    private static string ResolveTessdataDirectory()
    {
        var candidates = new List<string>();
        var configured = Environment.GetEnvironmentVariable("GALLALOR_TESSDATA");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            candidates.Add(configured);
        }

        candidates.Add(Path.Combine(AppContext.BaseDirectory, "tessdata"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, "tessdata"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, "GallaLor", "tessdata"));

        foreach (var candidate in candidates)
        {
            string full;
            try
            {
                full = Path.GetFullPath(candidate);
            }
            catch
            {
                continue;
            }

            if (File.Exists(Path.Combine(full, "eng.traineddata")))
            {
                return full;
            }
        }

        // Reached only when no candidate holds the English data; the message tells the user where
        // to place it.
        throw new FileNotFoundException(
            "Tesseract English language data (eng.traineddata) was not found. Place it in a 'tessdata' folder beside GallaLor.exe or set GALLALOR_TESSDATA.");
    }
}
