namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor
{
    private sealed record PartyCandidate(string Value, string Engine, int Variant, string Occurrence);
}
