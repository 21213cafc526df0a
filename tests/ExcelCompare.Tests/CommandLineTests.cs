/*
 * Drives ExcelCompare's command line, mostly in-process through the CommandLine helper and, for
 * the licence check, as a separate process under mono. The .xls reports it writes are then read
 * back through NPOI to check sheet names, text, fills and links. m_Folder and m_Store are set up
 * again for each test, because xUnit makes a new instance per test. Several tests also reach
 * private members of the run by their names through CommandLine.Field and CommandLine.Call, so
 * renaming those members breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NPOI.SS.UserModel;
using Xunit;
using static ExcelCompare.Tests.Books;

namespace ExcelCompare.Tests
{
    /// <summary>
    /// What the command line does: the licence check at the start, then, behind it, two
    /// spreadsheets, two folder trees, saved and imported profiles, and the options.
    /// </summary>
    public class CommandLineTests
    {
        private readonly string m_Folder = TempFolder();
        private readonly string m_Store = CommandLine.UseTemporaryStore();

        /// <summary>
        /// Fails the test unless the folder holds exactly one .xls file at its top level, and
        /// returns that file's path. GetFiles without a SearchOption does not look into subfolders.
        /// </summary>
        private string Report(string folder)
        {
            string[] reports = Directory.GetFiles(folder, "*.xls");
            Assert.Single(reports);
            return reports[0];
        }

        [Fact]
        public void TheStartRefusesWithoutALicence()
        {
            // a.xls and b.xls are never created, because the test expects the run to stop at the
            // licence check first.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelCompare.exe") + "\" -s1=a.xls -s2=b.xls");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("License key validation failed", output);
                // Only the low byte is compared. For example, an exit code of -1 gives -1 & 0xFF =
                // 255.
                Assert.Equal(255, process.ExitCode & 0xFF);
            }
        }

        [Fact]
        public void TwoSpreadsheetsGiveAReportOfTheirDifferences()
        {
            // b changes qty for id 1 from 3 to 4 and adds a row for id 3. The test expects these
            // to count as 2 differences.
            string a = Write(Path.Combine(m_Folder, "a.xls"), "Data", Rows(Row("id", "qty"), Row(1, 3), Row(2, 5)));
            string b = Write(Path.Combine(m_Folder, "b.xls"), "Data", Rows(Row("id", "qty"), Row(1, 4), Row(2, 5), Row(3, 1)));
            string reports = Path.Combine(m_Folder, "reports");

            string output = CommandLine.Run("-s1=" + a, "-s2=" + b, "-n=pair", "-p=" + reports);

            Assert.Contains("Workbook 1: " + a, output);
            Assert.Contains("Sheet: Data", output);
            string report = Report(reports);
            Assert.StartsWith("pair ", Path.GetFileName(report));
            IWorkbook book = Read(report);
            Assert.Equal("Summary", book.GetSheetName(0));
            Assert.Equal("Summary: 2 differences found", Lines(book.GetSheetAt(0))[0]);
            ISheet sheet = book.GetSheet("a");
            List<string> lines = Lines(sheet);
            // A differing row shows as two consecutive lines, first book then second. Only column
            // 2, the qty cell that changed, is filled, and column 0 holds a text link back to the
            // first file.
            int row = lines.IndexOf("Row 2|1|3");
            Assert.Equal("Row 2|1|4", lines[row + 1]);
            Assert.True(Filled(Cell(sheet, row, 2)));
            Assert.False(Filled(Cell(sheet, row, 1)));
            Assert.Equal(CellType.String, Cell(sheet, row, 0).CellType);
            Assert.Contains(Path.GetFullPath(a), Cell(sheet, row, 0).Hyperlink.Address);
            Assert.Contains(lines, line => line.EndsWith("1 rows at end of second worksheet."));
        }

        [Fact]
        public void TwoFolderTreesArePairedByNameIntoOneReport()
        {
            // This name is 36 characters long. The expected sheet names are cut to Excel's limit
            // of 31: "Quarterly figures of each branc" is 31, and "Quarterly figures of each b"
            // (27) plus " (2)" is also 31.
            string x = "Quarterly figures of each branch.xls";
            Write(Path.Combine(m_Folder, "one", x), "S", Rows(Row("a", 1)));
            Write(Path.Combine(m_Folder, "two", x), "S", Rows(Row("a", 2)));
            Write(Path.Combine(m_Folder, "one", "sub", x), "S", Rows(Row("b")));
            Write(Path.Combine(m_Folder, "two", "sub", x), "S", Rows(Row("c")));
            Write(Path.Combine(m_Folder, "one", "sub", "Summary.xls"), "S", Rows(Row("d")));
            Write(Path.Combine(m_Folder, "two", "sub", "Summary.xls"), "S", Rows(Row("e")));
            Write(Path.Combine(m_Folder, "two", "only.xls"), "S", Rows(Row("c")));

            // The report goes to m_Folder itself, while the inputs sit in its subfolders, so
            // Report still finds one file. only.xls has no partner and adds no sheet, which leaves
            // 3 pairs: 3 differences and 4 sheets with the summary. The third pair's sheet becomes
            // "Summary (2)" because the report's own summary sheet already holds "Summary".
            string output = CommandLine.Run("-s1=" + Path.Combine(m_Folder, "one"), "-s2=" + Path.Combine(m_Folder, "two"), "-p=" + m_Folder);

            Assert.Contains("Scanning folders", output);
            IWorkbook book = Read(Report(m_Folder));
            Assert.Equal("Summary: 3 differences found", Lines(book.GetSheetAt(0))[0]);
            Assert.Equal(4, book.NumberOfSheets);
            Assert.NotNull(book.GetSheet("Quarterly figures of each branc"));
            Assert.NotNull(book.GetSheet("Quarterly figures of each b (2)"));
            Assert.NotNull(book.GetSheet("Summary (2)"));
        }

        [Fact]
        public void SavedAndImportedProfilesRunAndTheRunDateIsStored()
        {
            // Both profiles are saved through the default store path. Exported is also written to
            // an XML file with its own report folder, so the -f run can be told apart from the
            // named run by where its report lands.
            ProfileList store = new ProfileList();
            store.Load(ProfileList.GetDefaultProfilePath());
            store.PopulateTable();
            Profile saved = store.NewProfile("Saved");
            saved.Spreadsheet1 = Write(Path.Combine(m_Folder, "a.xls"), "S", Rows(Row(1)));
            saved.Spreadsheet2 = Write(Path.Combine(m_Folder, "b.xls"), "S", Rows(Row(2)));
            saved.ReportPath = Path.Combine(m_Folder, "saved");
            store.SaveProfile(saved);
            Profile exported = store.CopyProfile("Saved", "Exported");
            exported.ReportPath = Path.Combine(m_Folder, "imported");
            store.SaveProfile(exported);
            string file = Path.Combine(m_Folder, "exported.xml");
            Assert.True(store.ExportProfile("Exported", file));

            // Profile names and -f files are mixed in one call. The missing name and the missing
            // file each give a message, while the other two still produce their reports.
            string output = CommandLine.Run("Saved", "-f=" + file, "Missing", "-f=" + Path.Combine(m_Folder, "none.xml"));

            Assert.StartsWith("Saved ", Path.GetFileName(Report(saved.ReportPath)));
            Assert.StartsWith("Exported ", Path.GetFileName(Report(exported.ReportPath)));
            Assert.Contains("Profile 'Missing' not found", output);
            Assert.Contains("none.xml' not found", output);
            ProfileList reloaded = new ProfileList();
            reloaded.Load(ProfileList.GetDefaultProfilePath());
            // A fresh ProfileList is loaded so that the stored run date is checked, not the object
            // held in memory.
            Assert.NotEqual(DateTime.MinValue, reloaded.FindProfile("Saved").LastRun);
        }

        [Fact]
        public void AMissingInputGivesItsErrorAndNoReport()
        {
            string a = Write(Path.Combine(m_Folder, "a.xls"), "S", Rows(Row(1)));
            // This first Run only fills the private fields that the lines below read by name. -v
            // sets viewReport, as the last test checks.
            CommandLine.Run("-p=" + m_Folder, "-v");
            Profile profile = CommandLine.Field<ProfileList>("m_Profiles").NewProfile("Broken");
            profile.Spreadsheet1 = a;
            profile.Spreadsheet2 = Path.Combine(m_Folder, "gone.xls");
            string output = CommandLine.Capture(() => CommandLine.Call("runProfile", profile));

            CompareXL comparer = CommandLine.Field<CompareXL>("m_Comparer");
            Assert.Contains("Spreadsheet '" + profile.Spreadsheet2 + "' does not exist", comparer.Errors.ToString());
            // The failed run leaves LastRun unset and writes no report, so the folder keeps only
            // the input a.xls.
            Assert.Equal(DateTime.MinValue, profile.LastRun);
            Assert.Contains("The report file no longer exists.", output);
            Assert.Equal(new[] { a }, Directory.GetFiles(m_Folder, "*.xls"));
        }

        [Fact]
        public void OptionsAreParsedAsMainReadsThem()
        {
            // The first -s1 wins, and -file is taken as -f. "bare" becomes a profile name, while
            // profileName is expected to end up empty even though -n=name is given. -k and -v set
            // keyNeeded and viewReport.
            CommandLine.Run("-s1=a", "-s1=b", "-file=p.xml", "-n=name", "-k", "-v", "-", "bare");

            Assert.Equal("a", CommandLine.Field<string>("source1"));
            Assert.Equal(new List<string> { "p.xml" }, CommandLine.Field<List<string>>("profileFileNames"));
            Assert.Equal(new List<string> { "bare" }, CommandLine.Field<List<string>>("profileNames"));
            Assert.Equal(String.Empty, CommandLine.Field<string>("profileName"));
            Assert.True(CommandLine.Field<bool>("keyNeeded"));
            Assert.True(CommandLine.Field<bool>("viewReport"));
        }
    }
}
