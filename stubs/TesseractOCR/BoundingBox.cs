// Stand-in for the TesseractOCR package over Debian's libtesseract: a box in image pixels, left/top plus size.
namespace TesseractOCR;

public readonly record struct BoundingBox(int X1, int Y1, int Width, int Height);
