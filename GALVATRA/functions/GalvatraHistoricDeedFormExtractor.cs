/*
 * Pulls labeled fields from one scanned historic deed page and returns them as "GALVATRA HISTORIC
 * KEY=value" strings: tract acreage, instrument type, grantor, grantee, execution, filed and
 * recorded dates, and county. Extract reads the word boxes once and finds anchor words such as
 * THAT, DOLLARS, WITNESS and the presents phrase. It uses them to cut image bands, which are OCR'd
 * into Reading candidates and resolved by consensus. Each party or date field has a chain of
 * fallbacks, and a fallback runs only while its key is still missing from the results. Recognizers
 * are cached in fields across calls, and some are released during Extract when LowMemoryMode is
 * on.
 */
using TesseractOCR;
using RapidOcrNet;
using SkiaSharp;
using System.Buffers;
using System.Text.RegularExpressions;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Recognizer and engine instances cached between Extract calls. When LowMemoryMode is on,
        /// the date recognizer is disposed and set to null at the end of Extract, so the next use
        /// has to create it again.
        /// </summary>
        private RapidOcrNet.TextRecognizer? _recognizer;
        private RapidOcrNet.RapidOcr? _localizedOcr;
        private Engine? _historicEngine;
        private GalvatraHistoricV6Recognizer? _historicV6Recognizer;
        private GalvatraHistoricV6Recognizer? _historicIdentityRecognizer;
        private GalvatraHistoricV6Recognizer? _historicDateRecognizer;

        public IReadOnlyList<string> Extract(Engine engine, string sourceImage, string detailFolder, int pageNumber, string mainText, SKBitmap? sharedSource = null)
        {
            var results = new List<string>();
            if (!File.Exists(sourceImage)) return results;

            // A caller-supplied bitmap is used as-is and is not disposed here. Only a bitmap
            // decoded from sourceImage is owned, and the using disposes it when Extract returns.
            using var ownedSource = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
            var source = sharedSource ?? ownedSource;
            // A failed decode or a page under 1000x1200 pixels yields an empty list before any OCR
            // work is done.
            if (source == null || source.Width < 1000 || source.Height < 1200) return results;

            var words = ReadWords(engine, sourceImage);
            DumpWordLayoutIfEnabled(detailFolder, words);

            // Layout acreage is tried only when the main text does not look like several tracts. A
            // single TRACT value would be wrong for a multi-tract deed.
            if (!LooksLikeMultiTractAcreage(mainText) &&
                TryExtractLayoutAcreage(words, out var acreage))
                results.Add($"GALVATRA HISTORIC TRACT={acreage}");

            // This is the early exit for pages whose text or word layout is not a historic deed
            // form. Any TRACT result already found is kept, manuscript extraction is added only
            // for text that may be a manuscript, and the form-specific steps below are skipped.
            if (!LooksLikeHistoricDeedText(mainText) || words.Count <= 0 || !LooksLikeHistoricLayout(words, source))
            {
                if (LooksPotentiallyHistoricManuscript(mainText))
                    results.AddRange(ExtractHistoricManuscript(source, allowSingleLandMeasure: !LooksLikeMultiTractAcreage(mainText)));
                return results;
            }

            // Localized acreage is a second attempt that runs only when layout acreage produced no
            // TRACT line, so at most one TRACT entry is emitted.
            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC TRACT=", StringComparison.Ordinal)) &&
                TryExtractLocalizedHistoricAcreages(source, words, detailFolder, pageNumber, out var localizedAcreage))
                results.Add($"GALVATRA HISTORIC TRACT={localizedAcreage}");

            if (TryResolveHistoricInstrument(words, mainText, out var instrument))
                results.Add($"GALVATRA HISTORIC INSTRUMENT={instrument}");

            var presentsAnchor = FindHistoricPresentsAnchor(words, source);
            var thatAnchor = FindTopAnchor(words, source, "THAT", 1);
            var dollarsAnchor = FindTopAnchor(words, source, "DOLLARS", 2);
            // The witness anchor is the topmost word below 45% of the page height that is within
            // tolerance 2 of WITNESS. On a 2000-pixel-tall page, only words with Y above 900
            // qualify.
            var witnessAnchor = words
                .Where(w => w.Y > source.Height * 0.45 && Similar(w.Text, "WITNESS", 2))
                .OrderBy(w => w.Y)
                .FirstOrDefault();
            // The grantor band is built from the THAT, presents and DOLLARS anchors. When no band
            // can be built, no region is read, and the grantor is left to the identity and V6
            // fallbacks further down.
            var grantorBand = BuildGrantorBand(source, thatAnchor, presentsAnchor, dollarsAnchor);
            if (grantorBand.HasValue)
            {
                var readings = new List<Reading>(ReadRegionCandidates(
                    engine, source, detailFolder, pageNumber,
                    "historic-grantor", grantorBand.Value, false, words));
                // When the grantor band alone lacks strong support, readings from the signature
                // band and the acknowledgment band (if one exists) are pooled with it. The choice
                // at SelectSupportedParty is then made over all of them together.
                if (!HasStrongRegionPartySupport(readings, false, "historic-grantor"))
                {
                    readings.AddRange(ReadRegionCandidates(
                        engine,
                        source,
                        detailFolder,
                        pageNumber,
                        "historic-signature",
                        BuildSignaturePartyBand(source, witnessAnchor, words),
                        false,
                        words));
                    if (BuildAcknowledgmentPartyBand(source, words) is Rect ackGrantor)
                        readings.AddRange(ReadRegionCandidates(
                            engine,
                            source,
                            detailFolder,
                            pageNumber,
                            "historic-ack-party",
                            ackGrantor,
                            false,
                            words));
                }

                var grantor = SelectSupportedParty(readings, false, "historic-grantor");
                if (LooksSupportedParty(grantor))
                    results.Add($"GALVATRA HISTORIC GRANTOR={grantor}");
            }

            // Holds a grantee that looks supported but still needs the broad fallback. It is
            // emitted only at the very end, if no other grantee source succeeded.
            string staleGrantee = string.Empty;
            var granteeBand = BuildGranteeBand(source, words, presentsAnchor, dollarsAnchor);
            if (granteeBand.HasValue)
            {
                var readings = new List<Reading>(ReadRegionCandidates(
                    engine, source, detailFolder, pageNumber,
                    "historic-grantee", granteeBand.Value, false, words));
                if (!HasStrongRegionPartySupport(readings, true, "historic-grantee"))
                {
                    if (BuildRepeatedGranteeBand(source, words) is Rect repeat)
                        readings.AddRange(ReadRegionCandidates(
                            engine,
                            source,
                            detailFolder,
                            pageNumber,
                            "historic-grantee-repeat",
                            repeat,
                            false,
                            words));
                }

                var grantee = SelectSupportedParty(readings, true, "historic-grantee");
                // The broad band's readings are appended to the existing pool, not used on their
                // own. The broad choice replaces the first one only when
                // PreferHistoricPartyCandidate favors it.
                if (NeedsBroadGranteeFallback(grantee))
                {
                    var broad = BuildBroadGranteeBand(source, granteeBand.Value);
                    readings.AddRange(ReadRegionCandidates(
                        engine,
                        source,
                        detailFolder,
                        pageNumber,
                        "historic-grantee-broad",
                        broad,
                        false,
                        words));
                    var broadGrantee = SelectSupportedParty(readings, true, "historic-grantee-broad");
                    if (PreferHistoricPartyCandidate(broadGrantee, grantee))
                        grantee = broadGrantee;
                }

                if (LooksSupportedParty(grantee))
                {
                    // A grantee that still needs the broad fallback even after widening is parked
                    // in staleGrantee and not emitted, so the later sources get a chance first.
                    if (NeedsBroadGranteeFallback(grantee))
                        staleGrantee = grantee;
                    else
                        results.Add($"GALVATRA HISTORIC GRANTEE={grantee}");
                }
            }

            var instrumentText = GetFirstHistoricInstrumentText(mainText);
            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)) &&
                TryResolveFirstInstrumentTextGrantee(instrumentText, out var textGrantee))
            {
                // A text grantee that needs the broad fallback fills staleGrantee only when it is
                // empty, so a parked region reading keeps priority over the text one.
                if (NeedsBroadGranteeFallback(textGrantee))
                {
                    if (string.IsNullOrWhiteSpace(staleGrantee))
                        staleGrantee = textGrantee;
                }
                else
                    results.Add($"GALVATRA HISTORIC GRANTEE={textGrantee}");
            }

            // Identity-role resolution runs when either party is missing. Each of its two outputs
            // is added only for a party that is still absent, so it never overwrites an earlier
            // result.
            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTOR=", StringComparison.Ordinal)) ||
                !results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)))
            {
                if (TimedTryResolveHistoricIdentityRoles(
                        source,
                        words,
                        detailFolder,
                        pageNumber,
                        out var identityGrantor,
                        out var identityGrantee))
                {
                    if (!string.IsNullOrWhiteSpace(identityGrantor) &&
                        !results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTOR=", StringComparison.Ordinal)))
                        results.Add($"GALVATRA HISTORIC GRANTOR={identityGrantor}");

                    // Unlike region and text grantees, an identity grantee that needs the broad
                    // fallback is dropped outright rather than parked in staleGrantee.
                    if (!string.IsNullOrWhiteSpace(identityGrantee) &&
                        !NeedsBroadGranteeFallback(identityGrantee) &&
                        !results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)))
                        results.Add($"GALVATRA HISTORIC GRANTEE={identityGrantee}");
                }
            }

            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTOR=", StringComparison.Ordinal)))
            {
                using var historicV6FallbackTrace = GalvatraPerformanceTrace.Measure(
                    detailFolder,
                    pageNumber,
                    "historic-fallback-v6-grantor");
                if (TryResolveFirstInstrumentV6Grantors(
                        source,
                        words,
                        instrumentText,
                        out var firstInstrumentGrantor))
                {
                    results.Add($"GALVATRA HISTORIC GRANTOR={firstInstrumentGrantor}");
                }
            }

            // The repeated-warranty and wrapped-repeated grantee lookups form an ordered chain.
            // Each one runs only when no earlier step produced a GRANTEE line, and each is timed
            // under its own trace label.
            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)))
            {
                using var repeatedGranteeTrace = GalvatraPerformanceTrace.Measure(
                    detailFolder,
                    pageNumber,
                    "historic-repeated-warranty-grantee");
                if (TryResolveRepeatedWarrantyGrantee(source, words, out var repeatedGrantee))
                {
                    results.Add($"GALVATRA HISTORIC GRANTEE={repeatedGrantee}");
                }
            }

            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)))
            {
                using var wrappedRepeatedTrace = GalvatraPerformanceTrace.Measure(
                    detailFolder,
                    pageNumber,
                    "historic-wrapped-repeated-grantee");
                if (TryResolveWrappedRepeatedGrantee(
                    engine,
                    source,
                    words,
                    detailFolder,
                    pageNumber,
                    out var wrappedRepeatedGrantee))
                {
                    results.Add($"GALVATRA HISTORIC GRANTEE=" +
                                $"{wrappedRepeatedGrantee}");
                }
            }

            // This is the last resort: a parked grantee is emitted only when every other grantee
            // source failed.
            if (!results.Any(r => r.StartsWith("GALVATRA HISTORIC GRANTEE=", StringComparison.Ordinal)) &&
                LooksSupportedParty(staleGrantee))
            {
                results.Add($"GALVATRA HISTORIC GRANTEE={staleGrantee}");
            }

            // In LowMemoryMode the party models are released here, before date reading begins,
            // because no later step in this method resolves a party.
            if (GalvatraRuntimeTuning.LowMemoryMode)
                ReleasePartyModels();

            // Execution-date readings come from the witness-based band plus the signed-execution
            // band when one is found. If consensus with no reference date fails, the date model is
            // tried, and it writes to the same executionDate variable.
            var executionBand = BuildExecutionBand(source, witnessAnchor, words);
            var executionReadings = new List<Reading>(ReadRegionCandidates(
                engine, source, detailFolder, pageNumber,
                "historic-witness", executionBand, true));
            var signedExecutionBand = BuildSignedExecutionBand(source, words);
            if (signedExecutionBand.HasValue)
                executionReadings.AddRange(ReadRegionCandidates(
                    engine, source, detailFolder, pageNumber,
                    "historic-execution-signed", signedExecutionBand.Value, true));
            if (TryResolveDateConsensus(executionReadings, null, out var executionDate) ||
                TryResolveHistoricExecutionDateWithDateModel(
                    engine, source, words, detailFolder, pageNumber,
                    out executionDate))
                results.Add(FormattableString.Invariant($"GALVATRA HISTORIC EXECUTION DATE={executionDate:M/d/yyyy}"));

            // The footer band starts at 75% of the page height and is 23.5% of the height tall, so
            // it covers 75% to 98.5%. On a 2000-pixel page that is Y=1500 with height 470, ending
            // at 1970.
            var footerBand = new Rect(0, (int)Math.Round(source.Height * 0.750), source.Width, (int)Math.Round(source.Height * 0.235));
            var footerReadings = new List<Reading>(ReadRegionCandidates(
                engine, source, detailFolder, pageNumber,
                "historic-footer", footerBand, true));

            // A default executionDate means neither execution path set a value. Null is then
            // passed in its place, so the filed-date consensus gets no reference date instead of
            // DateTime.MinValue.
            DateTime? plausibleExecutionDate = executionDate == default ? null : executionDate;
            var filedDateResolved = TryResolveHistoricLabeledDateConsensus(
                footerReadings,
                "FILED",
                plausibleExecutionDate,
                out var filedDate);
            // If the first pass finds no FILED date, readings from the older footer layout band
            // are appended to footerReadings. Consensus is then re-run over the combined pool.
            if (!filedDateResolved &&
                BuildFooterDateBand(source, words, filed: true) is Rect olderFooterBand)
            {
                footerReadings.AddRange(ReadRegionCandidates(
                    engine,
                    source,
                    detailFolder,
                    pageNumber,
                    "historic-footer-filed",
                    olderFooterBand,
                    true));
                filedDateResolved = TryResolveHistoricLabeledDateConsensus(
                    footerReadings,
                    "FILED",
                    plausibleExecutionDate,
                    out filedDate);
            }

            if (filedDateResolved)
                results.Add(FormattableString.Invariant($"GALVATRA HISTORIC FILED DATE={filedDate:M/d/yyyy}"));
            else if (TryResolveHistoricFiledDateWithDateModel(
                    source,
                    words,
                    detailFolder,
                    pageNumber,
                    out var modelFiledDate))
                results.Add(FormattableString.Invariant($"GALVATRA HISTORIC FILED DATE={modelFiledDate:M/d/yyyy}"));

            // RECORDED is resolved from footerReadings as they stand at this point, which can
            // include the extra filed-band readings. No reference date is passed.
            if (TryResolveHistoricLabeledDateConsensus(footerReadings, "RECORDED", null, out var recordedDate))
                results.Add(FormattableString.Invariant($"GALVATRA HISTORIC RECORDED DATE={recordedDate:M/d/yyyy}"));

            // The county lookup follows the same pattern as the filed date. When the footer
            // readings do not resolve a county, the county-clerk band's readings are appended and
            // the lookup is retried over the whole pool.
            var footerCountyResolved = TryResolveHistoricCounty(footerReadings, out var county);
            if (!footerCountyResolved &&
                BuildFooterCountyClerkBand(source, words) is Rect countyBand)
            {
                footerReadings.AddRange(ReadRegionCandidates(
                    engine, source, detailFolder, pageNumber,
                    "historic-footer-county", countyBand, true));
                footerCountyResolved = TryResolveHistoricCounty(footerReadings, out county);
            }

            if (footerCountyResolved)
                results.Add($"GALVATRA HISTORIC COUNTY={county}");

            if (GalvatraRuntimeTuning.LowMemoryMode)
            {
                ReleasePartyModels();
                // Disposal errors are swallowed so that the results collected so far are still
                // returned. The field is cleared in either case.
                try { _historicDateRecognizer?.Dispose(); } catch { }
                _historicDateRecognizer = null;
            }

            return results;
        }

        /// <summary>
        /// The instrument is reported as "Warranty Deed" only when a chain of label words is found
        /// in layout order. The chain is SELL, then CONVEY to its right on the same line, then
        /// WARRANT below CONVEY, then FOREVER and DEFEND to its right on the same line, then HEIRS
        /// or ASSIGNS nearby. If any link is missing, the method falls back to
        /// TryResolveHistoricGenericDeed.
        /// </summary>
        private static bool TryResolveHistoricInstrument(
            IReadOnlyList<WordBox> words,
            string mainText,
            out string instrument)
        {
            instrument = string.Empty;
            // Whitespace is collapsed first so that phrases split across lines, such as "DEED OF
            // TRUST", still match. A match on any of these excluded instrument words returns false
            // with an empty instrument and skips the generic fallback entirely.
            if (Regex.IsMatch(Regex.Replace(mainText ?? string.Empty, @"\s+", " "),
                    @"(?i)\b(?:DEED\s+OF\s+TRUST|TRUSTEE|BENEFICIARY|MINERAL|ROYALTY|EASEMENT|RIGHT\s*[- ]?OF\s*[- ]?WAY|SHERIFF|TAX\s+DEED|QUITCLAIM)\b"))
                return false;

            // Exact SELL labels are ranked ahead of near matches, and ties go to the topmost word.
            // SELL allows tolerance 1, while the later words allow 2.
            var sell = words
                .Where(w => IsNearLabelWord(w, "SELL", 1))
                .OrderBy(w => IsLabelWord(w, "SELL") ? 0 : 1)
                .ThenBy(w => w.Y)
                .FirstOrDefault();
            var convey = sell == null
                ? null
                : words
                    .Where(w => w.X > sell.X && IsNearLabelWord(w, "CONVEY", 2) && OnSameLabelLine(sell, w))
                    .OrderBy(w => IsLabelWord(w, "CONVEY") ? 0 : 1)
                    .ThenBy(w => w.X)
                    .FirstOrDefault();
            if (sell == null || convey == null)
                return TryResolveHistoricGenericDeed(words, mainText, out instrument);

            var warrant = words
                .Where(w => w.Y > convey.Y && IsNearLabelWord(w, "WARRANT", 2))
                .OrderBy(w => IsLabelWord(w, "WARRANT") ? 0 : 1)
                .ThenBy(w => w.Y)
                .FirstOrDefault();
            if (warrant == null)
                return TryResolveHistoricGenericDeed(words, mainText, out instrument);

            var forever = words
                .Where(w => w.X > warrant.X && IsNearLabelWord(w, "FOREVER", 2) && OnSameLabelLine(warrant, w))
                .OrderBy(w => IsLabelWord(w, "FOREVER") ? 0 : 1)
                .ThenBy(w => w.X)
                .FirstOrDefault();
            var defend = forever == null
                ? null
                : words
                    .Where(w => w.X > forever.X && IsNearLabelWord(w, "DEFEND", 2) && OnSameLabelLine(forever, w))
                    .OrderBy(w => IsLabelWord(w, "DEFEND") ? 0 : 1)
                    .ThenBy(w => w.X)
                    .FirstOrDefault();
            if (forever == null || defend == null)
                return TryResolveHistoricGenericDeed(words, mainText, out instrument);

            // The HEIRS or ASSIGNS search runs from the CONVEY line down to warrant.Y plus the
            // larger of 220 and six WARRANT heights. A 30-pixel-tall WARRANT gives 220, because
            // 180 is smaller, and a 50-pixel-tall one gives 300.
            bool hasRecipient = words.Any(w =>
                w.Y >= convey.Y &&
                w.Y <= warrant.Y + Math.Max(220, warrant.Height * 6) &&
                (IsNearLabelWord(w, "HEIRS", 2) || IsNearLabelWord(w, "ASSIGNS", 2)));
            if (!hasRecipient)
                return TryResolveHistoricGenericDeed(words, mainText, out instrument);

            instrument = "Warranty Deed";
            return true;
        }
    }
}
