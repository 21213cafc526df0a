/*
 * Compares Excel workbooks with SpreadsheetGear, either one pair of spreadsheet files or each pair
 * of same-named .xls files in two folder trees, and writes the differences into a report workbook.
 * The report has one sheet per workbook pair and a Summary sheet placed first. CompareProfile
 * drives the run: initialise opens the report and turns the profile's filter lists into regexes,
 * buildFolders collects file pairs, and compareFiles opens each pair and walks its sheets.
 * compareSheets then walks rows through getNextRow and compareRows and writes differing rows with
 * outputDiffRow. All of these share the current workbooks, sheets, report sheet, report row and
 * counters through fields, so each step relies on what the earlier steps set. Progress goes out
 * through the ChangeHandler delegate, and the Stop flags, set by a caller or by the difference
 * limits, end the loops early.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;
using SpreadsheetGear;


namespace ExcelCompare
{
    public class CompareXL
    {
        /// <summary>
        /// Settings for the current run; CompareProfile sets it before initialise or any comparison
        /// step reads it.
        /// </summary>
        private Profile                                 m_Profile;
        /// <summary>
        /// Collects one or more lines per error. Reset replaces it, so it holds only the current
        /// run's errors, and nothing here stops the run when text is added.
        /// </summary>
        private StringBuilder                           m_Errors;
        /// <summary>
        /// Built by toRegex from the profile's comma-separated filter lists; an empty list gives
        /// null, which the three-argument isMatch treats as "no restriction".
        /// </summary>
        private Regex[]                                 reg_IncludeFolders, reg_ExcludeFolders, reg_IncludeWB, reg_ExcludeWB, reg_IncludeWS, reg_ExcludeWS;
        /// <summary>
        /// Regexes for the names of workbook-defined names whose ranges are included or excluded;
        /// built from the region filter entries that do not start with '='.
        /// </summary>
        private Regex[]                                 reg_IncludeNamedRange, reg_ExcludeNamedRange;
        /// <summary>
        /// Sheet-qualified range filters built from the region filter entries that start with '=',
        /// each pairing a sheet-name regex with range text.
        /// </summary>
        private FilterRange[]                           filter_IncludeRange, filter_ExcludeRange;
        /// <summary>
        /// Workbook set that opens the report and every compared workbook; cleanup closes all of
        /// its workbooks at once.
        /// </summary>
        private IWorkbookSet                            oXL;
        /// <summary>
        /// The report workbook lives for the whole run; oWB1 and oWB2 are replaced for each file
        /// pair and closed at the end of compareFiles.
        /// </summary>
        private IWorkbook                               oReportWB, oWB1, oWB2;
        /// <summary>
        /// oReportSheet is the report sheet being written, or a sheet being deleted in saveReport;
        /// oWS1 and oWS2 are the sheets being compared.
        /// </summary>
        private IWorksheet                              oReportSheet, oWS1, oWS2;
        /// <summary>
        /// Scratch range reused by the report-writing methods; no method relies on its value from
        /// an earlier call.
        /// </summary>
        private IRange                                  oReportRange;
        /// <summary>
        /// m_CurrentReportRow is the next zero-based row to write on the report sheet;
        /// m_StartCompareSheetRow is the row of the current sheet heading, which
        /// addNumSheetDifferences and addMissingSheet later add text to.
        /// </summary>
        private int                                     m_CurrentReportRow, m_StartCompareSheetRow;
        /// <summary>
        /// Names of the sheets the report workbook held when it was opened or created; saveReport
        /// deletes them after the comparison sheets exist.
        /// </summary>
        private string[]                                m_SheetsToRemove;
        /// <summary>
        /// Difference counts for the whole run, the current workbook pair and the current sheet;
        /// incrementDifferences raises all three together and checks each against its limit.
        /// </summary>
        private int                                     m_NumOverallDifferences, m_NumFileDifferences, m_NumSheetDifferences;
        private int                                     m_NumWSCompared, m_NumWBCompared, m_NumFoldersCompared;
        /// <summary>
        /// True once the heading for the current sheet has been written; compareSheets writes it on
        /// the first difference when only sheets with differences are shown.
        /// </summary>
        private bool                                    m_SheetStarted;
        /// <summary>
        /// Ends the whole run; the file, sheet and row loops check it.
        /// </summary>
        private bool                                    m_StopComparison;
        /// <summary>
        /// Ends the current workbook pair; compareFiles clears it for each new pair.
        /// </summary>
        private bool                                    m_StopWBComparison;
        /// <summary>
        /// Ends the current sheet's row loop; compareSheets clears it at its start.
        /// </summary>
        private bool                                    m_StopWSComparison;
        /// <summary>
        /// Reset sets it true and cleanup sets it false.
        /// </summary>
        private bool                                    m_Comparing;
        /// <summary>
        /// Paths of the current pair, kept for the error text in compareSheets.
        /// </summary>
        private string                                  m_File1, m_File2;
        /// <summary>
        /// Full path of the saved report; empty from Reset until saveReport sets it.
        /// </summary>
        private string											m_FileName;
        /// <summary>
        /// Summary entries in the order the pairs were compared, holding only the pairs
        /// compareFiles keeps.
        /// </summary>
        private List<WB>								        WBs;
        private WB										        m_WB;
        private WS										        m_WS;
        /// <summary>
        /// File pairs collected by buildFolders before any comparison starts, so the total is known
        /// for the progress steps.
        /// </summary>
        private List<CompareFileInfo>			            m_CompareFiles;
        /// <summary>
        /// When true, incrementDifferences stops the run once 10 differences have been counted
        /// overall.
        /// </summary>
        private bool												m_EvaluationVersion;
        /// <summary>
        /// Cell filters for the sheet of workbook 1 and the sheet of workbook 2, reused for each
        /// sheet pair.
        /// </summary>
        private RangeFilters                            m_FilteredRanges1, m_FilteredRanges2;
        private ChangeHandlerDelegate						m_ChangeHandler;
        /// <summary>
        /// Setting this true from outside ends the run at the next check in the file, sheet or row
        /// loop; Reset and cleanup set it false again.
        /// </summary>
        public bool                                     StopComparison { get { return m_StopComparison; } set { m_StopComparison = value; } }
        public bool                                     StopWBComparison { get { return m_StopWBComparison; } set { m_StopWBComparison = value; } }
        public bool                                     StopWSComparison { get { return m_StopWSComparison; } set { m_StopWSComparison = value; } }
        public bool                                     Comparing { get { return m_Comparing; } set { m_Comparing = value; } }
        /// <summary>
        /// Nothing stops the run when an error is logged, so after CompareProfile this is true when
        /// no error text was added at all.
        /// </summary>
        public bool                                     IsValid { get { return m_Errors.Length == 0; } }
        public string                                   FileName { get { return m_FileName; } }
        public StringBuilder                            Errors { get { return m_Errors; } }
        public int                                      NumOverallDifferences { get { return m_NumOverallDifferences; } }
        public int                                      NumWSCompared { get { return m_NumWSCompared; } }
        public int                                      NumWBCompared { get { return m_NumWBCompared; } }
        public int                                      NumFoldersCompared { get { return m_NumFoldersCompared; } }
        public bool                                     EvaluationVersion { get { return m_EvaluationVersion; } set { m_EvaluationVersion = value; } }

        /// <summary>
        /// Holds one "=sheet!range" filter entry as a sheet-name regex and range text. The text
        /// must start with '=', which splitRegionFilters makes sure of. If it does not split into
        /// exactly two parts on '!', both fields stay null, and SetRanges skips any filter whose
        /// SheetReg is null.
        /// </summary>
        [Serializable]
        private class FilterRange
        {
            public Regex                                SheetReg;
            public string                               Range;
            /// <summary>
            /// Example: wildcard mode turns "=Data!A1:C10" into "=^Data$!A1:C10", and parseRefersTo
            /// splits that into "^Data$" and "A1:C10", giving a case-insensitive regex that matches
            /// only the sheet named Data.
            /// </summary>
            public FilterRange(string refersTo)
            {
                string[]                                sheetAndRef = parseRefersTo(refersTo);
                if (sheetAndRef.Length == 2)
                {
                    SheetReg = new Regex(sheetAndRef[0], RegexOptions.IgnoreCase);
                    Range = sheetAndRef[1];
                }
            }
        }

        /// <summary>
        /// Decides, for one sheet, which rows, columns and cells take part in the comparison. Setup
        /// loads it from the workbook's defined names and from the range filters, and IncludeCell
        /// answers for each cell. getNextRow and compareRows read the Min and Max bounds, but only
        /// when FiltersSet is true. One instance serves each side and is refilled or cleared for
        /// every sheet pair.
        /// </summary>
        private class RangeFilters
        {
            public bool                                 FiltersSet { get { return m_FiltersSet; } }
            public int                                  MinFilterRow { get { return m_MinFilterRow; } }
            public int                                  MaxFilterRow { get { return m_MaxFilterRow; } }
            public int                                  MinFilterCol { get { return m_MinFilterCol; } }
            public int                                  MaxFilterCol { get { return m_MaxFilterCol; } }
            private IWorkbook               m_oWB;
            private IWorksheet              m_oWS;
            private Regex[]                 m_reg_IncludeRange, m_reg_ExcludeRange;
            private bool                    m_FiltersSet;
            private int                     m_MinFilterRow, m_MaxFilterRow, m_MinFilterCol, m_MaxFilterCol;
            Dictionary<string, bool>        m_IncludeAllRow           = new Dictionary<string, bool>(64);
            Dictionary<string, bool>        m_ExcludeAllRow           = new Dictionary<string, bool>(64);
            Dictionary<string, bool>        m_IncludeAllCol           = new Dictionary<string, bool>(64);
            Dictionary<string, bool>        m_ExcludeAllCol           = new Dictionary<string, bool>(64);
            Dictionary<string, bool>        m_IncludeCells            = new Dictionary<string, bool>(128);
            Dictionary<string, bool>        m_ExcludeCells            = new Dictionary<string, bool>(128);

            /// <summary>
            /// Clears every filter and sets FiltersSet to false, so IncludeCell returns true for
            /// every cell and the bounds are ignored.
            /// </summary>
            public void Reset()
            {
                clearNamedRanges();
            }

            /// <summary>
            /// The bounds start from the used range's first row and column and from its row and
            /// column counts less one. Include ranges can only widen them. Named ranges are loaded
            /// before the range filters, so a range filter can remove a cell that a named range
            /// included.
            /// </summary>
            public void Setup(IWorkbook oWB, IWorksheet oWS, Regex[] reg_IncludeRange, Regex[] reg_ExcludeRange, FilterRange[] filter_IncludeRange, FilterRange[] filter_ExcludeRange)
            {
                clearNamedRanges();
                m_oWB = oWB;
                m_oWS = oWS;
                m_MinFilterRow = oWS.UsedRange.Row;
                m_MinFilterCol = oWS.UsedRange.Column;
                m_MaxFilterRow = oWS.UsedRange.RowCount - 1;
                m_MaxFilterCol = oWS.UsedRange.ColumnCount - 1;
                SetNamedRanges(reg_IncludeRange, reg_ExcludeRange);
                SetRanges(filter_IncludeRange, filter_ExcludeRange);
            }

            /// <summary>
            /// The regexes are stored before the loop because addNamedRange reads them for each
            /// defined name in the workbook.
            /// </summary>
            private void SetNamedRanges(Regex[] reg_IncludeRange, Regex[] reg_ExcludeRange)
            {
                m_reg_IncludeRange = reg_IncludeRange;
                m_reg_ExcludeRange = reg_ExcludeRange;
                foreach (IName name  in m_oWB.Names)
                {
                    addNamedRange(name);
                }
            }

            /// <summary>
            /// A filter whose range text cannot be evaluated on this sheet, or that names no sheet,
            /// is skipped with no error.
            /// </summary>
            private void SetRanges(FilterRange[] filter_IncludeRange, FilterRange[] filter_ExcludeRange)
            {
                // Include filters are applied before exclude filters, so an exclude for the same
                // cell removes it from the include set rather than being overruled by it.
                if (filter_IncludeRange != null)
                {
                    foreach (FilterRange filter in filter_IncludeRange)
                    {
                        if (filter.SheetReg != null && filter.SheetReg.IsMatch(m_oWS.Name))
                        {
                            try
                            {
                                IRange				range = m_oWS.EvaluateRange(filter.Range);
                                addRange(range, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                if (filter_ExcludeRange != null)
                {
                    foreach (FilterRange filter in filter_ExcludeRange)
                    {
                        if (filter.SheetReg != null && filter.SheetReg.IsMatch(m_oWS.Name))
                        {
                            try
                            {
                                IRange				range = m_oWS.EvaluateRange(filter.Range);
                                addRange(range, false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// With no filters every cell passes. If any include entry exists, the cell must lie in
            /// an included row, an included column or an included cell; otherwise it starts as
            /// included. Any matching exclude entry then removes it. Example: with column 2
            /// included and cell "3,2" excluded, (3,2) gives false, (4,2) gives true and (4,5)
            /// gives false.
            /// </summary>
            public bool IncludeCell(int nRow, int nCol)
            {
                if (!m_FiltersSet)
                    return true;
                // Row and column keys are plain numbers while cell keys are "row,col", matching
                // how addRange stores them.
                bool    include = (m_IncludeAllRow.Count > 0 || m_IncludeAllCol.Count > 0 || m_IncludeCells.Count > 0);
                string  nRowStr = nRow.ToString();
                string  nColStr = nCol.ToString();
                string  key = getRowColKey(nRow, nCol);
                if (include)
                {
                    include = false;
                    if (m_IncludeAllRow.Count > 0)
                    {
                        include = (m_IncludeAllRow.ContainsKey(nRowStr) && m_IncludeAllRow[nRowStr]);
                    }
                    if (!include && m_IncludeAllCol.Count > 0)
                    {
                        include = (m_IncludeAllCol.ContainsKey(nColStr) && m_IncludeAllCol[nColStr]);
                    }
                    if (!include && m_IncludeCells.Count > 0)
                    {
                        include = (m_IncludeCells.ContainsKey(key) && m_IncludeCells[key]);
                    }
                }
                else
                    include = true;
                if (include && m_ExcludeAllRow.Count > 0)
                {
                    include = (!(m_ExcludeAllRow.ContainsKey(nRowStr) && m_ExcludeAllRow[nRowStr]));
                }
                if (include && m_ExcludeAllCol.Count > 0)
                {
                    include = (!(m_ExcludeAllCol.ContainsKey(nColStr) && m_ExcludeAllCol[nColStr]));
                }
                if (include && m_ExcludeCells.Count > 0)
                {
                    include = (!(m_ExcludeCells.ContainsKey(key) && m_ExcludeCells[key]));
                }
                return include;
            }

            /// <summary>
            /// The bounds are opened to the full int range; Setup overwrites them with the sheet's
            /// used range right after this call.
            /// </summary>
            private void clearNamedRanges()
            {
                m_FiltersSet        = false;
                m_MinFilterRow      = 0;
                m_MaxFilterRow      = int.MaxValue;
                m_MinFilterCol      = 0;
                m_MaxFilterCol      = int.MaxValue;
                m_IncludeAllCol.Clear();
                m_IncludeAllRow.Clear();
                m_IncludeCells.Clear();
                m_ExcludeAllCol.Clear();
                m_ExcludeAllRow.Clear();
                m_ExcludeCells.Clear();
            }

            /// <summary>
            /// A name whose RefersToRange is null has its text read as a sheet span by
            /// rangeFrom3dRange. Otherwise the name is used only if its sheet part, without quotes,
            /// equals this sheet's name ignoring case. For example "='My Sheet'!$A$1:$B$2" applies
            /// only to the sheet "My Sheet". A name that matches both the include and the exclude
            /// regexes is added and then removed again.
            /// </summary>
            private void addNamedRange(IName name)
            {
                char[]                      charsToTrim = { '\'' };
                IRange					range = null;
                if (name.RefersToRange == null)
                {
                    range = rangeFrom3dRange(m_oWS, name.RefersTo);
                }
                else
                {
                    string[] sheetAndRef = parseRefersTo(name.RefersTo);
                    if (sheetAndRef != null && sheetAndRef.Length == 2 && sheetAndRef[0].Trim(charsToTrim).ToLower() == m_oWS.Name.ToLower())
                        range = name.RefersToRange;
                }
                if (range != null)
                {
                    if (isMatch(name.Name, m_reg_IncludeRange))
                        addRange(range, true);
                    if (isMatch(name.Name, m_reg_ExcludeRange))
                        addRange(range, false);
                }
            }

            /// <summary>
            /// True when any regex matches; a null or empty array gives false, unlike the
            /// three-argument isMatch where an empty include list lets everything through.
            /// </summary>
            private bool isMatch(string name, Regex[] reg)
            {
                bool match = false;
                if (reg != null && reg.Length > 0)
                {
                    for (int i = 0; i < reg.Length && !match; i++)
                    {
                        match = reg[i].IsMatch(name);
                    }
                }
                return match;
            }

            /// <summary>
            /// Reads text such as "=Jan:Mar!A1:B5" as sheets "Jan" to "Mar". The range applies when
            /// oSheet's index lies between those two sheets' indexes, inclusive, and its address is
            /// then evaluated on oSheet itself. A sheet part with no colon, an unknown sheet name
            /// or an address that cannot be evaluated gives null.
            /// </summary>
            private IRange rangeFrom3dRange(ISheet oSheet, string rangeRefersTo)
            {
                char[]                          sheetDefChar = { ':' };
                IRange					range = null;
                string[]                        sheetAndRef = parseRefersTo(rangeRefersTo);
                if (sheetAndRef != null && sheetAndRef.Length == 2)
                {
                    string[]                sheets = sheetAndRef[0].Split(sheetDefChar);
                    IWorksheet              firstSheet, lastSheet;
                    try
                    {
                        firstSheet = m_oWB.Worksheets[sheets[0]];
                    }
                    catch
                    {
                        firstSheet = null;
                    }
                    try
                    {
                        lastSheet = m_oWB.Worksheets[sheets[1]];
                    }
                    catch
                    {
                        lastSheet = null;
                    }
                    if (firstSheet != null && lastSheet != null && firstSheet.Index <= oSheet.Index && lastSheet.Index >= oSheet.Index)
                    {
                        try
                        {
                            range = oSheet.EvaluateRange(sheetAndRef[1]);
                        }
                        catch
                        {
                            range = null;
                        }
                    }
                }
                return range;
            }
            /// <summary>
            /// Adds a range to the include or exclude sets and sets FiltersSet even for an exclude.
            /// Whole rows and whole columns go into the row and column sets; any other range is
            /// stored cell by cell. An exclude first removes the matching key from the include set
            /// and adds an exclude entry only when there was none to remove.
            /// </summary>
            private void addRange(IRange range, bool include)
            {
                m_FiltersSet = true;
                if (range.IsEntireRows)
                {
                    int     top = range.Row;
                    // bottom is one past the last row, so a range at row 4 with 3 rows gives keys
                    // "4", "5" and "6", and the bound widens to 6 through bottom - 1.
                    int     bottom = top + range.RowCount;
                    if (include)
                    {
                        if (m_MinFilterRow > top)
                            m_MinFilterRow = top;
                        if (m_MaxFilterRow < bottom - 1)
                            m_MaxFilterRow = bottom - 1;
                    }
                    for (int i = top; i < bottom; i++)
                    {
                        string  key = i.ToString();
                        if (include)
                        {
                            addToDict(m_IncludeAllRow, key, true);
                        }
                        else if (m_IncludeAllRow.Count > 0 && m_IncludeAllRow.ContainsKey(key))
                        {
                            m_IncludeAllRow.Remove(key);
                        }
                        else
                            addToDict(m_ExcludeAllRow, key, true);
                    }
                }
                else if (range.IsEntireColumns)
                {
                    int     left = range.Column;
                    int     right = left + range.ColumnCount;
                    if (include)
                    {
                        if (m_MinFilterCol > left)
                            m_MinFilterCol = left;
                        if (m_MaxFilterCol < right - 1)
                            m_MaxFilterCol = right - 1;
                    }
                    for (int i = left; i < right; i++)
                    {
                        string  key = i.ToString();
                        if (include)
                        {
                            addToDict(m_IncludeAllCol, key, true);
                        }
                        else if (m_IncludeAllCol.Count > 0 && m_IncludeAllCol.ContainsKey(key))
                        {
                            m_IncludeAllCol.Remove(key);
                        }
                        else
                            addToDict(m_ExcludeAllCol, i.ToString(), true);
                    }
                }
                else
                {
                    // A block such as rows 1 to 2 and columns 1 to 2 gives the cell keys "1,1",
                    // "1,2", "2,1" and "2,2", and an include widens the row and column bounds to
                    // cover each of them.
                    int     top = range.Row;
                    int     bottom = top + range.RowCount;
                    int     left = range.Column;
                    int     right = left + range.ColumnCount;
                    for (int i = top; i < bottom; i++)
                    {
                        if (include)
                        {
                            if (m_MinFilterRow > i)
                                m_MinFilterRow = i;
                            if (m_MaxFilterRow < i)
                                m_MaxFilterRow = i;
                        }
                        for (int j = left; j < right; j++)
                        {
                            string      key = getRowColKey(i, j);
                            if (include)
                            {
                                if (m_MinFilterCol > j)
                                    m_MinFilterCol = j;
                                if (m_MaxFilterCol < j)
                                    m_MaxFilterCol = j;
                                addToDict(m_IncludeCells, key, true);
                            }
                            else if (m_IncludeCells.Count > 0 && m_IncludeCells.ContainsKey(key))
                            {
                                m_IncludeCells.Remove(key);
                            }
                            else
                                addToDict(m_ExcludeCells, key, true);
                        }
                    }
                }
            }

            /// <summary>
            /// Example: (3, 2) gives "3,2"; the comma keeps (1, 23) and (12, 3) apart.
            /// </summary>
            private string getRowColKey(int nRow, int nCol)
            {
                return string.Format("{0},{1}", nRow, nCol);
            }

            /// <summary>
            /// Overwrites an existing key instead of calling Add, which would throw when ranges
            /// overlap and the same key comes twice.
            /// </summary>
            private void addToDict(Dictionary<string, bool> dict, string key, bool value)
            {
                if (dict.ContainsKey(key))
                {
                    dict[key] = value;
                }
                else
                    dict.Add(key, value);
            }
        }

        /// <summary>
        /// Summary entry for one compared sheet: its name, its difference count and the address of
        /// its heading on the report sheet, which the summary links to. setAddresses also stores
        /// each compared sheet's A1 reference and its workbook path.
        /// </summary>
        private class WS
        {
            public	string		name;
            public	int			numDiffs;
            public	string		address;
            private	string		m_ws1Address;
            private	string		m_ws2Address;
            private	string		m_ws1SubAddress;
            private	string		m_ws2SubAddress;
            public	WS()
            {
                numDiffs		 = 0;
            }
            public void setAddresses(IWorksheet oWS1, IWorksheet oWS2)
            {
                m_ws1SubAddress	 = "'" + oWS1.Name + "'!$A1";
                m_ws1Address	 = oWS1.Workbook.FullName;
                m_ws2SubAddress	 = "'" + oWS2.Name + "'!$A1";
                m_ws2Address	 = oWS2.Workbook.FullName;
            }
            /// <summary>
            /// Writes one summary row and moves rowNum down by one: column 1 is a link whose file
            /// part is empty, so it points to the heading inside the report, and column 2 is the
            /// count, shown red and bold when it is above zero.
            /// </summary>
            public void addToSummary(IWorksheet oReportSheet, ref int rowNum)
            {
                IRange				xlRange = oReportSheet.Range[rowNum, 1, rowNum, 1];
                xlRange.Hyperlinks.Add(xlRange, "", address, "", name);
                xlRange = oReportSheet.Range[rowNum, 2, rowNum, 2];
                xlRange.Value = numDiffs.ToString();
                if (numDiffs > 0)
                {
                    xlRange.Font.Color	= Color.Red;
                    xlRange.Font.Bold	= true;
                }
                rowNum++;
            }
        }
        /// <summary>
        /// Summary entry for one workbook pair; sheets receives a WS from addNumSheetDifferences
        /// for each sheet that got a count.
        /// </summary>
        private class WB
        {
            public string							file1;
            public string							file2;
            public int								numDiffs;
            public ArrayList						sheets;
            public WB()
            {
                numDiffs = 0;
                sheets	 = new ArrayList();
            }
            /// <summary>
            /// Example starting at rowNum 1: it jumps to 3, writes the file paths in rows 3 and 4,
            /// the header in row 6, and two sheets in rows 7 and 8. It then writes Total in row 10
            /// and leaves rowNum at 10, so the next pair starts two rows further down.
            /// </summary>
            public void addToSummary(IWorksheet oReportSheet, ref int rowNum)
            {
                if (rowNum > 0)
                    rowNum += 2;
                IRange				xlRange = oReportSheet.Range[rowNum, 0, rowNum, 15];
                xlRange.Merge();
                xlRange.Value = file1;
                xlRange.Interior.Color = file1Color;
                rowNum++;
                xlRange = oReportSheet.Range[rowNum, 0, rowNum, 15];
                xlRange.Merge();
                xlRange.Value = file2;
                xlRange.Interior.Color	= file2Color;
                rowNum += 2;

                xlRange = oReportSheet.Range[rowNum, 1, rowNum, 1];
                xlRange.Value = "Sheet";
                xlRange.Font.Size = 12;
                xlRange.Font.Bold = true;

                xlRange = oReportSheet.Range[rowNum, 2, rowNum, 2];
                xlRange.Value = "# diffs";
                xlRange.Font.Size = 12;
                xlRange.Font.Bold = true;
                rowNum++;

                foreach (WS ws in sheets)
                {
                    ws.addToSummary(oReportSheet, ref rowNum);
                }
                rowNum++;
                xlRange = oReportSheet.Range[rowNum, 1, rowNum, 1];
                xlRange.Value = "Total";
                xlRange.Font.Bold = true;
                xlRange = oReportSheet.Range[rowNum, 2, rowNum, 2];
                xlRange.Value = numDiffs.ToString();
                if (numDiffs > 0)
                {
                    xlRange.Font.Color	= Color.Red;
                    xlRange.Font.Bold = true;
                }

            }
        }
        /// <summary>
        /// Row and cell colors for workbook 1 and workbook 2, used in the headings, the row links
        /// and the highlighted cells.
        /// </summary>
        private static Color					file1Color = Color.LightYellow;
        private static Color					file2Color = Color.LightSkyBlue;

        public CompareXL()
        {
        }
        /// <summary>
        /// item names what changed, such as "progress", "sheet" or "Diff". The class passes false
        /// for refresh when another update follows at once and true on the last of such a group.
        /// </summary>
        public delegate void ChangeHandlerDelegate(string item, string value, bool refresh);
        public ChangeHandlerDelegate ChangeHandler 
        { get { return m_ChangeHandler; } set { m_ChangeHandler = value; } }

        /// <summary>
        /// Does nothing when no handler is set, so the comparison can run without a listener.
        /// </summary>
        private void changed(string item, string value, bool refresh)
        {
            if (m_ChangeHandler != null)
            {
                m_ChangeHandler(item, value, refresh);
            }
        }
        /// <summary>
        /// Runs one profile from start to end. Missing folders or files are logged and skip both
        /// the comparison and the report. In folder mode all pairs are collected before any is
        /// compared, so progress can be worked out. cleanup runs in the finally block, so workbooks
        /// are closed even when an exception reaches the caller.
        /// </summary>
        public void CompareProfile(Profile profile)
        {
            m_Profile = profile;
            Reset();
            try
            {
                initialise();
                bool                                filesExist = true;
                if (m_Profile.CompareFolders)
                {
                    if (!Directory.Exists(m_Profile.Folder1))
                    {
                        filesExist = false;
                        m_Errors.AppendLine("Folder '" + m_Profile.Folder1 + "' does not exist");
                    }
                    if (!Directory.Exists(m_Profile.Folder2))
                    {
                        filesExist = false;
                        m_Errors.AppendLine("Folder '" + m_Profile.Folder2 + "' does not exist");
                    }
                    if (filesExist)
                    {
                        m_CompareFiles = new List<CompareFileInfo>();
                        changed("startfolderscan", "", true);
                        buildFolders(m_Profile.Folder1, m_Profile.Folder2);
                        changed("endfolderscan", "", true);
                        int         numFiles = m_CompareFiles.Count;
                        // numFiles/20 is integer division, so Round receives a whole number.
                        // Example: 45 files give an update every 2 files of 5 percent each; the 22
                        // updates would reach 110, and the value sent is capped at 100.
                        int         numUpdates = (int)System.Math.Round((decimal)(numFiles/20));
                        int         nCurrent = 0;
                        int         progressChange = 5;
                        if (numUpdates == 0)
                        {
                            numUpdates = 1;
                            // Fewer than 20 files gives an update per file of 100/numFiles rounded
                            // up. For 7 files that is 15 per file, and the seventh step of 105 is
                            // sent as 100.
                            progressChange = (numFiles == 0) ? 100 : (int)System.Math.Ceiling(new decimal(100)/numFiles);
                        }
                        int         progress = 0;
                        foreach (CompareFileInfo cfi in m_CompareFiles)
                        {
                            // Checked between files; a stop set by a difference limit or by the
                            // caller ends the loop, and the pairs compared so far still go into
                            // the report.
                            if (m_StopComparison)
                            {
                                break;
                            }
                            nCurrent++;
                            if ((nCurrent % numUpdates) == 0)
                            {
                                progress += progressChange;
                                changed("progress", (progress > 100) ? "100" : progress.ToString(), true);
                            }
                            compareFiles(cfi.File1, cfi.File2);
                        }
                    }
                }
                else
                {
                    if (!File.Exists(m_Profile.Spreadsheet1))
                    {
                        filesExist = false;
                        m_Errors.AppendLine("Spreadsheet '" + m_Profile.Spreadsheet1 + "' does not exist");
                    }
                    if (!File.Exists(m_Profile.Spreadsheet2))
                    {
                        filesExist = false;
                        m_Errors.AppendLine("Spreadsheet '" + m_Profile.Spreadsheet2 + "' does not exist");
                    }
                    if (filesExist)
                        compareFiles(m_Profile.Spreadsheet1, m_Profile.Spreadsheet2);
                }
                // The report is saved whenever the inputs existed, even after a stop, so partial
                // results are kept.
                if (filesExist)
                {
                    saveReport();
                }
            }
            finally
            {
                cleanup();
            }
        }
        /// <summary>
        /// Clears the counters, errors and report name for a new run and marks the run as active.
        /// </summary>
        public void Reset()
        {
            m_Errors                = new StringBuilder();
            m_StopComparison		= false;
            m_Comparing				= true;
            m_FileName				= String.Empty;
            m_NumOverallDifferences = 0;
            m_NumWSCompared			= 0;
            m_NumWBCompared			= 0;
            m_NumFoldersCompared	= 0;
        }
        /// <summary>
        /// Opens the profile's report template when one is named and exists, or else adds a new
        /// workbook. It records that workbook's sheet names for removal and builds all name and
        /// region filters. Example: IncludeRegions "Totals,=Sheet1!A1:D4" gives the named-range
        /// regex list for "Totals" and one range filter for Sheet1.
        /// </summary>
        private void initialise()
        {
            oXL = Factory.GetWorkbookSet();
            if (m_Profile.ReportTemplate.Length > 0 && File.Exists(m_Profile.ReportTemplate))
            {
                oReportWB = oXL.Workbooks.Open(m_Profile.ReportTemplate);
            }
            else
            {
                oReportWB = oXL.Workbooks.Add();
            }
            // The existing sheets are only recorded now; they are deleted in saveReport, after the
            // comparison sheets have been added.
            m_SheetsToRemove = new string[oReportWB.Sheets.Count];
            for (int i = 0; i < oReportWB.Sheets.Count; i++)
            {
                oReportSheet = (IWorksheet)oReportWB.Sheets[i];
                m_SheetsToRemove[i] = oReportSheet.Name;
            }
            WBs                        = new List<WB>();
            m_FilteredRanges1     = new RangeFilters();
            m_FilteredRanges2     = new RangeFilters();
            reg_IncludeFolders = toRegex(m_Profile.ProfileFilter.IncludeFolders);
            reg_ExcludeFolders = toRegex(m_Profile.ProfileFilter.ExcludeFolders);
            reg_IncludeWB = toRegex(m_Profile.ProfileFilter.IncludeWB);
            reg_ExcludeWB = toRegex(m_Profile.ProfileFilter.ExcludeWB);
            reg_IncludeWS = toRegex(m_Profile.ProfileFilter.IncludeWS);
            reg_ExcludeWS = toRegex(m_Profile.ProfileFilter.ExcludeWS);
            string      includeRange = m_Profile.ProfileFilter.IncludeRegions;
            string      includeWS = splitRegionFilters(ref includeRange);
            string      excludeRange = m_Profile.ProfileFilter.ExcludeRegions;
            string      excludeWS = splitRegionFilters(ref excludeRange);
            reg_IncludeNamedRange = toRegex(includeRange);
            reg_ExcludeNamedRange = toRegex(excludeRange);
            filter_IncludeRange = toFilterRange(includeWS);
            filter_ExcludeRange = toFilterRange(excludeWS);
        }
        /// <summary>
        /// Splits the text on commas and compiles each entry ignoring case; empty text gives null.
        /// In wildcard mode, "Sheet*" becomes "^Sheet.*$", and "?" becomes ".?", so it matches zero
        /// or one character. Other characters reach the Regex unchanged, so a "." still matches any
        /// character. An empty entry between two commas becomes "^$".
        /// </summary>
        private Regex[] toRegex(string pattern)
        {
            char[]                                  charsToSplit = { ',' };
            Regex[]                                 reg = null;
            if (pattern.Length > 0)
            {
                string[]                            patterns = pattern.Split(charsToSplit);
                reg = new Regex[patterns.Length];
                for (int i = 0; i < patterns.Length; i++)
                {
                    string                          pat = patterns[i];
                    if (!m_Profile.ProfileFilter.UseRegularExPressions)
                    {
                        pat = "^" + pat.Replace("*", ".*").Replace("?", ".?") + "$";
                    }
                    reg[i] = new Regex(pat, RegexOptions.IgnoreCase);
                }
            }
            return reg;
        }
        /// <summary>
        /// Same splitting as toRegex, but for "=sheet!range" entries. Wildcard mode anchors only
        /// the sheet part: "=" becomes "=^" and "!" becomes "$!", so "=Data*!A1:B2" yields the
        /// sheet regex "^Data.*$".
        /// </summary>
        private FilterRange[] toFilterRange(string pattern)
        {
            char[]                                  charsToSplit = { ',' };
            FilterRange[]                           filter = null;
            if (pattern.Length > 0)
            {
                string[]                            patterns = pattern.Split(charsToSplit);
                filter = new FilterRange[patterns.Length];
                for (int i = 0; i < patterns.Length; i++)
                {
                    string                          pat = patterns[i];
                    if (!m_Profile.ProfileFilter.UseRegularExPressions)
                    {
                        pat = pat.Replace("=", "=^").Replace("*", ".*").Replace("?", ".?").Replace("!", "$!");
                    }
                    filter[i] = new FilterRange(pat);
                }
            }
            return filter;
        }
        /// <summary>
        /// Moves the entries that start with '=' into the returned string and leaves the rest in
        /// filter through the ref parameter. If the text has no '=' at all, filter is unchanged and
        /// the result is empty. Example: "Totals,=Sheet1!A1:D4" returns "=Sheet1!A1:D4" and leaves
        /// "Totals".
        /// </summary>
        private string splitRegionFilters(ref string filter)
        {
            string                                  includeWS = String.Empty;
            if (filter.Length > 0 && filter.Contains("="))
            {
                char[]                              charsToSplit = { ',' };
                string[]                            patterns = filter.Split(charsToSplit);
                StringBuilder                       includeFilter = new StringBuilder();
                StringBuilder                       excludeFilter = new StringBuilder();
                for (int i = 0; i < patterns.Length; i++)
                {
                    string                          pat = patterns[i];
                    if (pat.Length > 0 && pat[0] == '=')
                    {
                        if (includeFilter.Length > 0)
                            includeFilter.Append(",");
                        includeFilter.Append(pat);
                    }
                    else
                    {
                        if (excludeFilter.Length > 0)
                            excludeFilter.Append(",");
                        excludeFilter.Append(pat);
                    }
                }
                includeWS = includeFilter.ToString();
                filter = excludeFilter.ToString();
            }
            return includeWS;
        }
        /// <summary>
        /// Closes every workbook in the set, including an unsaved report after a failure, and
        /// ignores errors from closing; then it clears the stop flag and marks the run as finished.
        /// </summary>
        private void cleanup()
        {
            try
            {
                if (oXL != null)
                    oXL.Workbooks.Close();
            }
            catch (System.Exception)
            {
            }
            m_StopComparison = false;
            m_Comparing = false;
        }

        /// <summary>
        /// Adds the Summary sheet first, then deletes the template's original sheets; a workbook
        /// must keep at least one sheet, and at this point the Summary and pair sheets remain.
        /// Errors from deleting are ignored.
        /// </summary>
        private void saveReport()
        {
            addSummarySheet();
            if (m_SheetsToRemove != null)
            {
                foreach (string sheet in m_SheetsToRemove)
                {
                    oReportSheet = oReportWB.Worksheets[sheet];
                    try
                    {
                        oReportSheet.Delete();
                    }
                    catch
                    {
                    }
                }
                m_SheetsToRemove = null;
            }
            {
                string	 reportPath = string.Empty;
                // A report path that cannot be created is logged and replaced by the temp folder,
                // so the report is still saved.
                if (m_Profile.ReportPath.Length > 0)
                {
                    try
                    {
                        if (!Directory.Exists(m_Profile.ReportPath))
                        {
                            Directory.CreateDirectory(m_Profile.ReportPath);
                        }
                        reportPath = m_Profile.ReportPath;
                    }
                    catch (System.Exception e)
                    {
                        m_Errors.AppendLine("Error creating report path " + m_Profile.ReportPath);
                        m_Errors.AppendLine(e.Message);
                        reportPath = string.Empty;
                    }
                }
                if (reportPath.Length == 0)
                {
                    reportPath = Path.GetTempPath();
                }
                m_FileName = m_Profile.Name;
                if (m_Profile.AppendDateTimeToReport)
                {
                    // The local time is made file-name safe by turning ':' into '.' and '/' into
                    // '-', so 10:15:00 becomes 10.15.00; any other character not allowed in a file
                    // name becomes '_' below.
                    m_FileName = m_FileName + " " + DateTime.Now.ToLocalTime().ToString().Replace(':', '.').Replace('/', '-');
                }
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    m_FileName = m_FileName.Replace(c, '_');
                }
                foreach (char c in Path.GetInvalidPathChars())
                {
                    reportPath = reportPath.Replace(c, '_');
                }
                // The ".xls" extension matches the Excel8 format, the 97-2003 binary format, that
                // SaveAs writes.
                m_FileName = Path.Combine(reportPath, m_FileName) + ".xls";
                oReportWB.SaveAs(m_FileName, FileFormat.Excel8);
            }
        }

        /// <summary>
        /// Puts the Summary sheet before the first sheet so it is the first tab. Row 0 holds a
        /// merged headline over columns 0 to 5, such as "Summary: 1 difference found" or "Summary:
        /// 3 differences found". Each kept workbook pair then adds its block from row 1.
        /// </summary>
        private void addSummarySheet()
        {
            oReportSheet = oReportWB.Worksheets.AddBefore(oReportWB.Worksheets[0]);
            oReportSheet.Name = "Summary";
            m_CurrentReportRow = 0;

            string						comparedTotal = "Summary: ";
            if (m_NumOverallDifferences == 0)
            {
                comparedTotal += "no differences found";
            }
            else
            {
                comparedTotal += m_NumOverallDifferences.ToString();
                comparedTotal += String.Format(" difference{0} found", (m_NumOverallDifferences == 1) ? "" : "s");
            }
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 0, m_CurrentReportRow, 5];
            oReportRange.Merge();
            oReportRange.Value = comparedTotal;
            oReportRange.Font.Size = 14;
            oReportRange.Font.Bold = true;
            m_CurrentReportRow++;

            foreach (WB wb in WBs)
            {
                wb.addToSummary(oReportSheet, ref m_CurrentReportRow);
            }

            oReportSheet.UsedRange.Columns.AutoFit();
        }
        /// <summary>
        /// Walks both trees in step and collects each pair of same-named workbooks without
        /// comparing them. Subfolders and files pass through the include and exclude regexes first.
        /// A name present in only one tree is dropped, and SortedList keys give alphabetical order.
        /// It recurses into subfolders present on both sides when IncludeSubFolders is set, and
        /// returns at once after a stop.
        /// </summary>
        private void buildFolders(string folder1, string folder2)
        {
            if (m_StopComparison)
            {
                return;
            }
            m_NumFoldersCompared++;
            changed("numfolders", m_NumFoldersCompared.ToString(), true);
            SortedList			xlFilesDir1 = new SortedList();
            SortedList			xlFilesDir2 = new SortedList();
            SortedList			dirs1 = new SortedList();
            SortedList			dirs2 = new SortedList();

            foreach (string dir in Directory.GetDirectories(folder1))
            {
                string          name = getLastSubFolder(dir);
                if (isMatch(name, reg_IncludeFolders, reg_ExcludeFolders))
                {
                    dirs1.Add(name, dir);
                }
            }
            foreach (string dir in Directory.GetDirectories(folder2))
            {
                string          name = getLastSubFolder(dir);
                if (isMatch(name, reg_IncludeFolders, reg_ExcludeFolders))
                {
                    dirs2.Add(name, dir);
                }
            }

            // The "*.xls" pattern is used for the file search. Each file is keyed by its name plus
            // its own extension in lower case, so a file from one tree pairs with the file of the
            // same name and format in the other tree.
            foreach (string file in Directory.GetFiles(folder1, "*.xls"))
            {
                string          name = Path.GetFileNameWithoutExtension(file);
                if (isMatch(name, reg_IncludeWB, reg_ExcludeWB))
                {
                    xlFilesDir1.Add(name + Path.GetExtension(file).ToLower(), file);
                }
            }
            foreach (string file in Directory.GetFiles(folder2, "*.xls"))
            {
                string          name = Path.GetFileNameWithoutExtension(file);
                if (isMatch(name, reg_IncludeWB, reg_ExcludeWB))
                {
                    xlFilesDir2.Add(name + Path.GetExtension(file).ToLower(), file);
                }
            }
            foreach (string file in xlFilesDir1.Keys)
            {
                if (xlFilesDir2.ContainsKey(file))
                {
                    // IndexOfKey and GetByIndex fetch the full path stored under the shared key,
                    // since the key is only the file name.
                    string          file1 = xlFilesDir1.GetByIndex(xlFilesDir1.IndexOfKey(file)).ToString();
                    string          file2 = xlFilesDir2.GetByIndex(xlFilesDir2.IndexOfKey(file)).ToString();

                    m_CompareFiles.Add(new CompareFileInfo(file1, file2));
                }
            }
            if (m_Profile.IncludeSubFolders)
            {
                foreach (string dir in dirs1.Keys)
                {
                    if (dirs2.ContainsKey(dir))
                    {
                        string          folder11 = dirs1.GetByIndex(dirs1.IndexOfKey(dir)).ToString();
                        string          folder22 = dirs2.GetByIndex(dirs2.IndexOfKey(dir)).ToString();

                        buildFolders(folder11, folder22);
                    }
                }
            }
        }
        /// <summary>
        /// Walks both folder trees with the same pairing rules as buildFolders, but compares each
        /// pair as soon as it is found and reports folder names instead of a progress percentage.
        /// </summary>
        private void compareFolders(string folder1, string folder2)
        {
            if (m_StopComparison)
            {
                return;
            }
            changed("folder1", folder1, false);
            changed("folder2", folder2, true);
            m_NumFoldersCompared++;
            SortedList			xlFilesDir1 = new SortedList();
            SortedList			xlFilesDir2 = new SortedList();
            SortedList			dirs1 = new SortedList();
            SortedList			dirs2 = new SortedList();

            foreach (string dir in Directory.GetDirectories(folder1))
            {
                string          name = getLastSubFolder(dir);
                if (isMatch(name, reg_IncludeFolders, reg_ExcludeFolders))
                {
                    dirs1.Add(name, dir);
                }
            }
            foreach (string dir in Directory.GetDirectories(folder2))
            {
                string          name = getLastSubFolder(dir);
                if (isMatch(name, reg_IncludeFolders, reg_ExcludeFolders))
                {
                    dirs2.Add(name, dir);
                }
            }

            foreach (string file in Directory.GetFiles(folder1, "*.xls"))
            {
                string          name = Path.GetFileNameWithoutExtension(file);
                if (isMatch(name, reg_IncludeWB, reg_ExcludeWB))
                {
                    xlFilesDir1.Add(name + Path.GetExtension(file).ToLower(), file);
                }
            }
            foreach (string file in Directory.GetFiles(folder2, "*.xls"))
            {
                string          name = Path.GetFileNameWithoutExtension(file);
                if (isMatch(name, reg_IncludeWB, reg_ExcludeWB))
                {
                    xlFilesDir2.Add(name + Path.GetExtension(file).ToLower(), file);
                }
            }
            foreach (string file in xlFilesDir1.Keys)
            {
                if (xlFilesDir2.ContainsKey(file))
                {
                    string          file1 = xlFilesDir1.GetByIndex(xlFilesDir1.IndexOfKey(file)).ToString();
                    string          file2 = xlFilesDir2.GetByIndex(xlFilesDir2.IndexOfKey(file)).ToString();
                    compareFiles(file1, file2);
                }
            }
            if (m_Profile.IncludeSubFolders)
            {
                foreach (string dir in dirs1.Keys)
                {
                    if (dirs2.ContainsKey(dir))
                    {
                        string          folder11 = dirs1.GetByIndex(dirs1.IndexOfKey(dir)).ToString();
                        string          folder22 = dirs2.GetByIndex(dirs2.IndexOfKey(dir)).ToString();
                        compareFolders(folder11, folder22);
                    }
                }
            }
        }
        /// <summary>
        /// No include list lets every name through; otherwise at least one include regex must
        /// match. Any matching exclude regex then rejects the name. Example: with include
        /// "^Report.*$" and exclude "^Report_old$", "Report_2" passes, while "Report_old" and
        /// "Data" fail.
        /// </summary>
        private bool isMatch(string name, Regex[] reg_include, Regex[] reg_exclude)
        {
            bool            match = true;
            if (reg_include != null && reg_include.Length > 0)
            {
                match = false;
                for (int i = 0; i < reg_include.Length && !match; i++)
                {
                    match = reg_include[i].IsMatch(name);
                }
            }
            if (match && reg_exclude != null && reg_exclude.Length > 0)
            {
                for (int i = 0; i < reg_exclude.Length && match != false; i++)
                {
                    match = match && !reg_exclude[i].IsMatch(name);
                }
            }
            return match;
        }
        /// <summary>
        /// Returns the last path segment, so a directory path ending in "\b" gives "b"; that name
        /// is the key used to pair subfolders across the two trees.
        /// </summary>
        private string getLastSubFolder(string folder)
        {
            string[]			subs = folder.Split(Path.DirectorySeparatorChar.ToString().ToCharArray());
            if (subs.Length == 0)
                return "";
            return subs[subs.Length - 1];
        }
        /// <summary>
        /// Compares all sheets of one workbook pair onto a new report sheet. The first pass takes
        /// sheets in the order of workbook 1. The second pass takes only the sheets not yet done,
        /// so sheets that exist only in workbook 2 are still reported and no sheet is compared
        /// twice. Any exception is logged with both file names, and the run goes on to the next
        /// pair. The pair is closed when it is done.
        /// </summary>
        private void compareFiles(string file1, string file2)
        {
            if (m_StopComparison)
            {
                return;
            }
            // Counted before the workbooks are opened, so a pair that fails to open still counts
            // as compared.
            m_NumWBCompared++;
            try
            {
                m_File1 = file1;
                m_File2 = file2;
                // openWB has already logged which file failed; the finally block closes whichever
                // workbook did open.
                if (!openWB(file1, file2))
                    return;
				// Names handled by the first pass, so the second pass compares or reports each
				// remaining sheet only once.
				ArrayList			sheetNamesDone = new ArrayList(oWB1.Worksheets.Count);
                string              wbName = Path.GetFileNameWithoutExtension(file1);
                // Each pair gets its own report sheet, named after workbook 1's file name; the
                // heading rows follow at the top of it.
                startReportSheet(wbName);
                changed("wb1", file1, false);
                changed("wb2", file2, true);
                m_NumFileDifferences = 0;
                m_StopWBComparison = false;
                changed("wbprogress", "reset", false);
                changed("WBDiff", m_NumFileDifferences.ToString(), true);
                m_WB		 = new WB();
                m_WB.file1 = file1;
                m_WB.file2 = file2;

                addHeading(file1, file2);
                int         numSheets = oWB1.Worksheets.Count;
                // Progress per sheet uses the same steps as the file progress in CompareProfile:
                // every numSheets/20 sheets by 5, or for fewer than 20 sheets by 100/numSheets
                // rounded up per sheet, capped at 100.
                int         numUpdates = (int)System.Math.Round((decimal)(numSheets/20));
                int         nCurrent = 0;
                int         progressChange = 5;
                if (numUpdates == 0)
                {
                    numUpdates = 1;
                    progressChange = (numSheets == 0) ? 100 : (int)System.Math.Ceiling(new decimal(100)/numSheets);
                }
                int         progress = 0;
                for (int sheetNum = 0; sheetNum < oWB1.Worksheets.Count; sheetNum++)
                {
                    nCurrent++;
                    if ((nCurrent % numUpdates) == 0)
                    {
                        progress += progressChange;
                        changed("wbprogress", (progress > 100) ? "100" : progress.ToString(), true);
                    }
                    if (m_StopComparison || m_StopWBComparison)
                    {
                        break;
                    }
                    else if (m_StopWSComparison)
                    {
                        m_StopWSComparison = false;
                    }
                    else
                    {
                        oWS1 = oWB1.Worksheets[sheetNum];
                        if (oWS1 != null)
                        {
                            string          wsName = oWS1.Name;
                            if (isMatch(wsName, reg_IncludeWS, reg_ExcludeWS))
                            {
                                // When all sheets are shown, the heading is written before the
                                // comparison, so sheets with no differences and missing sheets
                                // still appear; otherwise compareSheets writes it at the first
                                // difference.
                                if (!m_Profile.ShowOnlyWSWithDifferences)
                                {
                                    startCompareSheet(wsName);
                                }
                                try
                                {
                                    // A lookup that returns null or throws both mean workbook 2
                                    // has no sheet of this name.
                                    oWS2 = oWB2.Worksheets[wsName];
                                }
                                catch
                                {
                                    oWS2 = null;
                                }
                                if (oWS2 != null)
                                {
                                    compareSheets(wsName);
                                }
                                else if (!m_Profile.ShowOnlyWSWithDifferences)
                                {
                                    // The note is added to the heading, but no WS entry is
                                    // recorded, so a missing sheet does not appear in the Summary
                                    // sheet's list.
                                    addMissingSheet(true);
                                }
                                sheetNamesDone.Add(wsName);
                            }
                        }
                    }
                }
                // Second pass, in workbook 2's order, for sheets the first pass did not handle;
                // these can only be sheets missing from workbook 1 or that the lookup above did
                // not find.
                for (int sheetNum = 0; sheetNum < oWB2.Worksheets.Count; sheetNum++)
                {
                    if (m_StopComparison || m_StopWBComparison)
                    {
                        break;
                    }
                    else if (m_StopWSComparison)
                    {
                        m_StopWSComparison = false;
                    }
                    else
                    {
                        oWS2 = oWB2.Worksheets[sheetNum];
                        if (oWS2 != null)
                        {
                            string      wsName = oWS2.Name;
                            if (!sheetNamesDone.Contains(wsName) && isMatch(wsName, reg_IncludeWS, reg_ExcludeWS))
                            {
                                if (!m_Profile.ShowOnlyWSWithDifferences)
                                {
                                    startCompareSheet(wsName);
                                }
                                try
                                {
                                    oWS1 = oWB1.Worksheets[wsName];
                                }
                                catch
                                {
                                    oWS1 = null;
                                }
                                if (oWS1 != null)
                                {
                                    compareSheets(wsName);
                                }
                                else if (!m_Profile.ShowOnlyWSWithDifferences)
                                {
                                    addMissingSheet(false);
                                }
                                sheetNamesDone.Add(wsName);
                            }
                        }
                    }
                }
                oReportSheet.UsedRange.Columns.AutoFit();
                // The pair is kept in the summary when it has differences or when all pairs are
                // shown; otherwise its report sheet is deleted. The red tab is used only when all
                // pairs are shown, since otherwise every kept sheet has differences.
                if (m_NumFileDifferences > 0 || !m_Profile.ShowOnlyWBWithDifferences)
                {
                    m_WB.numDiffs = m_NumFileDifferences;
                    WBs.Add(m_WB);
                    if (m_NumFileDifferences > 0 && !m_Profile.ShowOnlyWBWithDifferences)
                        oReportSheet.Tab.Color = Color.Red;
                }
                else
                {
                    oReportSheet.Delete();
                }
            }
            catch (System.Exception e)
            {
                // Any failure is logged with both paths and the run goes on to the next pair; the
                // pair's partly written report sheet stays in the report.
                m_Errors.AppendLine(String.Format("Error comparing files: {0}, {1}", file1, file2));
                m_Errors.AppendLine(e.Message);
            }
            finally
            {
                // Closing each pair here keeps the set down to the report and the current pair.
                if (oWB1 != null)
                    oWB1.Close();
                if (oWB2 != null)
                    oWB2.Close();
            }
        }
        /// <summary>
        /// Both opens are tried even if the first fails, so both missing files are reported; any
        /// open failure is logged as "File not found".
        /// </summary>
        private bool openWB(string file1, string file2)
        {
            try
            {
                oWB1 = oXL.Workbooks.Open(file1);
            }
            catch
            {
                oWB1 = null;
            }
            try
            {
                oWB2 = oXL.Workbooks.Open(file2);
            }
            catch
            {
                oWB2 = null;
            }
            if (oWB1 == null)
                m_Errors.AppendLine(String.Format("File not found: {0}", file1));
            if (oWB2 == null)
                m_Errors.AppendLine(String.Format("File not found: {0}", file2));
            return (oWB1 != null && oWB2 != null);
        }
        /// <summary>
        /// A sheet name holds at most 31 characters and differs from the report's other sheets,
        /// the Summary sheet that saveReport adds among them, so a long workbook name is cut and
        /// a name already taken, by a workbook of the same name in another subfolder, is numbered.
        /// </summary>
        private void startReportSheet(string sheetName)
        {
            string              name = (sheetName.Length > 31) ? sheetName.Substring(0, 31) : sheetName;
            for (int n = 2; oReportWB.Worksheets[name] != null || String.Compare(name, "Summary", true) == 0; n++)
            {
                string          number = " (" + n + ")";
                // For a 40-character name and n = 2, " (2)" takes 4 characters, so 27 characters
                // of the name are kept and the result is 31 long; the name is built again from
                // sheetName for each n.
                name = sheetName.Substring(0, System.Math.Min(sheetName.Length, 31 - number.Length)) + number;
            }
            oReportSheet = oReportWB.Worksheets.Add();
            oReportSheet.Name = name;
            m_CurrentReportRow = 0;
        }
        /// <summary>
        /// On a new report sheet this writes file 1's path in row 0 and file 2's path in row 1,
        /// each merged across columns 0 to 15 in that file's color, and leaves the current row at
        /// 2.
        /// </summary>
        private void addHeading(string file1, string file2)
        {
            if (m_CurrentReportRow > 0)
                m_CurrentReportRow += 2;
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 0, m_CurrentReportRow, 15];
            oReportRange.Merge();
            oReportRange.Value = file1;
            oReportRange.Cells.Interior.Color = file1Color;
            m_CurrentReportRow++;
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 0, m_CurrentReportRow, 15];
            oReportRange.Merge();
            oReportRange.Value = file2;
            oReportRange.Cells.Interior.Color = file2Color;
            m_CurrentReportRow++;
        }
        /// <summary>
        /// Leaves one blank row, writes the merged "Sheet: name" heading and keeps one empty row
        /// below it. Example: from row 2 the heading goes in row 3, so the summary links to
        /// "'Budget'!A4", and writing resumes at row 5. A new WS is started here for
        /// addNumSheetDifferences to record.
        /// </summary>
        private void startCompareSheet(string sheetName)
        {
            m_CurrentReportRow++;
            m_StartCompareSheetRow = m_CurrentReportRow;
            oReportRange = oReportSheet.Range[m_StartCompareSheetRow, 0, m_StartCompareSheetRow, 15];
            oReportRange.Merge();
            oReportRange.Value = "Sheet: " + sheetName + "  ";
            m_CurrentReportRow += 2;
            m_WS = new WS();
            m_WS.name = sheetName;
            oReportRange = oReportSheet.Range[m_StartCompareSheetRow, 0, m_StartCompareSheetRow, 0];
            m_WS.address = "'" + oReportSheet.Name + "'!" +
                           oReportRange.GetAddress(false, false, ReferenceStyle.A1, false, null);
            if (oWS1 != null && oWS2 != null)
                m_WS.setAddresses(oWS1, oWS2);
            m_SheetStarted = true;
        }
        /// <summary>
        /// Walks both sheets' rows in step through getNextRow, which skips blank rows and rows
        /// outside the filter bounds, so those never count as differences. When one side runs out,
        /// the other side's extra rows are reported. When rows differ, they are printed as a pair,
        /// or, with MaxSynchroniseRows above zero, a look-ahead tries to resynchronise. Each such
        /// case adds one difference, however many rows it covers. Errors are logged and the caller
        /// goes on to the next sheet.
        /// </summary>
        private void compareSheets(string sheetName)
        {
            m_NumWSCompared++;
            changed("sheet", sheetName, true);
            try
            {
                int         nFile1NumRows = oWS1.UsedRange.RowCount;
                int         nFile1NumCols = oWS1.UsedRange.ColumnCount;
                int         nFile2NumRows = oWS2.UsedRange.RowCount;
                int         nFile2NumCols = oWS2.UsedRange.ColumnCount;
                m_NumSheetDifferences = 0;
                m_StopWSComparison = false;
                // compareFiles has already written the heading unless only sheets with
                // differences are shown.
                m_SheetStarted = !m_Profile.ShowOnlyWSWithDifferences;

                // The filter objects are reused for every sheet pair, so they are either set up
                // afresh or reset here; leaving them alone would apply the previous sheet's
                // filters.
                if ((reg_IncludeNamedRange != null && reg_IncludeNamedRange.Length > 0) ||
                    (reg_ExcludeNamedRange != null && reg_ExcludeNamedRange.Length > 0) ||
                    (filter_IncludeRange != null && filter_IncludeRange.Length > 0) ||
                    (filter_ExcludeRange != null && filter_ExcludeRange.Length > 0))
                {
                    m_FilteredRanges1.Setup(oWB1, oWS1, reg_IncludeNamedRange, reg_ExcludeNamedRange, filter_IncludeRange, filter_ExcludeRange);
                    m_FilteredRanges2.Setup(oWB2, oWS2, reg_IncludeNamedRange, reg_ExcludeNamedRange, filter_IncludeRange, filter_ExcludeRange);
                }
                else
                {
                    m_FilteredRanges1.Reset();
                    m_FilteredRanges2.Reset();
                }

                changed("wsprogress", "reset", false);
                changed("WSDiff", m_NumSheetDifferences.ToString(), true);
                // compareRows and outputDiffRow index this by column number, so it is sized to the
                // wider sheet plus one.
                bool[]                  diffCols;
                if (nFile1NumCols > nFile2NumCols)
                    diffCols = new bool[nFile1NumCols + 1];
                else
                    diffCols = new bool[nFile2NumCols + 1];
                // Passed by ref to getNextRow, which leaves each one past the row it returned.
                // That value is the row's 1-based number: a row at index 4 leaves 5, shown as "Row
                // 5" and linked to row 5.
                int         nFile1 = 0, nFile2 = 0;
                int         numRows = System.Math.Max(nFile1NumRows, nFile2NumRows);
                int         numUpdates = (int)System.Math.Round((decimal)(numRows/20));
                int         nCurrent = 0;
                int         progressChange = 5;
                if (numUpdates == 0)
                {
                    numUpdates = 1;
                    progressChange = (numRows == 0) ? 100 : (int)System.Math.Ceiling(new decimal(100)/numRows);
                }
                int         progress = 0;
                while ((nFile1 < nFile1NumRows || nFile2 < nFile2NumRows) && !m_StopComparison && !m_StopWBComparison && !m_StopWSComparison)
                {
                    nCurrent++;
                    if ((nCurrent % numUpdates) == 0)
                    {
                        progress += progressChange;
                        changed("wsprogress", (progress > 100) ? "100" : progress.ToString(), true);
                    }
                    IRange              oFile1Row = getNextRow(oWS1, m_FilteredRanges1, ref nFile1);
                    IRange              oFile2Row = getNextRow(oWS2, m_FilteredRanges2, ref nFile2);
                    // Both sides have only blank or filtered rows left.
                    if (oFile1Row == null && oFile2Row == null)
                        break;
                    for (int i = 0; i < diffCols.Length; i++)
                    {
                        diffCols[i] = false;
                    }
                    // Sheet 1 has no rows left, so the row from sheet 2 is extra; with filters
                    // set, it counts only inside sheet 2's row bounds.
                    if (oFile1Row == null)
                    {
                        if (!m_FilteredRanges2.FiltersSet ||
                             (nFile2 -1 >= m_FilteredRanges2.MinFilterRow && nFile2-1 <= m_FilteredRanges2.MaxFilterRow))
                        {
                            if (!m_SheetStarted)
                            {
                                startCompareSheet(sheetName);
                            }
                            if (m_Profile.ShowInsertedRows)
                            {
                                outputDiffRow(oFile2Row, nFile2, nFile2NumCols, diffCols, false, true);
                                addBlankLine();
                            }
                            else
                            {
                                // Example: 10 used rows and a row found at index 7 leave nFile2 at
                                // 8, giving 10 - 8 + 1 = 3 rows, the indexes 7 to 9, blank ones
                                // included.
                                string		msg = String.Format("{0} rows at end of second worksheet.", nFile2NumRows - nFile2 + 1);
                                // Jumping to the end reports the remaining rows as one difference
                                // instead of one per row.
                                nFile2 = nFile2NumRows;
                                outputSkippedRows(oFile2Row, msg, false);
                            }
                            incrementDifferences();
                        }
                    }
                    else if (oFile2Row == null)
                    {
                        if (!m_FilteredRanges1.FiltersSet ||
                             (nFile1 -1 >= m_FilteredRanges1.MinFilterRow && nFile1-1 <= m_FilteredRanges1.MaxFilterRow))
                        {
                            if (!m_SheetStarted)
                            {
                                startCompareSheet(sheetName);
                            }
                            if (m_Profile.ShowInsertedRows)
                            {
                                outputDiffRow(oFile1Row, nFile1, nFile1NumCols, diffCols, true, true);
                                addBlankLine();
                            }
                            else
                            {
                                string		msg = String.Format("{0} rows at end of first worksheet.", nFile1NumRows - nFile1 + 1);
                                nFile1 = nFile1NumRows;
                                outputSkippedRows(oFile1Row, msg, true);
                            }
                            incrementDifferences();
                        }
                    }
                    else if (compareRows(oFile1Row, oFile2Row, diffCols))
                    {
                        if (m_Profile.MaxSynchroniseRows == 0)
                        {
                            if (!m_SheetStarted)
                            {
                                startCompareSheet(sheetName);
                            }
                            outputDiffRow(oFile1Row, nFile1, nFile1NumCols, diffCols, true, false);
                            outputDiffRow(oFile2Row, nFile2, nFile2NumCols, diffCols, false, false);
                        }
                        else
                        {
                            IRange          xlRow;
                            int             i;
                            // Because getNextRow leaves each index one past its row, these values
                            // are the indexes of the two rows just compared, so the look-ahead can
                            // go back to them.
                            int             nFile1Save = nFile1 - 1, nFile2Save = nFile2 - 1;
                            bool            diffFound = true;
                            int             count = 0;

                            // Looks ahead in sheet 2 for a row equal to sheet 1's current row.
                            // Example with a limit of 3: for "A" against "X", "Y", "A", the search
                            // reads "Y" and then "A", and stops with count 2, so "X" and "Y" count
                            // as inserted. Running out of rows counts as no match and the search
                            // goes on to the limit.
                            while (diffFound && count < m_Profile.MaxSynchroniseRows)
                            {
                                count++;
                                oFile2Row = getNextRow(oWS2, m_FilteredRanges2, ref nFile2);
                                diffFound = (oFile2Row == null || compareRows(oFile1Row, oFile2Row, diffCols));
                            }
                            // A match was found, so sheet 2's skipped rows are the inserted ones,
                            // and both sides continue after the matched pair.
                            if (!diffFound)
                            {
                                if (!m_SheetStarted)
                                {
                                    startCompareSheet(sheetName);
                                }
                                if (m_Profile.ShowInsertedRows)
                                {
                                    // Replays the inserted rows from the saved index; i ends one
                                    // past each row, which is the row number outputDiffRow
                                    // expects.
                                    i = nFile2Save;
                                    for (int j = 0; j < count; j++)
                                    {
                                        xlRow = getNextRow(oWS2, m_FilteredRanges2, ref i);
                                        outputDiffRow(xlRow, i, nFile2NumCols, diffCols, false, true);
                                    }
                                }
                                else
                                {
                                    string      msg = String.Format("{0} rows inserted in second worksheet.", count);
                                    i = nFile2Save;
                                    // In message mode only the first inserted row is read again,
                                    // to link the message to it.
                                    xlRow = getNextRow(oWS2, m_FilteredRanges2, ref i);
                                    outputSkippedRows(xlRow, msg, false);
                                }
                            }
                            else
                            {
                                // No match in sheet 2, so sheet 2 goes back to its original row
                                // (getNextRow from the saved index returns it again) and sheet 1
                                // is searched for that row instead.
                                count = 0;
                                nFile2 = nFile2Save;
                                oFile2Row = getNextRow(oWS2, m_FilteredRanges2, ref nFile2);
                                while (diffFound && count < m_Profile.MaxSynchroniseRows)
                                {
                                    count++;
                                    oFile1Row = getNextRow(oWS1, m_FilteredRanges1, ref nFile1);
                                    diffFound = (oFile1Row == null || compareRows(oFile1Row, oFile2Row, diffCols));
                                }
                                if (!diffFound)
                                {
                                    if (!m_SheetStarted)
                                    {
                                        startCompareSheet(sheetName);
                                    }
                                    if (m_Profile.ShowInsertedRows)
                                    {
                                        i = nFile1Save;
                                        for (int j = 0; j < count; j++)
                                        {
                                            xlRow = getNextRow(oWS1, m_FilteredRanges1, ref i);
                                            outputDiffRow(xlRow, i, nFile1NumCols, diffCols, true, true);
                                        }
                                    }
                                    else
                                    {
                                        string      msg = String.Format("{0} rows inserted in first worksheet.", count);
                                        i = nFile1Save;
                                        xlRow = getNextRow(oWS1, m_FilteredRanges1, ref i);
                                        outputSkippedRows(xlRow, msg, true);
                                    }
                                }
                                else
                                {
                                    // No match either way: sheet 1 goes back to its original row,
                                    // and compareRows is run again because the look-ahead
                                    // overwrote diffCols with the last comparison it made.
                                    nFile1 = nFile1Save;
                                    oFile1Row = getNextRow(oWS1, m_FilteredRanges1, ref nFile1);
                                    compareRows(oFile1Row, oFile2Row, diffCols);
                                    if (!m_SheetStarted)
                                    {
                                        startCompareSheet(sheetName);
                                    }
                                    outputDiffRow(oFile1Row, nFile1, nFile1NumCols, diffCols, true, false);
                                    outputDiffRow(oFile2Row, nFile2, nFile2NumCols, diffCols, false, false);
                                }
                            }
                        }
                        // A blank separator row and one difference for the whole mismatch,
                        // whichever way it was reported.
                        addBlankLine();
                        incrementDifferences();
                    }
                }
                // When only sheets with differences are shown, a sheet with none gets no heading,
                // no count and no summary entry.
                if (!m_Profile.ShowOnlyWSWithDifferences || m_NumSheetDifferences > 0)
                {
                    if (!m_SheetStarted)
                    {
                        startCompareSheet(sheetName);
                    }
                    addNumSheetDifferences();
                }
            }
            catch (System.Exception e)
            {
                m_Errors.AppendLine(String.Format("Error comparing sheet: {0} in workbooks: ", sheetName));
                m_Errors.AppendLine(String.Format("{0}, {1}", m_File1, m_File2));
                m_Errors.AppendLine(e.Message);
            }
        }

        /// <summary>
        /// Marks the columns where the two rows differ and returns true if any do. Values are
        /// compared as text after trimming, so "abc " equals "abc". In shared columns, one empty
        /// cell against a non-empty one is a difference, even if the non-empty one holds only
        /// spaces. Where one sheet has more columns, an extra cell counts only if it has text after
        /// trimming. Filtered-out cells are skipped.
        /// </summary>
        private bool compareRows(IRange oFile1Row, IRange oFile2Row, bool[] diffCols)
        {
            bool			diff = false;
            int				file1Cols = oWS1.UsedRange.ColumnCount;
            int				file2Cols = oWS2.UsedRange.ColumnCount;
            int             startCol = 0, file1EndCol = file1Cols - 1, file2EndCol = file2Cols - 1;

            for (int k = 0; k < diffCols.Length; k++)
            {
                diffCols[k] = false;
            }
            // The starting column comes from workbook 1's filters only and is used for both
            // sheets.
            if (m_FilteredRanges1.FiltersSet)
            {
                startCol = m_FilteredRanges1.MinFilterCol;
                file1EndCol = m_FilteredRanges1.MaxFilterCol;
            }
            if (m_FilteredRanges2.FiltersSet)
            {
                file2EndCol = m_FilteredRanges2.MaxFilterCol;
            }
            for (int k = startCol; k <= file1EndCol; k++)
            {
                if (k > file2EndCol)
                {
                    if (!m_FilteredRanges1.FiltersSet ||
                        m_FilteredRanges1.IncludeCell(oFile1Row.Row, k))
                    {
                        // Row ranges start at column 0, so column k of the row range is sheet
                        // column k.
                        object          val1 = oFile1Row[0, k].Value;
                        if (val1 != null && val1.ToString().Trim().Length > 0)
                        {
                            diff = true;
                            diffCols[k] = true;
                        }
                    }
                }
                else
                {
                    if (!m_FilteredRanges1.FiltersSet ||
                        m_FilteredRanges1.IncludeCell(oFile1Row.Row, k))
                    {
                        if (!m_FilteredRanges2.FiltersSet ||
                            m_FilteredRanges2.IncludeCell(oFile2Row.Row, k))
                        {
                            object          val1 = oFile1Row[0, k].Value;
                            object          val2 = oFile2Row[0, k].Value;
                            if (((val1 != null && val2 != null && val1.ToString().Trim() != val2.ToString().Trim()) || (val1 == null) != (val2 == null)))
                            {
                                diff = true;
                                diffCols[k] = true;
                            }
                        }
                    }
                }
            }
            // Columns that only sheet 2 reaches, past sheet 1's last compared column.
            for (int k = file1EndCol + 1; k <= file2EndCol; k++)
            {
                if (!m_FilteredRanges2.FiltersSet ||
                    m_FilteredRanges2.IncludeCell(oFile2Row.Row, k))
                {
                    object          val2 = oFile2Row[0, k].Value;
                    if (val2 != null && val2.ToString().Trim().Length > 0)
                    {
                        diff = true;
                        diffCols[k] = true;
                    }
                }
            }
            return diff;
        }
        /// <summary>
        /// Adds the count to the heading, so "Sheet: Data  " becomes "Sheet: Data   (2)  ", shown
        /// red and bold when above zero; it then records the WS for the Summary sheet.
        /// </summary>
        private void addNumSheetDifferences()
        {
            oReportRange = oReportSheet.Range[m_StartCompareSheetRow, 0, m_StartCompareSheetRow, 0];
            oReportRange.Value = (string)oReportRange.Value + String.Format(" ({0})  ", m_NumSheetDifferences);
            if (m_NumSheetDifferences > 0)
            {
                oReportRange.Font.Color = Color.Red;
                oReportRange.Font.Bold = true;
            }
            m_WS.numDiffs = m_NumSheetDifferences;
            m_WB.sheets.Add(m_WS);
        }
        /// <summary>
        /// A merged empty row 8 points high that separates one reported difference from the next.
        /// </summary>
        private void addBlankLine()
        {
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 0, m_CurrentReportRow, oReportSheet.UsedRange.ColumnCount - 1];
            oReportRange.Merge();
            oReportRange.Value = "";
            oReportRange.RowHeight = 8;
            m_CurrentReportRow++;
        }
        /// <summary>
        /// fromSecond is true when the sheet was found in workbook 1 but not in workbook 2; the
        /// note is added to the end of the heading text.
        /// </summary>
        private void addMissingSheet(bool fromSecond)
        {
            oReportRange = oReportSheet.Range[m_StartCompareSheetRow, 0, m_StartCompareSheetRow, 0];
            oReportRange.Value = (string)oReportRange.Value + (fromSecond ? "is missing from second file" : "is missing from first file");
        }
        /// <summary>
        /// Raises all three counters, sends them to the handler and checks each limit, where a
        /// limit of zero means none. Reaching a limit sets the matching Stop flag, which the loops
        /// see at their next check; with a limit of 5 differences, the fifth one stops the run.
        /// </summary>
        private void incrementDifferences()
        {
            m_NumOverallDifferences++;
            m_NumFileDifferences++;
            m_NumSheetDifferences++;
            changed("Diff", m_NumOverallDifferences.ToString(), false);
            changed("WBDiff", m_NumFileDifferences.ToString(), false);
            changed("WSDiff", m_NumSheetDifferences.ToString(), true);
            if (m_Profile.MaxDifferences > 0 && m_NumOverallDifferences >= m_Profile.MaxDifferences)
            {
                m_StopComparison = true;
            }
            if (m_Profile.MaxWorkbookDifferences > 0 && m_NumFileDifferences >= m_Profile.MaxWorkbookDifferences)
            {
                m_StopWBComparison = true;
            }
            if (m_Profile.MaxWorksheetDifferences > 0 && m_NumSheetDifferences >= m_Profile.MaxWorksheetDifferences)
            {
                m_StopWSComparison = true;
            }
            if (!m_StopComparison && m_EvaluationVersion && m_NumOverallDifferences >= 10)
            {
                m_StopComparison = true;
                changed("evaluation", "stop", true);
            }
        }
        /// <summary>
        /// Starting at nRow, finds the next row that is inside the filter bounds (when filters are
        /// set) and has any non-empty cell, and returns it across the sheet's used columns. A cell
        /// of only spaces still makes the row non-empty. Example: from nRow 3 with rows 3 and 4
        /// empty and row 5 filled, it returns row 5 and leaves nRow at 6. When no row qualifies, it
        /// returns null with nRow at the used row count.
        /// </summary>
        private IRange getNextRow(IWorksheet oSheet, RangeFilters namedRange, ref int nRow)
        {
            IRange                      oRow = null;
            int                         rows = oSheet.UsedRange.RowCount;
            int                         cols = oSheet.UsedRange.ColumnCount;

            while (nRow < rows && oRow == null)
            {
                oRow = oSheet.Range[nRow, 0, nRow, cols - 1];
                if (oRow != null)
                {
                    if (namedRange.FiltersSet && (nRow < namedRange.MinFilterRow || nRow > namedRange.MaxFilterRow))
                    {
                        oRow = null;
                    }
                    else
                    {
                        bool        empty = true;
                        for (int k = 0; k < cols; k++)
                        {
                            object			val = oRow[0, k].Value;
                            if (val != null && val.ToString().Length > 0)
                            {
                                empty = false;
                                break;
                            }
                        }
                        if (empty)
                            oRow = null;
                    }
                }
                nRow++;
            }
            return oRow;
        }
        /// <summary>
        /// nRow is the row's 1-based number, so the link targets index nRow - 1. Each value goes
        /// into report columns 1 and up, with its number format when one is defined. allDiff colors
        /// every cell, as for an inserted row; otherwise only the columns marked in diffCols are
        /// colored.
        /// </summary>
        private void outputDiffRow(IRange oRow, int nRow, int nCols, bool[] diffCols, bool file1, bool allDiff)
        {
            IRange				oCell;
            Color				color = file1 ? file1Color : file2Color;
            IRange				oSheetCell = file1 ? oWS1.Range[nRow - 1, 0, nRow - 1, 0] : oWS2.Range[nRow - 1, 0, nRow - 1, 0];
            addRowNum(oSheetCell, nRow, file1);
            for (int nCol = 0; nCol < nCols; nCol++)
            {
                oReportRange = oReportSheet.Range[m_CurrentReportRow, nCol + 1, m_CurrentReportRow, nCol + 1];
                oCell = oRow[0, nCol];
                if (oCell.NumberFormatDefined)
                {
                    oReportRange.NumberFormat = oCell.NumberFormat;
                }
                oReportRange.Value = oCell.Value;
                if (allDiff || diffCols[nCol])
                {
                    oReportRange.Cells.Interior.Color = color;
                }
            }
            m_CurrentReportRow++;
        }
        /// <summary>
        /// Writes "Row n" in report column 0 as a link into the compared workbook file, colored for
        /// the side the row came from.
        /// </summary>
        private void addRowNum(IRange oWSRange, int nRow, bool file1)
        {
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 0, m_CurrentReportRow, 0];
            Color				color = file1 ? file1Color : file2Color; 
            string				textToDisplay = String.Format("Row {0}", nRow);
            CompareXL.addHyperlink(oReportRange, oWSRange, textToDisplay, true);
            oReportRange.Cells.Interior.Color = color;
        }
        private void outputSkippedRows(IRange oFileRow, string msg, bool file1)
        {
            // Row is zero-based, so adding one gives the number shown; the link targets the whole
            // row range.
            addRowNum(oFileRow, oFileRow.Row + 1, file1);
            oReportRange = oReportSheet.Range[m_CurrentReportRow, 1, m_CurrentReportRow, oReportSheet.UsedRange.ColumnCount - 1];
            oReportRange.Merge();
            oReportRange.Value = msg;
            oReportRange.Cells.Interior.Color = file1 ? file1Color : file2Color;
            m_CurrentReportRow++;
        }
        /// <summary>
        /// Builds a sub-address such as "'Data'!A5" from the target range. When external is true,
        /// the target workbook's path is added as the file part, so the link opens the compared
        /// file.
        /// </summary>
        private static void addHyperlink(IRange oAnchorRange, IRange oTargetRange, string textToDisplay, bool external)
        {
            ISheet                      targetSheet = oTargetRange.Worksheet;
            IWorkbook                   targetBook = targetSheet.Workbook;
            string						address = "'" + targetSheet.Name + "'!" + oTargetRange.GetAddress(false, false, ReferenceStyle.A1, false, null);
            string						fileName = external ? targetBook.FullName : string.Empty;
            oAnchorRange.Hyperlinks.Add(oAnchorRange, fileName, address, "", textToDisplay);
        }
        /// <summary>
        /// Splits "='Q1 Data'!$A$1:$C$3" into "Q1 Data" and "$A$1:$C$3", trimming '=' from both
        /// ends and the quotes from the sheet part only. Text that does not start with '=' gives
        /// null. A '!' inside the sheet name gives more than two parts, which callers that need
        /// exactly two ignore.
        /// </summary>
        private static string[] parseRefersTo(string refersTo)
        {
            char[]                          charsToTrim1 = { '=' };
            char[]                          charsToSplit = { '!' };
            char[]                          charsToTrim2 = { '\'' };

            string[]                        sheetAndRef = null;
            if (refersTo.Length > 0 && refersTo[0] == '=')
            {
                refersTo = refersTo.Trim(charsToTrim1);
                sheetAndRef = refersTo.Split(charsToSplit);
                if (sheetAndRef.Length > 0)
                {
                    sheetAndRef[0] = sheetAndRef[0].Trim(charsToTrim2);
                }
            }
            return sheetAndRef;
        }
    }
}
