namespace GallaLor.functions;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Exit codes: 0 means success, 1 means a usage error or failure, and 2 means the license
        // was refused.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: GALVATRA <folder of deed PDFs> [output folder]");
            return 1;
        }

        // The license is checked before any PDF is read.
        if (!await GallaLorLicenseIdentity.EnsureLicenseAllowedForProductAsync(GallaLorLicenseIdentity.GALVATRAProductCode))
        {
            Console.Error.WriteLine("GALVATRA is not available for this license.");
            return 2;
        }

        try
        {
            var progress = new Progress<PdfOcrBatchProgress>(p => Console.WriteLine($"{p.Percent,3}% {p.Status}"));
            var result = await new PdfOcrBatchProcessor().ProcessDirectoryAsync(args[0], args.Length > 1 ? args[1] : string.Empty, progress);
            Console.WriteLine("Runsheet: " + result.RunsheetPath);
            // A missing flowchart still counts as success; its error text is shown instead of a
            // path.
            Console.WriteLine("Flowchart: " + (string.IsNullOrEmpty(result.FlowchartPath) ? "(not created) " + result.FlowchartError : result.FlowchartPath));
            Console.WriteLine("Summary: " + result.SummaryPath);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
