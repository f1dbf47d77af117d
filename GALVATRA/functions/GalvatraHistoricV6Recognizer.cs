/*
 * Reads text from a rectangle of a bitmap with an ONNX sequence model and decodes the per-step
 * class scores CTC-style, with class 0 as the blank. The static factories locate a model folder
 * and build an instance from its metadata and model files. RunModel crops and rescales the region
 * into a padded, ink-inverted planar tensor, runs the session and copies the scores into a
 * ModelOutput. The greedy and beam decoders both read that one ModelOutput, so a single model pass
 * can serve both. Instance state is read-only after construction, and Dispose releases the
 * session.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace GallaLor.functions;

/// <summary>
/// OCR de campos históricos GALVATRA usando modelos exportados a ONNX.
/// </summary>
internal sealed class GalvatraHistoricV6Recognizer : IDisposable
{
    private readonly InferenceSession _session;
    /// <summary>
    /// Maps class index to label text, taken from the first element of each codec entry's array.
    /// </summary>
    private readonly Dictionary<int, string> _labels;
    /// <summary>
    /// Sorted, distinct indices of labels that are one printable ASCII character, plus 0. These are
    /// the only classes the beam search considers.
    /// </summary>
    private readonly int[] _asciiLabels;
    private readonly int _height;
    private readonly int _width;
    /// <summary>
    /// Number of empty input columns placed before the drawn text.
    /// </summary>
    private readonly int _pad;

    private GalvatraHistoricV6Recognizer(string onnxPath, string metadataPath)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(metadataPath));
        _height = doc.RootElement.GetProperty("height").GetInt32();
        _width = doc.RootElement.GetProperty("width").GetInt32();
        _pad = doc.RootElement.GetProperty("pad").GetInt32();
        _labels = new Dictionary<int, string>();
        var codec = doc.RootElement.GetProperty("codec");
        foreach (var prop in codec.EnumerateObject())
        {
            // Entries whose value is not a non-empty array are skipped. If two entries share an
            // index, the later one wins.
            if (prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() > 0)
                _labels[prop.Value[0].GetInt32()] = prop.Name;
        }

        // Append(0) puts the blank index in the list even when the codec gives it no label.
        _asciiLabels = _labels
            .Where(kv => kv.Value.Length == 1 && kv.Value[0] is >= ' ' and <= '~')
            .Select(kv => kv.Key)
            .Append(0)
            .Distinct()
            .OrderBy(v => v)
            .ToArray();

        var options = new SessionOptions
        {
            IntraOpNumThreads = GalvatraRuntimeTuning.HistoricOnnxThreads,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        // The options are disposed in finally, whether or not creating the session throws.
        try
        {
            if (GalvatraRuntimeTuning.LowMemoryMode)
            {
                options.EnableCpuMemArena = false;
                options.EnableMemoryPattern = false;
                options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            }

            _session = new InferenceSession(onnxPath, options);
        }
        finally
        {
            options.Dispose();
        }
    }

    public static bool TryCreate(out GalvatraHistoricV6Recognizer? recognizer) =>
        TryCreateFromModelFolder("historic-v6", out recognizer);

    public static bool TryCreateIdentity(out GalvatraHistoricV6Recognizer? recognizer) =>
        TryCreateFromModelFolder("historic-v6-identity", out recognizer);

    public static bool TryCreateDate(out GalvatraHistoricV6Recognizer? recognizer) =>
        TryCreateFromModelFolder("historic-v6-date", out recognizer);

    /// <summary>
    /// Returns false with a null recognizer when either file is missing or when resolving the
    /// folder or loading the model throws.
    /// </summary>
    private static bool TryCreateFromModelFolder(string modelFolder, out GalvatraHistoricV6Recognizer? recognizer)
    {
        recognizer = null;
        try
        {
            string modelsDir = GalvatraModelStore.ResolveModelsDirectory(modelFolder);
            string onnx = Path.Combine(modelsDir, "medium.onnx");
            string metadata = Path.Combine(modelsDir, "metadata.json");
            if (!File.Exists(onnx) || !File.Exists(metadata)) return false;
            recognizer = new GalvatraHistoricV6Recognizer(onnx, metadata);
            return true;
        }
        catch
        {
            recognizer?.Dispose();
            recognizer = null;
            return false;
        }
    }

    /// <summary>
    /// Greedy reading over the box widened by a 12 by 8 pixel margin. A rejected or too-small box
    /// gives HistoricV6Reading.Empty.
    /// </summary>
    public HistoricV6Reading Recognize(SKBitmap source, int x, int y, int width, int height)
    {
        ModelOutput output = RunModel(source, x, y, width, height, includeCropPadding: true);
        if (output.IsEmpty) return HistoricV6Reading.Empty;
        return DecodeGreedy(output);
    }

    /// <summary>
    /// Produce la lectura voraz y las alternativas ordenadas del beam-search
    /// reutilizando una sola pasada del modelo.
    /// </summary>
    public HistoricV6Result RecognizeWithAlternatives(
        SKBitmap source,
        int x,
        int y,
        int width,
        int height,
        int maxAlternatives = 8)
    {
        ModelOutput output = RunModel(source, x, y, width, height, includeCropPadding: true);
        if (output.IsEmpty) return HistoricV6Result.Empty;
        HistoricV6Reading best = DecodeGreedy(output);
        // Zero or negative maxAlternatives skips the beam search. Other values are clamped to
        // 1..12, so 20 becomes 12.
        IReadOnlyList<HistoricV6Alternative> alternatives = maxAlternatives <= 0
            ? Array.Empty<HistoricV6Alternative>()
            : DecodeBeam(output, Math.Clamp(maxAlternatives, 1, 12), beamWidth: 32, topPerStep: 12);
        return new HistoricV6Result(best, alternatives);
    }

    /// <summary>
    /// Same as RecognizeWithAlternatives, except the crop is the given box with no extra margin.
    /// </summary>
    public HistoricV6Result RecognizeExactWithAlternatives(
        SKBitmap source,
        int x,
        int y,
        int width,
        int height,
        int maxAlternatives = 8)
    {
        ModelOutput output = RunModel(source, x, y, width, height, includeCropPadding: false);
        if (output.IsEmpty) return HistoricV6Result.Empty;
        HistoricV6Reading best = DecodeGreedy(output);
        IReadOnlyList<HistoricV6Alternative> alternatives = maxAlternatives <= 0
            ? Array.Empty<HistoricV6Alternative>()
            : DecodeBeam(output, Math.Clamp(maxAlternatives, 1, 12), beamWidth: 32, topPerStep: 12);
        return new HistoricV6Result(best, alternatives);
    }

    /// <summary>
    /// Runs the full path, including the greedy decode, and returns only the alternatives.
    /// </summary>
    public IReadOnlyList<HistoricV6Alternative> RecognizeAlternatives(
        SKBitmap source,
        int x,
        int y,
        int width,
        int height,
        int maxAlternatives = 8) =>
        RecognizeWithAlternatives(source, x, y, width, height, maxAlternatives).Alternatives;

    private ModelOutput RunModel(
        SKBitmap source,
        int x,
        int y,
        int width,
        int height,
        bool includeCropPadding)
    {
        if (source == null || width <= 0 || height <= 0) return ModelOutput.Empty;
        int xPad = includeCropPadding ? 12 : 0;
        int yPad = includeCropPadding ? 8 : 0;
        // Clamping keeps the crop inside the bitmap and at least one pixel in each direction.
        // Example: x=5, width=100 with margin gives left=max(5-12,0)=0 and right=117 if the bitmap
        // is that wide. A box lying fully off the right edge collapses to width 1 and is rejected
        // below.
        int left = Math.Clamp(x - xPad, 0, source.Width - 1);
        int top = Math.Clamp(y - yPad, 0, source.Height - 1);
        int right = Math.Clamp(x + width + xPad, left + 1, source.Width);
        int bottom = Math.Clamp(y + height + yPad, top + 1, source.Height);
        int cropWidth = right - left;
        int cropHeight = bottom - top;
        if (cropWidth < 8 || cropHeight < 6) return ModelOutput.Empty;

        // Scales the crop to the model height while keeping its aspect ratio. The long cast avoids
        // overflow. Example: a 200x50 crop with _height 32 gives 128. Widths over _width - 2*_pad
        // are capped, which squeezes long fields horizontally.
        int targetWidth = Math.Max(1, (int)((long)cropWidth * _height / Math.Max(1, cropHeight)));
        int maximumContentWidth = Math.Max(1, _width - 2 * _pad);
        if (targetWidth > maximumContentWidth) targetWidth = maximumContentWidth;

        using SKBitmap crop = new SKBitmap(cropWidth, cropHeight, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (SKCanvas canvas = new SKCanvas(crop))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(
                source,
                new SKRect(left, top, right, bottom),
                new SKRect(0, 0, cropWidth, cropHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        using SKBitmap normalized = new SKBitmap(targetWidth, _height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (SKCanvas canvas = new SKCanvas(normalized))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(
                crop,
                new SKRect(0, 0, crop.Width, crop.Height),
                new SKRect(0, 0, targetWidth, _height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        // The array starts at zero, which after inversion means background. The first _pad columns
        // and every column after _pad + targetWidth stay blank.
        float[] input = new float[3 * _height * _width];
        int channelSize = _height * _width;
        for (int row = 0; row < _height; row++)
        for (int column = 0; column < targetWidth; column++)
        {
            SKColor color = normalized.GetPixel(column, row);
            int targetColumn = column + _pad;
            // Planar CHW layout: each of the three colour planes is _height*_width floats, and the
            // pixel lands at row*_width + column + _pad.
            int offset = row * _width + targetColumn;
            // Inversión por canal: tinta cercana a 1 y fondo cercano a 0.
            input[offset] = 1f - color.Red / 255f;
            input[channelSize + offset] = 1f - color.Green / 255f;
            input[2 * channelSize + offset] = 1f - color.Blue / 255f;
        }

        // Shape is 1 x 3 x _height x _width, fed under the input name "input".
        var tensor = new DenseTensor<float>(input, new[] { 1, 3, _height, _width });
        using var results = _session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("input", tensor)
        });
        // Reads the first output as [batch, classes, steps] and copies batch 0 class-major,
        // matching ModelOutput.Get.
        var output = results.First().AsTensor<float>();
        int classes = output.Dimensions[1];
        int steps = output.Dimensions[2];
        var values = new float[classes * steps];
        for (int cls = 0; cls < classes; cls++)
        for (int step = 0; step < steps; step++)
            values[cls * steps + step] = output[0, cls, step];
        return new ModelOutput(values, classes, steps);
    }

    /// <summary>
    /// Picks the highest-scoring class at each step. It emits that class's label only when it is
    /// not blank and differs from the previous step's winner, so the step sequence a,a,blank,a
    /// yields "aa".
    /// </summary>
    private HistoricV6Reading DecodeGreedy(ModelOutput output)
    {
        StringBuilder builder = new StringBuilder();
        List<double> probabilities = new List<double>();
        int previous = -1;

        for (int step = 0; step < output.Steps; step++)
        {
            int best = 0;
            float bestLogit = output.Get(0, step);
            for (int cls = 1; cls < output.Classes; cls++)
            {
                float value = output.Get(cls, step);
                if (value > bestLogit)
                {
                    bestLogit = value;
                    best = cls;
                }
            }

            double sum = 0.0;
            for (int cls = 0; cls < output.Classes; cls++)
                sum += Math.Exp(output.Get(cls, step) - bestLogit);
            // Softmax probability of the winning class: 1 / sum(exp(logit - best)). Example:
            // logits 2,0,0 give sum 1 + 2e^-2 ≈ 1.27, so about 0.79.
            double probability = sum <= 0.0 ? 0.0 : 1.0 / sum;

            if (best != 0 && best != previous && _labels.TryGetValue(best, out string? text))
            {
                builder.Append(text);
                probabilities.Add(probability);
            }
            // previous is updated even when the class has no label, so a repeat still collapses.
            previous = best;
        }

        string reading = Clean(builder.ToString());
        // Confidence is the mean over emitted characters, taken before Clean. A reading with no
        // characters scores 0.
        double average = probabilities.Count == 0 ? 0.0 : probabilities.Average();
        return new HistoricV6Reading(reading, average);
    }

    /// <summary>
    /// CTC prefix beam search. Each prefix keeps two log-probabilities, one for paths ending in
    /// blank and one for paths ending in its last character. Search starts from the empty prefix
    /// with Blank = log 1 = 0.
    /// </summary>
    private IReadOnlyList<HistoricV6Alternative> DecodeBeam(
        ModelOutput output,
        int count,
        int beamWidth,
        int topPerStep)
    {
        Dictionary<string, BeamState> beams = new Dictionary<string, BeamState>(StringComparer.Ordinal)
        {
            [string.Empty] = new BeamState(0.0, double.NegativeInfinity)
        };

        for (int step = 0; step < output.Steps; step++)
        {
            float maximum = float.NegativeInfinity;
            for (int cls = 0; cls < output.Classes; cls++)
                maximum = Math.Max(maximum, output.Get(cls, step));
            double sum = 0.0;
            for (int cls = 0; cls < output.Classes; cls++)
                sum += Math.Exp(output.Get(cls, step) - maximum);
            // Log-sum-exp over all classes, so logit - logNormalizer is a log-softmax even though
            // only some candidates are expanded.
            double logNormalizer = maximum + Math.Log(Math.Max(sum, double.Epsilon));

            // Expands only the topPerStep best ASCII classes plus blank. Distinct drops the second
            // 0 when blank is already among the top.
            int[] candidates = _asciiLabels
                .OrderByDescending(c => output.Get(c, step))
                .Take(topPerStep)
                .Append(0)
                .Distinct()
                .ToArray();

            Dictionary<string, BeamState> next = new Dictionary<string, BeamState>(StringComparer.Ordinal);
            foreach (var (prefix, state) in beams)
            {
                foreach (int cls in candidates)
                {
                    double logProb = output.Get(cls, step) - logNormalizer;
                    // A blank keeps the prefix unchanged and collects probability from both of its
                    // endings.
                    if (cls == 0)
                    {
                        BeamState target = next.TryGetValue(prefix, out BeamState existing)
                            ? existing
                            : BeamState.Empty;
                        next[prefix] = target with
                        {
                            Blank = LogAdd(target.Blank, LogAdd(state.Blank, state.NonBlank) + logProb)
                        };
                        continue;
                    }
                    if (!_labels.TryGetValue(cls, out string? label) || label.Length != 1)
                        continue;

                    char ch = label[0];
                    // A repeated last character collapses into the same prefix only when the path
                    // ended in that character. Doubling it, for example "a" to "aa", needs a blank
                    // in between, so the extension takes only the Blank part.
                    if (prefix.Length > 0 && prefix[^1] == ch)
                    {
                        BeamState repeatedTarget = next.TryGetValue(prefix, out BeamState repeatedExisting)
                            ? repeatedExisting
                            : BeamState.Empty;
                        next[prefix] = repeatedTarget with
                        {
                            NonBlank = LogAdd(repeatedTarget.NonBlank, state.NonBlank + logProb)
                        };

                        string extended = prefix + ch;
                        BeamState extendedTarget = next.TryGetValue(extended, out BeamState extendedExisting)
                            ? extendedExisting
                            : BeamState.Empty;
                        next[extended] = extendedTarget with
                        {
                            NonBlank = LogAdd(extendedTarget.NonBlank, state.Blank + logProb)
                        };
                    }
                    else
                    {
                        // A different character extends the prefix from both endings.
                        string extended = prefix + ch;
                        BeamState extendedTarget = next.TryGetValue(extended, out BeamState extendedExisting)
                            ? extendedExisting
                            : BeamState.Empty;
                        next[extended] = extendedTarget with
                        {
                            NonBlank = LogAdd(
                                extendedTarget.NonBlank,
                                LogAdd(state.Blank, state.NonBlank) + logProb)
                        };
                    }
                }
            }

            // Prunes to the beamWidth prefixes with the highest total probability. Ties are
            // ordered arbitrarily.
            beams = next
                .OrderByDescending(kv => LogAdd(kv.Value.Blank, kv.Value.NonBlank))
                .Take(beamWidth)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        }

        // Results are cleaned, and blank or whitespace-only texts are dropped. Texts that differ
        // only in case keep their higher score, then the list is sorted and cut to count. The
        // score is the total probability of the uncleaned prefix.
        return beams
            .Select(kv => new HistoricV6Alternative(
                Clean(kv.Key),
                LogAdd(kv.Value.Blank, kv.Value.NonBlank)))
            .Where(v => !string.IsNullOrWhiteSpace(v.Text))
            .GroupBy(v => v.Text, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(v => v.LogProbability).First())
            .OrderByDescending(v => v.LogProbability)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Applies the shared OCR cleaner, collapses whitespace runs to one space and trims. Null
    /// becomes empty.
    /// </summary>
    private static string Clean(string value) =>
        Regex.Replace(PdfOcrTextCleaner.CleanRawOcr(value ?? string.Empty), @"\s+", " ").Trim();

    /// <summary>
    /// Returns log(e^left + e^right) without overflow. Negative infinity stands for probability
    /// zero. Example: LogAdd(log 0.5, log 0.25) = log 0.75.
    /// </summary>
    private static double LogAdd(double left, double right)
    {
        if (double.IsNegativeInfinity(left)) return right;
        if (double.IsNegativeInfinity(right)) return left;
        double max = Math.Max(left, right);
        return max + Math.Log(Math.Exp(left - max) + Math.Exp(right - max));
    }

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// Flat class-major score array where Get(c, step) = Values[c*Steps + step]. It counts as empty
    /// when it has no values or either dimension is not positive.
    /// </summary>
    private readonly record struct ModelOutput(float[] Values, int Classes, int Steps)
    {
        public static ModelOutput Empty => new ModelOutput(Array.Empty<float>(), 0, 0);

        public bool IsEmpty => Values.Length == 0 || Classes <= 0 || Steps <= 0;

        public float Get(int c, int step) => Values[c * Steps + step];
    }

    private readonly record struct BeamState(double Blank, double NonBlank)
    {
        /// <summary>
        /// Both log-probabilities are negative infinity, meaning a prefix no path has reached yet.
        /// </summary>
        public static BeamState Empty => new BeamState(double.NegativeInfinity, double.NegativeInfinity);
    }
}
