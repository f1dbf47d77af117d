/*
 * Holds one run sheet row as text fields that default to empty strings, so none of them is null
 * when RunSheetExporter writes it.
 */
namespace GallaLor.classes
{
    public class RunSheetEntry
    {
        public int Number { get; set; }
        public string InstrumentDate { get; set; } = "";
        public string RecordedDate { get; set; } = "";
        public string BookPage { get; set; } = "";
        public string DocumentType { get; set; } = "";
        public string Grantor { get; set; } = "";
        public string Grantee { get; set; } = "";
        public string Action { get; set; } = "";
        public string Description { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>
        /// RawText and the two Source values travel with the entry, but RunSheetExporter does not
        /// write them.
        /// </summary>
        public string RawText { get; set; } = "";

        public double SourceTop { get; set; }
        public double SourceLeft { get; set; }
    }
}
