/*
 * Defines immutable value types pairing recognized text and its confidence with alternative texts
 * scored by log probability, plus empty defaults for the reading and the whole result.
 */
using RapidOcrNet;
using System;
using System.Collections.Generic;

namespace GallaLor.functions;

/// <summary>
/// Recognized text with its confidence
/// </summary>
internal readonly record struct HistoricV6Reading(string Text, double Confidence)
{
    public static HistoricV6Reading Empty => new HistoricV6Reading(string.Empty, 0d);
}

internal readonly record struct HistoricV6Alternative(string Text, double LogProbability);

internal readonly record struct HistoricV6Result(HistoricV6Reading Reading, IReadOnlyList<HistoricV6Alternative> Alternatives)
{
    /// <summary>
    /// Array.Empty supplies a cached zero-length list, so the empty result has no alternatives
    /// rather than a null list.
    /// </summary>
    public static HistoricV6Result Empty => new HistoricV6Result(HistoricV6Reading.Empty, Array.Empty<HistoricV6Alternative>());
}
