/*
 * Runs CompareXL end to end against small .xls inputs and reads the written report back to check
 * its lines, counts and cell styling. Each test writes its inputs with the Books helpers into this
 * instance's temporary folder, builds a Profile with Pair for two files or Folders for two
 * directories, and calls CompareProfile through Compare. The report path then comes from
 * comparer.FileName. Summary reads the first line of the report's first sheet, where the 'Summary:
 * N differences found' text lands, so most tests can assert on one string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;
using static ExcelCompare.Tests.Books;

namespace ExcelCompare.Tests
{
    /// <summary>
    /// The comparison's rules, through CompareXL as the program runs it: filters, limits, row
    /// resynchronisation, report options, the evaluation stop and the errors.
    /// </summary>
    public class CompareRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder and
        /// no input or report carries over between tests.
        /// </summary>
        private readonly string m_Folder = TempFolder();

        private string Book(string name, params object[] sheets)
        {
            // The name may hold subfolders such as one/keep.xls, because Write creates the missing
            // directories.
            return Write(Path.Combine(m_Folder, name), sheets);
        }

        private Profile Pair(string file1, string file2)
        {
            Profile profile = new Profile("P");
            profile.Spreadsheet1 = file1;
            profile.Spreadsheet2 = file2;
            profile.ReportPath = Path.Combine(m_Folder, "reports");
            // Keeping the run time out of the report name keeps it plain; the template test turns
            // this on to check the time-stamped form.
            profile.AppendDateTimeToReport = false;
            return profile;
        }

        private Profile Folders()
        {
            // Folder mode reads Folder1 and Folder2, so the two spreadsheet paths are left empty.
            Profile profile = Pair("", "");
            profile.CompareFolders = true;
            profile.Folder1 = Path.Combine(m_Folder, "one");
            profile.Folder2 = Path.Combine(m_Folder, "two");
            return profile;
        }

        /// <summary>
        /// The evaluation flag has to be set before CompareProfile, because it caps the run at ten
        /// differences, as the evaluation test shows.
        /// </summary>
        private static CompareXL Compare(Profile profile, bool evaluation)
        {
            CompareXL comparer = new CompareXL();
            comparer.EvaluationVersion = evaluation;
            comparer.CompareProfile(profile);
            return comparer;
        }

        private static string Summary(CompareXL comparer)
        {
            return Lines(Read(comparer.FileName).GetSheetAt(0))[0];
        }

        /// <summary>
        /// Makes rows of ("r" + i, i + offset). With offset 1 against offset 0, every row differs
        /// in its second cell: for count 3 that is r0|0, r1|1, r2|2 against r0|1, r1|2, r2|3. Each
        /// row is then one difference, which the limit tests rely on.
        /// </summary>
        private static object[][] Numbered(int count, int offset)
        {
            object[][] rows = new object[count][];
            for (int i = 0; i < count; i++)
                rows[i] = Row("r" + i, i + offset);
            return rows;
        }

        [Fact]
        public void FoldersWorkbooksAndWorksheetsAreFilteredByWildcardsOrRegularExpressions()
        {
            foreach (string side in new[] { "one", "two" })
            {
                // The single cell holds "one" or "two", so every sheet that is compared
                // contributes exactly one difference.
                object[][] rows = Rows(Row(side));
                Book(Path.Combine(side, "keep.xls"), "Data1", rows, "Data2", rows, "Notes", rows);
                Book(Path.Combine(side, "skip.xls"), "Data1", rows);
                Book(Path.Combine(side, "Old", "keep2.xls"), "Data1", rows);
            }
            Profile profile = Folders();
            // "Ol?" drops folder Old and with it keep2.xls, and "ke*" then leaves only keep.xls.
            // "Data*" keeps Data1 and Data2, and "data2" still removes Data2. That last match
            // ignores case, since only one sheet is compared.
            profile.ProfileFilter.ExcludeFolders = "Ol?";
            profile.ProfileFilter.IncludeWB = "ke*";
            profile.ProfileFilter.IncludeWS = "Data*";
            profile.ProfileFilter.ExcludeWS = "data2";

            CompareXL comparer = Compare(profile, false);

            Assert.Equal("Summary: 1 difference found", Summary(comparer));
            Assert.Equal(1, comparer.NumWBCompared);
            Assert.Equal(1, comparer.NumWSCompared);
            // The report holds the summary sheet plus one sheet for the one workbook that differs.
            Assert.Equal(2, Read(comparer.FileName).NumberOfSheets);

            profile.ProfileFilter.UseRegularExPressions = true;
            profile.ProfileFilter.ExcludeFolders = "^Ol$";
            // The anchored pattern matches both keep.xls and skip.xls, so workbook names are
            // matched without their extension. Data[12] then gives Data1 in both workbooks plus
            // Data2 in keep, which is three sheets.
            profile.ProfileFilter.IncludeWB = "^(keep|skip)$";
            profile.ProfileFilter.IncludeWS = "Data[12]";
            profile.ProfileFilter.ExcludeWS = "";
            comparer = Compare(profile, false);
            Assert.Equal(2, comparer.NumWBCompared);
            Assert.Equal(3, comparer.NumWSCompared);
        }

        [Fact]
        public void RegionFiltersTakeNamedRangesAndSheetRanges()
        {
            // Rows 1 to 4 of rows2 differ from the all-ones rows1 at A1 and B1, B2, C3 and A4, so
            // each sheet has four differing rows.
            object[][] rows1 = Rows(Row(1, 1, 1), Row(1, 1, 1), Row(1, 1, 1), Row(1, 1, 1));
            object[][] rows2 = Rows(Row(2, 2, 1), Row(1, 2, 1), Row(1, 1, 2), Row(2, 1, 1));
            string[] files = { Book("a.xls", "S", rows1, "T", rows1), Book("b.xls", "S", rows2, "T", rows2) };
            foreach (string file in files)
            {
                HSSFWorkbook book = Read(file);
                // Top names S!A1:C2. Both is a three-dimensional reference to A4 across sheets S
                // through T.
                book.CreateName().NameName = "Top";
                book.GetName("Top").RefersToFormula = "S!$A$1:$C$2";
                book.CreateName().NameName = "Both";
                book.GetName("Both").RefersToFormula = "S:T!$A$4";
                // Read has already closed its stream, so the same file can be recreated here with
                // the new names.
                using (FileStream stream = File.Create(file))
                    book.Write(stream, false);
            }
            Profile profile = Pair(files[0], files[1]);
            profile.ProfileFilter.IncludeRegions = "Top";
            // Top covers only S, so S keeps rows 1 and 2. Excluding column B leaves row 1 (A1) and
            // clears row 2 (B2 only), giving S|1. T is untouched and keeps all four differing
            // rows, giving T|4, so counts are per differing row.
            profile.ProfileFilter.ExcludeRegions = "=S!B:B";
            List<string> summary = Lines(Read(Compare(profile, false).FileName).GetSheetAt(0));
            Assert.Contains("S|1", summary);
            Assert.Contains("T|4", summary);

            profile.ProfileFilter.IncludeRegions = "";
            // Both removes A4 on both sheets and =*!1:2 removes rows 1 and 2 on every sheet, which
            // leaves row 3 of S and row 3 of T.
            profile.ProfileFilter.ExcludeRegions = "Both,=*!1:2";
            Assert.Equal("Summary: 2 differences found", Summary(Compare(profile, false)));

            // A reference with no sheet name raises no error here, and all eight differing rows,
            // four per sheet, are still counted.
            profile.ProfileFilter.ExcludeRegions = "=A1:C2";
            CompareXL comparer = Compare(profile, false);
            Assert.True(comparer.IsValid, comparer.Errors.ToString());
            Assert.Equal(8, comparer.NumOverallDifferences);
        }

        [Fact]
        public void TheThreeDifferenceLimitsStopTheirPartOfTheComparison()
        {
            object[][] rows = Numbered(3, 0);
            object[][] changed = Numbered(3, 1);
            Profile profile = Pair(Book("c.xls", "S", rows), Book("d.xls", "S", changed));
            profile.MaxWorksheetDifferences = 2;
            // Three rows differ but the per-sheet limit stops at two.
            Assert.Equal(2, Compare(profile, false).NumOverallDifferences);

            foreach (string name in new[] { "a.xls", "b.xls" })
            {
                Book(Path.Combine("one", name), "S", rows, "T", rows);
                Book(Path.Combine("two", name), "S", changed, "T", changed);
            }
            // This is a fresh profile, so the worksheet limit above no longer applies. Each
            // workbook has two sheets of three differences, six in all, and the limit of 4 per
            // workbook gives 4 + 4 = 8.
            profile = Folders();
            profile.MaxWorkbookDifferences = 4;
            CompareXL comparer = Compare(profile, false);
            Assert.Equal(8, comparer.NumOverallDifferences);
            Assert.Equal(2, comparer.NumWBCompared);

            // The overall limit ends the run after three differences, inside the first workbook,
            // so the second workbook is never compared.
            profile.MaxDifferences = 3;
            comparer = Compare(profile, false);
            Assert.Equal(3, comparer.NumOverallDifferences);
            Assert.Equal(1, comparer.NumWBCompared);
        }

        [Fact]
        public void TheEvaluationVersionStopsAtTenDifferences()
        {
            // Twelve differing rows: the full version counts all of them, and the evaluation run
            // stops at ten.
            Profile profile = Pair(Book("a.xls", "S", Numbered(12, 0)), Book("b.xls", "S", Numbered(12, 1)));

            Assert.Equal(12, Compare(profile, false).NumOverallDifferences);
            CompareXL comparer = Compare(profile, true);
            Assert.Equal(10, comparer.NumOverallDifferences);
            Assert.Equal("Summary: 10 differences found", Summary(comparer));
        }

        [Fact]
        public void InsertedRowsAreResynchronisedAndShownOrCounted()
        {
            object[][] rows = Numbered(5, 0);
            // Two "new" rows are inserted after r1. MaxSynchroniseRows 2 lets the comparison skip
            // both rows and realign on r2.
            object[][] inserted = Rows(rows[0], rows[1], Row("new", 9), Row("new", 8), rows[2], rows[3], rows[4]);
            Profile profile = Pair(Book("a.xls", "S", rows), Book("b.xls", "S", inserted));
            profile.MaxSynchroniseRows = 2;

            CompareXL comparer = Compare(profile, false);
            Assert.Equal(1, comparer.NumOverallDifferences);
            // The report sheet takes its name from the first workbook's file name without the
            // extension.
            List<string> lines = Lines(Read(comparer.FileName).GetSheet("a"));
            Assert.Contains("Row 3|2 rows inserted in second worksheet.", lines);

            // With this option the inserted rows are listed with their row numbers in the second
            // sheet, instead of the single "2 rows inserted" line.
            profile.ShowInsertedRows = true;
            lines = Lines(Read(Compare(profile, false).FileName).GetSheet("a"));
            Assert.Contains("Row 3|new|9", lines);
            Assert.Contains("Row 4|new|8", lines);

            // Swapping the inputs puts the extra rows in the first file, and the report sheet is
            // now named after b.
            profile.Spreadsheet1 = profile.Spreadsheet2;
            profile.Spreadsheet2 = Book("c.xls", "S", rows);
            lines = Lines(Read(Compare(profile, false).FileName).GetSheet("b"));
            Assert.Contains("Row 3|new|9", lines);

            // A limit of 1 cannot skip two rows. Rows 3 to 5 then mismatch and rows 6 and 7 have
            // no partner, which gives 5 differences.
            profile.MaxSynchroniseRows = 1;
            Assert.Equal(5, Compare(profile, false).NumOverallDifferences);
        }

        [Fact]
        public void CellsCompareAsTrimmedTextAndExtraColumnsCountOnlyWhenFilled()
        {
            // "x " against "x" and the number 1 against the text "1" both compare equal, because
            // cells are compared as trimmed text. Only row 2 differs, through the filled third
            // column.
            string a = Book("a.xls", "S", Rows(Row("x ", 1, null), Row("y", 2, null)));
            string b = Book("b.xls", "S", Rows(Row("x", "1", null), Row("y", 2, "extra")));

            CompareXL comparer = Compare(Pair(a, b), false);

            Assert.Equal(1, comparer.NumOverallDifferences);
            ISheet sheet = Read(comparer.FileName).GetSheet("a");
            // Report columns are the row label, then the cells, so "extra" sits in column 3. Only
            // that cell gets the solid fill, and the unchanged 2 beside it does not.
            int row = Lines(sheet).IndexOf("Row 2|y|2|extra");
            Assert.True(Filled(Cell(sheet, row, 3)));
            Assert.False(Filled(Cell(sheet, row, 2)));
        }

        [Fact]
        public void AllSheetsAndWorkbooksAndMissingSheetsCanBeShown()
        {
            object[][] rows = Rows(Row(1));
            // Same is identical, Gone exists only in the first file and New only in the second.
            Profile profile = Pair(Book("a.xls", "Same", rows, "Gone", rows), Book("b.xls", "Same", rows, "New", rows));
            // By default only the summary sheet is written. This is taken to mean that the missing
            // sheets alone do not make the workbook show.
            Assert.Equal(1, Read(Compare(profile, false).FileName).NumberOfSheets);

            profile.ShowOnlyWSWithDifferences = false;
            profile.ShowOnlyWBWithDifferences = false;
            CompareXL comparer = Compare(profile, false);

            Assert.True(comparer.IsValid, comparer.Errors.ToString());
            List<string> lines = Lines(Read(comparer.FileName).GetSheet("a"));
            // Same is listed once, with a zero count, once identical sheets and workbooks are
            // shown too.
            Assert.Single(lines, line => line.StartsWith("Sheet: Same"));
            Assert.Contains("Sheet: Same   (0)  ", lines);
            Assert.Contains("Sheet: Gone  is missing from second file", lines);
            Assert.Contains("Sheet: New  is missing from first file", lines);
            Assert.Contains("Same|0", Lines(Read(comparer.FileName).GetSheetAt(0)));
        }

        [Fact]
        public void TheReportComesFromItsTemplateAndIsNamedWithTheDateTime()
        {
            HSSFWorkbook template = new HSSFWorkbook();
            // The template carries a Cover sheet and a document title. The report keeps the title,
            // drops the sheet and starts with Summary.
            template.CreateSheet("Cover");
            template.CreateInformationProperties();
            template.SummaryInformation.Title = "Template title";
            string file = Path.Combine(m_Folder, "template.xls");
            using (FileStream stream = File.Create(file))
                template.Write(stream, false);
            Profile profile = Pair(Book("a.xls", "S", Rows(Row(1))), Book("b.xls", "S", Rows(Row(2))));
            profile.ReportTemplate = file;
            profile.AppendDateTimeToReport = true;

            CompareXL comparer = Compare(profile, false);

            HSSFWorkbook report = Read(comparer.FileName);
            Assert.Equal("Template title", report.SummaryInformation.Title);
            Assert.Null(report.GetSheet("Cover"));
            Assert.Equal("Summary", report.GetSheetName(0));
            // The file name is the profile name followed by two parts without spaces, which come
            // from the date-time suffix.
            Assert.Matches(@"^P \S+ \S+", Path.GetFileNameWithoutExtension(comparer.FileName));
        }

        [Fact]
        public void MissingFoldersAndUnreadableFilesAreErrors()
        {
            // Neither folder exists yet, so both are reported, and no report is written because
            // FileName stays empty.
            Profile profile = Folders();
            CompareXL comparer = Compare(profile, false);
            Assert.False(comparer.IsValid);
            Assert.Contains("Folder '" + profile.Folder1 + "' does not exist", comparer.Errors.ToString());
            Assert.Contains("Folder '" + profile.Folder2 + "' does not exist", comparer.Errors.ToString());
            Assert.Equal(String.Empty, comparer.FileName);

            Book(Path.Combine("one", "good.xls"), "S", Rows(Row(1)));
            Book(Path.Combine("two", "good.xls"), "S", Rows(Row(2)));
            // These .xls files hold plain text, which cannot be read as a workbook. The error
            // names the first file, while good.xls is still compared and its report is written.
            File.WriteAllText(Path.Combine(profile.Folder1, "bad.xls"), "not a workbook");
            File.WriteAllText(Path.Combine(profile.Folder2, "bad.xls"), "not a workbook");
            comparer = Compare(profile, false);
            Assert.Contains("File not found: " + Path.Combine(profile.Folder1, "bad.xls"), comparer.Errors.ToString());
            Assert.Equal(1, comparer.NumOverallDifferences);
            Assert.True(File.Exists(comparer.FileName));
        }
    }
}
