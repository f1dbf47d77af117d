/*
 * Finds the names of people in OCR text rows of a deed page. ExtractManuscriptIdentityMentions
 * turns each row into candidate first, middle and last name mentions.
 * TryResolveConsensusManuscriptIdentity then picks a surname that recurs on several physical rows
 * in the lower band of the page and builds the first name by letter-by-letter voting.
 * TryRecoverSecondaryManuscriptGrantor looks for a second person who shares that surname and is
 * joined to the first by "and". Throughout, only rows or mentions with Variant of at least 10000
 * count as evidence. Y values closer than 45 are treated as the same physical row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RapidOcrNet;
using TesseractOCR;
using TesseractOCR.Enums;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using ClosedXML.Excel;
using PDFtoImage;
using SkiaSharp;
using Microsoft.ML.OnnxRuntime;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Returns the first seed that passes every vote and count check, trying seeds with the
        /// most matching-surname rows first and then the highest Score; identity stays null when
        /// none qualifies.
        /// </summary>
        private static bool TryResolveConsensusManuscriptIdentity(IReadOnlyList<ManuscriptIdentityMention> mentions, int sourceHeight, IReadOnlyList<ResolvedManuscriptIdentity> existingIdentities, out ResolvedManuscriptIdentity identity)
        {
            identity = null;
            // Seeds must lie between 55% and 92% of sourceHeight (for a height of 2000, Y from
            // 1100 to 1840) and must not be within Distance 1 on both names of an identity already
            // resolved, so repeated calls yield different people.
            var candidateSeeds = mentions
                .Where(m => m.Variant >= 10000)
                .Where(m => m.Y >= sourceHeight * 0.55 && m.Y <= sourceHeight * 0.92)
                .Where(m => m.First.Length >= 4)
                .Where(m => m.Last.Length >= 4)
                .Where(m => !existingIdentities.Any(e => Distance(e.Last, m.Last) <= 1 && Distance(e.First, m.First) <= 1))
                .Select(m => new
                {
                    Mention = m,
                    ExactSurnamePhysicalRows = CountMentionLines(mentions
                        .Where(o => o.Variant >= 10000 && o.Y >= sourceHeight * 0.55 && o.Y <= sourceHeight * 0.92)
                        .Where(o => o.First.Length >= 4 && o.Last.Length >= 4)
                        .Where(o => Distance(o.Last, m.Last) <= 1))
                })
                .OrderByDescending(m => m.ExactSurnamePhysicalRows)
                .ThenByDescending(m => m.Mention.Score)
                .ToList();
            foreach (var candidate in candidateSeeds)
            {
                var seed = candidate.Mention;
                // A surname seen on fewer than two physical rows is not trusted.
                if (candidate.ExactSurnamePhysicalRows < 2) continue;
                // Only mentions whose first name has exactly the seed's length are kept, which
                // keeps the m.First[pos] indexing in the vote below within range.
                var exactRows = GroupMentionLines(mentions
                    .Where(o => o.Variant >= 10000 && Distance(o.Last, seed.Last) <= 1)
                    .Where(o => o.Y >= sourceHeight * 0.55 && o.Y <= sourceHeight * 0.92)
                    .Where(o => o.First.Length == seed.First.Length)
                    .Where(o => o.Last.Length >= 4)
                    .ToList());
                var surviving = new List<ManuscriptIdentityMention>();
                foreach (var physicalRow in exactRows)
                {
                    // From each physical row, this keeps the single mention whose first name
                    // scores lowest against the seed. Ties go to an exact surname match, then to
                    // the higher OCR Score. Scores of 1000 or more drop the row.
                    var selected = physicalRow
                        .Select(m => new
                        {
                            Mention = m,
                            Score = ManuscriptFirstNameScore(m.First, seed.First),
                            ExactLast = string.Equals(m.Last, seed.Last, StringComparison.OrdinalIgnoreCase)
                        })
                        .Where(m => m.Score < 1000)
                        .OrderBy(m => m.Score)
                        .ThenByDescending(m => m.ExactLast)
                        .ThenByDescending(m => m.Mention.Score)
                        .Select(m => m.Mention)
                        .FirstOrDefault();
                    if (selected != null)
                        surviving.Add(selected);
                }
                // At least three physical rows must survive before voting.
                if (surviving.Count < 3) continue;
                var seedChars = seed.First.ToCharArray();
                var consensus = new char[seedChars.Length];
                var consensusReady = true;
                for (var pos = 0; pos < seedChars.Length; pos++)
                {
                    // Letters are compared upper-cased, so case differences between OCR readings
                    // do not split the vote.
                    var votes = surviving
                        .GroupBy(m => char.ToUpperInvariant(m.First[pos]))
                        .Select(g => new { Character = g.Key, Count = g.Count() })
                        .OrderByDescending(g => g.Count)
                        .ThenBy(g => g.Character)
                        .ToList();
                    // Each position needs a strict leader with at least two votes. For example,
                    // JOHN, JOHN and JAHN give O two votes to A's one at index 1, but O, O, A, A
                    // is a tie and abandons this seed.
                    if (votes.Count == 0 || votes[0].Count < 2 ||
                        (votes.Count > 1 && votes[0].Count == votes[1].Count))
                    {
                        consensusReady = false;
                        break;
                    }
                    consensus[pos] = votes[0].Character;
                }
                if (!consensusReady) continue;
                var consensusFirst = new string(consensus);
                if (IsIdentityStopToken(consensusFirst)) continue;
                // The voted name may match none of the readings exactly, so rows are re-checked
                // against it: three must be within Distance 1 and two physical rows must match
                // exactly.
                var consensusRows = surviving
                    .Where(m => Distance(m.First, consensusFirst) <= 1)
                    .ToList();
                if (consensusRows.Count < 3) continue;
                var exactFirstNameRows = CountMentionLines(consensusRows.Where(m => Distance(m.First, consensusFirst) == 0));
                if (exactFirstNameRows < 2) continue;
                // Lower totals mean the readings agree more closely with the accepted name.
                var totalScore = consensusRows.Sum(m => Distance(m.First, consensusFirst) + Distance(m.Last, seed.Last));
                // The top is the smallest Y among rows whose Score lies between 0.60 and 0.75,
                // falling back to the seed's Y when no row does.
                var acceptedHeadTop = consensusRows
                    .Where(m => m.Score >= 0.60 && m.Score <= 0.75 && m.Y >= sourceHeight * 0.55)
                    .Select(m => m.Y)
                    .DefaultIfEmpty(seed.Y)
                    .Min();
                identity = new ResolvedManuscriptIdentity(
                    TitleIdentity(consensusFirst),
                    string.Empty,
                    TitleIdentity(seed.Last),
                    consensusRows.Count,
                    exactFirstNameRows,
                    totalScore,
                    acceptedHeadTop);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seeds share the primary surname within Distance 1 but have a clearly different first
        /// name, and lie between 55% and 90% of the page height. A seed is accepted only when rows
        /// away from its own line show it joined to the primary person with "and".
        /// </summary>
        private static bool TryRecoverSecondaryManuscriptGrantor(IReadOnlyList<ManuscriptRow> rows, IReadOnlyList<ManuscriptIdentityMention> mentions, ResolvedManuscriptIdentity primary, int sourceHeight, out ResolvedManuscriptIdentity secondary)
        {
            secondary = null;
            foreach (var seed in mentions
                .Where(m => m.Variant >= 10000 && m.Y >= sourceHeight * 0.55 && m.Y <= sourceHeight * 0.90)
                .Where(m => m.First.Length >= 4 && m.Last.Length >= 4)
                .Where(m => Distance(m.Last, primary.Last) <= 1 && Distance(m.First, primary.First) > 1)
                .Where(m => !IsIdentityStopToken(m.First) && !IsIdentityStopToken(m.Last))
                .ToList()
                .OrderByDescending(m => m.Score))
            {
                // Rows within 45 of the seed's Y are excluded, so the seed's own line cannot
                // support itself.
                var supportingRows = rows
                    .Where(r => r.Variant >= 10000 && Math.Abs(r.Y - seed.Y) > 45)
                    .Where(r => RowSupportsConjoinedIdentity(r.Text, primary, seed.First))
                    .ToList();
                if (supportingRows.Count == 0) continue;
                // The seed's Y is kept, and supporting Y values are added in ascending order only
                // when more than 45 from every kept value. For a seed at 1200 with supports at
                // 1230, 1300 and 1320, only 1300 is added, giving two rows.
                var surviving = new List<int> { seed.Y };
                foreach (var y in supportingRows.Select(r => r.Y).OrderBy(y => y))
                    if (surviving.All(existing => Math.Abs(existing - y) > 45))
                        surviving.Add(y);
                if (surviving.Count < 2) continue;
                var middleInitial = ResolveSecondaryMiddleInitial(rows, seed.First, primary.Last);
                // The exact-first-name count is fixed at 1, and the score is just the seed
                // surname's Distance from the primary surname.
                secondary = new ResolvedManuscriptIdentity(
                    TitleIdentity(seed.First),
                    middleInitial,
                    primary.Last,
                    surviving.Count,
                    1,
                    Distance(seed.Last, primary.Last),
                    surviving.Min());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first "and" is considered. Tokens before it are unlimited, but only four tokens
        /// after it are checked. "John Smith and Mary" matches with the primary before and Mary
        /// after.
        /// </summary>
        private static bool RowSupportsConjoinedIdentity(string text, ResolvedManuscriptIdentity primary, string secondaryFirst)
        {
            var tokens = Regex.Matches(text ?? string.Empty, @"[A-Za-z]+").Cast<Match>().Select(m => m.Value).ToArray();
            var and = Array.FindIndex(tokens, t => t.Equals("and", StringComparison.OrdinalIgnoreCase));
            if (and < 0) return false;
            var before = tokens.Take(and).ToArray();
            var after = tokens.Skip(and + 1).Take(4).ToArray();
            var primaryBefore = before.Any(t => Distance(t, primary.First) <= 1 || Distance(t, primary.Last) <= 1);
            var primaryAfter = after.Any(t => Distance(t, primary.First) <= 1 || Distance(t, primary.Last) <= 1);
            var secondaryBefore = before.Any(t => Distance(t, secondaryFirst) <= 1);
            var secondaryAfter = after.Any(t => Distance(t, secondaryFirst) <= 1);
            return (primaryBefore && secondaryAfter) || (secondaryBefore && primaryAfter);
        }

        /// <summary>
        /// Votes come from two patterns. In the first, the first name is followed by a one-letter
        /// token. In the second, two one-letter tokens precede the surname and the first of them
        /// equals the first name's initial, so the second is taken as the middle initial.
        /// </summary>
        private static string ResolveSecondaryMiddleInitial(IReadOnlyList<ManuscriptRow> rows, string first, string surname)
        {
            var votes = new List<(string Initial, int Y)>();
            foreach (var row in rows.Where(r => r.Variant >= 10000))
            {
                var tokens = Regex.Matches(row.Text ?? string.Empty, @"[A-Za-z0-9]+").Cast<Match>().Select(m => m.Value).ToArray();
                for (var i = 0; i < tokens.Length; i++)
                {
                    if (Distance(tokens[i], first) <= 1 && i + 1 < tokens.Length && tokens[i + 1].Length == 1)
                    {
                        var initial = NormalizeHistoricInitial(tokens[i + 1]);
                        if (initial.Length == 1)
                            votes.Add((initial, row.Y));
                    }
                    if (tokens[i].Length == 1 && i + 2 < tokens.Length && tokens[i + 1].Length == 1 && Distance(tokens[i + 2], surname) <= 1)
                    {
                        var initial = NormalizeHistoricInitial(tokens[i]);
                        var wrongAttachedFirst = NormalizeHistoricInitial(tokens[i + 1]);
                        if (initial.Length == 1 && wrongAttachedFirst.Length == 1 && initial[0] == char.ToUpperInvariant(first[0]))
                            votes.Add((wrongAttachedFirst, row.Y));
                    }
                }
            }
            // Each initial is credited once per physical row, using the same 45 spacing, so
            // repeated OCR variants of one line cannot outvote other lines.
            var group = votes
                .GroupBy(e => e.Initial)
                .Select(g =>
                {
                    var ys = new List<int>();
                    foreach (var y in g.Select(v => v.Y).OrderBy(y => y))
                        if (ys.All(existing => Math.Abs(existing - y) > 45))
                            ys.Add(y);
                    return new { Initial = g.Key, PhysicalRows = ys.Count };
                })
                .OrderByDescending(v => v.PhysicalRows)
                .ThenBy(v => v.Initial)
                .ToList();
            // An initial is returned only when it appears on at least two physical rows and
            // strictly outnumbers the runner-up; otherwise the result is empty.
            return group.Count > 0 && group[0].PhysicalRows >= 2 && (group.Count == 1 || group[0].PhysicalRows > group[1].PhysicalRows)
                ? group[0].Initial
                : string.Empty;
        }

        /// <summary>
        /// Looks for a first-name token followed within the next four tokens by a surname token,
        /// each within Distance 1, and reports the smallest combined distance. exactLast is reset
        /// whenever a lower total is found, but set if any pair at the best total has the exact
        /// surname. Tokens shorter than two letters are ignored.
        /// </summary>
        private static bool TryMatchIdentityRow(string text, string first, string last, out int totalDistance, out bool exactLast)
        {
            totalDistance = int.MaxValue;
            exactLast = false;
            var tokens = Regex.Matches(text ?? string.Empty, @"[A-Za-z]{2,}").Cast<Match>().Select(m => m.Value).ToArray();
            var found = false;
            for (var i = 0; i < tokens.Length; i++)
            {
                var firstDistance = Distance(tokens[i], first);
                if (firstDistance > 1) continue;
                for (var j = i + 1; j < tokens.Length && j <= i + 4; j++)
                {
                    var lastDistance = Distance(tokens[j], last);
                    if (lastDistance > 1) continue;
                    var score = firstDistance + lastDistance;
                    if (!found || score < totalDistance)
                    {
                        found = true;
                        totalDistance = score;
                        exactLast = string.Equals(tokens[j], last, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (score == totalDistance && string.Equals(tokens[j], last, StringComparison.OrdinalIgnoreCase))
                    {
                        exactLast = true;
                    }
                }
            }
            return found;
        }

        private static List<ManuscriptIdentityMention> ExtractManuscriptIdentityMentions(IReadOnlyList<ManuscriptRow> rows)
        {
            var mentions = new List<ManuscriptIdentityMention>();
            foreach (var row in rows)
            {
                // A space is inserted at each lower-to-upper case change, so run-together text
                // such as JohnSmith splits into John and Smith.
                var tokens = Regex.Matches(Regex.Replace(row.Text ?? string.Empty, @"(?<=[a-z])(?=[A-Z])", " "), @"[A-Za-z]+").Cast<Match>().Select(m => m.Value).ToArray();
                // The loop stops one short of the end because every mention needs at least one
                // following token.
                for (var i = 0; i < tokens.Length - 1; i++)
                {
                    var token = tokens[i];
                    if (token.Length < 2 || token.Length > 14 || IsIdentityStopToken(token)) continue;
                    // A middle token of length one and a plain following surname of at least three
                    // letters cannot both hold, so each position yields at most one mention.
                    if (i + 2 < tokens.Length && tokens[i + 1].Length == 1 && tokens[i + 2].Length >= 3 && tokens[i + 2].Length <= 18)
                    {
                        var last = tokens[i + 2];
                        if (!IsIdentityStopToken(last))
                            mentions.Add(new ManuscriptIdentityMention(token, tokens[i + 1], last, row.X, row.Y, row.Variant, row.Score));
                    }
                    var following = tokens[i + 1];
                    if (following.Length >= 3 && following.Length <= 18 && !IsIdentityStopToken(following))
                        mentions.Add(new ManuscriptIdentityMention(token, string.Empty, following, row.X, row.Y, row.Variant, row.Score));
                }
            }
            return mentions;
        }
    }
}
