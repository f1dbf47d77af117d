// The historic extractor imports GallaLor.Shared, which comes with GallaLor.Shared.Contracts; it holds nothing that file uses yet.
namespace GallaLor.Shared.Contracts { }
