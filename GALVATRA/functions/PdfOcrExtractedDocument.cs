/*
 * Immutable result of OCR extraction for one PDF: parsed deed entry plus confidence, warnings and
 * relationship data.
 */
using GallaLor;

namespace GallaLor.functions;

public sealed record PdfOcrExtractedDocument(
    string InputPdf,
    double OcrConfidence,
    ParsedEntry Entry,
    string FiledDate,
    IReadOnlyList<string> Warnings,
    string OcrRelationship,
    string OcrMissingReferencesJson);
