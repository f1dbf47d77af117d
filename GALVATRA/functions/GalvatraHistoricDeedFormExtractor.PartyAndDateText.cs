/*
 * Cleans up OCR-read party names from historic deeds, decides whether they look like real names,
 * and settles FILED or RECORDED dates by agreement across several readings. NormalizeHistoricParty
 * removes lead-in and trailing legal wording. LooksSupportedParty then rejects noise, boilerplate
 * and land-description text, and NameShapeScore and PartySimilarity rank and compare the names
 * that remain. TryResolveDateConsensus needs two or more readings that give the same full date.
 * When they don't, TryResolveHistoricLabeledDateConsensus votes on day, month and year separately,
 * using parts that TryFindPartialLabeledHistoricDate takes from a window after the label. Every
 * helper is static and keeps no state; only the Months array is read.
 */
using PDFtoImage;

using RapidOcrNet;

using System.Text.RegularExpressions;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// In grantee mode, each of the three greedy patterns removes everything up to the last
        /// occurrence of its keyword. For example, "do grant, sell and convey unto the said John
        /// Smith" loses all text through "said " and becomes "John Smith".
        /// </summary>
        private static string NormalizeHistoricParty(string raw, bool granteeMode)
        {
            string value = PdfOcrTextCleaner.CleanRawOcr(raw ?? string.Empty);
            value = Regex.Replace(value, @"\s+", " ").Trim(' ', ',', '.', '-', '_', '|', ':', ';');

            if (granteeMode)
            {
                value = Regex.Replace(value, @"(?i)^.*\bUNTO\s+(?:THE\s+)?SAID\b\s*", string.Empty).Trim();
                value = Regex.Replace(value, @"(?i)^.*\bCONVEY(?:ED)?\b\s*", string.Empty).Trim();
                value = Regex.Replace(value, @"(?i)^.*\bSAID\b\s*", string.Empty).Trim();
            }

            // Removes an opening "That", "I" or "We" lead-in, together with any single punctuation
            // mark after it.
            value = Regex.Replace(value, @"(?i)^\s*(?:THAT|I|WE)\s*[,.:;-]?\s*", string.Empty);
            // These four cuts remove residence and consideration clauses from their start to the
            // end of the string, so "John Smith of the County of Harris" becomes "John Smith".
            value = Regex.Replace(value, @"(?i)\s+of\s+(?:the\s+)?County\b.*$", string.Empty);
            value = Regex.Replace(value, @"(?i)\s+and\s+State\s+(?:of\s+Texas|aforesaid)\b.*$", string.Empty);
            value = Regex.Replace(value, @"(?i)\s+for\s+and\s+in\s+consideration\b.*$", string.Empty);
            value = Regex.Replace(value, @"(?i)\b(?:PRESENTS|DOLLARS)\b.*$", string.Empty);

            // Sets honorifics to one spelling and repairs OCR misreads of kinship words, such as a
            // digit zero in "WID0W".
            value = Regex.Replace(value, @"(?i)\bMRS\.?\s*", "Mrs. ");
            value = Regex.Replace(value, @"(?i)\bMR\b\.?\s*", "Mr. ");
            value = Regex.Replace(value, @"(?i)\bWID0W\b", "widow");
            value = Regex.Replace(value, @"(?i)\bHUSBAMD\b|\bHUSBANO\b", "husband");
            // Adds a period after a lone capital when another lone capital or a capitalised word
            // of three or more letters follows it. For example, "J W Smith" becomes "J. W. Smith".
            // The pattern is case-sensitive, and a final initial gets no period because nothing
            // follows it.
            value = Regex.Replace(value, @"\b(?<i>[A-Z])\b(?=\s+[A-Z]\b|\s+[A-Z][a-z]{2,})", "${i}.");
            // Whitespace is collapsed and the string trimmed again, because the earlier removals
            // can leave doubled spaces or trailing commas.
            value = Regex.Replace(value, @"\s+", " ").Trim(' ', ',', '.', '-', '_', '|', ':', ';');
            return value;
        }

        /// <summary>
        /// Runs a chain of rejection tests and returns true only if the value passes all of them.
        /// The tests go from cheap character checks to word-level heuristics.
        /// </summary>
        private static bool LooksSupportedParty(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length < 3 || value.Length > 110)
            {
                return false;
            }

            // Rejects Unicode replacement characters and control characters. Tab, line feed and
            // carriage return are allowed here.
            if (value.Contains('\uFFFD') || Regex.IsMatch(value, @"[\u0000-\u0008\u000B\u000C\u000E-\u001F]"))
            {
                return false;
            }

            // A value that starts with a connective or a conveyance verb is a fragment of the deed
            // sentence, not a name.
            if (Regex.IsMatch(value, @"(?i)^\s*(?:all|and|of|to|by|from|in|on|at|for|with|sold|granted|conveyed)\b"))
            {
                return false;
            }

            // A value that ends on a preposition or conjunction was cut off in the middle of a
            // phrase.
            if (Regex.IsMatch(value, @"(?i)\b(?:and|of|to|by|from|in|on|at|for|with)\s*$"))
            {
                return false;
            }

            if (Regex.IsMatch(value, @"(?i)\b(?:aforesaid|subdiv(?:ision|isi\w*)?|situated|beginning|corner|thence|bearing)\b"))
            {
                return false;
            }

            // Whole-word legal and land vocabulary anywhere in the value rejects it outright,
            // before any fuzzy checks run.
            if (Regex.IsMatch(value, @"(?i)\b(?:county|state|dollars|presents|grant|sell|convey|unto|said|premises|heirs|assigns|forever|rights|appurtenances|land|acre|tract|survey|record|texas)\b"))
            {
                return false;
            }

            // Rejects colons, semicolons, runs of two or more backticks, pipes or backslashes, and
            // any digit at all.
            if (Regex.IsMatch(value, @"[:;]|[`|\\]{2,}|\d"))
            {
                return false;
            }

            if (Regex.IsMatch(value, @"\.{2,}|,{2,}|!{2,}|\?{2,}"))
            {
                return false;
            }

            // Brackets are compared only by count for each kind, so ")(" counts as balanced.
            if (value.Count(c => c == '(') != value.Count(c => c == ')')
                || value.Count(c => c == '[') != value.Count(c => c == ']')
                || value.Count(c => c == '{') != value.Count(c => c == '}'))
            {
                return false;
            }

            if (!value.Any(char.IsUpper))
            {
                return false;
            }

            if (Regex.IsMatch(value, @"(?i)\b(?:person|whose|name|subscribed|foregoing|acknowledged|executed|purposes|consideration|instrument|situated|beginning|corner|bearing|thence)\b"))
            {
                return false;
            }

            // These flags look for receipt wording such as "paid by", "paid in hand" or "sum
            // paid". Each token is compared with Distance at a tolerance of 1, so OCR misspellings
            // still count.
            string[] tokens = Regex.Matches(value, @"[A-Za-z]{2,}")
                .Cast<Match>()
                .Select(m => m.Value.ToUpperInvariant())
                .ToArray();
            bool hasPaidWord = tokens.Any(t => Distance(t, "PAID") <= 1);
            bool hasByWord = tokens.Any(t => t == "BY" || Distance(t, "BY") <= 1);
            bool hasHandWord = tokens.Any(t => Distance(t, "HAND") <= 1);
            bool hasSumWord = tokens.Any(t => Distance(t, "SUM") <= 1);
            if ((hasPaidWord && (hasByWord || hasHandWord)) || (hasSumWord && hasPaidWord))
            {
                return false;
            }

            // Catches boilerplate and land-description wording that the exact whole-word lists
            // above miss, mostly through the fuzzy matching in the two helpers.
            if (ContainsHistoricBoilerplate(value) || LooksLikePropertyDescriptionPhrase(value))
            {
                return false;
            }

            // Words can contain apostrophes and hyphens. Short lowercase words other than name
            // particles count as sentence filler: "John and the Smith" has two ("and", "the") and
            // is rejected, while "Maria de la Cruz" passes.
            List<string> words = Regex.Matches(value, @"[A-Za-z][A-Za-z'-]*").Cast<Match>().Select(m => m.Value).ToList();
            HashSet<string> lowercaseParticles = new(StringComparer.OrdinalIgnoreCase)
            {
                "de",
                "del",
                "la",
                "van",
                "von",
                "da",
                "di",
                "du"
            };
            if (words.Count(w => w.Length >= 2 && w.Length <= 3 && char.IsLower(w[0]) && !lowercaseParticles.Contains(w)) >= 2)
            {
                return false;
            }

            // A name must have 2 to 12 words, counted after the filler check.
            if (words.Count < 2 || words.Count > 12)
            {
                return false;
            }

            if (IsImplausibleHistoricOcr(value))
            {
                return false;
            }

            // A single lowercase letter standing alone is treated as an OCR fragment.
            if (words.Any(w => w.Length == 1 && char.IsLower(w[0])))
            {
                return false;
            }

            // Rejects words such as "JOhn" that start with two capitals followed by lowercase.
            // "McDonald" is not affected, because its second letter is lowercase.
            if (words.Any(w => Regex.IsMatch(w, @"^[A-Z]{2}[a-z]")))
            {
                return false;
            }

            // Rejects a two-word value whose first word has one or two letters, unless that word
            // is a single capital. "J Smith" passes, but "Mr. Smith" fails because its first word
            // is "Mr".
            if (words.Count == 2 && words[0].Length <= 2 && !Regex.IsMatch(words[0], @"^[A-Z]$"))
            {
                return false;
            }

            // Titles, kinship words, "and" and "a" don't count as name words. "Mrs. Smith widow"
            // leaves only "Smith", so it is rejected.
            List<string> meaningfulWords = words.Where(w => !Regex.IsMatch(w, @"(?i)^(?:Mr|Mrs|Miss|and|husband|wife|widow|widower|her|his|spouse|a)$")).ToList();
            if (meaningfulWords.Count < 2)
            {
                return false;
            }

            // At least one remaining word must have three or more letters and contain a vowel,
            // with y counted as a vowel.
            if (!meaningfulWords.Any(w => w.Length >= 3 && Regex.IsMatch(w, @"(?i)[aeiouy]")))
            {
                return false;
            }

            if (value.Count(char.IsLetter) < 4)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scores tokens of two or more letters against legal anchor words and returns true as soon
        /// as the score reaches 2. Any hit on a five-letter-or-longer anchor is enough on its own.
        /// Shorter anchors must match exactly, score 1 each, and so need two hits: "All Land"
        /// returns true, but "Smith Land" does not.
        /// </summary>
        private static bool ContainsHistoricBoilerplate(string value)
        {
            string[] anchors =
            {
                "KNOW",
                "ALL",
                "MEN",
                "THESE",
                "PRESENTS",
                "COUNTY",
                "STATE",
                "DOLLARS",
                "GRANT",
                "SELL",
                "SOLD",
                "CONVEY",
                "UNTO",
                "SAID",
                "PREMISES",
                "HEIRS",
                "ASSIGNS",
                "FOREVER",
                "RIGHTS",
                "APPURTENANCES",
                "LAND",
                "ACRE",
                "TRACT",
                "SURVEY",
                "RECORD",
                "TEXAS",
                "CONSIDERATION",
                "PURPOSES",
                "INSTRUMENT"
            };

            int matches = 0;
            foreach (Match tokenMatch in Regex.Matches(value ?? string.Empty, @"[A-Za-z]{2,}"))
            {
                string token = tokenMatch.Value.ToUpperInvariant();
                foreach (string anchor in anchors)
                {
                    if (token == anchor)
                    {
                        // The first anchor that matches, in list order, decides the token's score,
                        // and the inner loop then stops.
                        matches += anchor.Length >= 5 ? 2 : 1;
                        break;
                    }

                    // Light typo tolerance only for longer legal words.
                    if (anchor.Length >= 5 && Distance(token, anchor) <= (anchor.Length >= 8 ? 2 : 1))
                    {
                        matches += 2;
                        break;
                    }
                }

                if (matches >= 2)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool LooksLikePropertyDescriptionPhrase(string value)
        {
            // Tokens are runs of two or more letters, uppercased. An empty or null value has no
            // tokens and returns false.
            string[] tokens = Regex.Matches(value ?? string.Empty, @"[A-Za-z]{2,}")
                .Cast<Match>()
                .Select(m => m.Value.ToUpperInvariant())
                .ToArray();
            if (tokens.Length == 0)
            {
                return false;
            }

            bool hasAll = tokens.Any(w => Similar(w, "ALL", 1));
            bool hasThat = tokens.Any(w => Similar(w, "THAT", 1));
            // An ALL-like and a THAT-like token together signal the opening "all that certain
            // tract" of a land description.
            if (hasAll && hasThat)
            {
                return true;
            }

            // Despite its name, this flag is also set by tokens similar to ALL or CERTAIN, not
            // only by an exact "OF".
            bool hasOf = tokens.Any(w => w == "OF" || Similar(w, "ALL", 1) || Similar(w, "CERTAIN", 2));
            int propertyWordCount = tokens.Count(w =>
                Similar(w, "LAND", 1) ||
                Similar(w, "TRACT", 2) ||
                Similar(w, "PART", 2) ||
                Similar(w, "PARCEL", 3) ||
                Similar(w, "PREMISES", 2) ||
                Similar(w, "SURVEY", 2) ||
                Similar(w, "ACRE", 1) ||
                Similar(w, "SAID", 1));

            // The value counts as a description if it has two property words, or one property word
            // plus the flag above. For example, "Part of Lot" gives PART plus OF and returns true.
            return propertyWordCount >= 2 || (propertyWordCount >= 1 && hasOf);
        }

        /// <summary>
        /// Gives a small additive score for how much the value looks like a name. A capital initial
        /// followed by a period adds 2, an honorific or kinship word adds 1, and 2 to 6 words add
        /// 2, so the top score is 5. "J. W. Smith" scores 4.
        /// </summary>
        private static int NameShapeScore(string value)
        {
            int score = 0;
            if (Regex.IsMatch(value, @"\b[A-Z]\."))
            {
                score += 2;
            }

            if (Regex.IsMatch(value, @"(?i)\b(?:Mrs|Mr|widow|wife|husband)\b"))
            {
                score += 1;
            }

            int wordCount = Regex.Matches(value, @"[A-Za-z][A-Za-z'-]*").Count;
            if (wordCount >= 2 && wordCount <= 6)
            {
                score += 2;
            }

            return score;
        }

        /// <summary>
        /// Starts with a whole-string score on the values with everything but letters and digits
        /// removed, uppercased: 1 minus Distance divided by the longer length. If either side is
        /// empty after stripping, the result is 0.
        /// </summary>
        private static double PartySimilarity(string left, string right)
        {
            string a = Regex.Replace(left ?? string.Empty, @"[^A-Za-z0-9]+", string.Empty).ToUpperInvariant();
            string b = Regex.Replace(right ?? string.Empty, @"[^A-Za-z0-9]+", string.Empty).ToUpperInvariant();
            if (a.Length == 0 || b.Length == 0)
            {
                return 0;
            }

            double whole = 1.0 - (double)Distance(a, b) / Math.Max(a.Length, b.Length);
            string[] leftWords = Regex.Matches(left ?? string.Empty, @"[A-Za-z][A-Za-z'-]*").Cast<Match>().Select(m => m.Value).ToArray();
            string[] rightWords = Regex.Matches(right ?? string.Empty, @"[A-Za-z][A-Za-z'-]*").Cast<Match>().Select(m => m.Value).ToArray();
            // If either side has digits but no letters, there are no words to compare, so only the
            // whole-string score is used.
            if (leftWords.Length == 0 || rightWords.Length == 0)
            {
                return whole;
            }

            // The surname is taken as the last word that isn't a kinship term, so "Smith widow"
            // compares on "Smith".
            string leftLast = leftWords.Last(w => !Regex.IsMatch(w, @"(?i)^(?:husband|wife|widow|widower)$"));
            string rightLast = rightWords.Last(w => !Regex.IsMatch(w, @"(?i)^(?:husband|wife|widow|widower)$"));
            double lastNameScore = 1.0 - (double)Distance(leftLast.ToUpperInvariant(), rightLast.ToUpperInvariant()) / Math.Max(leftLast.Length, rightLast.Length);
            // When the surnames score at least 0.67 and the first words start with the same
            // letter, the result is raised to at least 0.55 + 0.35 × surname score, which falls
            // between about 0.78 and 0.9. For example, "J. W. Smith" against "John Smith" has
            // identical surnames and both start with J, so the result is at least 0.9.
            if (lastNameScore >= 0.67 && char.ToUpperInvariant(leftWords[0][0]) == char.ToUpperInvariant(rightWords[0][0]))
            {
                whole = Math.Max(whole, 0.55 + lastNameScore * 0.35);
            }

            return whole;
        }

        /// <summary>
        /// With a null label, this takes the first date of any kind from each reading; otherwise it
        /// takes the date following FILED or RECORDED. Candidates are grouped by calendar day, and
        /// the largest group wins only if it holds two or more readings. For example, 3 Mar 1921, 3
        /// Mar 1921 and 8 Mar 1921 give 3 Mar 1921, while a single parsed reading gives false.
        /// </summary>
        private static bool TryResolveDateConsensus(IReadOnlyList<Reading> readings, string? label, out DateTime date)
        {
            date = default;
            var candidates = new List<DateTime>();
            foreach (var reading in readings)
            {
                if (label is null)
                {
                    if (TryFindAnyDate(reading.Text, out DateTime d))
                    {
                        candidates.Add(d);
                    }
                }
                else if (TryFindLabeledHistoricDate(reading.Text, label, out DateTime labeled))
                {
                    candidates.Add(labeled);
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            var sortedDates = candidates.GroupBy(d => d.Date).OrderByDescending(g => g.Count()).First();
            if (sortedDates.Count() < 2)
            {
                return false;
            }

            date = sortedDates.Key;
            return true;
        }

        /// <summary>
        /// Tries a full-date consensus first. If that fails, it counts votes for day, month and
        /// year separately, so readings that each show only part of the date can still add up to
        /// one date.
        /// </summary>
        private static bool TryResolveHistoricLabeledDateConsensus(IReadOnlyList<Reading> readings, string label, DateTime? corroboratingDate, out DateTime date)
        {
            if (TryResolveDateConsensus(readings, label, out date))
            {
                return true;
            }

            var dayVotes = new Dictionary<int, HashSet<string>>();
            var monthVotes = new Dictionary<int, HashSet<string>>();
            var yearVotes = new Dictionary<int, HashSet<string>>();

            foreach (var reading in readings)
            {
                if (TryFindPartialLabeledHistoricDate(reading.Text, label, out int? day, out int? month, out int? year))
                {
                    // A voter is identified by occurrence, engine and variant. Votes are stored in
                    // sets, so one voter can't be counted twice for the same value.
                    string voter = $"{reading.Occurrence}|{reading.Engine}|{reading.Variant}";
                    Add(dayVotes, day, voter);
                    Add(monthVotes, month, voter);
                    Add(yearVotes, year, voter);
                }
            }

            static void Add(Dictionary<int, HashSet<string>> votes, int? value, string voter)
            {
                if (value is null)
                {
                    return;
                }

                if (!votes.TryGetValue(value.Value, out HashSet<string>? voters))
                {
                    voters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    votes[value.Value] = voters;
                }

                voters.Add(voter);
            }

            // Day and month must each win a consensus, with 2 passed to TryGetConsensus; without
            // both, no date is produced.
            if (!TryGetConsensus(dayVotes, 2, out int resolvedDay, out _)
                || !TryGetConsensus(monthVotes, 2, out int resolvedMonth, out _))
            {
                return false;
            }

            bool resolvedYear = TryGetConsensus(yearVotes, 2, out int votedYear, out _);
            // For FILED only, if the year vote fails, a corroborating date's year is accepted when
            // at least one voter read that same year.
            if (!resolvedYear && label.Equals("FILED", StringComparison.OrdinalIgnoreCase) && corroboratingDate.HasValue)
            {
                if (yearVotes.TryGetValue(corroboratingDate.Value.Year, out var voters) && voters.Count >= 1)
                {
                    votedYear = corroboratingDate.Value.Year;
                    resolvedYear = true;
                }
            }

            if (!resolvedYear || votedYear < 1700 || votedYear > DateTime.Now.Year + 1)
            {
                return false;
            }

            // The constructor throws on impossible dates such as 31 April, and the catch turns
            // that into a false result.
            try
            {
                date = new DateTime(votedYear, resolvedMonth, resolvedDay);
                return true;
            }
            catch
            {
                date = default;
                return false;
            }
        }

        /// <summary>
        /// Within the label window, the month is the first alphabetic run of 3 to 10 letters that
        /// TryNormalizeMonth accepts. The day and year are found relative to where that month sits
        /// in the window.
        /// </summary>
        private static bool TryFindPartialLabeledHistoricDate(string value, string label, out int? day, out int? month, out int? year)
        {
            day = null;
            month = null;
            year = null;

            if (!TryGetLabeledHistoricDateWindow(value, label, out string window))
            {
                return false;
            }

            MatchCollection monthMatches = Regex.Matches(window, @"[A-Za-z]{3,10}");
            Match? monthMatch = null;
            foreach (Match m in monthMatches)
            {
                if (TryNormalizeMonth(m.Value, out int mVal))
                {
                    month = mVal;
                    monthMatch = m;
                    break;
                }
            }

            if (month is null || monthMatch is null)
            {
                return false;
            }

            // The day is the number closest before the month, found by scanning the matches in
            // reverse. In "Filed for record the 14th day of March 1921", that gives 14.
            foreach (Match dayMatch in Regex.Matches(window[..monthMatch.Index], @"(?<!\d)(?<day>\d{1,2})(?:st|nd|rd|th)?(?!\d)", RegexOptions.IgnoreCase).Cast<Match>().Reverse())
            {
                if (int.TryParse(dayMatch.Groups["day"].Value, out int d) && d >= 1 && d <= 31)
                {
                    day = d;
                    break;
                }
            }

            string afterMonth = window[(monthMatch.Index + monthMatch.Length)..];
            // If no day comes before the month, this takes a number from 1 to 31 found within 24
            // non-digit characters after it, as in "March 5, 1921".
            if (day is null)
            {
                var dayAfterMonth = Regex.Match(afterMonth, @"^\D{0,24}(?<day>\d{1,2})(?:st|nd|rd|th)?(?!\d)", RegexOptions.IgnoreCase);
                if (dayAfterMonth.Success && int.TryParse(dayAfterMonth.Groups["day"].Value, out int afterDay) && afterDay >= 1 && afterDay <= 31)
                {
                    day = afterDay;
                }
            }

            // The year is searched for only after the month, and spaces between its digits are
            // allowed: "19 21" becomes 1921.
            var yearMatch = Regex.Match(afterMonth, @"(?<!\d)(?<year>(?:17|18|19|20)\s*\d\s*\d)(?!\d)");
            if (yearMatch.Success && int.TryParse(Regex.Replace(yearMatch.Groups["year"].Value, @"\s+", string.Empty), out int y) && y >= 1700 && y <= 2100)
            {
                year = y;
            }

            return day is not null || month is not null || year is not null;
        }

        /// <summary>
        /// Finds the first token that passes as the label and returns up to 240 characters of the
        /// whitespace-collapsed text, starting at that token. Labels other than FILED and RECORDED
        /// never match.
        /// </summary>
        private static bool TryGetLabeledHistoricDateWindow(string value, string label, out string window)
        {
            window = string.Empty;
            string normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            if (normalized.Length == 0)
            {
                return false;
            }

            var words = Regex.Matches(normalized, @"[A-Za-z]+").Cast<Match>().ToList();
            for (int i = 0; i < words.Count; i++)
            {
                string token = words[i].Value.ToUpperInvariant();

                bool hasLabel = false;
                if (label.Equals("FILED", StringComparison.OrdinalIgnoreCase))
                {
                    // Very forgiving match for FILED
                    hasLabel = (token.Length >= 4 && token.Length <= 7 && Similar(token, "FILED", 2)) && 
                               words.Skip(i + 1).Take(5).Any(next => Similar(next.Value.ToUpperInvariant(), "RECORD", 2));
                }
                else if (label.Equals("RECORDED", StringComparison.OrdinalIgnoreCase))
                {
                    // The length floor of 7 stops shorter words from being taken as RECORDED just
                    // because Similar tolerates two differences.
                    hasLabel = (token.Length >= 7 && Similar(token, "RECORDED", 2));
                }

                if (hasLabel)
                {
                    int start = words[i].Index;
                    window = normalized.Substring(start, Math.Min(240, normalized.Length - start));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses a stricter regex than the window search: it needs an exact "FILED [FOR] RECORD", or
        /// "RECORDED" with a zero allowed in place of the O. Any label other than FILED uses the
        /// RECORDED pattern, and TryFindAnyDate then reads up to 220 characters after the match.
        /// </summary>
        private static bool TryFindLabeledHistoricDate(string value, string label, out DateTime date)
        {
            date = default;
            string normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ");
            string pattern = label.Equals("FILED", StringComparison.OrdinalIgnoreCase)
                ? @"(?i)\bFILED(?:\s+FOR)?\s+RECORD\b.{0,220}"
                : @"(?i)\bRECOR(?:D|0)ED\b.{0,220}";
            var match = Regex.Match(normalized, pattern);
            return match.Success && TryFindAnyDate(match.Value, out date);
        }

        private static bool TryFindAnyDate(string value, out DateTime date)
        {
            date = default;
            string normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ");
            // Numeric dates are read month first. An impossible value such as 13/02/1921 makes the
            // constructor throw, and the empty catch lets the text patterns run next.
            var numeric = Regex.Match(normalized, @"(?<!\d)(?<month>\d{1,2})\s*[/.-]\s*(?<day>\d{1,2})\s*[/.-]\s*(?<year>(?:17|18|19|20)\d{2})(?!\d)");
            if (numeric.Success && int.TryParse(numeric.Groups["month"].Value, out int nm) && int.TryParse(numeric.Groups["day"].Value, out int nd) && int.TryParse(numeric.Groups["year"].Value, out int ny) && ny >= 1700 && ny <= DateTime.Now.Year + 1)
            {
                try
                {
                    date = new DateTime(ny, nm, nd);
                    return true;
                }
                catch
                {
                }
            }

            string monthGroup = @"\b(?<month>[A-Za-z]{3,10})\b";
            string yearGroup = @"(?<year>(?:17|18|19|20)\s*\d\s*\d)(?!\d)";
            // Tries day-month-year first ("14th day of March, 1921") and then month-day-year
            // ("March 14, 1921"). Only the first regex match is checked, so if its month word
            // isn't a month, the method returns false without trying later text.
            var match = Regex.Match(normalized, @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,20}" + monthGroup + @"\D{0,20}" + yearGroup);
            if (!match.Success)
            {
                match = Regex.Match(normalized, @"(?i)" + monthGroup + @"\D{0,14}(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,20}" + yearGroup);
            }

            if (!match.Success)
            {
                return false;
            }

            if (!int.TryParse(match.Groups["day"].Value, out int day))
            {
                return false;
            }

            if (!int.TryParse(Regex.Replace(match.Groups["year"].Value, @"\s+", string.Empty), out int year))
            {
                return false;
            }

            if (!TryNormalizeMonth(match.Groups["month"].Value, out int month))
            {
                return false;
            }

            if (year < 1700 || year > DateTime.Now.Year + 1)
            {
                return false;
            }

            try
            {
                date = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A token that is a prefix of a month name returns that month at once, as a 1-based index
        /// into Months: "mar" gives the index of March.
        /// </summary>
        private static bool TryNormalizeMonth(string token, out int month)
        {
            month = 0;
            string clean = Regex.Replace(token ?? string.Empty, @"[^A-Za-z]", string.Empty).ToLowerInvariant();
            if (clean.Length < 3)
            {
                return false;
            }

            // A whole month name or its abbreviation, else the nearest month within one OCR error (two for long words).
            int bestDistance = clean.Length >= 7 ? 3 : clean.Length >= 5 ? 2 : 1;
            for (int i = 0; i < Months.Length; i++)
            {
                string candidate = Months[i].ToLowerInvariant();
                if (candidate.StartsWith(clean, StringComparison.OrdinalIgnoreCase))
                {
                    month = i + 1;
                    return true;
                }

                int distance = Distance(clean, candidate);
                // The comparison is strict, so a tie keeps the earlier month. For tokens of 3 or 4
                // letters the bar is distance 0, so in practice they match only as prefixes.
                if (distance < bestDistance)
                {
                    month = i + 1;
                    bestDistance = distance;
                }
            }

            return month > 0;
        }
    }
}
