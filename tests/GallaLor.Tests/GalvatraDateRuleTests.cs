using System.Reflection;
using GallaLor.functions;

namespace GallaLor.Tests;

// The historic deed extractor's date, acreage and party helpers (private statics of an internal class, called as the class calls them).
public class GalvatraDateRuleTests
{
    private static readonly Type Extractor = typeof(PdfOcrBatchProcessor).Assembly.GetType("GallaLor.functions.GalvatraHistoricDeedFormExtractor")!;

    /// <summary>
    /// MethodInfo.Invoke writes out and ref results back into args, so parsed values are read from
    /// Args by position. The cast requires the method to return bool.
    /// </summary>
    private static (bool Found, object?[] Args) Call(string method, params object?[] args)
    {
        var found = (bool)Extractor.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;
        return (found, args);
    }

    /// <summary>
    /// ManuscriptRow is a private nested type, so the list is made as List&lt;ManuscriptRow&gt;
    /// through reflection. A List&lt;object&gt; would not bind to the method's parameter.
    /// </summary>
    private static object Rows(string text)
    {
        var rowType = Extractor.GetNestedType("ManuscriptRow", BindingFlags.NonPublic)!;
        var rows = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(rowType))!;
        foreach (var variant in new[] { 2600, 3000, 12600 }) // two detector passes and a V6 reread
            rows.Add(Activator.CreateInstance(rowType, text, 0, 100, 400, 30, variant, 0.9));
        return rows;
    }

    [Fact]
    public void Month_words_and_dates_read_as_their_own_month()
    {
        // An OCR misreading such as "Septembcr" still maps to its month. Short words and names
        // that share letters with month names must not match.
        Assert.Equal(7, Call("TryNormalizeMonth", "July", 0).Args[1]);
        Assert.Equal(9, Call("TryNormalizeMonth", "Septembcr", 0).Args[1]);
        foreach (var word in new[] { "day", "was", "any", "Mary", "Jane", "deceased" })
            Assert.False(Call("TryNormalizeMonth", word, 0).Found, word);

        Assert.Equal(new DateTime(1890, 7, 5), Call("TryFindAnyDate", "this 5th day of July 1890", null).Args[1]);
        Assert.Equal(new DateTime(1891, 2, 3), Call("TryFindAnyDate", "the 3rd day of February, 1891", null).Args[1]);
        Assert.Equal(new DateTime(1879, 8, 12), Call("TryFindAnyDate", "the 12th day of August 1879", null).Args[1]);
        Assert.Equal(new DateTime(1890, 7, 5), Call("TryFindAnyDate", "July 5, 1890", null).Args[1]);

        // The partial date comes back as day, month and year in out arguments 2, 3 and 4, read
        // here as int?.
        var filed = Call("TryFindPartialLabeledHistoricDate", "Filed for record the 10th day of March A.D. 1891", "FILED", null, null, null).Args;
        Assert.Equal((10, 3, 1891), ((int?)filed[2], (int?)filed[3], (int?)filed[4]));

        Assert.Equal(new DateTime(1887, 7, 5), Call("TryResolveManuscriptExecutionDate", Rows("fifth day of July A.D. 1887"), null).Args[1]);
        // Spelt ordinals are read in any case and across two words: "twenty first" gives 21.
        Assert.Equal(21, Call("TryResolveOrdinalDay", "this twenty first day of", 0).Args[1]);
        Assert.Equal(23, Call("TryResolveOrdinalDay", "the Twenty Third day", 0).Args[1]);
        Assert.Equal(5, Call("TryResolveOrdinalDay", "the fifth day", 0).Args[1]);
    }

    [Fact]
    public void Acreage_words_and_party_titles_read_as_written()
    {
        // Short common words are no number words: "on" is not "one", "the" is not "three".
        Assert.Equal("20 acres", Call("TryParseLocalizedAcreage", "containing twenty acres on the north", true, null, 0).Args[2]);
        Assert.Equal("20-1/4 acres", Call("TryParseLocalizedAcreage", "twenty acres in the tract, one fourth (1/4)", true, null, 0).Args[2]);

        var party = Extractor.GetMethod("NormalizeHistoricParty", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("Mrs. Mary Smith", party.Invoke(null, new object[] { "MRS Mary Smith", false }));
        Assert.Equal("Mr. John Smith", party.Invoke(null, new object[] { "Mr John Smith", false }));
    }
}
