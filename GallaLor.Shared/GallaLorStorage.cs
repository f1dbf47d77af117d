/*
 * Keeps a local SQLite store for the processing workflow: application settings, byte-for-byte
 * backups of each input spreadsheet and generated run sheet, and two outbound queues, one for run
 * sheet uploads and one for telemetry events. Public entry points call Initialize first, which
 * creates the database folder, tables, missing columns, default settings and the export and log
 * folders once per process. BackupAndUploadAsync stores the input file, then the run sheet that
 * references it, then a PendingUploads row keyed by that run sheet, trims both queues to their
 * configured sizes and calls GallaLorServiceNotifier.NotifyQueueChanged. Upload payloads are
 * rebuilt from the stored rows at send time, and each method opens its own short-lived connection
 * to ProgramConfig.DatabaseFilePath.
 */
using Microsoft.Data.Sqlite;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GallaLor;

/// <summary>
/// The only in-memory state is the initialization flag and its lock, the shared HttpClient and the
/// serializer options; everything else is read from or written to the database file on each call,
/// so a value saved by one call is seen by the next with no cache to refresh.
/// </summary>
public static class GallaLorStorage
{
    /// <summary>
    /// Has no setter and is initialized to true, so the early returns guarded by it in
    /// RecordTelemetryAsync and the two Post methods are not taken while it stays as written.
    /// </summary>
    public static bool TelemetryTransmissionEnabled { get; } = true;

    /// <summary>
    /// One client serves every request instead of one per call, which lets its handler reuse
    /// connections; the 60-second timeout applies to each ping, upload and telemetry send, and a
    /// send that runs past it throws from SendAsync.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    private static readonly object InitializeLock = new();
    /// <summary>
    /// Set to true only after every setup step has succeeded, so an exception during setup leaves
    /// it false and the next call to Initialize runs the whole sequence again.
    /// </summary>
    private static bool _initialized = false;

    /// <summary>
    /// A null naming policy writes property and dictionary keys exactly as declared, so keys such
    /// as app_name and machine_hash reach the server unchanged; WriteIndented false keeps stored
    /// and posted JSON on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    public static void Initialize()
    {
        // Fast path without taking the lock once setup has completed; every public method calls
        // Initialize, so most calls end here.
        if (_initialized)
        {
            return;
        }

        lock (InitializeLock)
        {
            // Checked again under the lock because another thread may have finished setup while
            // this one was waiting to enter.
            if (_initialized)
            {
                return;
            }

            var databaseFilePath = ProgramConfig.DatabaseFilePath;
            var databaseFolder = Path.GetDirectoryName(databaseFilePath);
            // GetDirectoryName gives an empty string for a bare file name such as "data.db", in
            // which case the database goes in the current directory and no folder is created.
            if (!string.IsNullOrWhiteSpace(databaseFolder))
            {
                Directory.CreateDirectory(databaseFolder);
            }

            using var connection = new SqliteConnection($"Data Source={databaseFilePath}");
            connection.Open();

            using var pragmaCommand = connection.CreateCommand();
            // WAL mode is stored in the database file itself, so it stays on for the later
            // connections each method opens; busy_timeout makes this connection wait up to 5000 ms
            // for a lock held by another connection instead of failing at once.
            pragmaCommand.CommandText =
            @"
    PRAGMA journal_mode = WAL;
    PRAGMA busy_timeout = 5000;
    PRAGMA foreign_keys = ON;";
            pragmaCommand.ExecuteNonQuery();

            // Tables are created before seeding because SeedDefaultSettings inserts into
            // AppSettings, and the folders come last since they do not depend on the database.
            CreateOrUpdateTables(connection);
            SeedDefaultSettings(connection);
            CreateDefaultFolders();

            _initialized = true;
        }
    }

    /// <summary>
    /// Each CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so a database
    /// file created with fewer columns keeps its old shape; the AddColumnIfMissing calls afterwards
    /// bring such a file up to the columns the rest of the class reads and writes.
    /// </summary>
    private static void CreateOrUpdateTables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    CREATE TABLE IF NOT EXISTS InputFiles (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        OriginalFileName TEXT NOT NULL,
        OriginalFilePath TEXT NOT NULL,
        FileExtension TEXT,
        FileSizeBytes INTEGER NOT NULL,
        FileBytes BLOB NOT NULL,
        CreatedAt TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS RunSheets (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        InputFileId INTEGER NOT NULL,
        RunsheetJson TEXT NOT NULL,
        EntryCount INTEGER NOT NULL,
        ProcessedFileName TEXT NULL,
        ProcessedFilePath TEXT NULL,
        ProcessedFileExtension TEXT NULL,
        ProcessedFileSizeBytes INTEGER NULL,
        ProcessedFileBytes BLOB NULL,
        ConversionStartedAtUtc TEXT NULL,
        ConversionCompletedAtUtc TEXT NULL,
        ConversionDurationMs INTEGER NULL,
        ConversionStatus TEXT NOT NULL DEFAULT 'completed',
        CreatedAt TEXT NOT NULL,
        UploadError TEXT NULL,
        FOREIGN KEY (InputFileId) REFERENCES InputFiles(Id) ON DELETE CASCADE
    );

    CREATE TABLE IF NOT EXISTS PendingUploads (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        RunSheetId INTEGER NOT NULL,
        PayloadJson TEXT NOT NULL DEFAULT '{}',
        AttemptCount INTEGER NOT NULL DEFAULT 0,
        LastAttemptAt TEXT NULL,
        LastError TEXT NULL,
        CreatedAt TEXT NOT NULL,
        FOREIGN KEY (RunSheetId) REFERENCES RunSheets(Id) ON DELETE CASCADE
    );

    CREATE UNIQUE INDEX IF NOT EXISTS IX_PendingUploads_RunSheetId
    ON PendingUploads (RunSheetId);

    CREATE TABLE IF NOT EXISTS PendingTelemetry (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        PayloadJson TEXT NOT NULL,
        Severity TEXT NOT NULL DEFAULT 'info',
        AttemptCount INTEGER NOT NULL DEFAULT 0,
        LastAttemptAt TEXT NULL,
        LastError TEXT NULL,
        CreatedAt TEXT NOT NULL
    );

    CREATE INDEX IF NOT EXISTS IX_PendingTelemetry_CreatedAt
    ON PendingTelemetry (CreatedAt);

    CREATE INDEX IF NOT EXISTS IX_PendingTelemetry_Severity
    ON PendingTelemetry (Severity);

    CREATE TABLE IF NOT EXISTS AppSettings (
        SettingKey TEXT NOT NULL PRIMARY KEY,
        SettingValue TEXT NULL,
        UpdatedAt TEXT NOT NULL
    );";
        command.ExecuteNonQuery();

        // The Status, LockedBy, LockedAt and NextAttemptAt columns of both queue tables appear
        // only in these ALTER statements and not in the CREATE statements above, so these calls
        // must run even on a brand-new database before QueuePendingUpload or QueuePendingTelemetry
        // insert into those columns.
        AddColumnIfMissing(connection, "RunSheets", "ProcessedFileName", "ALTER TABLE RunSheets ADD COLUMN ProcessedFileName TEXT NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ProcessedFilePath", "ALTER TABLE RunSheets ADD COLUMN ProcessedFilePath TEXT NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ProcessedFileExtension", "ALTER TABLE RunSheets ADD COLUMN ProcessedFileExtension TEXT NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ProcessedFileSizeBytes", "ALTER TABLE RunSheets ADD COLUMN ProcessedFileSizeBytes INTEGER NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ProcessedFileBytes", "ALTER TABLE RunSheets ADD COLUMN ProcessedFileBytes BLOB NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ConversionStartedAtUtc", "ALTER TABLE RunSheets ADD COLUMN ConversionStartedAtUtc TEXT NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ConversionCompletedAtUtc", "ALTER TABLE RunSheets ADD COLUMN ConversionCompletedAtUtc TEXT NULL;");
        AddColumnIfMissing(connection, "RunSheets", "ConversionDurationMs", "ALTER TABLE RunSheets ADD COLUMN ConversionDurationMs INTEGER NULL;");
        // SQLite requires a default value when a NOT NULL column is added to an existing table,
        // which is why each ALTER for a NOT NULL column here carries a DEFAULT clause; existing
        // rows take that default.
        AddColumnIfMissing(connection, "RunSheets", "ConversionStatus", "ALTER TABLE RunSheets ADD COLUMN ConversionStatus TEXT NOT NULL DEFAULT 'completed';");
        AddColumnIfMissing(connection, "PendingUploads", "Status", "ALTER TABLE PendingUploads ADD COLUMN Status TEXT NOT NULL DEFAULT 'pending';");
        AddColumnIfMissing(connection, "PendingUploads", "LockedBy", "ALTER TABLE PendingUploads ADD COLUMN LockedBy TEXT NULL;");
        AddColumnIfMissing(connection, "PendingUploads", "LockedAt", "ALTER TABLE PendingUploads ADD COLUMN LockedAt TEXT NULL;");
        AddColumnIfMissing(connection, "PendingUploads", "NextAttemptAt", "ALTER TABLE PendingUploads ADD COLUMN NextAttemptAt TEXT NULL;");
        AddColumnIfMissing(connection, "PendingTelemetry", "Status", "ALTER TABLE PendingTelemetry ADD COLUMN Status TEXT NOT NULL DEFAULT 'pending';");
        AddColumnIfMissing(connection, "PendingTelemetry", "LockedBy", "ALTER TABLE PendingTelemetry ADD COLUMN LockedBy TEXT NULL;");
        AddColumnIfMissing(connection, "PendingTelemetry", "LockedAt", "ALTER TABLE PendingTelemetry ADD COLUMN LockedAt TEXT NULL;");
        AddColumnIfMissing(connection, "PendingTelemetry", "NextAttemptAt", "ALTER TABLE PendingTelemetry ADD COLUMN NextAttemptAt TEXT NULL;");
    }

    private static void AddColumnIfMissing(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string sql)
    {
        using var command = connection.CreateCommand();

        command.CommandText = $"PRAGMA table_info({tableName});";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var existingColumnName = reader.GetString(1);

            if (existingColumnName.Equals(
                columnName,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = sql;
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the starting value of each known setting inside one transaction. INSERT OR IGNORE
    /// skips any key already in the table, so values a user has saved survive every startup and
    /// only absent keys receive these defaults.
    /// </summary>
    private static void SeedDefaultSettings(SqliteConnection connection)
    {
        // The folder defaults are computed from the current user's Documents folder when this runs
        // and stored as absolute paths; DefaultOutputFolder matches the path
        // GetDefaultOutputFolder builds.
        var defaults = new Dictionary<string, string>
        {
            ["OpenRunsheetAfterProcessing"] = "true",
            ["ShowSuccessMessageAfterProcessing"] = "true",
            ["RememberLastSelectedFolder"] = "true",

            ["DefaultInputFolder"] = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments),

            ["DefaultOutputFolder"] = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.MyDocuments),
                "GallaLor",
                "Exports"),

            ["LastSelectedFolder"] = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments),

            ["ConvertFullStateNamesToAbbreviations"] = "true",
            ["FreezeHeaderRow"] = "true",
            ["EnableExcelFilters"] = "true",
            ["WrapLongText"] = "true",
            ["AutoSizeColumns"] = "false",
            ["UseStandardGallaLorColumnOrder"] = "true",
            ["IncludeExtraParsedFieldsAtEnd"] = "false",

            ["EnablePortalUpload"] = "true",
            ["UploadRawInputExcelFile"] = "true",
            ["UploadGeneratedRunsheet"] = "true",
            ["UploadOriginalFileName"] = "true",
            ["UploadComputerName"] = "true",
            ["UploadWindowsUsername"] = "true",
            ["EnableTelemetry"] = "true",
            ["MaxPendingUploads"] = "100",
            ["MaxPendingTelemetryEvents"] = "500",
            ["CheckForUpdatesOnStartup"] = "true",
            ["EnableDebugLogging"] = "false"
        };

        using var transaction = connection.BeginTransaction();

        foreach (var setting in defaults)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
            @"
    INSERT OR IGNORE INTO AppSettings
    (
        SettingKey,
        SettingValue,
        UpdatedAt
    )
    VALUES
    (
        $SettingKey,
        $SettingValue,
        $UpdatedAt
    );";
            command.Parameters.AddWithValue("$SettingKey", setting.Key);
            command.Parameters.AddWithValue("$SettingValue", setting.Value);
            // Each row gets its own UTC timestamp in round-trip "O" format, the same format every
            // CreatedAt and UpdatedAt in this class uses.
            command.Parameters.AddWithValue("$UpdatedAt", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        // Changes MaxPendingUploads only when the stored text is exactly '25', raising it to
        // '100'; any other stored value, including one a user chose, is left as it is. It shares
        // the transaction, so it commits or fails together with the inserts above.
        using var queueLimitCommand = connection.CreateCommand();
        queueLimitCommand.Transaction = transaction;
        queueLimitCommand.CommandText =
        @"
    UPDATE AppSettings
    SET SettingValue = '100',
        UpdatedAt = $UpdatedAt
    WHERE SettingKey = 'MaxPendingUploads'
      AND SettingValue = '25';";
        queueLimitCommand.Parameters.AddWithValue("$UpdatedAt", DateTime.UtcNow.ToString("O"));
        queueLimitCommand.ExecuteNonQuery();

        transaction.Commit();
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing when a folder already exists, so running this on
    /// every startup leaves existing folders and their contents untouched.
    /// </summary>
    private static void CreateDefaultFolders()
    {
        Directory.CreateDirectory(GetDefaultOutputFolder());
        Directory.CreateDirectory(GetLogFolderPath());
    }

    /// <summary>
    /// Builds a per-user path under the ApplicationData special folder; LogDebug appends
    /// gallalor.log in this folder.
    /// </summary>
    public static string GetLogFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GallaLor",
            "Logs");
    }

    /// <summary>
    /// Derived from the current Documents folder each time, not from the DefaultOutputFolder
    /// setting, so a saved change to that setting does not move the folder created at startup.
    /// </summary>
    public static string GetDefaultOutputFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GallaLor",
            "Exports");
    }

    /// <summary>
    /// Returns the stored text for key, or defaultValue when the key is absent or its value is SQL
    /// NULL. The endpoint keys read by the HTTP methods (PingEndpointUrl, UploadEndpointUrl,
    /// TelemetryEndpointUrl) are not among the seeded defaults, so their ProgramConfig values apply
    /// until SaveSetting stores an override. Each call opens a new connection.
    /// </summary>
    public static string GetSetting(string key, string defaultValue = "")
    {
        Initialize();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    SELECT SettingValue
    FROM AppSettings
    WHERE SettingKey = $SettingKey
    LIMIT 1;";

        command.Parameters.AddWithValue("$SettingKey", key);

        var result = command.ExecuteScalar();

        if (result == null || result == DBNull.Value)
        {
            return defaultValue;
        }

        return Convert.ToString(result) ?? defaultValue;
    }

    /// <summary>
    /// Treats true, 1, yes or on in any letter case as true and every other text as false. For
    /// example, a stored "Yes" gives true, a stored "enabled" gives false, and a missing key with
    /// defaultValue true is read as "true" and gives true.
    /// </summary>
    public static bool GetSettingBool(string key, bool defaultValue = false)
    {
        var value = GetSetting(key, defaultValue ? "true" : "false");

        return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to defaultValue when the stored text does not parse as an Int32, so "abc" or
    /// "1e3" gives the default; a parsable 0 or negative number is returned as it is and left for
    /// the callers to handle.
    /// </summary>
    private static int GetSettingInt(string key, int defaultValue)
    {
        if (int.TryParse(GetSetting(key, defaultValue.ToString()), out var value))
        {
            return value;
        }

        return defaultValue;
    }

    /// <summary>
    /// Stores booleans as the lowercase text "true" or "false", which GetSettingBool reads back.
    /// </summary>
    public static void SaveSetting(string key, bool value)
    {
        SaveSetting(key, value ? "true" : "false");
    }

    /// <summary>
    /// Upserts by key: an existing row gets the new value and a fresh UpdatedAt, and an unknown key
    /// is inserted as a new row.
    /// </summary>
    public static void SaveSetting(string key, string value)
    {
        Initialize();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    INSERT INTO AppSettings
    (
        SettingKey,
        SettingValue,
        UpdatedAt
    )
    VALUES
    (
        $SettingKey,
        $SettingValue,
        $UpdatedAt
    )
    ON CONFLICT(SettingKey)
    DO UPDATE SET
        SettingValue = excluded.SettingValue,
        UpdatedAt = excluded.UpdatedAt;";

        command.Parameters.AddWithValue("$SettingKey", key);
        command.Parameters.AddWithValue("$SettingValue", value);
        command.Parameters.AddWithValue("$UpdatedAt", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Shorthand for the full overload with no processed spreadsheet and no conversion timings; the
    /// run sheet is recorded with status "completed".
    /// </summary>
    public static async Task<ProcessingResult> BackupAndUploadAsync(
        string inputFilePath,
        List<ParsedEntry> entries)
    {
        return await BackupAndUploadAsync(
            inputFilePath,
            processedSpreadsheetPath: null,
            entries: entries,
            conversionStartedAtUtc: null,
            conversionCompletedAtUtc: null,
            conversionDurationMs: null,
            conversionStatus: "completed");
    }

    /// <summary>
    /// Writes the input file backup and the run sheet as two separate inserts on separate
    /// connections, so a failure in the second leaves the first row in place. The ids returned by
    /// those inserts link the rows: the run sheet stores inputFileId and the upload queue stores
    /// runSheetId. No network request is made here, and both branches return Uploaded false and
    /// Queued true.
    /// </summary>
    public static async Task<ProcessingResult> BackupAndUploadAsync(
        string inputFilePath,
        string? processedSpreadsheetPath,
        List<ParsedEntry> entries,
        DateTime? conversionStartedAtUtc,
        DateTime? conversionCompletedAtUtc,
        long? conversionDurationMs,
        string conversionStatus)
    {
        Initialize();

        // All argument checks run before any backup row is written, so an invalid call adds
        // nothing. A blank processedSpreadsheetPath is accepted and means no processed file is
        // stored, while a non-blank one must name an existing file.
        if (string.IsNullOrWhiteSpace(inputFilePath))
        {
            throw new ArgumentException("Input file path is empty.", nameof(inputFilePath));
        }

        if (!File.Exists(inputFilePath))
        {
            throw new FileNotFoundException("Input file does not exist.", inputFilePath);
        }

        if (!string.IsNullOrWhiteSpace(processedSpreadsheetPath) &&
            !File.Exists(processedSpreadsheetPath))
        {
            throw new FileNotFoundException("Processed spreadsheet file does not exist.", processedSpreadsheetPath);
        }

        if (entries == null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        var inputFileId = SaveInputFile(inputFilePath);

        var runSheetId = SaveRunSheet(
            inputFileId,
            entries,
            processedSpreadsheetPath,
            conversionStartedAtUtc,
            conversionCompletedAtUtc,
            conversionDurationMs,
            conversionStatus);

        // With portal upload turned off the run sheet is still queued, the reason is recorded on
        // both the run sheet and its queue row, and NotifyQueueChanged is not called; once the
        // setting is on again, SyncPendingUploadsAsync sends that notification.
        if (!GetSettingBool("EnablePortalUpload", true))
        {
            MarkRunSheetUploadFailed(runSheetId, "Portal upload disabled in settings.");
            QueuePendingUpload(runSheetId, "Portal upload disabled in settings.");

            return new ProcessingResult
            {
                InputFileId = inputFileId,
                RunSheetId = runSheetId,
                Uploaded = false,
                Queued = true,
                Message = "Processed locally. Portal upload is disabled. Data will remain queued locally."
            };
        }

        // EnforceLocalQueueLimits may delete the oldest queued run sheets, together with their
        // input file backups, once the queue holds more than MaxPendingUploads rows.
        var uploadResult = await UploadOrQueueAsync(runSheetId);
        EnforceLocalQueueLimits();

        return new ProcessingResult
        {
            InputFileId = inputFileId,
            RunSheetId = runSheetId,
            Uploaded = uploadResult.Uploaded,
            Queued = uploadResult.Queued,
            Message = uploadResult.Message
        };
    }

    /// <summary>
    /// Sends an authorized GET to the ping endpoint and reports true only for a success status
    /// code; any exception, including a timeout or an unreachable host, gives false.
    /// </summary>
    public static async Task<bool> PingPortalAsync()
    {
        Initialize();

        return await HasInternetAccessAsync();
    }

    /// <summary>
    /// Queues the event locally instead of sending it. The payload is built and serialized now, so
    /// its client_created_at_utc and its machine and user fields reflect the moment of recording,
    /// not of sending. Nothing is queued when EnableTelemetry is off; when portal upload is off the
    /// row is still stored, with "Portal upload disabled in settings." as its LastError, and
    /// NotifyQueueChanged is not called.
    /// </summary>
    public static async Task RecordTelemetryAsync(
        string eventType,
        string? eventName = null,
        string severity = "info",
        string? message = null,
        string? details = null,
        Dictionary<string, object?>? context = null,
        string? sourceFileName = null,
        int? entryCount = null)
    {
        if (!TelemetryTransmissionEnabled)
        {
            await Task.CompletedTask;
            return;
        }

        Initialize();

        if (!GetSettingBool("EnableTelemetry", true))
        {
            return;
        }

        var payloadJson = JsonSerializer.Serialize(
            BuildTelemetryPayload(
                eventType,
                eventName,
                severity,
                message,
                details,
                context,
                sourceFileName,
                entryCount),
            JsonOptions);

        var initialError = GetSettingBool("EnablePortalUpload", true)
            ? null
            : "Portal upload disabled in settings.";

        QueuePendingTelemetry(payloadJson, severity, initialError);
        EnforceLocalQueueLimits();

        if (GetSettingBool("EnablePortalUpload", true))
        {
            GallaLorServiceNotifier.NotifyQueueChanged();
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Forwards every argument to RecordTelemetryAsync and adds no separate sync step of its own.
    /// </summary>
    public static async Task RecordTelemetryAndSyncAsync(
        string eventType,
        string? eventName = null,
        string severity = "info",
        string? message = null,
        string? details = null,
        Dictionary<string, object?>? context = null,
        string? sourceFileName = null,
        int? entryCount = null)
    {
        await RecordTelemetryAsync(
            eventType,
            eventName,
            severity,
            message,
            details,
            context,
            sourceFileName,
            entryCount);
    }

    /// <summary>
    /// Uploads nothing in this process: with portal upload enabled it only calls
    /// NotifyQueueChanged, and with it disabled it only writes a debug log line.
    /// </summary>
    public static async Task SyncPendingUploadsAsync()
    {
        Initialize();

        if (!GetSettingBool("EnablePortalUpload", true))
        {
            LogDebug("Sync notify skipped because portal upload is disabled.");
            return;
        }

        GallaLorServiceNotifier.NotifyQueueChanged();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Deletes every run sheet that has no PendingUploads row, then every input file that no
    /// remaining run sheet references, in one transaction, and reports both counts. The order
    /// matters: removing run sheets first is what leaves their input files unreferenced for the
    /// second statement. Queued run sheets and their inputs are kept.
    /// </summary>
    public static CleanupResult ClearCompletedLocalBackups()
    {
        Initialize();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        var deletedRunSheets = 0;
        var deletedInputFiles = 0;

        using (var transaction = connection.BeginTransaction())
        {
            using (var deleteRunSheets = connection.CreateCommand())
            {
                deleteRunSheets.Transaction = transaction;

                deleteRunSheets.CommandText =
                @"
    DELETE FROM RunSheets
    WHERE Id NOT IN (
        SELECT RunSheetId
        FROM PendingUploads
    );";

                deletedRunSheets = deleteRunSheets.ExecuteNonQuery();
            }

            using (var deleteInputFiles = connection.CreateCommand())
            {
                deleteInputFiles.Transaction = transaction;

                deleteInputFiles.CommandText =
                @"
    DELETE FROM InputFiles
    WHERE Id NOT IN (
        SELECT InputFileId
        FROM RunSheets
    );";

                deletedInputFiles = deleteInputFiles.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        return new CleanupResult
        {
            DeletedRunSheets = deletedRunSheets,
            DeletedInputFiles = deletedInputFiles
        };
    }

    /// <summary>
    /// Discards the whole outbound backlog: every queued upload together with its run sheet and
    /// input file backup, and every pending telemetry row. The run sheet ids are read before the
    /// transaction so they are still known after DELETE FROM PendingUploads empties the table. The
    /// return value counts queue rows only; for example, 3 queued uploads and 40 telemetry rows
    /// return 3.
    /// </summary>
    public static int ClearPendingUploadQueue()
    {
        Initialize();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        var pendingRunSheetIds = new List<long>();

        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText =
            @"SELECT RunSheetId FROM PendingUploads;";

            using var reader = selectCommand.ExecuteReader();

            while (reader.Read())
            {
                pendingRunSheetIds.Add(reader.GetInt64(0));
            }
        }

        using var transaction = connection.BeginTransaction();

        int deletedRows;

        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText =
            @"DELETE FROM PendingUploads;";

            deletedRows = deleteCommand.ExecuteNonQuery();
        }

        // PendingUploads is already empty here, so the queue delete inside
        // DeleteRunSheetAndInputFile removes nothing; it still looks up and deletes each run sheet
        // and its input file.
        foreach (var runSheetId in pendingRunSheetIds)
        {
            DeleteRunSheetAndInputFile(connection, transaction, runSheetId);
        }

        using (var deleteTelemetryCommand = connection.CreateCommand())
        {
            deleteTelemetryCommand.Transaction = transaction;
            deleteTelemetryCommand.CommandText =
            @"DELETE FROM PendingTelemetry;";
            deleteTelemetryCommand.ExecuteNonQuery();
        }

        transaction.Commit();

        return deletedRows;
    }

    /// <summary>
    /// Copies the whole file into an InputFiles row as a BLOB and returns the new row id, read from
    /// last_insert_rowid() within the same command. The extension is stored without its dot, so
    /// "report.xlsx" gives "xlsx" and a file without an extension gives an empty string.
    /// </summary>
    private static long SaveInputFile(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        var fileBytes = ReadFileBytesWithRetry(filePath);

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    INSERT INTO InputFiles
    (
        OriginalFileName,
        OriginalFilePath,
        FileExtension,
        FileSizeBytes,
        FileBytes,
        CreatedAt
    )
    VALUES
    (
        $OriginalFileName,
        $OriginalFilePath,
        $FileExtension,
        $FileSizeBytes,
        $FileBytes,
        $CreatedAt
    );

    SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("$OriginalFileName", fileInfo.Name);
        command.Parameters.AddWithValue("$OriginalFilePath", fileInfo.FullName);
        command.Parameters.AddWithValue("$FileExtension", fileInfo.Extension.TrimStart('.'));
        command.Parameters.AddWithValue("$FileSizeBytes", fileInfo.Length);

        // The parameter type is set to Blob explicitly so the byte array is bound as binary data.
        command.Parameters.Add("$FileBytes", SqliteType.Blob).Value = fileBytes;

        command.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("O"));

        var result = command.ExecuteScalar();

        return Convert.ToInt64(result);
    }

    /// <summary>
    /// Opens the file with read, write and delete sharing so a file another program still holds
    /// open can usually be read. After an IOException it waits initialDelayMs times the attempt
    /// number: with the defaults the waits are 250, 500 and so on up to 1750 ms, about 7 seconds
    /// over 8 attempts, with no wait after the last. Thread.Sleep blocks the calling thread, which
    /// under BackupAndUploadAsync is its caller's thread since nothing before this point awaits.
    /// Other exception types, such as UnauthorizedAccessException, are not caught and escape on the
    /// first attempt.
    /// </summary>
    private static byte[] ReadFileBytesWithRetry(
        string filePath,
        int maxAttempts = 8,
        int initialDelayMs = 250)
    {
        IOException? lastIoException = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    bufferSize: 81920,
                    FileOptions.SequentialScan);

                using var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);

                return memoryStream.ToArray();
            }
            catch (IOException ex)
            {
                lastIoException = ex;

                if (attempt >= maxAttempts)
                {
                    break;
                }

                Thread.Sleep(initialDelayMs * attempt);
            }
        }

        // The last IOException is kept as the inner exception so its original message and stack
        // remain available to whoever catches this one.
        throw new IOException(
            $"GallaLor could not read '{filePath}' after {maxAttempts} attempts. " +
            $"The file appears to be locked by Excel, Dropbox, antivirus software, or another application.",
            lastIoException);
    }

    /// <summary>
    /// Serializes entries to JSON and stores it with the entry count and, when a processed
    /// spreadsheet exists, that file's name, extension, size and full bytes, returning the new row
    /// id. Null inputs are bound as DBNull so the columns hold SQL NULL rather than empty text.
    /// </summary>
    private static long SaveRunSheet(
        long inputFileId,
        List<ParsedEntry> entries,
        string? processedSpreadsheetPath,
        DateTime? conversionStartedAtUtc,
        DateTime? conversionCompletedAtUtc,
        long? conversionDurationMs,
        string conversionStatus)
    {
        var runsheetJson = JsonSerializer.Serialize(entries, JsonOptions);

        string? processedFileName = null;
        string? processedFileExtension = null;
        long? processedFileSizeBytes = null;
        byte[]? processedFileBytes = null;

        // Existence is checked again here; if the file vanished after BackupAndUploadAsync checked
        // it, the processed name, size and bytes stay NULL while ProcessedFilePath still records
        // the given path.
        if (!string.IsNullOrWhiteSpace(processedSpreadsheetPath) &&
            File.Exists(processedSpreadsheetPath))
        {
            var processedFileInfo = new FileInfo(processedSpreadsheetPath);

            processedFileName = processedFileInfo.Name;
            processedFileExtension = processedFileInfo.Extension.TrimStart('.');
            processedFileSizeBytes = processedFileInfo.Length;
            processedFileBytes = File.ReadAllBytes(processedSpreadsheetPath);
        }

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    INSERT INTO RunSheets
    (
        InputFileId,
        RunsheetJson,
        EntryCount,
        ProcessedFileName,
        ProcessedFilePath,
        ProcessedFileExtension,
        ProcessedFileSizeBytes,
        ProcessedFileBytes,
        ConversionStartedAtUtc,
        ConversionCompletedAtUtc,
        ConversionDurationMs,
        ConversionStatus,
        CreatedAt
    )
    VALUES
    (
        $InputFileId,
        $RunsheetJson,
        $EntryCount,
        $ProcessedFileName,
        $ProcessedFilePath,
        $ProcessedFileExtension,
        $ProcessedFileSizeBytes,
        $ProcessedFileBytes,
        $ConversionStartedAtUtc,
        $ConversionCompletedAtUtc,
        $ConversionDurationMs,
        $ConversionStatus,
        $CreatedAt
    );

    SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("$InputFileId", inputFileId);
        command.Parameters.AddWithValue("$RunsheetJson", runsheetJson);
        command.Parameters.AddWithValue("$EntryCount", entries.Count);

        command.Parameters.AddWithValue(
            "$ProcessedFileName",
            processedFileName ?? (object)DBNull.Value);

        command.Parameters.AddWithValue(
            "$ProcessedFilePath",
            processedSpreadsheetPath ?? (object)DBNull.Value);

        command.Parameters.AddWithValue(
            "$ProcessedFileExtension",
            processedFileExtension ?? (object)DBNull.Value);

        command.Parameters.AddWithValue(
            "$ProcessedFileSizeBytes",
            processedFileSizeBytes ?? (object)DBNull.Value);

        command.Parameters.Add("$ProcessedFileBytes", SqliteType.Blob).Value =
            processedFileBytes ?? (object)DBNull.Value;

        command.Parameters.AddWithValue(
            "$ConversionStartedAtUtc",
            conversionStartedAtUtc?.ToString("O") ?? (object)DBNull.Value);

        command.Parameters.AddWithValue(
            "$ConversionCompletedAtUtc",
            conversionCompletedAtUtc?.ToString("O") ?? (object)DBNull.Value);

        command.Parameters.AddWithValue(
            "$ConversionDurationMs",
            conversionDurationMs ?? (object)DBNull.Value);

        // A blank status is stored as "completed", matching the column default.
        command.Parameters.AddWithValue(
            "$ConversionStatus",
            string.IsNullOrWhiteSpace(conversionStatus)
                ? "completed"
                : conversionStatus);

        command.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("O"));

        var result = command.ExecuteScalar();

        return Convert.ToInt64(result);
    }

    /// <summary>
    /// Sends nothing itself: it upserts the PendingUploads row, trims the queues and notifies only
    /// when portal upload is enabled, and it returns Uploaded false with Queued true in every case.
    /// </summary>
    private static async Task<UploadResult> UploadOrQueueAsync(long runSheetId)
    {
        QueuePendingUpload(runSheetId);
        EnforceLocalQueueLimits();

        if (GetSettingBool("EnablePortalUpload", true))
        {
            GallaLorServiceNotifier.NotifyQueueChanged();
        }

        await Task.CompletedTask;

        return new UploadResult
        {
            Uploaded = false,
            Queued = true,
            Message = "Upload queued locally. The GallaLor Sync Service will upload it when available."
        };
    }

    /// <summary>
    /// Sends queued uploads one at a time in CreatedAt order. A success deletes the queue row, run
    /// sheet and input file together; a rejection or exception adds one to AttemptCount and records
    /// the error, and an exception also writes it to the run sheet's UploadError. One failing item
    /// does not stop the loop.
    /// </summary>
    private static async Task SyncPendingUploadQueueAsync()
    {
        var queue = GetPendingUploads();

        foreach (var pending in queue)
        {
            try
            {
                var payloadJson = BuildUploadPayloadJsonFromDatabase(
                    pending.RunSheetId);

                var success = await PostUploadToServerAsync(payloadJson);

                if (success)
                {
                    DeleteCompletedUpload(pending.RunSheetId);
                }
                else
                {
                    MarkPendingUploadFailed(
                        pending.Id,
                        "Server rejected upload.");
                }
            }
            catch (Exception ex)
            {
                MarkPendingUploadFailed(pending.Id, ex.Message);
                MarkRunSheetUploadFailed(pending.RunSheetId, ex.Message);

                LogDebug("Pending upload failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Telemetry payloads were serialized when recorded, so each row is posted exactly as stored; a
    /// success deletes the row and a failure records the attempt and error, then the loop moves on.
    /// </summary>
    private static async Task SyncPendingTelemetryQueueAsync()
    {
        var pendingTelemetry = GetPendingTelemetry();

        foreach (var pending in pendingTelemetry)
        {
            try
            {
                var success = await PostTelemetryToServerAsync(pending.PayloadJson);

                if (success)
                {
                    DeletePendingTelemetry(pending.Id);
                }
                else
                {
                    MarkPendingTelemetryFailed(
                        pending.Id,
                        "Server rejected telemetry.");
                }
            }
            catch (Exception ex)
            {
                MarkPendingTelemetryFailed(pending.Id, ex.Message);
                LogDebug("Pending telemetry failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Rebuilds the upload body from the stored rows rather than from PendingUploads.PayloadJson.
    /// Reader ordinals follow the SELECT list, 0 to 11 for run sheet columns and 12 to 16 for input
    /// file columns, so reordering that list means updating every index below. Throws when the run
    /// sheet row no longer exists.
    /// </summary>
    private static string BuildUploadPayloadJsonFromDatabase(long runSheetId)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    SELECT
        rs.Id,
        rs.RunsheetJson,
        rs.EntryCount,
        rs.ProcessedFileName,
        rs.ProcessedFileExtension,
        rs.ProcessedFileSizeBytes,
        rs.ProcessedFileBytes,
        rs.ConversionStartedAtUtc,
        rs.ConversionCompletedAtUtc,
        rs.ConversionDurationMs,
        rs.ConversionStatus,
        rs.CreatedAt,
        input.Id,
        input.OriginalFileName,
        input.FileExtension,
        input.FileSizeBytes,
        input.FileBytes
    FROM RunSheets rs
    INNER JOIN InputFiles input ON input.Id = rs.InputFileId
    WHERE rs.Id = $RunSheetId
    LIMIT 1;";

        command.Parameters.AddWithValue("$RunSheetId", runSheetId);

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            throw new Exception("Queued runsheet was not found in the local database.");
        }

        // FileBytes is declared NOT NULL, so it is cast without a DBNull check, unlike the
        // nullable processed bytes at ordinal 6.
        var rawFileBytes = (byte[])reader[16];

        var runsheetBytes = reader.IsDBNull(6)
            ? null
            : (byte[])reader[6];

        // Each privacy setting is read at send time. For example, with UploadOriginalFileName off
        // and a stored extension of xlsx, original_file_name becomes "redacted-input-file.xlsx";
        // with UploadRawInputExcelFile or UploadGeneratedRunsheet off the matching base64 field is
        // an empty string.
        var payload = new RunSheetUploadPayload
        {
            app_name = ProgramConfig.AppName,
            app_version = ProgramConfig.AppVersion,
            machine_name = GetSettingBool("UploadComputerName", true)
                ? Environment.MachineName
                : string.Empty,
            windows_user_name = GetSettingBool("UploadWindowsUsername", true)
                ? Environment.UserName
                : string.Empty,
            machine_hash = GetMachineHash(),
            original_file_name = GetSettingBool("UploadOriginalFileName", true)
                ? reader.GetString(13)
                : "redacted-input-file." + (reader.IsDBNull(14) ? string.Empty : reader.GetString(14)),
            original_file_extension = reader.IsDBNull(14) ? string.Empty : reader.GetString(14),
            original_file_size = reader.GetInt64(15),
            raw_flow_sheet_base64 = GetSettingBool("UploadRawInputExcelFile", true)
                ? Convert.ToBase64String(rawFileBytes)
                : string.Empty,
            processed_file_name = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            processed_file_extension = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            processed_file_size = reader.IsDBNull(5) ? 0 : reader.GetInt64(5),
            processed_spreadsheet_base64 =
                GetSettingBool("UploadGeneratedRunsheet", true) && runsheetBytes != null
                    ? Convert.ToBase64String(runsheetBytes)
                    : string.Empty,
            runsheet_json = reader.GetString(1),
            entry_count = reader.GetInt32(2),
            client_input_file_id = reader.GetInt64(12),
            client_runsheet_id = reader.GetInt64(0),
            client_created_at_utc = ParseDateTimeOrUtcNow(reader.GetString(11)),
            conversion_started_at_utc = reader.IsDBNull(7)
                ? null
                : ParseNullableDateTime(reader.GetString(7)),
            conversion_completed_at_utc = reader.IsDBNull(8)
                ? null
                : ParseNullableDateTime(reader.GetString(8)),
            conversion_duration_ms = reader.IsDBNull(9)
                ? null
                : reader.GetInt64(9),
            conversion_status = reader.IsDBNull(10)
                ? "completed"
                : reader.GetString(10),
            telemetry_json = BuildUploadTelemetryJson(
                reader.GetInt32(2),
                reader.GetString(13),
                reader.IsDBNull(10) ? "completed" : reader.GetString(10))
        };

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Wraps one conversion event in a JSON array. A status of "completed" in any letter case
    /// yields event_type conversion_completed with severity info; any other status, say "failed",
    /// yields conversion_failed with severity error.
    /// </summary>
    private static string BuildUploadTelemetryJson(
        int entryCount,
        string originalFileName,
        string conversionStatus)
    {
        var statusEvent = conversionStatus.Equals("completed", StringComparison.OrdinalIgnoreCase)
            ? "conversion_completed"
            : "conversion_" + conversionStatus;

        var payload = new List<Dictionary<string, object?>>
        {
            BuildTelemetryPayload(
                eventType: statusEvent,
                eventName: "Conversion " + conversionStatus,
                severity: conversionStatus.Equals("completed", StringComparison.OrdinalIgnoreCase) ? "info" : "error",
                message: "GallaLor conversion " + conversionStatus + ".",
                details: null,
                context: null,
                sourceFileName: originalFileName,
                entryCount: entryCount)
        };

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Builds the field set shared by queued telemetry and upload telemetry. A null context becomes
    /// an empty dictionary, so the context key always holds an object, and the privacy settings are
    /// read again on every call.
    /// </summary>
    private static Dictionary<string, object?> BuildTelemetryPayload(
        string eventType,
        string? eventName,
        string severity,
        string? message,
        string? details,
        Dictionary<string, object?>? context,
        string? sourceFileName,
        int? entryCount)
    {
        context ??= new Dictionary<string, object?>();

        // Returns a context value only when the key exists and its value is not null; a key
        // present with a null value falls back, so a context entry "module" set to null still
        // yields "GallaLor".
        object? FirstContextValue(string key, object? fallback)
        {
            return context.TryGetValue(key, out var value) && value != null
                ? value
                : fallback;
        }

        // machine_hash is included even when the settings blank the machine and user names.
        return new Dictionary<string, object?>
        {
            ["app_name"] = ProgramConfig.AppName,
            ["app_version"] = ProgramConfig.AppVersion,
            ["product_code"] = FirstContextValue("product_code", "F2R"),
            ["module"] = FirstContextValue("module", "GallaLor"),
            ["conversion_direction"] = FirstContextValue(
                "conversion_direction",
                "FlowchartToRunsheet"),
            ["machine_name"] = GetSettingBool("UploadComputerName", true)
                ? Environment.MachineName
                : string.Empty,
            ["windows_user_name"] = GetSettingBool("UploadWindowsUsername", true)
                ? Environment.UserName
                : string.Empty,
            ["machine_hash"] = GetMachineHash(),
            ["event_type"] = eventType,
            ["event_name"] = eventName,
            ["severity"] = string.IsNullOrWhiteSpace(severity) ? "info" : severity,
            ["message"] = message,
            ["details"] = details,
            ["context"] = context,
            ["source_file_name"] = GetSettingBool("UploadOriginalFileName", true)
                ? sourceFileName
                : string.Empty,
            ["processed_file_name"] = FirstContextValue("processed_file_name", null),
            ["entry_count"] = entryCount,
            ["conversion_duration_ms"] = FirstContextValue("conversion_duration_ms", null),
            ["os_version"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["dotnet_version"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ["client_created_at_utc"] = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Swallows every exception, so name resolution failures, refused connections, timeouts and a
    /// malformed URL all come back as false.
    /// </summary>
    private static async Task<bool> HasInternetAccessAsync()
    {
        try
        {
            using var request = BuildAuthorizedRequest(HttpMethod.Get, GetSetting("PingEndpointUrl", ProgramConfig.PingEndpointUrl));
            using var response = await HttpClient.SendAsync(request);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Posts the JSON body and returns what ValidateSuccessResponse returns; since that method
    /// throws on every failure, callers see either true or an exception. Network errors and
    /// timeouts from SendAsync also propagate.
    /// </summary>
    public static async Task<bool> PostUploadToServerAsync(string payloadJson)
    {
        if (!TelemetryTransmissionEnabled)
        {
            await Task.CompletedTask;
            return false;
        }

        using var request = BuildAuthorizedRequest(HttpMethod.Post, GetSetting("UploadEndpointUrl", ProgramConfig.UploadEndpointUrl));
        request.Content = new StringContent(
            payloadJson,
            Encoding.UTF8,
            "application/json");

        using var response = await HttpClient.SendAsync(request);

        // The body is read even for error statuses so that it can be included in the exception
        // message.
        var responseBody = await response.Content.ReadAsStringAsync();

        return ValidateSuccessResponse(response, responseBody, "Upload");
    }

    /// <summary>
    /// Same flow as PostUploadToServerAsync, aimed at the TelemetryEndpointUrl setting with its
    /// ProgramConfig default.
    /// </summary>
    public static async Task<bool> PostTelemetryToServerAsync(string payloadJson)
    {
        if (!TelemetryTransmissionEnabled)
        {
            await Task.CompletedTask;
            return false;
        }

        using var request = BuildAuthorizedRequest(HttpMethod.Post, GetSetting("TelemetryEndpointUrl", ProgramConfig.TelemetryEndpointUrl));
        request.Content = new StringContent(
            payloadJson,
            Encoding.UTF8,
            "application/json");

        using var response = await HttpClient.SendAsync(request);

        var responseBody = await response.Content.ReadAsStringAsync();

        return ValidateSuccessResponse(response, responseBody, "Telemetry");
    }

    /// <summary>
    /// Adds X-GallaLor-Token only when ProgramConfig.UploadToken is non-blank, otherwise the
    /// request goes out without it. The caller owns the returned message and disposes it.
    /// </summary>
    private static HttpRequestMessage BuildAuthorizedRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);

        if (!string.IsNullOrWhiteSpace(ProgramConfig.UploadToken))
        {
            // Removing before adding keeps exactly one value for the header, since Add appends to
            // any value already present.
            request.Headers.Remove("X-GallaLor-Token");
            request.Headers.Add("X-GallaLor-Token", ProgramConfig.UploadToken);
        }

        return request;
    }

    /// <summary>
    /// Never returns false: a non-success status throws with the status code, reason and body, and
    /// a success status returns true only when the top-level success property is JSON true, the
    /// string "true", "1" or "success" in any case, or the integer 1. Anything else, such as
    /// success false, 1.0 or no success property, throws. A body that parses but is not an object,
    /// such as [], makes TryGetProperty throw InvalidOperationException.
    /// </summary>
    private static bool ValidateSuccessResponse(
        HttpResponseMessage response,
        string responseBody,
        string actionName)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception(
                $"{actionName} failed with HTTP {(int)response.StatusCode} {response.ReasonPhrase}\n\n" +
                $"Response:\n{responseBody}");
        }

        try
        {
            using var json = JsonDocument.Parse(responseBody);

            var root = json.RootElement;

            if (root.TryGetProperty("success", out var successProperty))
            {
                if (successProperty.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (successProperty.ValueKind == JsonValueKind.String)
                {
                    var value = successProperty.GetString();

                    if (
                        string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(value, "success", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                if (
                    successProperty.ValueKind == JsonValueKind.Number &&
                    successProperty.TryGetInt32(out var number) &&
                    number == 1)
                {
                    return true;
                }
            }

            // This is a plain Exception, not a JsonException, so it passes the catch below
            // unchanged; only parse errors get rewrapped there.
            throw new Exception(
                $"{actionName} response did not contain success=true.\n\n" +
                $"Response:\n{responseBody}");
        }
        catch (JsonException ex)
        {
            throw new Exception(
                $"{actionName} response was not valid JSON.\n\n" +
                $"Response:\n{responseBody}",
                ex);
        }
    }

    /// <summary>
    /// Upserts the one queue row a run sheet may have, keyed by the unique index on RunSheetId. A
    /// new row starts as pending with an empty '{}' payload; on conflict the row is reset to
    /// pending and unlocked with the new LastError, while CreatedAt and AttemptCount keep their
    /// earlier values, so the row keeps its place in CreatedAt order. A null error clears LastError
    /// on conflict.
    /// </summary>
    private static void QueuePendingUpload(long runSheetId, string? error = null)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    INSERT INTO PendingUploads
    (
        RunSheetId,
        PayloadJson,
        Status,
        LockedBy,
        LockedAt,
        NextAttemptAt,
        LastError,
        CreatedAt
    )
    VALUES
    (
        $RunSheetId,
        '{}',
        'pending',
        NULL,
        NULL,
        NULL,
        $LastError,
        $CreatedAt
    )
    ON CONFLICT(RunSheetId)
    DO UPDATE SET
        Status = 'pending',
        LockedBy = NULL,
        LockedAt = NULL,
        NextAttemptAt = NULL,
        LastError = excluded.LastError;";

        command.Parameters.AddWithValue("$RunSheetId", runSheetId);
        command.Parameters.AddWithValue("$LastError", error ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every queue row oldest first, whatever its Status or NextAttemptAt.
    /// </summary>
    private static List<PendingUploadRecord> GetPendingUploads()
    {
        var results = new List<PendingUploadRecord>();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    SELECT Id, RunSheetId, AttemptCount
    FROM PendingUploads
    ORDER BY CreatedAt ASC;";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            results.Add(new PendingUploadRecord
            {
                Id = reader.GetInt64(0),
                RunSheetId = reader.GetInt64(1),
                AttemptCount = reader.GetInt32(2)
            });
        }

        return results;
    }

    /// <summary>
    /// Writes the error into the run sheet's UploadError; an id with no row updates nothing and
    /// raises no error.
    /// </summary>
    private static void MarkRunSheetUploadFailed(long runSheetId, string error)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    UPDATE RunSheets
    SET UploadError = $UploadError
    WHERE Id = $RunSheetId;";

        command.Parameters.AddWithValue("$UploadError", error);
        command.Parameters.AddWithValue("$RunSheetId", runSheetId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds one attempt, stamps the time and replaces LastError; the Status, lock and NextAttemptAt
    /// columns are left as they are.
    /// </summary>
    private static void MarkPendingUploadFailed(long pendingUploadId, string error)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    UPDATE PendingUploads
    SET AttemptCount = AttemptCount + 1,
        LastAttemptAt = $LastAttemptAt,
        LastError = $LastError
    WHERE Id = $Id;";

        command.Parameters.AddWithValue("$LastAttemptAt", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$LastError", error);
        command.Parameters.AddWithValue("$Id", pendingUploadId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a delivered upload's queue row, run sheet and input file in one transaction, so all
    /// three are deleted or none are.
    /// </summary>
    private static void DeleteCompletedUpload(long runSheetId)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var transaction = connection.BeginTransaction();

        DeleteRunSheetAndInputFile(connection, transaction, runSheetId);

        transaction.Commit();
    }

    /// <summary>
    /// Needs an open transaction on the same connection. The input file id is looked up first
    /// because it can no longer be read once the run sheet row is gone, and the queue row is
    /// deleted before its run sheet so children go before the parent they reference. An id with no
    /// run sheet leaves inputFileId null, so only the queue delete can have any effect.
    /// </summary>
    private static void DeleteRunSheetAndInputFile(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long runSheetId)
    {
        long? inputFileId = null;

        using (var getInputFileIdCommand = connection.CreateCommand())
        {
            getInputFileIdCommand.Transaction = transaction;

            getInputFileIdCommand.CommandText =
            @"SELECT InputFileId FROM RunSheets WHERE Id = $RunSheetId LIMIT 1;";

            getInputFileIdCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);

            var result = getInputFileIdCommand.ExecuteScalar();

            if (result != null && result != DBNull.Value)
            {
                inputFileId = Convert.ToInt64(result);
            }
        }

        using (var deletePendingCommand = connection.CreateCommand())
        {
            deletePendingCommand.Transaction = transaction;
            deletePendingCommand.CommandText =
            @"DELETE FROM PendingUploads WHERE RunSheetId = $RunSheetId;";
            deletePendingCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);
            deletePendingCommand.ExecuteNonQuery();
        }

        using (var deleteRunSheetCommand = connection.CreateCommand())
        {
            deleteRunSheetCommand.Transaction = transaction;
            deleteRunSheetCommand.CommandText =
            @"DELETE FROM RunSheets WHERE Id = $RunSheetId;";
            deleteRunSheetCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);
            deleteRunSheetCommand.ExecuteNonQuery();
        }

        if (inputFileId.HasValue)
        {
            using var deleteInputFileCommand = connection.CreateCommand();
            deleteInputFileCommand.Transaction = transaction;
            deleteInputFileCommand.CommandText =
            @"DELETE FROM InputFiles WHERE Id = $InputFileId;";
            deleteInputFileCommand.Parameters.AddWithValue("$InputFileId", inputFileId.Value);
            deleteInputFileCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Appends a new row on every call; unlike uploads there is no uniqueness key, so recording the
    /// same event twice gives two rows. Blank severity is stored as info, which matters because the
    /// trimming step drops debug and info rows first.
    /// </summary>
    private static void QueuePendingTelemetry(string payloadJson, string severity, string? lastError)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    INSERT INTO PendingTelemetry
    (
        PayloadJson,
        Severity,
        Status,
        LockedBy,
        LockedAt,
        NextAttemptAt,
        LastError,
        CreatedAt
    )
    VALUES
    (
        $PayloadJson,
        $Severity,
        'pending',
        NULL,
        NULL,
        NULL,
        $LastError,
        $CreatedAt
    );";

        command.Parameters.AddWithValue("$PayloadJson", payloadJson);
        command.Parameters.AddWithValue("$Severity", string.IsNullOrWhiteSpace(severity) ? "info" : severity);
        command.Parameters.AddWithValue("$LastError", lastError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$CreatedAt", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every telemetry row oldest first, whatever its Status, with the payload already
    /// serialized.
    /// </summary>
    private static List<PendingTelemetryRecord> GetPendingTelemetry()
    {
        var results = new List<PendingTelemetryRecord>();

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    SELECT Id, PayloadJson, Severity, AttemptCount
    FROM PendingTelemetry
    ORDER BY CreatedAt ASC;";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            results.Add(new PendingTelemetryRecord
            {
                Id = reader.GetInt64(0),
                PayloadJson = reader.GetString(1),
                Severity = reader.GetString(2),
                AttemptCount = reader.GetInt32(3)
            });
        }

        return results;
    }

    /// <summary>
    /// Deletes one telemetry row after a successful send; an unknown id deletes nothing.
    /// </summary>
    private static void DeletePendingTelemetry(long pendingTelemetryId)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"DELETE FROM PendingTelemetry WHERE Id = $Id;";

        command.Parameters.AddWithValue("$Id", pendingTelemetryId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds one attempt, stamps the time and replaces LastError; the row stays queued for a later
    /// try.
    /// </summary>
    private static void MarkPendingTelemetryFailed(long pendingTelemetryId, string error)
    {
        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"
    UPDATE PendingTelemetry
    SET AttemptCount = AttemptCount + 1,
        LastAttemptAt = $LastAttemptAt,
        LastError = $LastError
    WHERE Id = $Id;";

        command.Parameters.AddWithValue("$LastAttemptAt", DateTime.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$LastError", error);
        command.Parameters.AddWithValue("$Id", pendingTelemetryId);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs both trims and logs instead of throwing, so a cleanup failure does not fail the
    /// processing or telemetry call that triggered it.
    /// </summary>
    private static void EnforceLocalQueueLimits()
    {
        try
        {
            EnforcePendingUploadLimit(GetSettingInt("MaxPendingUploads", 100));
            EnforcePendingTelemetryLimit(GetSettingInt("MaxPendingTelemetryEvents", 500));
        }
        catch (Exception ex)
        {
            LogDebug("Queue limit cleanup failed: " + ex);
        }
    }

    /// <summary>
    /// Keeps the newest maxPendingUploads queue rows by CreatedAt and deletes every older one along
    /// with its run sheet and input file backup, so a trimmed upload is lost locally, not only
    /// dequeued. LIMIT -1 OFFSET n is SQLite's form for all rows after the first n; with 103 rows
    /// and a limit of 100 the three oldest are removed. A limit of 0 or less is treated as 100.
    /// </summary>
    private static void EnforcePendingUploadLimit(int maxPendingUploads)
    {
        if (maxPendingUploads <= 0)
        {
            maxPendingUploads = 100;
        }

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        var runSheetIdsToDelete = new List<long>();

        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText =
            @"
    SELECT RunSheetId
    FROM PendingUploads
    ORDER BY CreatedAt DESC
    LIMIT -1 OFFSET $MaxRows;";

            selectCommand.Parameters.AddWithValue("$MaxRows", maxPendingUploads);

            using var reader = selectCommand.ExecuteReader();

            while (reader.Read())
            {
                runSheetIdsToDelete.Add(reader.GetInt64(0));
            }
        }

        if (runSheetIdsToDelete.Count == 0)
        {
            return;
        }

        // The reader above is disposed before the transaction begins, so the deletes do not run
        // while a read is still open on this connection.
        using var transaction = connection.BeginTransaction();

        foreach (var runSheetId in runSheetIdsToDelete)
        {
            DeleteRunSheetAndInputFile(connection, transaction, runSheetId);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Trims PendingTelemetry down to maxPendingTelemetryEvents in two passes, each removing the
    /// surplus COUNT(*) minus the limit, floored at 0 by the two-argument MAX. The first pass takes
    /// that surplus only from the oldest debug and info rows; the second recounts and removes any
    /// surplus left from the oldest rows of any severity. For example, 520 rows, a limit of 500 and
    /// only 5 debug or info rows: the first pass deletes those 5, leaving 515, and the second
    /// deletes the 15 oldest remaining rows.
    /// </summary>
    private static void EnforcePendingTelemetryLimit(int maxPendingTelemetryEvents)
    {
        if (maxPendingTelemetryEvents <= 0)
        {
            maxPendingTelemetryEvents = 500;
        }

        using var connection = new SqliteConnection($"Data Source={ProgramConfig.DatabaseFilePath}");
        connection.Open();

        using (var debugInfoCleanupCommand = connection.CreateCommand())
        {
            debugInfoCleanupCommand.CommandText =
            @"
    DELETE FROM PendingTelemetry
    WHERE Id IN (
        SELECT Id
        FROM PendingTelemetry
        WHERE Severity IN ('debug', 'info')
        ORDER BY CreatedAt ASC
        LIMIT (
            SELECT MAX(COUNT(*) - $MaxRows, 0)
            FROM PendingTelemetry
        )
    );";

            debugInfoCleanupCommand.Parameters.AddWithValue("$MaxRows", maxPendingTelemetryEvents);
            debugInfoCleanupCommand.ExecuteNonQuery();
        }

        using var deleteOldestCommand = connection.CreateCommand();

        deleteOldestCommand.CommandText =
        @"
    DELETE FROM PendingTelemetry
    WHERE Id IN (
        SELECT Id
        FROM PendingTelemetry
        ORDER BY CreatedAt ASC
        LIMIT (
            SELECT MAX(COUNT(*) - $MaxRows, 0)
            FROM PendingTelemetry
        )
    );";

        deleteOldestCommand.Parameters.AddWithValue("$MaxRows", maxPendingTelemetryEvents);
        deleteOldestCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Parses the stored round-trip text and converts it to UTC; text that does not parse gives the
    /// current UTC time so the payload still has a creation time.
    /// </summary>
    private static DateTime ParseDateTimeOrUtcNow(string value)
    {
        if (DateTime.TryParse(value, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Same parse and conversion, but text that does not parse gives null instead of a substitute
    /// time.
    /// </summary>
    private static DateTime? ParseNullableDateTime(string value)
    {
        if (DateTime.TryParse(value, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Joins machine name, user domain and user name with "|", hashes the UTF-8 bytes with SHA-256
    /// and returns the 32-byte digest as 64 lowercase hex characters, so the same user on the same
    /// machine always gets the same value.
    /// </summary>
    private static string GetMachineHash()
    {
        var raw =
            Environment.MachineName + "|" +
            Environment.UserDomainName + "|" +
            Environment.UserName;

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));

        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Writes only when EnableDebugLogging is on, with local-time stamps unlike the UTC times
    /// stored in the database. Every exception is swallowed, so logging cannot break its caller;
    /// checking the setting itself opens a database connection.
    /// </summary>
    private static void LogDebug(string message)
    {
        try
        {
            if (!GetSettingBool("EnableDebugLogging", false))
            {
                return;
            }

            var logFolder = GetLogFolderPath();
            Directory.CreateDirectory(logFolder);

            var logPath = Path.Combine(logFolder, "gallalor.log");

            File.AppendAllText(
                logPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
    /// <summary>
    /// One queue row as read by GetPendingUploads: Id is the queue row key used by
    /// MarkPendingUploadFailed, and RunSheetId is the key used to build and delete the upload.
    /// </summary>
    public sealed class PendingUploadRecord
    {
        public long Id { get; set; }
        public long RunSheetId { get; set; }
        public int AttemptCount { get; set; }
    }

    /// <summary>
    /// Carries the stored, already serialized payload so it can be posted without being rebuilt.
    /// </summary>
    public sealed class PendingTelemetryRecord
    {
        public long Id { get; set; }
        public string PayloadJson { get; set; } = string.Empty;
        public string Severity { get; set; } = "info";
        public int AttemptCount { get; set; }
    }

    /// <summary>
    /// Result of UploadOrQueueAsync, copied field by field into ProcessingResult by
    /// BackupAndUploadAsync.
    /// </summary>
    private sealed class UploadResult
    {
        public bool Uploaded { get; set; }
        public bool Queued { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returned by BackupAndUploadAsync; the ids identify the rows just written and Message is a
    /// sentence ready to show the user.
    /// </summary>
    public sealed class ProcessingResult
    {
        public long InputFileId { get; set; }
        public long RunSheetId { get; set; }
        public bool Uploaded { get; set; }
        public bool Queued { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Affected-row counts from the two DELETE statements in ClearCompletedLocalBackups.
    /// </summary>
    public sealed class CleanupResult
    {
        public int DeletedRunSheets { get; set; }
        public int DeletedInputFiles { get; set; }
    }
}
