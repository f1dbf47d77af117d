// Namespaces that PdfOcrBatchProcessor.cs, ocr/PdfOcrBatch.cs and the historic extractor import (GallaLor.Shared comes with
// GallaLor.Shared.Contracts); they hold nothing those files use yet.
namespace GallaLor.ocr { }

namespace GallaLor.Shared.Contracts { }
