using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GallaLor.functions;

namespace GallaLor.Tests;

// GALVATRA model updates from the portal stand-in's https model endpoints, with packages the tests make (their model files
// hold text: the updater checks that they are there, not what they hold). GalvatraModelStore keeps its root (set by TestEnvironment)
// in a static, so the class has one root; each test adds a package newer than all before, and ends with the bundled models active again.
[Collection("Portal")]
public sealed class GalvatraModelUpdateTests : IDisposable
{
    private static readonly string ModelRoot = Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_MODEL_ROOT")!;
    private static readonly string[] Models = ["historic-v6", "historic-v6-identity", "historic-v6-date"];
    /// <summary>
    /// This counter is shared by every test in the class, so each package gets a higher minor
    /// number. With a bundled 3.x, packages are 4.1.0, 4.2.0, and so on.
    /// </summary>
    private static int _packages;
    private readonly PortalStandIn _portal;
    private readonly HttpClient _http;
    private readonly GalvatraModelUpdater _updater;
    private readonly string _manifestUrl;

    public GalvatraModelUpdateTests(PortalStandIn portal)
    {
        _portal = portal;
        // The stand-in's self-signed certificate is the only one this client trusts.
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(portal.DataFolder, "portal-certificate.pem")));
        _http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented != null && presented.RawData.AsSpan().SequenceEqual(certificate.RawData)
        }) { Timeout = TimeSpan.FromSeconds(30) };
        _updater = new GalvatraModelUpdater(_http);
        // The URL file is used as read, so it must hold the base URL with no trailing newline or
        // slash.
        _manifestUrl = File.ReadAllText(Path.Combine(portal.DataFolder, "portal-https-url.txt")) + "/galvatra/models/latest.json";
        // The store keeps its root in a static, so this fails if something set another root before
        // this class ran.
        Assert.Equal(ModelRoot, GalvatraModelStore.RootDirectory);
    }

    [Fact]
    public async Task A_check_finds_the_newer_package_the_portal_serves()
    {
        var version = Package(Models);
        var check = await _updater.CheckForUpdateAsync(_manifestUrl);

        var package = PackageFile(version);
        Assert.True(check.UpdateAvailable);
        Assert.Equal((GalvatraModelStore.ActiveVersion, version), (check.InstalledVersion, check.LatestVersion));
        // The package is served beside the manifest, under its own zip name.
        Assert.Equal(_manifestUrl.Replace("latest.json", package.Name), check.Manifest.Url);
        Assert.Equal(package.Length, check.Manifest.Size);
        // The manifest's hash is expected in lower-case hex.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package.FullName))), check.Manifest.Sha256);
    }

    [Fact]
    public async Task The_package_is_verified_installed_and_activated_and_then_no_update_is_found()
    {
        var before = GalvatraModelStore.ActiveVersion;
        var version = await InstallAsync(Package(Models));

        Assert.Equal(version, GalvatraModelStore.ActiveVersion);
        GalvatraModelStore.ValidateInstalledVersion(Path.Combine(ModelRoot, "versions", version));
        Assert.Equal(Path.Combine(ModelRoot, "versions", version, "models", "historic-v6-date"), GalvatraModelStore.ResolveModelsDirectory("historic-v6-date"));
        Assert.Equal((version, before), State());
        // A successful install leaves the staging folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(ModelRoot, "staging")));

        var again = await _updater.CheckForUpdateAsync(_manifestUrl);
        Assert.False(again.UpdateAvailable);
        Assert.Equal((version, version), (again.InstalledVersion, again.LatestVersion));
    }

    [Fact]
    public async Task A_package_whose_sha256_does_not_match_the_manifest_is_refused()
    {
        var (before, state) = (GalvatraModelStore.ActiveVersion, State());
        var version = Package(Models);
        var manifest = (await _updater.CheckForUpdateAsync(_manifestUrl)).Manifest;
        // Only the first hex digit changes, to 1 if it was 0 and to 0 otherwise, so the hash keeps
        // its form but cannot match.
        manifest.Sha256 = (manifest.Sha256![0] == '0' ? "1" : "0") + manifest.Sha256[1..];

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => _updater.DownloadAndInstallAsync(manifest));
        Assert.Contains("SHA-256", refused.Message);
        AssertNothingActivated(before, state, version);
    }

    [Fact]
    public async Task A_package_without_the_three_model_folders_is_refused()
    {
        var (before, state) = (GalvatraModelStore.ActiveVersion, State());
        // The historic-v6-date folder is left out.
        var version = Package(["historic-v6", "historic-v6-identity"]);

        await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(version));
        AssertNothingActivated(before, state, version);
    }

    [Fact]
    public async Task Rollback_returns_to_the_previous_version()
    {
        var previous = await InstallAsync(Package(Models));
        var current = await InstallAsync(Package(Models));
        Assert.Equal((current, previous), State());

        // No rollback to a version that has lost a model file.
        var dateModel = Path.Combine(ModelRoot, "versions", previous, "models", "historic-v6-date", "medium.onnx");
        File.Move(dateModel, dateModel + ".moved");
        // A refused rollback leaves state.json as it was.
        Assert.False(GalvatraModelStore.TryRollback(out _));
        Assert.Equal((current, previous), State());
        File.Move(dateModel + ".moved", dateModel);

        Assert.True(GalvatraModelStore.TryRollback(out var active));
        Assert.Equal((previous, previous), (active, GalvatraModelStore.ActiveVersion));
        // Rollback swaps active and previous in state.json, and the version rolled away from stays
        // on disk.
        Assert.Equal((previous, current), State());
        Assert.True(Directory.Exists(Path.Combine(ModelRoot, "versions", current)));
    }

    public void Dispose()
    {
        // Removing state.json is how each test ends with the bundled models active again.
        // Installed version folders are left in place.
        File.Delete(Path.Combine(ModelRoot, "state.json"));
        _updater.Dispose();
        _http.Dispose();
    }

    // A package in the stand-in's models folder, with medium.onnx and metadata.json in each of the given model folders;
    // its version lies above the bundled one and every package before.
    private string Package(string[] folders)
    {
        var version = $"{Version.Parse(GalvatraModelStore.BundledVersion).Major + 1}.{Interlocked.Increment(ref _packages)}.0";
        Directory.CreateDirectory(Path.Combine(_portal.DataFolder, "models"));
        using var zip = ZipFile.Open(Path.Combine(_portal.DataFolder, "models", $"galvatra-models-{version}.zip"), ZipArchiveMode.Create);

        foreach (var file in folders.SelectMany(folder => new[] { $"models/{folder}/medium.onnx", $"models/{folder}/metadata.json" }))
        {
            using var writer = new StreamWriter(zip.CreateEntry(file).Open());
            writer.Write($"{{\"file\":\"{file}\",\"version\":\"{version}\"}}");
        }

        return version;
    }

    private FileInfo PackageFile(string version) => new(Path.Combine(_portal.DataFolder, "models", $"galvatra-models-{version}.zip"));

    /// <summary>
    /// This relies on the given version being the newest package served. A newer one made earlier
    /// would be reported instead and fail the check.
    /// </summary>
    private async Task<string> InstallAsync(string version)
    {
        var check = await _updater.CheckForUpdateAsync(_manifestUrl);
        Assert.True(check.UpdateAvailable);
        Assert.Equal(version, check.LatestVersion);
        var result = await _updater.DownloadAndInstallAsync(check.Manifest);
        Assert.Equal((version, true), (result.Version, result.Installed));
        return version;
    }

    // state.json's active and previous versions.
    private static (string? Active, string? Previous) State()
    {
        var path = Path.Combine(ModelRoot, "state.json");
        if (!File.Exists(path))
            return (null, null);

        var state = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path));
        return (state.GetProperty("ActiveVersion").GetString(), state.GetProperty("PreviousVersion").GetString());
    }

    /// <summary>
    /// A refused package must leave the active version and state.json unchanged, create no version
    /// folder, and leave staging empty.
    /// </summary>
    private static void AssertNothingActivated(string before, (string?, string?) state, string version)
    {
        Assert.Equal(before, GalvatraModelStore.ActiveVersion);
        Assert.Equal(state, State());
        Assert.False(Directory.Exists(Path.Combine(ModelRoot, "versions", version)));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(ModelRoot, "staging")));
    }
}
