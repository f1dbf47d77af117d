/*
 * Static helpers that judge whether recognized text or word boxes look like a historic Texas deed,
 * and that read the deed's execution date from manuscript rows. The date resolver reads a day and
 * month from rows containing DAY and picks the pair seen under the most distinct Variant values.
 * It then collects the year from rows near the winning rows: each "A.D." fragment becomes a
 * four-slot digit mask, and the slots are put to a vote across Variant groups folded by
 * BaseIdentityVariant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions
{
    internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
    {
        /// <summary>
        /// Letters are kept and uppercased, so "Said," tests as SAID; an empty result also counts
        /// as a stop token. Listed words of seven or more letters accept a Distance of 1, while
        /// shorter ones need an exact match.
        /// </summary>
        private static bool IsIdentityStopToken(string token) { string t = Regex.Replace(token ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant(); string[] s = new[]{"AND","THE","THIS","THAT","THESE","SAID","STATE","COUNTY","TEXAS","DEED","WITNESS","BEFORE","SIGNED","PRESENCE","HEIRS","ASSIGNS","FOREVER","LAND","ACRE","ACRES","ROOD","ROODS","POLE","POLES","DAY","MARCH","HANDS","SEAL","EXAMINED","KNOWN","PERSON","PERSONALLY","APPEARED","WIFE","HUSBAND","GRANT","SELL","CONVEY","TOGETHER","BEGINNING","CONTAINING","RIGHT","TITLE","INTEREST","HAVE","HOLD","FROM","WITH","INTO","UNTO"}; return t.Length == 0 || s.Any(x => Distance(t, x) <= (x.Length >= 7 ? 1 : 0)); }
        /// <summary>
        /// Folds variant numbers into a shared base, e.g. 10042 becomes 42 and 20345 becomes 300,
        /// while values under 10000 pass through unchanged.
        /// </summary>
        private static int BaseIdentityVariant(int variant) { if (variant >= 20000) return ((variant - 20000) / 100) * 100; if (variant >= 10000) return variant - 10000; return variant; }
        /// <summary>
        /// Non-letters are dropped before casing, e.g. "o'BRIEN" becomes "Obrien".
        /// </summary>
        private static string TitleIdentity(string value) { string t = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToLowerInvariant(); return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t.Substring(1) : string.Empty; }
        /// <summary>
        /// The month is the first entry of Months found in the row, numbered from 1. Ties between
        /// day/month groups fall to the highest row Score. The year is taken only from rows within
        /// 80 Y units of a winning row, and must not lie after the current year. The DateTime
        /// constructor throws on impossible dates such as 31 February, which the catch turns into
        /// false.
        /// </summary>
        private static bool TryResolveManuscriptExecutionDate(IReadOnlyList<ManuscriptRow> rows, out DateTime date) { date = default; List<(ManuscriptRow Row,int Day,int Month)> c=new(); foreach(var r in rows){int m=0;for(int i=0;i<Months.Length;i++) if(RowContainsNearToken(r.Text,Months[i],Months[i].Length>=5?1:0)){m=i+1;break;}if(m==0)continue;if(Regex.IsMatch(r.Text,@"(?i)\bDAY\b") && TryResolveOrdinalDay(r.Text, out int d))c.Add((r,d,m));} if(c.Count==0)return false; var best=c.GroupBy(x=>new{x.Day,x.Month}).OrderByDescending(g=>g.Select(y=>y.Row.Variant).Distinct().Count()).ThenByDescending(g=>g.Max(y=>y.Row.Score)).First(); int day=best.Key.Day,month=best.Key.Month; if(!TryResolveHistoricYearConsensus(rows.Where(r=>best.Any(a=>Math.Abs(r.Y-a.Row.Y)<=80)).ToList(), out int year)||year<1700||year>DateTime.Now.Year)return false; try{date=new DateTime(year,month,day);return true;}catch{return false;} }
        /// <summary>
        /// Only the first token matching DAY is used, and it must have a token before it. A digit
        /// token from 1 to 31 wins outright; otherwise the single-word ordinal is kept as a
        /// fallback.
        /// </summary>
        private static bool TryResolveOrdinalDay(string text, out int day)
        { day=0; var ordinal=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase){["FIRST"]=1,["SECOND"]=2,["THIRD"]=3,["FOURTH"]=4,["FIFTH"]=5,["SIXTH"]=6,["SEVENTH"]=7,["EIGHTH"]=8,["NINTH"]=9,["TENTH"]=10,["ELEVENTH"]=11,["TWELFTH"]=12,["THIRTEENTH"]=13,["FOURTEENTH"]=14,["FIFTEENTH"]=15,["SIXTEENTH"]=16,["SEVENTEENTH"]=17,["EIGHTEENTH"]=18,["NINETEENTH"]=19,["TWENTIETH"]=20,["THIRTIETH"]=30}; string[] t=Regex.Matches(text??String.Empty,"[A-Za-z]+|\\d+").Cast<Match>().Select(m=>m.Value).ToArray(); int da=Array.FindIndex(t,x=>Similar(x,"DAY",0)); if(da<=0)return false; if(Int32.TryParse(t[da-1],out int n) && n>=1 && n<=31){day=n;return true;} string prior=t[da-1].ToUpperInvariant(); var one=ordinal.FirstOrDefault(kv=>Similar(prior,kv.Key,kv.Key.Length>=8?1:0)); if(!String.IsNullOrEmpty(one.Key)){day=one.Value;}
 // Compound ordinals override the fallback: for "twenty first day", FIRST gives 1, then TWENTY
 // plus FIRST gives 21.
 if(da >= 2)
 {
  var tens = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase){["TWENTY"]=20,["THIRTY"]=30};
  var units = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase){["FIRST"]=1,["SECOND"]=2,["THIRD"]=3,["FOURTH"]=4,["FIFTH"]=5,["SIXTH"]=6,["SEVENTH"]=7,["EIGHTH"]=8,["NINTH"]=9};
  string priorWord = t[da - 2].ToUpperInvariant();
  string unit = t[da - 1].ToUpperInvariant();
  var tenMatch = tens.FirstOrDefault(kv => Similar(priorWord, kv.Key, 1));
  var unitMatch = units.FirstOrDefault(kv => Similar(unit, kv.Key, 1));
  if(!string.IsNullOrEmpty(tenMatch.Key) && !string.IsNullOrEmpty(unitMatch.Key) && tenMatch.Value + unitMatch.Value <= 31) { day = tenMatch.Value + unitMatch.Value; return true; }
 }
 return day > 0; }
        /// <summary>
        /// The regex takes 2 to 10 characters after "A.D." on the same line.
        /// </summary>
        private static bool TryResolveHistoricYearConsensus(IReadOnlyList<ManuscriptRow> rows, out int year)
        { year=0; var matches=new List<(int Variant,char?[] Digits)>(); foreach(var r in rows){var m=Regex.Match(r.Text??String.Empty,@"(?i)A\.?\s*D\.?\s*([^\r\n]{2,10})"); if(m.Success){var d=BuildHistoricYearMask(m.Groups[1].Value); if(d!=null)matches.Add((r.Variant,d));}}
 // Both variant ranges, under 10000 and from 10000, must be represented. For each slot, a base
 // group votes only if its top digit has no tie. At least two groups must agree on one digit with
 // no tied rival, e.g. group votes 4, 4, 5 give 4.
 if(matches.Count<2 || !matches.Any(m=>m.Variant<10000) || !matches.Any(m=>m.Variant>=10000))return false; var digits=new char[4]; for(int pos=0;pos<4;pos++){var winners=matches.Where(m=>m.Digits[pos].HasValue).GroupBy(m=>BaseIdentityVariant(m.Variant)).Select(g=>g.GroupBy(m=>m.Digits[pos].Value).Select(v=>new{Digit=v.Key,Count=v.Count()}).OrderByDescending(v=>v.Count).ThenBy(v=>v.Digit).ToList()).Where(v=>v.Count>0 && (v.Count==1 || v[0].Count>v[1].Count)).Select(v=>v[0].Digit).ToList(); if(winners.Count<2)return false; var distinct=winners.GroupBy(v=>v).Select(g=>new{Digit=g.Key,Count=g.Count()}).OrderByDescending(g=>g.Count).ThenBy(g=>g.Digit).ToList(); if(distinct.Count==0 || distinct[0].Count<2 || (distinct.Count>1 && distinct[0].Count==distinct[1].Count))return false; digits[pos]=distinct[0].Digit;} return Int32.TryParse(new string(digits),out year) && year>=1700 && year<=2099; }
        private static char?[] BuildHistoricYearMask(string raw)
        {
            // Digits fill slots. Before two digits are read, other characters are skipped. After
            // that, one whitespace run or each letter or #, &, * or ? leaves an empty slot. For
            // example, "18 5" gives 1, 8, empty, 5.
            string s=(raw??string.Empty).TrimStart(); if(s.Length<2)return null;
            var o=new List<char?>(4);
            bool skipped=false;
            foreach(char c in s)
            {
                if(o.Count>=4)break;
                if(char.IsDigit(c)){o.Add(c);skipped=false;continue;}
                if(o.Count<2)continue;
                if(char.IsWhiteSpace(c))
                {
                    if(!skipped && o.Count<4){o.Add(null);skipped=true;}
                    continue;
                }
                if(char.IsLetter(c) || c is '#' || c is '&' || c is '*' || c is '?')
                {
                    o.Add(null);
                    skipped=true;
                }
            }
            // The mask must start with 17, 18 or 19 and have at least three slots.
            if(o.Count<3 || o[0]!='1' || o[1] is not ('7' or '8' or '9'))return null;
            while(o.Count<4)o.Add(null); return o.Take(4).ToArray();
        }
        /// <summary>
        /// Flags cover an opening phrase, a state or county heading, a conveyance verb and other
        /// deed terms. The text passes with opening plus heading, opening plus verb, or heading
        /// plus verb plus another term.
        /// </summary>
        private static bool LooksLikeHistoricDeedText(string text)
        { string t=text??String.Empty; bool i=Regex.IsMatch(t,@"(?i)KNOW\s+ALL\s+M[EA]N|PRESENTS"),s=Regex.IsMatch(t,@"(?i)STATE\s+OF\s+TEXAS|COUNTY\s+OF\s+[A-Z]"),c=Regex.IsMatch(t,@"(?i)GRANT|SELL|SOLD|CONVEY"),d=Regex.IsMatch(t,@"(?i)DOLLARS|TO\s+HAVE\s+AND\s+TO\s+HOLD|WARRANT|WITNESS"); return (i&&s)||(i&&c)||(s&&c&&d); }
        /// <summary>
        /// Position is judged from Y against the bitmap height. PRESENTS or THAT near the top
        /// scores 2, other cues score 1 each, and 3 points pass, e.g. top PRESENTS plus TEXAS.
        /// </summary>
        private static bool LooksLikeHistoricLayout(IReadOnlyList<WordBox> words, SKBitmap source)
        { int s=0; if(words.Any(w=>w.Y<source.Height*.35 && Similar(w.Text,"PRESENTS",2)))s+=2; if(words.Any(w=>w.Y<source.Height*.35 && Similar(w.Text,"THAT",1)))s+=2; if(words.Any(w=>w.Y<source.Height*.40 && Similar(w.Text,"DOLLARS",2)))s++; if(words.Any(w=>Similar(w.Text,"TEXAS",1)))s++; if(words.Any(w=>Similar(w.Text,"COUNTY",2)))s++; if(words.Any(w=>w.Y>source.Height*.45 && Similar(w.Text,"WITNESS",2)))s++; return s>=3; }
    }

}
