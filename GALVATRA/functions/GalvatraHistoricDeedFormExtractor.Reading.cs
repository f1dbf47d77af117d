/*
 * Holds one piece of read text alongside its engine, variant and occurrence values.
 */
namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor
{
    private sealed record Reading(string Text, string Engine, int Variant, string Occurrence);
}
