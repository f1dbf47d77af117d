// RapidOcrNet 4.2.0 names its result type OcrResult; GalvatraHistoricDeedFormExtractor.cs:74 and
// GALVATRA/functions/GalvatraHistoricDeedFormExtractor.2.cs:274 call it RapidOcrResult.
global using RapidOcrResult = RapidOcrNet.OcrResult;
