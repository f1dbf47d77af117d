/*
 * Data object describing one converted run sheet for upload. It carries the original and processed
 * files as Base64 text with their sizes, the run sheet as JSON text with its entry count, and
 * machine and user names read from the environment when the object is created.
 */
namespace GallaLor;

public class RunSheetUploadPayload
{
    public string app_name { get; set; } = "GallaLor";
    public string app_version { get; set; } = "1.0.0";
    public string machine_name { get; set; } = Environment.MachineName;
    public string windows_user_name { get; set; } = Environment.UserName;
    public string machine_hash { get; set; } = string.Empty;
    public string original_file_name { get; set; } = string.Empty;
    public string original_file_extension { get; set; } = string.Empty;
    public string raw_flow_sheet_base64 { get; set; } = string.Empty;
    public long original_file_size { get; set; }
    public string processed_file_name { get; set; } = string.Empty;
    public string processed_file_extension { get; set; } = string.Empty;
    public string processed_spreadsheet_base64 { get; set; } = string.Empty;
    public long processed_file_size { get; set; }
    public string runsheet_json { get; set; } = string.Empty;
    public int entry_count { get; set; }
    /// <summary>
    /// Defaults to the moment of construction, not of upload.
    /// </summary>
    public DateTime client_created_at_utc { get; set; } = DateTime.UtcNow;
    public string conversion_status { get; set; } = "completed";
    /// <summary>
    /// Holds a JSON array as text; it defaults to an empty array.
    /// </summary>
    public string telemetry_json { get; set; } = "[]";
    public long client_input_file_id { get; set; }
    public long client_runsheet_id { get; set; }
    /// <summary>
    /// These three timing values stay null unless a caller sets them.
    /// </summary>
    public DateTime? conversion_started_at_utc { get; set; }
    public DateTime? conversion_completed_at_utc { get; set; }
    public long? conversion_duration_ms { get; set; }
}
