using ClosedXML.Excel;
using GallaLor.classes;
using GallaLor.functions;

namespace GallaLor.Tests;

/// <summary>
/// These tests write to the shared settings database under Test* keys and the licence lockdown
/// flag.
/// </summary>
public class SuiteTests
{
    [Fact]
    public void RunsheetWriter_writes_headers_and_one_row_per_entry()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "runsheet.xlsx");
        var entries = new List<ParsedEntry>
        {
            new() { InstrumentName = "Warranty Deed", InstrumentDate = "1/5/1890", Book = "12", Page = "34", Grantor = "John Smith", Grantee = "Mary Jones" },
            new() { InstrumentName = "Mineral Deed", Book = "15", Page = "2", Grantor = "Mary Jones", Grantee = "Acme Oil" },
        };

        new RunsheetWriter().WriteRunsheet(path, entries);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("Runsheet");
        // Fifteen header cells, ending with "Abstractor's Notes" in column 15.
        Assert.Equal(15, sheet.Row(1).CellsUsed().Count());
        Assert.Equal("Abstractor's Notes", sheet.Cell(1, 15).GetString());
        // entries start on row 3, one row each
        Assert.Equal(4, sheet.LastRowUsed()!.RowNumber());
        // Column 13 holds the grantee.
        Assert.Equal("Mary Jones", sheet.Cell(3, 13).GetString());
        // Excel's dates start in 1900: an older date stays text, as Run2Flow reads it back.
        Assert.Equal("1/5/1890", sheet.Cell(3, 5).Value.ToString());
        Assert.Equal("Mineral Deed", sheet.Cell(4, 2).GetString());

        // Assert.Throws matches the exact type, so the writer has to throw a plain Exception, not
        // a subclass.
        var error = Assert.Throws<Exception>(() => new RunsheetWriter().WriteRunsheet(" ", entries));
        Assert.Equal("No output path was provided.", error.Message);
    }

    [Fact]
    public void RunSheetExporter_rows_read_back()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "export.xlsx");

        RunSheetExporter.Export(path, new List<RunSheetEntry>
        {
            new() { Number = 1, BookPage = "12/34", DocumentType = "Deed", Grantor = "John Smith", Grantee = "Mary Jones" },
        });

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("Runsheet");
        Assert.Equal("Book/Page", sheet.Cell("D1").GetString());
        Assert.Equal("12/34", sheet.Cell("D2").GetString());
        Assert.Equal("John Smith", sheet.Cell("F2").GetString());
    }

    [Fact]
    public async Task Settings_round_trip_and_licence_refuses_without_key()
    {
        GallaLorStorage.SaveSetting("TestText", "value 1");
        Assert.Equal("value 1", GallaLorStorage.GetSetting("TestText"));
        Assert.Equal("fallback", GallaLorStorage.GetSetting("TestMissing", "fallback"));
        // Boolean settings accept several spellings, case-insensitively.
        foreach (var spelling in new[] { "true", "1", "YES", "on" })
        {
            GallaLorStorage.SaveSetting("TestBool", spelling);
            Assert.True(GallaLorStorage.GetSettingBool("TestBool"));
        }
        GallaLorStorage.SaveSetting("TestBool", "no");
        // A stored "no" overrides the default of true.
        Assert.False(GallaLorStorage.GetSettingBool("TestBool", true));

        // With no licence key the check refuses and turns on the stored lockdown flag.
        Assert.False(await GallaLorLicenseIdentity.EnsureLicenseAllowedForProductAsync("R2F"));
        Assert.True(GallaLorStorage.GetSettingBool("LicenseLockdownActive"));
        Assert.True(GallaLorLicenseIdentity.IsLicenseLockedDown());
    }

    [Fact]
    public void TryLaunchUpdater_without_updater_reports_it()
    {
        Assert.False(GallaLorProductTools.TryLaunchUpdater(out var error));
        Assert.Equal("The updater is not installed with this application.", error);
    }
}
