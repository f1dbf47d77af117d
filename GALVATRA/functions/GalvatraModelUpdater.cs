/*
 * Fetches a GALVATRA update manifest over HTTP, decides whether it is newer than the active model
 * set, and installs the package it describes into GalvatraModelStore's versions folder.
 * Installation runs in a fixed order: download the ZIP into a fresh staging folder, check its size
 * and SHA-256 against the manifest, extract it, find the folder holding models, check the required
 * files, move it into place and only then activate it through the store. An exception before
 * activation leaves the state file untouched, and the staging folder is deleted whether or not
 * installation succeeds. One HttpClient serves both requests and is disposed only when the updater
 * created it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GallaLor.functions
{
    /// <summary>
    /// Downloads, verifies, extracts and atomically activates a GALVATRA model package.
    /// The installed application never mutates its bundled model files.
    /// </summary>
    public sealed class GalvatraModelUpdater : IDisposable
    {
        public const string DefaultManifestUrl =
            "https://cdn-files.models.example/galvatra/models/latest.json";

        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor created the client, so an injected client is left to its
        /// owner on Dispose.
        /// </summary>
        private readonly bool _ownsClient;
        /// <summary>
        /// Case-insensitive binding lets manifest keys such as version or sha256 fill the
        /// Pascal-cased properties.
        /// </summary>
        private static readonly JsonSerializerOptions ManifestJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public GalvatraModelUpdater(HttpClient? httpClient = null)
        {
            _ownsClient = httpClient == null;
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        public async Task<GalvatraModelUpdateCheckResult> CheckForUpdateAsync(
            string manifestUrl = DefaultManifestUrl,
            CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
            // ResponseHeadersRead lets the body be streamed straight into the deserializer instead
            // of being buffered first.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<GalvatraModelUpdateManifest>(
                stream,
                ManifestJsonOptions,
                cancellationToken)
                ?? throw new InvalidDataException("GALVATRA model manifest is empty.");

            // Also rewrites Version and Sha256 in place, so the returned Manifest carries
            // normalized values ready for DownloadAndInstallAsync.
            ValidateManifest(manifest);
            string installedVersion = GalvatraModelStore.ActiveVersion;
            // Numeric comparison: manifest 1.10 against installed 1.9 counts as newer, and an
            // equal or older manifest reports no update.
            bool updateAvailable = CompareVersions(manifest.Version, installedVersion) > 0;
            return new GalvatraModelUpdateCheckResult(installedVersion, manifest.Version, updateAvailable, manifest);
        }

        public async Task<GalvatraModelInstallResult> DownloadAndInstallAsync(
            GalvatraModelUpdateManifest manifest,
            IProgress<GalvatraModelDownloadProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ValidateManifest(manifest);
            // The normalized version fixes the target folder name, the same form
            // GalvatraModelStore.GetVersionDirectory produces.
            string version = NormalizeVersion(manifest.Version);
            string finalDirectory = GalvatraModelStore.GetVersionDirectory(version);

            // An existing folder is treated as a finished install: it is rechecked and activated
            // without downloading, and a failed check throws rather than downloading again.
            if (Directory.Exists(finalDirectory))
            {
                GalvatraModelStore.ValidateInstalledVersion(finalDirectory);
                GalvatraModelStore.ActivateInstalledVersion(version);
                return new GalvatraModelInstallResult(version, true, $"GALVATRA model {version} is already downloaded and is now active.");
            }

            Directory.CreateDirectory(GalvatraModelStore.RootDirectory);
            Directory.CreateDirectory(GalvatraModelStore.VersionsDirectory);
            // Staging sits under the model root so the final Directory.Move stays on the same
            // volume, which Directory.Move requires; a new GUID per call keeps concurrent or
            // leftover staging folders apart.
            string tempRoot = Path.Combine(GalvatraModelStore.RootDirectory, "staging", Guid.NewGuid().ToString("N"));
            string zipPath = Path.Combine(tempRoot, "model.zip");
            string extractPath = Path.Combine(tempRoot, "extract");
            Directory.CreateDirectory(tempRoot);

            try
            {
                await DownloadFileAsync(manifest.Url, zipPath, manifest.Size, progress, cancellationToken);
                // Runs before extraction so an archive of the wrong size or hash is never
                // unpacked.
                VerifyPackage(zipPath, manifest);

                Directory.CreateDirectory(extractPath);
                ExtractZipSafely(zipPath, extractPath, cancellationToken);
                string packageRoot = ResolvePackageRoot(extractPath);
                // Checks the extracted tree before it appears under versions, so an activated
                // folder always holds the required files.
                GalvatraModelStore.ValidateInstalledVersion(packageRoot);

                Directory.CreateDirectory(Path.GetDirectoryName(finalDirectory)!);
                // Throws if the target folder was created in the meantime; the staging copy is
                // then discarded by the finally block.
                Directory.Move(packageRoot, finalDirectory);
                GalvatraModelStore.ActivateInstalledVersion(version);
                return new GalvatraModelInstallResult(version, true, $"GALVATRA model {version} installed successfully.");
            }
            finally
            {
                // Runs on success, failure and cancellation; after a successful move only the ZIP
                // and the emptied extract folder remain here.
                TryDeleteDirectory(tempRoot);
            }
        }

        public void Dispose()
        {
            if (_ownsClient)
                _httpClient.Dispose();
        }

        private async Task DownloadFileAsync(
            string url,
            string destination,
            long expectedSize,
            IProgress<GalvatraModelDownloadProgress>? progress,
            CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();

            long? contentLength = response.Content.Headers.ContentLength;
            // Prefers the manifest size, then the Content-Length header, else 0 for unknown.
            // Example: Size 0 and Content-Length 5000000 give a total of 5000000; with neither,
            // progress reports downloaded bytes against 0.
            long total = expectedSize > 0 ? expectedSize : contentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // Each pass copies up to 1 MiB and reports progress after writing it, so there is one
            // progress event per chunk read.
            var buffer = new byte[1024 * 1024];
            long downloaded = 0;
            while (true)
            {
                int read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                    break;

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                progress?.Report(new GalvatraModelDownloadProgress(downloaded, total));
            }

            // Flushes buffered bytes with the token honoured before the stream is disposed at the
            // end of the method.
            await output.FlushAsync(cancellationToken);
        }

        private static void VerifyPackage(string zipPath, GalvatraModelUpdateManifest manifest)
        {
            var info = new FileInfo(zipPath);
            // A manifest Size of 0 skips the length check, leaving the hash as the only check.
            if (manifest.Size > 0 && info.Length != manifest.Size)
            {
                throw new InvalidDataException(
                    $"GALVATRA model download size mismatch. Expected {manifest.Size:N0} bytes, received {info.Length:N0}.");
            }

            string actualHash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(zipPath))
            {
                actualHash = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            }

            // The manifest hash was already lowercased by ValidateManifest, and the comparison
            // ignores case as well.
            if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("GALVATRA model download failed SHA-256 verification.");
        }

        private static void ExtractZipSafely(string zipPath, string destination, CancellationToken cancellationToken)
        {
            // A trailing separator is forced so the prefix test below matches whole folder names:
            // a destination ending in extract does not accept a sibling such as extract2.
            string fullDestination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // GetFullPath resolves any ".." in the entry name, so an entry like "../x" lands
                // outside the destination and fails the prefix test.
                string outputPath = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!outputPath.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("GALVATRA model ZIP contains an unsafe path.");

                // An empty Name means the entry's FullName ends in a separator, a directory entry
                // with no data to extract.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(outputPath);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // Overwrite lets a later entry with the same path replace an earlier one instead
                // of throwing.
                entry.ExtractToFile(outputPath, overwrite: true);
            }
        }

        /// <summary>
        /// Accepts two layouts: models directly at the top, or one wrapper folder containing
        /// models. Example: an archive holding pkg/models/... returns extract/pkg; two top-level
        /// folders and no top-level models throw.
        /// </summary>
        private static string ResolvePackageRoot(string extractPath)
        {
            if (Directory.Exists(Path.Combine(extractPath, "models")))
                return extractPath;

            string[] directories = Directory.GetDirectories(extractPath);
            if (directories.Length == 1 && Directory.Exists(Path.Combine(directories[0], "models")))
                return directories[0];

            throw new InvalidDataException("GALVATRA model ZIP does not contain the expected models folder.");
        }

        private static void ValidateManifest(GalvatraModelUpdateManifest manifest)
        {
            if (manifest == null)
                throw new InvalidDataException("GALVATRA model manifest is empty.");

            // Normalizes in place and throws on an unparsable version, so the caller's manifest
            // object is modified.
            manifest.Version = NormalizeVersion(manifest.Version);
            // Only absolute https URLs pass; http, relative or malformed values throw.
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("GALVATRA model manifest URL must use HTTPS.");
            }

            // Must be exactly 64 hex characters, the hex length of a SHA-256 digest; either letter
            // case is accepted and then lowercased.
            if (string.IsNullOrWhiteSpace(manifest.Sha256) ||
                manifest.Sha256.Length != 64 ||
                !manifest.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("GALVATRA model manifest contains an invalid SHA-256 value.");
            }

            manifest.Sha256 = manifest.Sha256.ToLowerInvariant();
            // Zero stays allowed and means the size is unknown; only negatives are rejected.
            if (manifest.Size < 0)
                throw new InvalidDataException("GALVATRA model manifest contains an invalid file size.");
        }

        /// <summary>
        /// Unlike the store's normalizer, this throws InvalidDataException instead of returning
        /// null, so a bad version stops the check or install.
        /// </summary>
        private static string NormalizeVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version.Trim(), out var parsed))
                throw new InvalidDataException("GALVATRA model manifest contains an invalid version.");
            return parsed.ToString();
        }

        private static int CompareVersions(string left, string right)
        {
            // Both sides are normalized before parsing and compared component by component, so 2.0
            // is below 10.0 even though it sorts after it as text.
            var parsedLeft = Version.Parse(NormalizeVersion(left));
            var parsedRight = Version.Parse(NormalizeVersion(right));
            return parsedLeft.CompareTo(parsedRight);
        }

        /// <summary>
        /// Swallows every exception so a cleanup failure cannot replace the install result or the
        /// exception already propagating.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch
            {
                // Best-effort cleanup.
            }
        }
    }

    /// <summary>
    /// Bound from the manifest JSON; ValidateManifest requires Version, Url and Sha256 and treats a
    /// Size of 0 as unknown.
    /// </summary>
    public sealed class GalvatraModelUpdateManifest
    {
        public string? Version { get; set; }

        public string? Url { get; set; }

        public long Size { get; set; }

        public string? Sha256 { get; set; }

        public string? ReleasedAtUtc { get; set; }

        public string? Notes { get; set; }
    }

    /// <param name="InstalledVersion">Currently active model version.</param>
    /// <param name="LatestVersion">Latest model version advertised by the update manifest.</param>
    /// <param name="UpdateAvailable">True when the manifest is newer than the installed model.</param>
    /// <param name="Manifest">Remote package metadata needed to download and verify the update.</param>
    public sealed record GalvatraModelUpdateCheckResult(
        string InstalledVersion,
        string LatestVersion,
        bool UpdateAvailable,
        GalvatraModelUpdateManifest Manifest);

    /// <param name="Version">Installed model version.</param>
    /// <param name="Installed">True when installation completed or the version was already present.</param>
    /// <param name="Message">Status message for the UI.</param>
    public sealed record GalvatraModelInstallResult(string Version, bool Installed, string Message);
}
