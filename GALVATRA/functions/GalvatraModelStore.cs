/*
 * Keeps track of which GALVATRA model set is in use and turns model-relative paths into real file
 * paths. A small JSON state file under the model root records the active and previous downloaded
 * versions; it is read from disk on every query, and each write goes to a temp file that is then
 * moved over it. Downloaded versions live in per-version folders under versions, while the bundled
 * set sits beside the application and its version number comes from a JSON file there. Path
 * lookups try the active version's folder first and fall back to the bundle, and activation and
 * rollback rewrite the state so that the previous version can be restored.
 */
using System.Text.Json;

namespace GallaLor.functions
{
    /// <summary>
    /// Centralised access to GALVATRA model files. When no version has been
    /// downloaded yet, paths intentionally resolve to the application bundle.
    /// </summary>
    public static class GalvatraModelStore
    {
        /// <summary>
        /// Read from the application base directory; its Version field names the bundled model set.
        /// </summary>
        private const string BundledVersionFileName = "galvatra-model-version.json";
        /// <summary>
        /// Lives directly in RootDirectory, not in any version folder, so it survives installing or
        /// deleting versions.
        /// </summary>
        private const string StateFileName = "state.json";
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Resolved once when the type is first used, so changing the environment variable later
        /// has no effect in a running process.
        /// </summary>
        public static string RootDirectory { get; } = ResolveRootDirectory();
        public static string VersionsDirectory => Path.Combine(RootDirectory, "versions");

        /// <summary>
        /// Shape of the bundled version JSON; only Version is read.
        /// </summary>
        private sealed class GalvatraBundledModelVersion
        {
            public string? Version { get; set; }
        }

        /// <summary>
        /// Persisted shape of state.json; a null ActiveVersion means the bundled set is in use.
        /// </summary>
        private sealed class GalvatraModelState
        {
            public string? ActiveVersion { get; set; }

            public string? PreviousVersion { get; set; }

            public DateTime? UpdatedAtUtc { get; set; }
        }

        private static string ResolveRootDirectory()
        {
            // A non-blank override wins and is made absolute, so a value of "models" becomes a
            // models folder under the current working directory; otherwise the per-user local
            // application data folder is used.
            string? overridePath = Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_MODEL_ROOT");
            if (!string.IsNullOrWhiteSpace(overridePath))
                return Path.GetFullPath(overridePath.Trim());

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GallaLor",
                "GALVATRA",
                "Models");
        }

        /// <summary>
        /// Read fresh on each access; a missing, unreadable or unparsable file, or one whose
        /// version does not parse, yields "1.0.0".
        /// </summary>
        public static string BundledVersion
        {
            get
            {
                try
                {
                    string versionFile = Path.Combine(AppContext.BaseDirectory, BundledVersionFileName);
                    if (!File.Exists(versionFile))
                        return "1.0.0";

                    string json = File.ReadAllText(versionFile);
                    var version = JsonSerializer.Deserialize<GalvatraBundledModelVersion>(json);
                    // Normalizing means "1.02" in the file is reported as "1.2", matching how
                    // version folders are named.
                    return NormalizeVersion(version?.Version) ?? "1.0.0";
                }
                catch
                {
                    return "1.0.0";
                }
            }
        }

        public static string ActiveVersion
        {
            get
            {
                var state = ReadState();
                // A recorded version counts only while its folder exists, so deleting that folder
                // falls back to the bundled version without touching the state file.
                if (!string.IsNullOrWhiteSpace(state.ActiveVersion) &&
                    Directory.Exists(GetVersionDirectory(state.ActiveVersion)))
                {
                    return state.ActiveVersion!;
                }

                return BundledVersion;
            }
        }

        public static string? PreviousVersion
        {
            get
            {
                var state = ReadState();
                // The bundled version has no folder under versions, so it is accepted by name; any
                // other previous version needs its folder on disk.
                if (!string.IsNullOrWhiteSpace(state.PreviousVersion) &&
                    (string.Equals(state.PreviousVersion, BundledVersion, StringComparison.OrdinalIgnoreCase) ||
                     Directory.Exists(GetVersionDirectory(state.PreviousVersion))))
                {
                    return state.PreviousVersion;
                }

                return null;
            }
        }

        /// <summary>
        /// Compared case-insensitively against the bundled number, so a downloaded version with the
        /// same number as the bundle also reports false.
        /// </summary>
        public static bool IsUsingDownloadedModels =>
            !string.Equals(ActiveVersion, BundledVersion, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resolve a model asset, preferring the atomically activated downloaded version
        /// and falling back to the app-bundled model set.
        /// </summary>
        public static string ResolvePath(params string[] relativeParts)
        {
            if (relativeParts == null || relativeParts.Length == 0)
                throw new ArgumentException("A model-relative path is required.", nameof(relativeParts));

            // Parts are joined first and checked as one path, so a single part such as "a/../b" is
            // caught as well.
            string relative = Path.Combine(relativeParts);
            EnsureSafeRelativePath(relative);

            var state = ReadState();
            // Uses the raw state rather than ActiveVersion and falls back per asset: a downloaded
            // set lacking one file still serves its other files, while the missing one comes from
            // the bundle.
            if (!string.IsNullOrWhiteSpace(state.ActiveVersion))
            {
                string candidate = Path.Combine(GetVersionDirectory(state.ActiveVersion!), relative);
                if (File.Exists(candidate) || Directory.Exists(candidate))
                    return candidate;
            }

            // Returned even when nothing exists there. Example: ResolvePath("models", "x") with
            // active 2.0 gives versions/2.0/models/x if present, else models/x under the
            // application base directory.
            return Path.Combine(AppContext.BaseDirectory, relative);
        }

        public static string ResolveModelsDirectory(string modelFolder)
        {
            if (string.IsNullOrWhiteSpace(modelFolder))
                throw new ArgumentException("A model folder is required.", nameof(modelFolder));

            return ResolvePath("models", modelFolder);
        }

        public static string ResolveHistoricTessdataDirectory() =>
            ResolvePath("tessdata-historic");

        public static string GetVersionDirectory(string version)
        {
            // Normalized so "2.0" and " 2.0 " map to the same folder; text that is not a dotted
            // version throws.
            string normalized = NormalizeVersion(version)
                ?? throw new ArgumentException("A valid model version is required.", nameof(version));
            return Path.Combine(VersionsDirectory, normalized);
        }

        /// <summary>
        /// Atomically activates a fully prepared and integrity-checked model directory.
        /// </summary>
        public static void ActivateInstalledVersion(string version)
        {
            string normalized = NormalizeVersion(version)
                ?? throw new ArgumentException("A valid model version is required.", nameof(version));
            string directory = GetVersionDirectory(normalized);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException(directory);

            // Throws InvalidDataException before the state changes when a required file is
            // missing.
            ValidateInstalledVersion(directory);

            var current = ReadState();
            // Captured before writing, since ActiveVersion reads the state that is about to be
            // replaced.
            string currentActive = ActiveVersion;
            // Previous becomes the outgoing version when it differs and is still restorable
            // (bundled, or its folder exists); reactivating the same version keeps the old
            // Previous. Example: active 2.0, activating 3.0 gives Active 3.0 and Previous 2.0.
            WriteState(new GalvatraModelState
            {
                ActiveVersion = normalized,
                PreviousVersion = !string.Equals(currentActive, normalized, StringComparison.OrdinalIgnoreCase) &&
                    (string.Equals(currentActive, BundledVersion, StringComparison.OrdinalIgnoreCase) ||
                     Directory.Exists(GetVersionDirectory(currentActive)))
                    ? currentActive
                    : current.PreviousVersion,
                UpdatedAtUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Reverts to the previously active version only when immutable version files still exist.
        /// </summary>
        public static bool TryRollback(out string? activeVersion)
        {
            // Set first so a false return still hands back the version currently in effect.
            activeVersion = ActiveVersion;
            var state = ReadState();
            if (string.IsNullOrWhiteSpace(state.PreviousVersion))
                return false;

            bool previousIsBundled = string.Equals(
                state.PreviousVersion,
                BundledVersion,
                StringComparison.OrdinalIgnoreCase);
            // The bundled set is treated as restorable without checks; a downloaded one must exist
            // and pass the same file check as activation.
            if (!previousIsBundled)
            {
                string previousDirectory = GetVersionDirectory(state.PreviousVersion);
                if (!Directory.Exists(previousDirectory))
                    return false;

                try
                {
                    ValidateInstalledVersion(previousDirectory);
                }
                catch (InvalidDataException)
                {
                    return false;
                }
            }

            string currentActive = state.ActiveVersion ?? string.Empty;
            var updated = new GalvatraModelState
            {
                ActiveVersion = previousIsBundled ? null : state.PreviousVersion,
                PreviousVersion = !string.IsNullOrWhiteSpace(currentActive) &&
                    Directory.Exists(GetVersionDirectory(currentActive))
                    ? currentActive
                    : null,
                UpdatedAtUtc = DateTime.UtcNow
            };
            WriteState(updated);
            activeVersion = previousIsBundled ? BundledVersion : updated.ActiveVersion;
            return true;
        }

        /// <summary>
        /// Checks only that the six files exist under the three model folders, not their contents;
        /// the first missing one is named in the exception.
        /// </summary>
        public static void ValidateInstalledVersion(string versionDirectory)
        {
            string[] required =
            {
                Path.Combine("models", "historic-v6", "medium.onnx"),
                Path.Combine("models", "historic-v6", "metadata.json"),
                Path.Combine("models", "historic-v6-identity", "medium.onnx"),
                Path.Combine("models", "historic-v6-identity", "metadata.json"),
                Path.Combine("models", "historic-v6-date", "medium.onnx"),
                Path.Combine("models", "historic-v6-date", "metadata.json")
            };

            foreach (string requiredPath in required)
            {
                if (!File.Exists(Path.Combine(versionDirectory, requiredPath)))
                    throw new InvalidDataException($"GALVATRA model package is incomplete. Missing: {requiredPath}");
            }
        }

        /// <summary>
        /// Any failure, including malformed JSON, yields an empty state, which every caller reads
        /// as the bundled models being in use.
        /// </summary>
        private static GalvatraModelState ReadState()
        {
            try
            {
                string statePath = Path.Combine(RootDirectory, StateFileName);
                if (!File.Exists(statePath))
                    return new GalvatraModelState();

                string json = File.ReadAllText(statePath);
                return JsonSerializer.Deserialize<GalvatraModelState>(json) ?? new GalvatraModelState();
            }
            catch
            {
                return new GalvatraModelState();
            }
        }

        private static void WriteState(GalvatraModelState state)
        {
            Directory.CreateDirectory(RootDirectory);
            string statePath = Path.Combine(RootDirectory, StateFileName);
            string tempPath = statePath + ".tmp";
            // Writing to a sibling temp file and then moving it over state.json means a failed
            // write leaves the old state file intact.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tempPath, statePath, overwrite: true);
        }

        /// <summary>
        /// Returns null instead of throwing. Version.ToString drops leading zeros, so " 2.05.0 "
        /// becomes "2.5.0", while "v2" or a lone "2" gives null because at least major and minor
        /// are needed.
        /// </summary>
        private static string? NormalizeVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null;

            if (!Version.TryParse(version.Trim(), out var parsed))
                return null;

            return parsed.ToString();
        }

        /// <summary>
        /// Rejects rooted paths and any ".." segment after unifying both separator characters, as
        /// in "models/../x"; it neither resolves links nor checks that the path exists.
        /// </summary>
        private static void EnsureSafeRelativePath(string relative)
        {
            if (Path.IsPathRooted(relative))
                throw new InvalidDataException("Model path must be relative.");

            var parts = relative
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .Split(Path.DirectorySeparatorChar, StringSplitOptions.None);

            if (parts.Any(part => part == ".."))
                throw new InvalidDataException("Model path cannot escape the model root.");
        }
    }
}
