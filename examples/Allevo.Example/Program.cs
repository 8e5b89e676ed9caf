/*
 * Checks the license on this machine and optionally activates a key given as the fourth argument.
 * It stops unless the license is usable and the second product code is enabled. Otherwise it reads
 * a table, renders the template once per row with that row's columns as tokens, and records each
 * result in a JobContext, which then writes the xlsx report. Exit code 2 means too few arguments,
 * 1 means the license blocks the run, and 0 means the report was written.
 */
using System;
using Allevo.Core.Catalog;
using Allevo.Core.Excel;
using Allevo.Core.Licensing;
using Allevo.Core.Localization;
using Allevo.Core.Logging;
using Allevo.Core.Text;
using Allevo.Core.UI;

namespace Allevo.Example
{
    /// <summary>
    /// Uses the library as an add-in does: checks the SWPLUS license, then names a file for each row
    /// of a table from a template and writes the job's report.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Table, template and report path are required; the license key is the only optional
            // argument.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: mono Allevo.Example.exe TABLE(.xlsx|.csv) TEMPLATE REPORT.xlsx [LICENSE-KEY]");
                return 2;
            }
            Log.Init("Allevo.Example");

            var license = LicenseManager.ForMachine(Products.SwPlus, "1.0.0");
            license.Evaluate();
            // The state's value text is appended to "License.State." to form a localization key,
            // so each state needs a matching entry.
            Console.WriteLine("License: " + L.T("License.State." + license.State) + ", days left: " + license.DaysLeft);
            if (args.Length > 3)
            {
                // The state printed above is from before activation. A refused activation does not
                // end the run here; the usability check below decides with the license as it
                // stands after this call.
                var r = license.Activate(args[3]);
                Console.WriteLine(r.Ok ? "Activation: Ok" : "Activation refused: " + r.ErrorCode + " — " + r.Message);
            }
            if (!license.IsUsable || !license.IsEnabled(Products.PackFlow))
            {
                Console.Error.WriteLine(ProductCatalog.Instance.DisplayName(Products.PackFlow) + " cannot run: "
                    + L.T("License.State." + license.State) + (license.InvalidReason != null ? " (" + license.InvalidReason + ")" : ""));
                return 1;
            }

            // Per the tests, rows are keyed by header, lookups ignore case, fully blank rows are
            // skipped and missing cells read as "".
            var rows = XlsxReader.ReadTable(args[0]);
            var job = new JobContext { Total = rows.Count };
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Next comes before Add because Add labels its result with the item set here, "row
                // 1" for index 0.
                job.Next("row " + (i + 1));
                // The resolver returns the row's cell for a column name, or null when the row has
                // no such column; the second lambda argument is not used.
                string name = TokenTemplate.Render(args[1], (column, arg) => row.TryGetValue(column, out var v) ? v : null);
                // A name made only of whitespace counts as empty and becomes a warning; the loop
                // still continues with the next row.
                if (string.IsNullOrWhiteSpace(name)) job.Add(ResultStatus.Warning, "empty name");
                else job.Add(ResultStatus.Ok, name);
            }
            job.ExportReport(args[2], "File names");
            Console.WriteLine("Rows: " + job.Done + ", ok: " + job.Count(ResultStatus.Ok) + ", warnings: "
                + job.Count(ResultStatus.Warning) + ", report: " + args[2]);
            return 0;
        }
    }
}
