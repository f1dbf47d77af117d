using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PendingTelemetryJob = GallaLor.GallaLorStorage.PendingTelemetryRecord;
using PendingUploadJob = GallaLor.GallaLorStorage.PendingUploadRecord;

namespace GallaLor.SyncService;

public sealed class GallaLorQueueDatabase
{
    /// <summary>
    /// A null naming policy keeps each property name exactly as declared, so the snake_case names
    /// of the payload class reach the JSON unchanged. Output stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    private readonly ILogger<GallaLorQueueDatabase> _logger;

    public GallaLorQueueDatabase(ILogger<GallaLorQueueDatabase> logger)
    {
        _logger = logger;
    }

    public void InitializeDatabase(string dbPath)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);
        EnsureServiceColumns(connection);
    }

    /// <summary>
    /// Claims up to batchSize due rows for workerId and returns the claimed jobs. The select
    /// returns every row still 'processing' under this worker id, so rows left from an earlier
    /// claim by the same id that were never resolved come back as well.
    /// </summary>
    public List<PendingUploadJob> ClaimPendingUploads(string dbPath, string workerId, int batchSize)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);
        EnsureServiceColumns(connection);
        // Runs before the transaction opens, so rows locked more than 15 minutes ago are pending
        // again and can be picked up by this same claim.
        RecoverStaleProcessingRows(connection, "PendingUploads");

        // Round-trip ("O") text is fixed-width ISO 8601. The SQL compares these timestamps as
        // strings, which orders them by time only against values written in the same format.
        var now = DateTime.UtcNow.ToString("O");

        // The claim and the read-back share one transaction, so the list is read from the state
        // the update just committed together with it.
        using var transaction = connection.BeginTransaction();

        using (var claimCommand = connection.CreateCommand())
        {
            claimCommand.Transaction = transaction;

            // A NULL Status counts as pending, and a NULL or empty NextAttemptAt means the row is
            // due at once. AttemptCount goes up at claim time, so a row never tried before (NULL)
            // returns with AttemptCount 1.
            claimCommand.CommandText =
                """
                UPDATE PendingUploads
                SET
                    Status = 'processing',
                    LockedBy = $WorkerId,
                    LockedAt = $Now,
                    LastAttemptAt = $Now,
                    AttemptCount = COALESCE(AttemptCount, 0) + 1
                WHERE Id IN (
                    SELECT Id
                    FROM PendingUploads
                    WHERE COALESCE(Status, 'pending') = 'pending'
                      AND (NextAttemptAt IS NULL OR NextAttemptAt = '' OR NextAttemptAt <= $Now)
                    ORDER BY CreatedAt ASC
                    LIMIT $BatchSize
                );
                """;

            claimCommand.Parameters.AddWithValue("$WorkerId", workerId);
            claimCommand.Parameters.AddWithValue("$Now", now);
            // The value is bound as the LIMIT: 0 claims nothing, and in SQLite a negative LIMIT
            // means no limit.
            claimCommand.Parameters.AddWithValue("$BatchSize", batchSize);

            claimCommand.ExecuteNonQuery();
        }

        var jobs = new List<PendingUploadJob>();

        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;

            selectCommand.CommandText =
                """
                SELECT Id, RunSheetId, COALESCE(AttemptCount, 0)
                FROM PendingUploads
                WHERE Status = 'processing'
                  AND LockedBy = $WorkerId
                ORDER BY CreatedAt ASC;
                """;

            selectCommand.Parameters.AddWithValue("$WorkerId", workerId);

            using var reader = selectCommand.ExecuteReader();

            while (reader.Read())
            {
                // This AttemptCount already includes the current attempt. It is the value that
                // MarkPendingUploadFailed expects for its backoff and its failure cutoff.
                jobs.Add(new PendingUploadJob
                {
                    Id = reader.GetInt64(0),
                    RunSheetId = reader.GetInt64(1),
                    AttemptCount = reader.GetInt32(2)
                });
            }
        }

        transaction.Commit();
        return jobs;
    }

    /// <summary>
    /// Follows the same claim, read-back and stale-recovery flow as ClaimPendingUploads, but on the
    /// telemetry table.
    /// </summary>
    public List<PendingTelemetryJob> ClaimPendingTelemetry(string dbPath, string workerId, int batchSize)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);
        EnsureServiceColumns(connection);
        RecoverStaleProcessingRows(connection, "PendingTelemetry");

        var now = DateTime.UtcNow.ToString("O");

        using var transaction = connection.BeginTransaction();

        using (var claimCommand = connection.CreateCommand())
        {
            claimCommand.Transaction = transaction;

            claimCommand.CommandText =
                """
                UPDATE PendingTelemetry
                SET
                    Status = 'processing',
                    LockedBy = $WorkerId,
                    LockedAt = $Now,
                    LastAttemptAt = $Now,
                    AttemptCount = COALESCE(AttemptCount, 0) + 1
                WHERE Id IN (
                    SELECT Id
                    FROM PendingTelemetry
                    WHERE COALESCE(Status, 'pending') = 'pending'
                      AND (NextAttemptAt IS NULL OR NextAttemptAt = '' OR NextAttemptAt <= $Now)
                    ORDER BY CreatedAt ASC
                    LIMIT $BatchSize
                );
                """;

            claimCommand.Parameters.AddWithValue("$WorkerId", workerId);
            claimCommand.Parameters.AddWithValue("$Now", now);
            claimCommand.Parameters.AddWithValue("$BatchSize", batchSize);

            claimCommand.ExecuteNonQuery();
        }

        var jobs = new List<PendingTelemetryJob>();

        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;

            selectCommand.CommandText =
                """
                SELECT Id, PayloadJson, COALESCE(AttemptCount, 0)
                FROM PendingTelemetry
                WHERE Status = 'processing'
                  AND LockedBy = $WorkerId
                ORDER BY CreatedAt ASC;
                """;

            selectCommand.Parameters.AddWithValue("$WorkerId", workerId);

            using var reader = selectCommand.ExecuteReader();

            while (reader.Read())
            {
                // A NULL PayloadJson is returned as an empty string, not as null.
                jobs.Add(new PendingTelemetryJob
                {
                    Id = reader.GetInt64(0),
                    PayloadJson = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    AttemptCount = reader.GetInt32(2)
                });
            }
        }

        transaction.Commit();
        return jobs;
    }

    /// <summary>
    /// Builds the JSON body for one runsheet. It joins the runsheet to its input file,
    /// base64-encodes both stored files and blanks out fields according to the AppSettings flags.
    /// </summary>
    public string BuildUploadPayloadJson(string dbPath, long runSheetId)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);

        // Each flag is true when the AppSettings table, the key or a parseable value is missing,
        // so everything is uploaded unless a setting turns it off.
        var uploadRawInputExcelFile = GetAppSettingBool(connection, "UploadRawInputExcelFile", true);
        var uploadGeneratedRunsheet = GetAppSettingBool(connection, "UploadGeneratedRunsheet", true);
        var uploadOriginalFileName = GetAppSettingBool(connection, "UploadOriginalFileName", true);
        var uploadComputerName = GetAppSettingBool(connection, "UploadComputerName", true);
        var uploadWindowsUsername = GetAppSettingBool(connection, "UploadWindowsUsername", true);

        using var command = connection.CreateCommand();

        command.CommandText =
            """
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
            LIMIT 1;
            """;

        command.Parameters.AddWithValue("$RunSheetId", runSheetId);

        using var reader = command.ExecuteReader();

        // The INNER JOIN means this error is also thrown when the runsheet exists but its input
        // file row does not.
        if (!reader.Read())
        {
            throw new InvalidOperationException("Queued runsheet was not found in the local database.");
        }

        // Ordinals 6 and 16 are the two BLOB columns. A NULL or non-byte value becomes an empty
        // array, and the base64 of an empty array is an empty string.
        var processedBytes = ReadBytes(reader, 6);
        var rawInputBytes = ReadBytes(reader, 16);

        // When a flag is off, its fields are sent as empty strings or 0 rather than left out. A
        // hidden original name becomes "redacted-input-file." followed by the stored extension
        // text, so the extension "xlsx" gives "redacted-input-file.xlsx". A blank ConversionStatus
        // is sent as "completed", and a NULL or unparseable CreatedAt becomes the current UTC
        // time.
        var payload = new RunSheetUploadPayload
        {
            app_name = "GallaLor",
            app_version = "1.2.7",
            machine_name = uploadComputerName ? Environment.MachineName : string.Empty,
            windows_user_name = uploadWindowsUsername ? Environment.UserName : string.Empty,
            client_runsheet_id = reader.GetInt64(0),
            runsheet_json = GetString(reader, 1),
            entry_count = GetInt32(reader, 2),
            processed_file_name = uploadGeneratedRunsheet ? GetString(reader, 3) : string.Empty,
            processed_file_extension = uploadGeneratedRunsheet ? GetString(reader, 4) : string.Empty,
            processed_file_size = uploadGeneratedRunsheet ? GetInt64(reader, 5) : 0,
            processed_spreadsheet_base64 = uploadGeneratedRunsheet ? Convert.ToBase64String(processedBytes) : string.Empty,
            conversion_started_at_utc = GetNullableDateTime(reader, 7),
            conversion_completed_at_utc = GetNullableDateTime(reader, 8),
            conversion_duration_ms = GetNullableInt64(reader, 9),
            conversion_status = string.IsNullOrWhiteSpace(GetString(reader, 10)) ? "completed" : GetString(reader, 10),
            client_created_at_utc = GetDateTime(reader, 11, DateTime.UtcNow),

            client_input_file_id = reader.GetInt64(12),
            original_file_name = uploadOriginalFileName ? GetString(reader, 13) : "redacted-input-file." + GetString(reader, 14),
            original_file_extension = GetString(reader, 14),
            original_file_size = GetInt64(reader, 15),
            raw_flow_sheet_base64 = uploadRawInputExcelFile ? Convert.ToBase64String(rawInputBytes) : string.Empty,
            telemetry_json = "[]"
        };

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Removes every queue row for the runsheet, then the runsheet itself and possibly its input
    /// file. All of this happens in one transaction: if any step throws, the transaction is
    /// disposed without a commit and nothing is deleted.
    /// </summary>
    public void DeleteCompletedUpload(string dbPath, long runSheetId)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);

        using var transaction = connection.BeginTransaction();

        using (var deleteQueue = connection.CreateCommand())
        {
            deleteQueue.Transaction = transaction;

            deleteQueue.CommandText =
                """
                DELETE FROM PendingUploads
                WHERE RunSheetId = $RunSheetId;
                """;

            deleteQueue.Parameters.AddWithValue("$RunSheetId", runSheetId);
            deleteQueue.ExecuteNonQuery();
        }

        DeleteRunSheetAndInputFile(connection, transaction, runSheetId);

        transaction.Commit();
    }

    /// <summary>
    /// A single DELETE by primary key, so no explicit transaction is used.
    /// </summary>
    public void DeletePendingTelemetry(string dbPath, long id)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            DELETE FROM PendingTelemetry
            WHERE Id = $Id;
            """;

        command.Parameters.AddWithValue("$Id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// attemptCount should be the count returned by the claim. From 10 upward the row becomes
    /// 'failed', which the claim query never selects again. Below 10 it returns to pending with a
    /// NextAttemptAt, for example 5 minutes ahead when attemptCount is 2. The trimmed error is also
    /// copied onto the runsheet.
    /// </summary>
    public void MarkPendingUploadFailed(string dbPath, long pendingUploadId, long runSheetId, string error, int attemptCount)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);
        EnsureServiceColumns(connection);

        var now = DateTime.UtcNow.ToString("O");
        var nextAttemptAt = CalculateNextAttemptUtc(attemptCount).ToString("O");
        // NextAttemptAt is still written when the row is parked as 'failed'. It has no effect
        // then, because claims only pick up pending rows.
        var newStatus = attemptCount >= 10 ? "failed" : "pending";

        using var transaction = connection.BeginTransaction();

        using (var queueCommand = connection.CreateCommand())
        {
            queueCommand.Transaction = transaction;

            queueCommand.CommandText =
                """
                UPDATE PendingUploads
                SET
                    Status = $Status,
                    LockedBy = NULL,
                    LockedAt = NULL,
                    LastAttemptAt = $Now,
                    LastError = $LastError,
                    NextAttemptAt = $NextAttemptAt
                WHERE Id = $Id;
                """;

            queueCommand.Parameters.AddWithValue("$Status", newStatus);
            queueCommand.Parameters.AddWithValue("$Now", now);
            queueCommand.Parameters.AddWithValue("$LastError", TrimError(error));
            queueCommand.Parameters.AddWithValue("$NextAttemptAt", nextAttemptAt);
            queueCommand.Parameters.AddWithValue("$Id", pendingUploadId);

            queueCommand.ExecuteNonQuery();
        }

        // This update is keyed by runSheetId, not by the queue row id, so the caller must pass
        // both ids for the same job.
        using (var runSheetCommand = connection.CreateCommand())
        {
            runSheetCommand.Transaction = transaction;

            runSheetCommand.CommandText =
                """
                UPDATE RunSheets
                SET
                    UploadError = $UploadError
                WHERE Id = $RunSheetId;
                """;

            runSheetCommand.Parameters.AddWithValue("$UploadError", TrimError(error));
            runSheetCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);

            runSheetCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Telemetry counterpart of MarkPendingUploadFailed, with the same backoff and cutoff of 10.
    /// There is no related row to update, so a single statement does the work without a
    /// transaction.
    /// </summary>
    public void MarkPendingTelemetryFailed(string dbPath, long id, string error, int attemptCount)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);
        EnsureServiceColumns(connection);

        var now = DateTime.UtcNow.ToString("O");
        var nextAttemptAt = CalculateNextAttemptUtc(attemptCount).ToString("O");
        var newStatus = attemptCount >= 10 ? "failed" : "pending";

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            UPDATE PendingTelemetry
            SET
                Status = $Status,
                LockedBy = NULL,
                LockedAt = NULL,
                LastAttemptAt = $Now,
                LastError = $LastError,
                NextAttemptAt = $NextAttemptAt
            WHERE Id = $Id;
            """;

        command.Parameters.AddWithValue("$Status", newStatus);
        command.Parameters.AddWithValue("$Now", now);
        command.Parameters.AddWithValue("$LastError", TrimError(error));
        command.Parameters.AddWithValue("$NextAttemptAt", nextAttemptAt);
        command.Parameters.AddWithValue("$Id", id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps only the 500 newest telemetry rows and the 100 newest upload rows by CreatedAt,
    /// whatever their Status, so rows being processed or parked as failed can also be removed. In
    /// SQLite, NULLs sort last under DESC, so rows with a NULL CreatedAt are dropped first. Only
    /// queue rows are deleted; RunSheets and InputFiles are not touched.
    /// </summary>
    public void EnforceLocalQueueLimits(string dbPath)
    {
        using var connection = OpenConnection(dbPath);
        EnablePragmas(connection);

        using var transaction = connection.BeginTransaction();

        using (var telemetryCommand = connection.CreateCommand())
        {
            telemetryCommand.Transaction = transaction;

            telemetryCommand.CommandText =
                """
                DELETE FROM PendingTelemetry
                WHERE Id NOT IN (
                    SELECT Id
                    FROM PendingTelemetry
                    ORDER BY CreatedAt DESC
                    LIMIT 500
                );
                """;

            telemetryCommand.ExecuteNonQuery();
        }

        using (var uploadsCommand = connection.CreateCommand())
        {
            uploadsCommand.Transaction = transaction;

            uploadsCommand.CommandText =
                """
                DELETE FROM PendingUploads
                WHERE Id NOT IN (
                    SELECT Id
                    FROM PendingUploads
                    ORDER BY CreatedAt DESC
                    LIMIT 100
                );
                """;

            uploadsCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Returns defaultValue without querying when AppSettings is absent. The value is first tried
    /// as a bool ("True" or "false", case-insensitive), then as an integer where anything non-zero
    /// is true ("0" gives false, "2" gives true). Any other text falls back to the default.
    /// </summary>
    private static bool GetAppSettingBool(SqliteConnection connection, string key, bool defaultValue)
    {
        if (!TableExists(connection, "AppSettings"))
        {
            return defaultValue;
        }

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT SettingValue
            FROM AppSettings
            WHERE SettingKey = $Key
            LIMIT 1;
            """;

        command.Parameters.AddWithValue("$Key", key);

        var value = command.ExecuteScalar();
        if (value is null || value == DBNull.Value)
        {
            return defaultValue;
        }

        var text = Convert.ToString(value) ?? string.Empty;

        if (bool.TryParse(text, out var parsedBool))
        {
            return parsedBool;
        }

        if (int.TryParse(text, out var parsedInt))
        {
            return parsedInt != 0;
        }

        return defaultValue;
    }

    /// <summary>
    /// ReadWriteCreate creates the database file if it does not exist. DefaultTimeout is the
    /// command timeout in seconds. The caller owns the opened connection and must dispose it.
    /// </summary>
    private static SqliteConnection OpenConnection(string dbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 5
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// journal_mode = WAL is stored in the database file. busy_timeout and foreign_keys apply only
    /// to the current connection, which is why they are set on every connection this class opens.
    /// </summary>
    private static void EnablePragmas(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();

        command.CommandText =
            """
            PRAGMA journal_mode = WAL;
            PRAGMA busy_timeout = 5000;
            PRAGMA foreign_keys = ON;
            """;

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the status, lock and schedule columns that the claim and failure queries use. Status
    /// gets a NOT NULL default of 'pending' so existing rows read as pending; SQLite accepts a NOT
    /// NULL column added by ALTER only when it has a non-null default. The other columns used here,
    /// such as AttemptCount, LastError and CreatedAt, are not added.
    /// </summary>
    private void EnsureServiceColumns(SqliteConnection connection)
    {
        AddColumnIfMissing(connection, "PendingUploads", "Status", "TEXT NOT NULL DEFAULT 'pending'");
        AddColumnIfMissing(connection, "PendingUploads", "LockedBy", "TEXT NULL");
        AddColumnIfMissing(connection, "PendingUploads", "LockedAt", "TEXT NULL");
        AddColumnIfMissing(connection, "PendingUploads", "NextAttemptAt", "TEXT NULL");

        AddColumnIfMissing(connection, "PendingTelemetry", "Status", "TEXT NOT NULL DEFAULT 'pending'");
        AddColumnIfMissing(connection, "PendingTelemetry", "LockedBy", "TEXT NULL");
        AddColumnIfMissing(connection, "PendingTelemetry", "LockedAt", "TEXT NULL");
        AddColumnIfMissing(connection, "PendingTelemetry", "NextAttemptAt", "TEXT NULL");
    }

    /// <summary>
    /// Returns early when the table is missing or already has the column. An ALTER that fails is
    /// logged at debug level and swallowed, so the caller carries on. SQL cannot bind identifiers
    /// as parameters, so the table and column names are written into the text; the callers in this
    /// class pass only constant names.
    /// </summary>
    private void AddColumnIfMissing(SqliteConnection connection, string tableName, string columnName, string columnDefinition)
    {
        if (!TableExists(connection, tableName))
        {
            return;
        }

        if (ColumnExists(connection, tableName, columnName))
        {
            return;
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unable to add column {ColumnName} to {TableName}", columnName, tableName);
        }
    }

    /// <summary>
    /// Counts the entries in sqlite_master of type 'table' with this exact name. Views and indexes
    /// do not count.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();

        command.CommandText =
            """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table'
              AND name = $Name;
            """;

        command.Parameters.AddWithValue("$Name", tableName);

        var result = command.ExecuteScalar();
        return Convert.ToInt32(result) > 0;
    }

    private static bool ColumnExists(SqliteConnection connection, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({tableName});";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var name = reader.GetString(1);

            if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns rows to pending when their lock is older than 15 minutes. For example, a row locked
    /// at 10:00 is recovered by a claim at 10:16, because the cutoff is then 10:01. A row in
    /// 'processing' with a NULL LockedAt is never recovered here. AttemptCount is left as it is, so
    /// the abandoned attempt still counts toward the limit of 10.
    /// </summary>
    private static void RecoverStaleProcessingRows(SqliteConnection connection, string tableName)
    {
        var staleBefore = DateTime.UtcNow.AddMinutes(-15).ToString("O");

        using var command = connection.CreateCommand();

        command.CommandText =
            $"""
            UPDATE {tableName}
            SET
                Status = 'pending',
                LockedBy = NULL,
                LockedAt = NULL,
                LastError = 'Recovered stale processing job.'
            WHERE Status = 'processing'
              AND LockedAt IS NOT NULL
              AND LockedAt < $StaleBefore;
            """;

        command.Parameters.AddWithValue("$StaleBefore", staleBefore);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The InputFileId is read before the runsheet is deleted, because it cannot be found
    /// afterwards. The input file is deleted only when no remaining runsheet refers to it, so a
    /// file shared by several runsheets outlives all but the last of them.
    /// </summary>
    private static void DeleteRunSheetAndInputFile(SqliteConnection connection, SqliteTransaction transaction, long runSheetId)
    {
        long inputFileId = 0;

        using (var getInputCommand = connection.CreateCommand())
        {
            getInputCommand.Transaction = transaction;

            getInputCommand.CommandText =
                """
                SELECT InputFileId
                FROM RunSheets
                WHERE Id = $RunSheetId
                LIMIT 1;
                """;

            getInputCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);

            var value = getInputCommand.ExecuteScalar();
            if (value is not null && value != DBNull.Value)
            {
                inputFileId = Convert.ToInt64(value);
            }
        }

        using (var deleteRunSheetCommand = connection.CreateCommand())
        {
            deleteRunSheetCommand.Transaction = transaction;

            deleteRunSheetCommand.CommandText =
                """
                DELETE FROM RunSheets
                WHERE Id = $RunSheetId;
                """;

            deleteRunSheetCommand.Parameters.AddWithValue("$RunSheetId", runSheetId);
            deleteRunSheetCommand.ExecuteNonQuery();
        }

        // inputFileId stays 0 when the runsheet row or its InputFileId is missing, and the input
        // file delete is then skipped.
        if (inputFileId > 0)
        {
            using var deleteInputCommand = connection.CreateCommand();

            deleteInputCommand.Transaction = transaction;

            deleteInputCommand.CommandText =
                """
                DELETE FROM InputFiles
                WHERE Id = $InputFileId
                  AND Id NOT IN (
                      SELECT InputFileId
                      FROM RunSheets
                  );
                """;

            deleteInputCommand.Parameters.AddWithValue("$InputFileId", inputFileId);
            deleteInputCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The delay grows with the attempt count: 0 or less and 1 wait 1 minute, 2 waits 5, 3 waits
    /// 15, and 4 or more wait 30. The delay is added to the current UTC time.
    /// </summary>
    private static DateTime CalculateNextAttemptUtc(int attemptCount)
    {
        var delay = attemptCount switch
        {
            <= 1 => TimeSpan.FromMinutes(1),
            2 => TimeSpan.FromMinutes(5),
            3 => TimeSpan.FromMinutes(15),
            _ => TimeSpan.FromMinutes(30)
        };

        return DateTime.UtcNow.Add(delay);
    }

    /// <summary>
    /// Null or whitespace gives an empty string. A longer error keeps its first 1000 characters.
    /// </summary>
    private static string TrimError(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return string.Empty;
        }

        return error.Length <= 1000 ? error : error[..1000];
    }

    /// <summary>
    /// This and the next two helpers turn NULL into an empty string or 0, so callers never see
    /// DBNull.
    /// </summary>
    private static string GetString(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    private static int GetInt32(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    private static long GetInt64(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Unlike GetInt64, this keeps NULL as null, so the JSON can tell a missing duration from zero.
    /// </summary>
    private static long? GetNullableInt64(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt64(reader.GetValue(ordinal));
    }

    /// <summary>
    /// The text is parsed with the current culture. A result of unspecified kind is taken as local
    /// time and shifted to UTC, while a "Z" value comes back as the same UTC instant. Text that
    /// cannot be parsed gives null.
    /// </summary>
    private static DateTime? GetNullableDateTime(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        var text = Convert.ToString(reader.GetValue(ordinal)) ?? string.Empty;

        if (DateTime.TryParse(text, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return null;
    }

    private static DateTime GetDateTime(SqliteDataReader reader, int ordinal, DateTime fallback)
    {
        return GetNullableDateTime(reader, ordinal) ?? fallback;
    }

    /// <summary>
    /// Only a byte[] value is returned. NULL or any other stored type gives an empty array.
    /// </summary>
    private static byte[] ReadBytes(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return [];
        }

        var value = reader.GetValue(ordinal);

        return value is byte[] bytes ? bytes : [];
    }
}
