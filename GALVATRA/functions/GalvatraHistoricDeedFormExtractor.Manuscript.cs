/*
 * Reads a historic deed image as text rows at several detector sizes and, if enough deed
 * vocabulary is found, returns labelled lines for instrument, tract, execution date and grantor.
 * ReadManuscriptRows fills one shared row list, either from whole-image passes or, in low-memory
 * mode, from one bounded pass plus overlapping tiles. ExtractHistoricManuscript merges those rows
 * with ReadHistoricV6Candidates results, sorted by variant, Y and X, and passes them to each
 * resolver.
 */
using ClosedXML.Excel;
using PDFtoImage;
using RapidOcrNet;
using SkiaSharp;

namespace GallaLor.functions
{
    /// <summary>
    /// Extracts deed metadata visible on a handwritten/historic deed form.
    /// </summary>
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Reads the physical manuscript form via local detector boxes: DEED, execution date,
        /// tract size, and grantor.
        /// </summary>
        private IReadOnlyList<string> ExtractHistoricManuscript(
            SKBitmap source,
            bool allowSingleLandMeasure)
        {
            var lines = new List<string>();
            var rows = ReadManuscriptRows(source);
            // In low-memory mode the detector is freed before the candidate pass reads the image
            // again.
            if (GalvatraRuntimeTuning.LowMemoryMode)
                ReleaseLocalizedDetector();

            // Fewer than four rows ends the method with an empty list.
            if (rows.Count < 4)
                return lines;

            var originalRows = ReadHistoricV6Candidates(source, rows);
            var combinedRows = rows
                .Concat(originalRows)
                .OrderBy(r => r.Variant)
                .ThenBy(r => r.Y)
                .ThenBy(r => r.X)
                .ToList();

            // At least three of these twelve tokens must each be near-matched by some row. For
            // example, rows showing DEED, ACRE and COUNTY pass, while DEED alone returns an empty
            // list.
            if (new[] { "DEED", "ACRE", "ROOD", "POLE", "HEIRS", "ASSIGNS", "WITNESS", "COUNTY", "STATE", "CONVEY", "MARCH", "RECORD" }
                    .Count(expected => combinedRows.Any(r => RowContainsNearToken(r.Text, expected))) < 3)
                return lines;

            if (combinedRows.Any(r => RowContainsNearToken(r.Text, "DEED", 1)))
                lines.Add("GALVATRA HISTORIC INSTRUMENT=Deed");

            // The tract line is only attempted when the caller allows a single land measure.
            if (allowSingleLandMeasure && TryResolveManuscriptLandMeasure(combinedRows, out string landMeasure))
                lines.Add("GALVATRA HISTORIC TRACT=" + landMeasure);

            // Invariant formatting keeps the date separators from following the current culture.
            if (TryResolveManuscriptExecutionDate(combinedRows, out DateTime executionDate))
                lines.Add(FormattableString.Invariant($"GALVATRA HISTORIC EXECUTION DATE={executionDate:M/d/yyyy}"));

            // The grantor resolver also receives the image size, alongside the rows.
            if (TryResolveManuscriptGrantor(combinedRows, source.Width, source.Height, out string grantor))
                lines.Add("GALVATRA HISTORIC GRANTOR=" + grantor);

            return lines;
        }

        private List<ManuscriptRow> ReadManuscriptRows(SKBitmap source)
        {
            var rows = new List<ManuscriptRow>();
            if (GalvatraRuntimeTuning.LowMemoryMode)
            {
                // A failure in this first pass is swallowed and the tile passes still run. The
                // finally block frees the detector either way.
                try
                {
                    using var first = CreateBoundedDetectorInput(source, 1800);
                    // These ratios map detector coordinates back to the source. For example, a
                    // 3600-wide source read through a 1800-wide input gives scaleX 2.0. Max(1, …)
                    // prevents division by zero.
                    double scaleX = (double)source.Width / Math.Max(1, first.Width);
                    double scaleY = (double)source.Height / Math.Max(1, first.Height);
                    int sideLen = Math.Max(first.Width, first.Height) + 32;
                    DetectLocalizedRows(first, 0, 0, 1800, sideLen, source, rows, scaleX, scaleY);
                }
                catch
                {
                }
                finally
                {
                    ReleaseLocalizedDetector();
                }

                // The tuned side length is clamped to 1800–2400, then capped by the image width.
                // Tiles are at most 1400 tall.
                int tileWidth = Math.Min(source.Width, Math.Clamp(GalvatraRuntimeTuning.HistoricManuscriptDetectorSideLen, 1800, 2400));
                int tileHeight = Math.Min(source.Height, 1400);
                int stepX = Math.Min(source.Width, Math.Max(1600, tileWidth - 300));
                int stepY = Math.Min(source.Height, 1150);
                // Two tile passes run. Smaller stepX×stepY tiles use detector size 2600, and full
                // tiles use 3000. The overlap is a quarter of the width and a fifth of the height,
                // with fixed minimums.
                foreach (var scale in new[]
                {
                    (SideLen: 2600, TileWidth: stepX, TileHeight: stepY, Overlap: Math.Max(320, stepX / 4), YOverlap: Math.Max(220, stepY / 5)),
                    (SideLen: 3000, TileWidth: tileWidth, TileHeight: tileHeight, Overlap: Math.Max(420, tileWidth / 4), YOverlap: Math.Max(280, tileHeight / 5))
                })
                {
                    // For example, a 2400-wide tile with 600 overlap advances 1800 per column.
                    // Steps never drop below 500 or 400.
                    int innerStepX = Math.Max(500, scale.TileWidth - scale.Overlap);
                    int innerStepY = Math.Max(400, scale.TileHeight - scale.YOverlap);
                    for (int y = 0; y < source.Height; y += innerStepY)
                    {
                        int cropHeight = Math.Min(scale.TileHeight, source.Height - y);
                        // A leftover strip under 100 pixels tall, or under 120 wide, ends that
                        // loop.
                        if (cropHeight < 100)
                            break;

                        for (int x = 0; x < source.Width; x += innerStepX)
                        {
                            int cropWidth = Math.Min(scale.TileWidth, source.Width - x);
                            if (cropWidth < 120)
                                break;

                            using var crop = Crop(source, new Rect(x, y, cropWidth, cropHeight), 0);
                            int sideLen = Math.Max(crop.Width, crop.Height) + 32;
                            try
                            {
                                // The x and y offsets let detected rows be placed in source
                                // coordinates.
                                DetectLocalizedRows(crop, x, y, scale.SideLen, sideLen, source, rows);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                ReleaseLocalizedDetector();
                            }

                            // Stopping once a tile reaches the edge avoids re-reading an already
                            // covered overlap.
                            if (x + cropWidth >= source.Width)
                                break;
                        }

                        if (y + cropHeight >= source.Height)
                            break;
                    }
                }

                return rows
                    .OrderBy(r => r.Variant)
                    .ThenBy(r => r.Y)
                    .ThenBy(r => r.X)
                    .ToList();
            }

            // In normal mode the whole image is read at each size into the same list. Rows from
            // different sizes are all kept, and a failing size is skipped.
            void ReadScale(int detectorSideLen)
            {
                try
                {
                    DetectLocalizedRows(source, 0, 0, detectorSideLen, detectorSideLen, source, rows);
                }
                catch
                {
                }
            }

            foreach (var size in new[] { 1800, 2600, 3000 })
            {
                ReadScale(size);
            }

            return rows
                .OrderBy(r => r.Variant)
                .ThenBy(r => r.Y)
                .ThenBy(r => r.X)
                .ToList();
        }
    }
}
