/*
 * Decides whether the app may run by finding an installed license key in the Windows registry,
 * posting it with machine details to a license server, and storing the verdict as settings through
 * GallaLorStorage. Every public validation path goes through
 * InitializeLandmanNameFromLicenseAsync, which runs ValidateReleaseLicenseAsync behind a one-slot
 * semaphore. That method reads the key, calls LookupLicenseIdentityAsync, then writes the
 * per-product entitlement settings and the lockdown flag. The HasEntitlement and lockdown queries
 * only read those stored settings, so they reflect whatever the last validation wrote. Unreachable
 * or overloaded servers fall back to a seven-day offline grace window counted from the last
 * successful check, while rejections lock the app and clear entitlements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GallaLor.functions
{
    /// <summary>
    /// Startup license validation for GallaLor.
    ///
    /// RELEASE MODE ONLY.
    /// GallaLor does not read hardcoded, test, or debug customer identities.
    /// The Advanced Installer license key is read from the Windows registry
    /// and validated by the GallaLor API.
    /// If validation fails, the app is locked before normal processing continues.
    /// </summary>
    public static partial class GallaLorLicenseIdentity
    {
        /// <summary>
        /// Product codes are matched after input is trimmed and upper-cased, so these constants
        /// must stay upper-case to match. Each one also forms the storage keys
        /// LicenseEntitlement_&lt;code&gt;_Active, _Status and so on.
        /// </summary>
        public const string GallaLorProductCode = "F2R";
        public const string Run2FlowProductCode = "R2F";
        public const string GALVATRAProductCode = "GALVATRA";

        /// <summary>
        /// One-slot gate, so only one validation runs at a time. Concurrent callers wait rather
        /// than skip, and each then runs its own full validation.
        /// </summary>
        private static readonly SemaphoreSlim ValidationSemaphore = new(1, 1);

        /// <summary>
        /// Offline grace window, in days, after the last successful license check.
        /// </summary>
        private const int OfflineGraceDays = 7;

        /// <summary>
        /// Searched top to bottom within each hive and view, and the first path holding a usable
        /// key wins. Moving an entry changes which installer's value is preferred when several
        /// exist.
        /// </summary>
        private static readonly string[] PossibleRegistryPaths =
        {
            // GallaLor-specific new installers. Prefer these first.
            @"Software\GallaLor LLC\GallaLor",
            @"Software\WOW6432Node\GallaLor LLC\GallaLor",
            @"Software\GallaLor LLC\Run2Flow",
            @"Software\WOW6432Node\GallaLor LLC\Run2Flow",
            @"Software\GallaLor LLC\GALVATRA",
            @"Software\WOW6432Node\GallaLor LLC\GALVATRA",

            // Legacy installer paths kept for upgrade compatibility.
            @"Software\DORVENIA, INC.\Flow2Run",
            @"Software\WOW6432Node\DORVENIA, INC.\Flow2Run",
            @"Software\DORVENIA, INC.\Run2Flow",
            @"Software\WOW6432Node\DORVENIA, INC.\Run2Flow",
            @"Software\DORVENIA, INC.\P2F",
            @"Software\WOW6432Node\DORVENIA, INC.\P2F",
            @"Software\DORVENIA, Inc.\Flow2Run",
            @"Software\WOW6432Node\DORVENIA, Inc.\Flow2Run",
            @"Software\DORVENIA INC\GallaLor",
            @"Software\WOW6432Node\DORVENIA INC\GallaLor",
            @"Software\DORVENIA\GallaLor",
            @"Software\WOW6432Node\DORVENIA\GallaLor",
            @"Software\GallaLor",
            @"Software\WOW6432Node\GallaLor"
        };

        /// <summary>
        /// Tried in this order before the fallback scan of every value. Windows registry value
        /// names are case-insensitive, so the first three names resolve to the same value.
        /// </summary>
        private static readonly string[] PossibleRegistryValueNames =
        {
            "LicenseKey",
            "Licensekey",
            "LICENSEKEY",
            "License Key",
            "Serial",
            "SerialNumber",
            "Serial Number",
            "ProductSerial",
            "PIDKEY",
            "AI_SERIAL",
            "AI_SERIAL_NUMBER"
        };

        /// <summary>
        /// Shape of the server's JSON reply. A reply counts as accepted only when both Success and
        /// Valid are true.
        /// </summary>
        private sealed class LicenseValidationResponse
        {
            [JsonPropertyName("success")] public bool Success { get; set; }
            [JsonPropertyName("valid")] public bool Valid { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
            [JsonPropertyName("license")] public LicenseValidationLicenseInfo? License { get; set; }
            [JsonPropertyName("entitlements")] public List<LicenseEntitlementInfo>? Entitlements { get; set; }
        }

        /// <summary>
        /// License holder data from the reply. Only LicensedTo, Company and Email are copied into
        /// the result.
        /// </summary>
        private sealed class LicenseValidationLicenseInfo
        {
            [JsonPropertyName("licensed_to")] public string? LicensedTo { get; set; }
            [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
            [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
            [JsonPropertyName("company")] public string? Company { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("source")] public string? Source { get; set; }
        }

        /// <summary>
        /// One product entry from the reply, also reused for synthesized records. Details is kept
        /// as a raw JsonElement so SaveEntitlement can store its original JSON text.
        /// </summary>
        private sealed class LicenseEntitlementInfo
        {
            [JsonPropertyName("product_code")] public string? ProductCode { get; set; }
            [JsonPropertyName("product_name")] public string? ProductName { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("active")] public bool Active { get; set; }
            [JsonPropertyName("valid")] public bool Valid { get; set; }
            [JsonPropertyName("source")] public string? Source { get; set; }
            [JsonPropertyName("details")] public JsonElement? Details { get; set; }
        }

        /// <summary>
        /// Internal outcome of one server lookup. Success means the server accepted the license,
        /// AppAllowed means at least one of the three known products is active, and
        /// AllowOfflineGrace tells the caller whether a failure may fall back to cached data. Every
        /// constructor call in this class sets the last two explicitly, so their true defaults are
        /// not relied on.
        /// </summary>
        private sealed class LicenseIdentityResult
        {
            public bool Success { get; set; }
            public bool AppAllowed { get; set; } = true;
            public bool AllowOfflineGrace { get; set; } = true;
            public string Message { get; set; } = string.Empty;
            public string LockdownReason { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string Company { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string LicenseStatus { get; set; } = string.Empty;
            public string ActivationToken { get; set; } = string.Empty;
            public List<LicenseEntitlementInfo> Entitlements { get; set; } = new List<LicenseEntitlementInfo>();
        }

        /// <summary>
        /// Runs a full registry read and network validation on every call, with no cached shortcut.
        /// The finally block releases the semaphore even when validation throws, so a failure does
        /// not block later callers.
        /// </summary>
        public static async Task InitializeLandmanNameFromLicenseAsync()
        {
            await ValidationSemaphore.WaitAsync();
            try
            {
                await ValidateReleaseLicenseAsync();
            }
            finally
            {
                ValidationSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs validation, then requires both no lockdown and an active F2R entitlement. A license
        /// whose only active product is R2F or GALVATRA is unlocked by validation but still returns
        /// false here.
        /// </summary>
        public static async Task<bool> EnsureLicenseAllowedForStartupAsync()
        {
            await InitializeLandmanNameFromLicenseAsync();
            return !IsLicenseLockedDown() && HasGallaLorEntitlement();
        }

        /// <summary>
        /// Performs the same check as EnsureLicenseAllowedForStartupAsync.
        /// </summary>
        public static async Task<bool> EnsureLicenseAllowedForProcessingAsync()
        {
            await InitializeLandmanNameFromLicenseAsync();
            return !IsLicenseLockedDown() && HasGallaLorEntitlement();
        }

        /// <summary>
        /// Lockdown overrides any stored entitlement. Otherwise the answer comes from
        /// HasEntitlement with the caller's code, so any code is accepted, not only the three
        /// constants.
        /// </summary>
        public static async Task<bool> EnsureLicenseAllowedForProductAsync(string productCode)
        {
            await InitializeLandmanNameFromLicenseAsync();
            if (IsLicenseLockedDown())
            {
                return false;
            }

            return HasEntitlement(productCode);
        }

        public static bool HasGallaLorEntitlement()
        {
            return HasEntitlement(GallaLorProductCode);
        }

        public static bool HasRun2FlowEntitlement()
        {
            return HasEntitlement(Run2FlowProductCode);
        }

        public static bool HasGALVATRAEntitlement()
        {
            return HasEntitlement(GALVATRAProductCode);
        }

        /// <summary>
        /// Normalizes the code before building the storage key. For example, " r2f " becomes "R2F"
        /// and reads LicenseEntitlement_R2F_Active. A blank code returns false without touching
        /// storage, and false is passed as the default for keys never written.
        /// </summary>
        public static bool HasEntitlement(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return false;
            }

            string normalizedProductCode = productCode.Trim().ToUpperInvariant();
            if (normalizedProductCode == GallaLorProductCode)
            {
                return GallaLorStorage.GetSettingBool("LicenseEntitlement_F2R_Active", false);
            }

            if (normalizedProductCode == Run2FlowProductCode)
            {
                return GallaLorStorage.GetSettingBool("LicenseEntitlement_R2F_Active", false);
            }

            return GallaLorStorage.GetSettingBool("LicenseEntitlement_" + normalizedProductCode + "_Active", false);
        }

        /// <summary>
        /// Returns "unknown" for a blank code and passes "inactive" as the default for a code never
        /// stored. Otherwise it returns the server's raw status text, which SaveEntitlement may
        /// have stored as an empty string.
        /// </summary>
        public static string GetEntitlementStatus(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return "unknown";
            }

            string normalizedProductCode = productCode.Trim().ToUpperInvariant();
            return GallaLorStorage.GetSetting("LicenseEntitlement_" + normalizedProductCode + "_Status", "inactive");
        }

        /// <summary>
        /// Marks the run as a manual refresh, then reports true only if validation ended by writing
        /// "success". A grace fallback, a rejection or a lockdown all leave other text there, so
        /// they return false. Exceptions, such as a JSON parse error from the lookup, are recorded
        /// as the last result and written to the daily log.
        /// </summary>
        public static async Task<bool> ForceRefreshLandmanNameFromLicenseAsync()
        {
            try
            {
                GallaLorStorage.SaveSetting("LicenseIdentityLookupCompleted", false);
                GallaLorStorage.SaveSetting("LicenseIdentityLookupLastResult", "manual_refresh_started");

                await InitializeLandmanNameFromLicenseAsync();

                return string.Equals(
                    GallaLorStorage.GetSetting("LicenseIdentityLookupLastResult", string.Empty),
                    "success",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                GallaLorStorage.SaveSetting("LicenseIdentityLookupLastResult", ex.Message);
                TryWriteDebugLog(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when license validation has locked the app.
        /// The process may start under PM2, but normal flow processing must not continue.
        /// </summary>
        public static bool IsLicenseLockedDown()
        {
            // False is passed as the default, so a machine that has never been validated is not
            // reported as locked by this query alone.
            return GallaLorStorage.GetSettingBool("LicenseLockdownActive", false);
        }

        /// <summary>
        /// A stored message that is blank or only whitespace falls back to the generic text below.
        /// </summary>
        public static string GetLicenseLockdownMessage()
        {
            string message = GallaLorStorage.GetSetting("LicenseLockdownMessage", string.Empty);
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return "This GallaLor license is locked. Please contact support or verify the license from the GallaLor customer portal.";
        }

        /// <summary>
        /// Reads the Advanced Installer license key from the Windows registry.
        ///
        /// We check several installer/vendor paths and both CurrentUser and LocalMachine
        /// registry hives so GallaLor can find per-user and machine-wide installer writes.
        /// </summary>
        public static string GetAdvancedInstallerLicenseKeyFromRegistry()
        {
            // Collects every hive, view and path tried, across all six attempts, so the saved
            // debug list shows the whole search up to the point where a key was found.
            List<string> checkedLocations = new List<string>();

            // Searches per-user locations before machine-wide ones, so a per-user value hides a
            // machine-wide one. Each hive is tried in the process's default view first, then the
            // explicit 64-bit and 32-bit views.
            string foundInCurrentUser = ReadFromRegistryView(RegistryHive.CurrentUser, RegistryView.Default, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInCurrentUser))
            {
                SaveRegistryDebugInfo("found_hkcu_default", checkedLocations);
                return foundInCurrentUser;
            }

            string foundInCurrentUser64 = ReadFromRegistryView(RegistryHive.CurrentUser, RegistryView.Registry64, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInCurrentUser64))
            {
                SaveRegistryDebugInfo("found_hkcu_64", checkedLocations);
                return foundInCurrentUser64;
            }

            string foundInCurrentUser32 = ReadFromRegistryView(RegistryHive.CurrentUser, RegistryView.Registry32, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInCurrentUser32))
            {
                SaveRegistryDebugInfo("found_hkcu_32", checkedLocations);
                return foundInCurrentUser32;
            }

            // Reached only when none of the three per-user views produced a key.
            string foundInLocalMachine = ReadFromRegistryView(RegistryHive.LocalMachine, RegistryView.Default, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInLocalMachine))
            {
                SaveRegistryDebugInfo("found_hklm_default", checkedLocations);
                return foundInLocalMachine;
            }

            string foundInLocalMachine64 = ReadFromRegistryView(RegistryHive.LocalMachine, RegistryView.Registry64, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInLocalMachine64))
            {
                SaveRegistryDebugInfo("found_hklm_64", checkedLocations);
                return foundInLocalMachine64;
            }

            string foundInLocalMachine32 = ReadFromRegistryView(RegistryHive.LocalMachine, RegistryView.Registry32, checkedLocations);
            if (!string.IsNullOrWhiteSpace(foundInLocalMachine32))
            {
                SaveRegistryDebugInfo("found_hklm_32", checkedLocations);
                return foundInLocalMachine32;
            }

            // An empty return makes ValidateReleaseLicenseAsync lock the app without contacting
            // the server.
            SaveRegistryDebugInfo("not_found", checkedLocations);
            return string.Empty;
        }

        private static async Task ValidateReleaseLicenseAsync()
        {
            // Always recorded as false, so no earlier bypass flag survives a validation run.
            GallaLorStorage.SaveSetting("LicenseDebugBypassActive", false);

            string licenseKey = GetAdvancedInstallerLicenseKeyFromRegistry();
            // A missing key is treated as a hard failure. Entitlements are cleared and the lock is
            // set with no offline grace, even if an earlier check succeeded.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                GallaLorStorage.SaveSetting("LicenseIdentityLookupLastResult", "missing_registry_license_key");
                ClearEntitlements();
                SetLockdown(true, "GallaLor could not find the installed license key. Please reinstall GallaLor using a valid serial number or contact support.");
                return;
            }

            // Stored before the lookup, so the key is recorded even when the server rejects it.
            GallaLorStorage.SaveSetting("LicenseKey", licenseKey);
            LicenseIdentityResult result = await LookupLicenseIdentityAsync(licenseKey);
            // Records when this attempt ran, whatever its outcome.
            // LicenseIdentityLastSuccessfulCheckUtc, which the grace window reads, is written only
            // on success.
            GallaLorStorage.SaveSetting("LicenseIdentityLookupLastUtc", DateTime.UtcNow.ToString("O"));

            if (!result.Success)
            {
                GallaLorStorage.SaveSetting("LicenseIdentityLookupLastResult", result.Message);
                GallaLorStorage.SaveSetting("LicenseIdentityLookupSource", result.AllowOfflineGrace ? "local_cache_offline_grace" : "online_rejected");

                // A rejection, for example HTTP 403 or a reply with valid=false, clears
                // entitlements and locks the app. The lock uses the specific reason when one is
                // set, otherwise the general message.
                if (!result.AllowOfflineGrace)
                {
                    ClearEntitlements();
                    SetLockdown(true, string.IsNullOrWhiteSpace(result.LockdownReason)
                        ? result.Message
                        : result.LockdownReason);
                    return;
                }

                // Network errors and HTTP 408, 429 or 5xx land here. Stored entitlements are left
                // untouched, so HandleOfflineOrFailedCheck decides whether they may still be used.
                HandleOfflineOrFailedCheck(result.Message);
                return;
            }

            // Written before the AppAllowed test, so a license the server accepts but that has no
            // active product still counts as a successful check and restarts the grace window.
            GallaLorStorage.SaveSetting("LicenseIdentityLookupCompleted", true);
            GallaLorStorage.SaveSetting("LicenseIdentityLookupLastResult", "success");
            GallaLorStorage.SaveSetting("LicenseIdentityLookupSource", "online");
            GallaLorStorage.SaveSetting("LicenseIdentityLastSuccessfulCheckUtc", DateTime.UtcNow.ToString("O"));
            SaveEntitlements(result.Entitlements);

            // The server accepted the license but none of the three products is active. The app is
            // locked, and the name, company, email and activation marker are not updated.
            if (!result.AppAllowed)
            {
                SetLockdown(true, string.IsNullOrWhiteSpace(result.LockdownReason)
                    ? "This GallaLor license is not allowed to run."
                    : result.LockdownReason);
                return;
            }

            // The lock is cleared and any earlier grace message is wiped before the customer
            // details are stored.
            SetLockdown(false, string.Empty);
            GallaLorStorage.SaveSetting("LicenseIdentityGraceMessage", string.Empty);
            GallaLorStorage.SaveSetting("LandmanName", (result.CustomerName ?? string.Empty).Trim());
            GallaLorStorage.SaveSetting("LicenseCompany", (result.Company ?? string.Empty).Trim());
            GallaLorStorage.SaveSetting("LicenseEmail", (result.Email ?? string.Empty).Trim());

            if (!string.IsNullOrWhiteSpace(result.LicenseStatus))
            {
                GallaLorStorage.SaveSetting("LicenseStatus", result.LicenseStatus.Trim());
            }

            // The marker is written only after a fully allowed validation.
            // HandleOfflineOrFailedCheck treats its presence as proof of an earlier activation.
            GallaLorStorage.SaveSetting("ActivationToken", BuildLocalActivationMarker(licenseKey));
        }

        /// <summary>
        /// Returns the first usable key found under PossibleRegistryPaths in one hive and view, or
        /// empty. Any exception, including one from opening the base key, is caught and added to
        /// checkedLocations as an ERROR entry instead of being thrown.
        /// </summary>
        private static string ReadFromRegistryView(RegistryHive hive, RegistryView view, List<string> checkedLocations)
        {
            try
            {
                using (RegistryKey? baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    foreach (string subKeyPath in PossibleRegistryPaths)
                    {
                        // Builds a readable label such as CurrentUser\Registry64\Software\GallaLor
                        // for the debug list and the found-location setting.
                        string location = hive.ToString() + "\\" + view.ToString() + "\\" + subKeyPath;
                        checkedLocations.Add(location);

                        // Missing subkeys come back as null and are skipped. Only present keys are
                        // read for values.
                        using (RegistryKey? key = baseKey.OpenSubKey(subKeyPath))
                        {
                            if (key == null)
                            {
                                continue;
                            }

                            string value = ReadLicenseKeyFromRegistryKey(key);
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                SaveRegistryFoundLocation(location);
                                return value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Recording the error is itself guarded, so a failure while logging cannot escape
                // the registry search.
                try
                {
                    checkedLocations.Add(hive.ToString() + "\\" + view.ToString() + "\\ERROR: " + ex.Message);
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries the known value names first, then every value under the key. The first value
        /// passing LooksLikeLicenseKey wins.
        /// </summary>
        private static string ReadLicenseKeyFromRegistryKey(RegistryKey key)
        {
            foreach (string valueName in PossibleRegistryValueNames)
            {
                // Convert.ToString turns non-string registry data into text. A numeric value such
                // as 42 becomes "42", which has no hyphen, so LooksLikeLicenseKey rejects it.
                string value = Convert.ToString(key.GetValue(valueName))?.Trim() ?? string.Empty;
                if (LooksLikeLicenseKey(value))
                {
                    return value;
                }
            }

            // Fallback: scan all string values under the installer key for a GUID-like value.
            foreach (string valueName in key.GetValueNames())
            {
                // The fallback only checks length and a hyphen, so any long hyphenated value
                // stored under the key, such as a GUID or version text, can be returned as the
                // license key.
                string value = Convert.ToString(key.GetValue(valueName))?.Trim() ?? string.Empty;
                if (LooksLikeLicenseKey(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts trimmed text of at least 10 characters that contains a hyphen and is not wrapped
        /// in square brackets. For example, "ABCD-EFGH-1234" passes, "ABCDEFGHIJ" fails for lack of
        /// a hyphen, and "[AI_SERIAL]" fails as bracketed.
        /// </summary>
        private static bool LooksLikeLicenseKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();

            // Ignore Advanced Installer property placeholders that were not expanded,
            // such as [AI_SERIAL] or [LicenseKey]. The real installer value should be
            // stored after the installer runs and expands the property.
            if (trimmed.StartsWith("[", StringComparison.OrdinalIgnoreCase) &&
                trimmed.EndsWith("]", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return trimmed.Length >= 10 && trimmed.Contains("-");
        }

        /// <summary>
        /// Posts the key and machine details to the license endpoint and maps every outcome to a
        /// LicenseIdentityResult. Only HttpRequestException, TaskCanceledException and IOException
        /// are turned into grace-eligible results; other exceptions, such as a JsonException from a
        /// malformed body, propagate to the caller.
        /// </summary>
        private static async Task<LicenseIdentityResult> LookupLicenseIdentityAsync(string licenseKey)
        {
            // A stored LicenseIdentityApiUrl setting takes priority, and
            // ProgramConfig.LicenseValidationEndpointUrl is passed as the default.
            string apiUrl = GallaLorStorage.GetSetting(
                "LicenseIdentityApiUrl",
                ProgramConfig.LicenseValidationEndpointUrl);

            using HttpClient httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };

            // A new HttpClient is built per lookup. The 20-second timeout surfaces as
            // TaskCanceledException, which the catch below treats as an offline failure.
            AddLicenseApiKeyHeader(httpClient);

            // machine_hash ties the request to this machine and user via GetMachineHash, and
            // installer_version is sent as the same value as app_version.
            var payload = new Dictionary<string, object?>
            {
                ["license_key"] = licenseKey,
                ["machine_name"] = Environment.MachineName,
                ["windows_user_name"] = Environment.UserName,
                ["machine_hash"] = GetMachineHash(),
                ["app_name"] = ProgramConfig.AppName,
                ["app_version"] = ProgramConfig.AppVersion,
                ["installer_version"] = ProgramConfig.AppVersion,
                ["install_path"] = AppContext.BaseDirectory
            };

            string json = JsonSerializer.Serialize(payload);
            using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                using HttpResponseMessage response = await httpClient.PostAsync(apiUrl, content);
                string responseText = await response.Content.ReadAsStringAsync();

                // The raw status and body are stored before any interpretation, so they are
                // available even when parsing later fails.
                GallaLorStorage.SaveSetting("LicenseIdentityLastResponseCode", ((int)response.StatusCode).ToString());
                GallaLorStorage.SaveSetting("LicenseIdentityLastResponseBody", responseText);

                // Non-2xx replies never succeed. ShouldAllowOfflineGraceForHttpStatus decides
                // whether the failure is treated as temporary or as a rejection.
                if (!response.IsSuccessStatusCode)
                {
                    bool transientServerIssue = ShouldAllowOfflineGraceForHttpStatus((int)response.StatusCode);
                    return new LicenseIdentityResult
                    {
                        Success = false,
                        AppAllowed = false,
                        AllowOfflineGrace = transientServerIssue,
                        Message = "Server returned HTTP " + ((int)response.StatusCode).ToString() + ": " + responseText,
                        LockdownReason = transientServerIssue
                            ? "GallaLor could not contact the license server."
                            : "GallaLor received a rejected response from the license server."
                    };
                }

                // A literal JSON null body deserializes to null and is handled below. Invalid JSON
                // throws instead of returning null.
                var apiResponse = JsonSerializer.Deserialize<LicenseValidationResponse>(
                    responseText,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (apiResponse == null)
                {
                    return new LicenseIdentityResult
                    {
                        Success = false,
                        AppAllowed = false,
                        AllowOfflineGrace = false,
                        Message = "Unable to parse license server response.",
                        LockdownReason = "GallaLor received an unreadable response from the license server."
                    };
                }

                // Both flags must be true. For example, success=true with valid=false is a
                // rejection with no grace, and the server's code is kept as LicenseStatus.
                if (!apiResponse.Success || !apiResponse.Valid)
                {
                    return new LicenseIdentityResult
                    {
                        Success = false,
                        AppAllowed = false,
                        AllowOfflineGrace = false,
                        Message = apiResponse.Message ?? "The GallaLor license is invalid.",
                        LockdownReason = apiResponse.Message ?? "The GallaLor license is invalid.",
                        LicenseStatus = apiResponse.Code ?? "invalid"
                    };
                }

                // The normalized list always contains F2R, R2F and GALVATRA records, so the three
                // checks below never look for a missing code.
                var entitlements = BuildEntitlementsFromResponse(apiResponse);
                bool hasGallaLor = IsEntitlementActive(entitlements, GallaLorProductCode);
                bool hasRun2Flow = IsEntitlementActive(entitlements, Run2FlowProductCode);
                bool hasGalvatra = IsEntitlementActive(entitlements, GALVATRAProductCode);
                // Any one active product allows the app to run. The per-product checks are left to
                // HasEntitlement afterwards.
                bool appAllowed = hasGallaLor || hasRun2Flow || hasGalvatra;

                return new LicenseIdentityResult
                {
                    Success = true,
                    AppAllowed = appAllowed,
                    AllowOfflineGrace = true,
                    Message = apiResponse.Message ?? "GallaLor license validated successfully.",
                    LockdownReason = appAllowed
                        ? string.Empty
                        : "This license is valid, but it does not include an active GallaLor product entitlement.",
                    CustomerName = apiResponse.License?.LicensedTo ?? string.Empty,
                    Company = apiResponse.License?.Company ?? string.Empty,
                    Email = apiResponse.License?.Email ?? string.Empty,
                    LicenseStatus = apiResponse.Code ?? "license_valid",
                    ActivationToken = BuildLocalActivationMarker(licenseKey),
                    Entitlements = entitlements
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                // No internet, DNS failure, timeout, or local network issue.
                // This is not a bad license. Allow offline grace only if the last
                // successful lookup happened within the grace window.
                return new LicenseIdentityResult
                {
                    Success = false,
                    AppAllowed = false,
                    AllowOfflineGrace = true,
                    Message = ex.Message,
                    LockdownReason = "GallaLor could not contact the license server."
                };
            }
        }

        /// <summary>
        /// Adds no header when the configured key is blank. Otherwise any existing copy is removed
        /// first, so the header holds a single trimmed value.
        /// </summary>
        private static void AddLicenseApiKeyHeader(HttpClient httpClient)
        {
            string apiKey = ProgramConfig.LicenseValidationApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return;
            }

            httpClient.DefaultRequestHeaders.Remove("X-GallaLor-App-Key");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-GallaLor-App-Key", apiKey.Trim());
        }

        /// <summary>
        /// Timeouts (408), rate limits (429) and every 5xx code count as temporary and eligible for
        /// grace. All other failures, for example 401, 403 or 404, count as a rejection.
        /// </summary>
        private static bool ShouldAllowOfflineGraceForHttpStatus(int statusCode)
        {
            return statusCode == 408 || statusCode == 429 || statusCode >= 500;
        }

        /// <summary>
        /// Copies server entries with upper-cased codes, dropping nulls and blank codes. If a code
        /// appears twice both copies stay: IsEntitlementActive accepts either, while
        /// SaveEntitlements writes them in order so the later one's settings remain.
        /// </summary>
        private static List<LicenseEntitlementInfo> BuildEntitlementsFromResponse(LicenseValidationResponse response)
        {
            List<LicenseEntitlementInfo> entitlements = (response.Entitlements ?? new List<LicenseEntitlementInfo>())
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.ProductCode))
                .Select(e => new LicenseEntitlementInfo
                {
                    ProductCode = e.ProductCode?.Trim().ToUpperInvariant() ?? string.Empty,
                    ProductName = e.ProductName ?? string.Empty,
                    Status = e.Status ?? string.Empty,
                    Active = e.Active,
                    Valid = e.Valid,
                    Source = e.Source ?? string.Empty,
                    Details = e.Details
                })
                .ToList();

            // Backward compatibility if the server has not yet been updated to send
            // multi-product entitlements. A valid legacy response should still work
            // for GallaLor-only tools.
            if (entitlements.Count == 0 && response.Success && response.Valid)
            {
                // Both flags are always true at this call site, because LookupLicenseIdentityAsync
                // returns earlier otherwise, so an empty or missing list always yields an active
                // F2R record and inactive records for the other two.
                entitlements.Add(new LicenseEntitlementInfo
                {
                    ProductCode = GallaLorProductCode,
                    ProductName = "GallaLor",
                    Status = "active",
                    Active = true,
                    Valid = true,
                    Source = "legacy_license_response"
                });

                entitlements.Add(new LicenseEntitlementInfo
                {
                    ProductCode = Run2FlowProductCode,
                    ProductName = "Run2Flow",
                    Status = "inactive",
                    Active = false,
                    Valid = false,
                    Source = "legacy_license_response"
                });

                entitlements.Add(new LicenseEntitlementInfo
                {
                    ProductCode = GALVATRAProductCode,
                    ProductName = GALVATRAProductCode,
                    Status = "inactive",
                    Active = false,
                    Valid = false,
                    Source = "legacy_license_response"
                });
            }

            // Fills in any of the three codes the server omitted as inactive. As a result the
            // returned list always has at least three records.
            EnsureEntitlementRecord(entitlements, GallaLorProductCode, "GallaLor");
            EnsureEntitlementRecord(entitlements, Run2FlowProductCode, "Run2Flow");
            EnsureEntitlementRecord(entitlements, GALVATRAProductCode, GALVATRAProductCode);

            return entitlements;
        }

        /// <summary>
        /// Matches codes case-insensitively and adds an inactive record only when the code is
        /// absent, so a server-sent record is never replaced.
        /// </summary>
        private static void EnsureEntitlementRecord(List<LicenseEntitlementInfo> entitlements, string productCode, string productName)
        {
            if (entitlements.Any(e => string.Equals(e.ProductCode, productCode, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            entitlements.Add(new LicenseEntitlementInfo
            {
                ProductCode = productCode,
                ProductName = productName,
                Status = "inactive",
                Active = false,
                Valid = false,
                Source = "missing_from_response"
            });
        }

        /// <summary>
        /// Uses the same activeness rule as SaveEntitlement. A record needs Active, Valid and a
        /// Status of "active" in any case, so Status "trial" with both flags true does not count.
        /// </summary>
        private static bool IsEntitlementActive(List<LicenseEntitlementInfo> entitlements, string productCode)
        {
            return entitlements.Any(e =>
                string.Equals(e.ProductCode, productCode, StringComparison.OrdinalIgnoreCase) &&
                e.Active &&
                e.Valid &&
                string.Equals(e.Status, "active", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null or empty list is stored as all three products inactive. From the lookup path the
        /// list always has at least three records.
        /// </summary>
        private static void SaveEntitlements(List<LicenseEntitlementInfo>? entitlements)
        {
            if (entitlements == null || entitlements.Count == 0)
            {
                ClearEntitlements();
                return;
            }

            // The full list is also stored as JSON, including records for unknown product codes,
            // which get their own per-code settings in the loop below.
            GallaLorStorage.SaveSetting("LicenseEntitlementsJson", JsonSerializer.Serialize(entitlements));

            foreach (LicenseEntitlementInfo entitlement in entitlements)
            {
                SaveEntitlement(entitlement);
            }

            // These three checks mirror EnsureEntitlementRecord for lists that did not pass
            // through BuildEntitlementsFromResponse.
            if (!entitlements.Any(e => string.Equals(e.ProductCode, GallaLorProductCode, StringComparison.OrdinalIgnoreCase)))
            {
                SaveInactiveEntitlement(GallaLorProductCode, "GallaLor", "missing_from_response");
            }

            if (!entitlements.Any(e => string.Equals(e.ProductCode, Run2FlowProductCode, StringComparison.OrdinalIgnoreCase)))
            {
                SaveInactiveEntitlement(Run2FlowProductCode, "Run2Flow", "missing_from_response");
            }

            if (!entitlements.Any(e => string.Equals(e.ProductCode, GALVATRAProductCode, StringComparison.OrdinalIgnoreCase)))
            {
                SaveInactiveEntitlement(GALVATRAProductCode, GALVATRAProductCode, "missing_from_response");
            }
        }

        /// <summary>
        /// Writes one product's Active, ProductName, Status, Valid, Source and DetailsJson settings
        /// under LicenseEntitlement_&lt;CODE&gt;_. The stored Active is the combined rule, not the
        /// raw Active flag from the server.
        /// </summary>
        private static void SaveEntitlement(LicenseEntitlementInfo entitlement)
        {
            if (entitlement == null || string.IsNullOrWhiteSpace(entitlement.ProductCode))
            {
                return;
            }

            string productCode = entitlement.ProductCode.Trim().ToUpperInvariant();
            string prefix = "LicenseEntitlement_" + productCode + "_";
            // For example, Active=true, Valid=true and Status="ACTIVE" stores true, while
            // Status="suspended" stores false even though both flags are true.
            bool isActive = entitlement.Active && entitlement.Valid && string.Equals(entitlement.Status, "active", StringComparison.OrdinalIgnoreCase);

            GallaLorStorage.SaveSetting(prefix + "Active", isActive);
            GallaLorStorage.SaveSetting(prefix + "ProductName", entitlement.ProductName ?? string.Empty);
            GallaLorStorage.SaveSetting(prefix + "Status", entitlement.Status ?? string.Empty);
            GallaLorStorage.SaveSetting(prefix + "Valid", entitlement.Valid);
            GallaLorStorage.SaveSetting(prefix + "Source", entitlement.Source ?? string.Empty);

            // DetailsJson is always overwritten, with empty text when there are no details, so
            // details from an earlier validation are not left behind.
            if (entitlement.Details.HasValue)
            {
                GallaLorStorage.SaveSetting(prefix + "DetailsJson", entitlement.Details.Value.GetRawText());
            }
            else
            {
                GallaLorStorage.SaveSetting(prefix + "DetailsJson", string.Empty);
            }
        }

        /// <summary>
        /// Builds an inactive record and stores it through SaveEntitlement, so all of its
        /// per-product settings are overwritten with inactive values.
        /// </summary>
        private static void SaveInactiveEntitlement(string productCode, string productName, string source)
        {
            SaveEntitlement(new LicenseEntitlementInfo
            {
                ProductCode = productCode,
                ProductName = productName,
                Status = "inactive",
                Active = false,
                Valid = false,
                Source = source
            });
        }

        /// <summary>
        /// Only the three known products are reset. Per-code settings for any other product codes
        /// from an earlier reply are left unchanged, while the JSON list is replaced with an empty
        /// array.
        /// </summary>
        private static void ClearEntitlements()
        {
            SaveInactiveEntitlement(GallaLorProductCode, "GallaLor", "license_invalid_or_missing");
            SaveInactiveEntitlement(Run2FlowProductCode, "Run2Flow", "license_invalid_or_missing");
            SaveInactiveEntitlement(GALVATRAProductCode, GALVATRAProductCode, "license_invalid_or_missing");
            GallaLorStorage.SaveSetting("LicenseEntitlementsJson", "[]");
        }

        /// <summary>
        /// Handles temporary failures. The app stays unlocked within OfflineGraceDays of the last
        /// successful check, and is locked otherwise.
        /// </summary>
        private static void HandleOfflineOrFailedCheck(string message)
        {
            // Do not override a hard customer/license lockdown.
            if (IsLicenseLockedDown())
            {
                // An existing lock, including one left by an earlier run, is kept even inside the
                // grace window, so the app stays locked until a successful online check clears it.
                return;
            }

            DateTime lastSuccessfulCheckUtc;
            string lastSuccessfulCheckValue = GallaLorStorage.GetSetting("LicenseIdentityLastSuccessfulCheckUtc", string.Empty);

            // Parses the round-trip "O" timestamp written on success. A missing or unparsable
            // value skips grace and goes straight to locking.
            if (DateTime.TryParse(lastSuccessfulCheckValue, out lastSuccessfulCheckUtc))
            {
                // For example, with the last success 3.5 days ago the difference is 3.5, which is
                // within 7, so the app keeps running; at 7.2 days the app is locked.
                double daysSinceLastCheck = (DateTime.UtcNow - lastSuccessfulCheckUtc.ToUniversalTime()).TotalDays;

                if (daysSinceLastCheck <= OfflineGraceDays)
                {
                    GallaLorStorage.SaveSetting("LicenseIdentityGraceMessage", "License check failed, but GallaLor is inside the offline grace period. Cached local license data is being used. Last successful check: " + lastSuccessfulCheckUtc.ToUniversalTime().ToString("O"));
                    GallaLorStorage.SaveSetting("LicenseIdentityLookupSource", "local_cache_offline_grace");
                    // Offline/startup-check failure is not a bad license.
                    // Allow the app to continue using cached entitlements until
                    // the OfflineGraceDays window expires.
                    SetLockdown(false, string.Empty);
                    return;
                }
            }

            // Previously activated install whose offline grace period has expired: lock.
            string activationToken = GallaLorStorage.GetSetting("ActivationToken", string.Empty);
            // Both branches lock the app. The activation marker only selects which message the
            // user sees.
            if (!string.IsNullOrWhiteSpace(activationToken))
            {
                SetLockdown(true, "GallaLor could not verify this license and the offline grace period has expired. Please connect to the internet and restart GallaLor. Details: " + message);
                return;
            }

            // Brand-new install with no successful remote check yet: lock.
            SetLockdown(true, "GallaLor could not verify this license. Please connect to the internet and restart GallaLor. Details: " + message);
        }

        /// <summary>
        /// Writes the flag, the message (null becomes empty) and a UTC timestamp every time,
        /// including when unlocking.
        /// </summary>
        private static void SetLockdown(bool active, string message)
        {
            GallaLorStorage.SaveSetting("LicenseLockdownActive", active);
            GallaLorStorage.SaveSetting("LicenseLockdownMessage", message ?? string.Empty);
            GallaLorStorage.SaveSetting("LicenseLockdownUpdatedUtc", DateTime.UtcNow.ToString("O"));
        }

        /// <summary>
        /// Joins machine name, user name and GetMachineGuid's result with "|", hashes the UTF-8
        /// bytes with SHA-256, and returns 64 upper-case hex characters. Renaming the machine or
        /// running as another user changes the hash.
        /// </summary>
        private static string GetMachineHash()
        {
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + GetMachineGuid();
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Hashes the trimmed key joined with the machine hash, so the marker differs per key,
        /// machine and user. The result is a fixed text prefix followed by 64 upper-case hex
        /// characters.
        /// </summary>
        private static string BuildLocalActivationMarker(string licenseKey)
        {
            string raw = licenseKey.Trim() + "|" + GetMachineHash();
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return "fossbilling:" + Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Storage errors are swallowed, so recording the found location can never fail the
        /// registry search.
        /// </summary>
        private static void SaveRegistryFoundLocation(string location)
        {
            try
            {
                GallaLorStorage.SaveSetting("LicenseIdentityRegistryFoundLocation", location);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the outcome code and the newline-joined list of every location tried. Storage
        /// errors are swallowed here too.
        /// </summary>
        private static void SaveRegistryDebugInfo(string result, List<string> checkedLocations)
        {
            try
            {
                GallaLorStorage.SaveSetting("LicenseIdentityRegistrySearchResult", result);
                GallaLorStorage.SaveSetting(
                    "LicenseIdentityRegistryCheckedLocations",
                    string.Join(Environment.NewLine, checkedLocations));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends the local time and the exception text to a per-day log file in the storage log
        /// folder. Any failure, including a missing folder path, is ignored.
        /// </summary>
        private static void TryWriteDebugLog(Exception? ex)
        {
            try
            {
                string folder = GallaLorStorage.GetLogFolderPath();
                Directory.CreateDirectory(folder);
                // The file name uses the local date, for example license-identity-20240115.log, so
                // each day's entries go to a separate file.
                string filePath = Path.Combine(folder, "license-identity-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(filePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
