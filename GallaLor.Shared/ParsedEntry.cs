namespace GallaLor;

/// <summary>
/// Field names match the runsheet columns Run2FlowConverter reads, minus its OCR fields. Every
/// property starts as an empty string rather than null.
/// </summary>
public class ParsedEntry
{
    public string EntryName { get; set; } = string.Empty;
    public string EntryCategory { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public string ShapeName { get; set; } = string.Empty;
    public string RecordationType { get; set; } = string.Empty;
    public string InstrumentName { get; set; } = string.Empty;
    public string InstrumentType { get; set; } = string.Empty;
    public string InstrumentNumber { get; set; } = string.Empty;
    public string InstrumentDate { get; set; } = string.Empty;
    public string EffectiveDate { get; set; } = string.Empty;
    public string RecordedDate { get; set; } = string.Empty;
    public string Book { get; set; } = string.Empty;
    public string Page { get; set; } = string.Empty;
    public string County { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Grantor { get; set; } = string.Empty;
    public string Grantee { get; set; } = string.Empty;
    public string TractDescription { get; set; } = string.Empty;
    public string AbstractorsNotes { get; set; } = string.Empty;
}
