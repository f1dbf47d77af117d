// Stand-in for the TesseractOCR package over Debian's libtesseract: the enums GALVATRA passes (values are libtesseract's).
namespace TesseractOCR.Enums;

public enum Language
{
    English
}

public enum EngineMode
{
    Default = 3
}

public enum PageSegMode
{
    Auto = 3,
    SingleLine = 7,
    SingleWord = 8,
    SingleChar = 10,
    SparseText = 11,
    RawLine = 13
}
