// Namespaces that PdfOcrBatchProcessor.cs and ocr/PdfOcrBatch.cs import; they hold nothing those files use yet.
namespace GallaLor.ocr { }

namespace GallaLor.Shared.Contracts { }
