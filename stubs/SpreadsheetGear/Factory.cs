// Stand-in for the outside spreadsheet library SpreadsheetGear: the work is handed on to NPOI,
// .xls through HSSF and .xlsx through XSSF. New workbooks, and so the reports, are .xls; colours
// are set through the .xls palette. Cell styles are shared through a cache, since an .xls holds
// only about 4,000 of them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace SpreadsheetGear
{
    /// <summary>
    /// SpreadsheetGear's calls run here on NPOI objects. A workbook set keeps each book it opens or
    /// adds until that book or the whole set is closed. Sheets, ranges and names are thin views,
    /// made anew on each access, over NPOI's sheets, cells and names. A range holds only its
    /// 0-based top-left corner and its size. Formatting never edits a cell's style in place: the
    /// cell is switched to a shared copy from the workbook's style and font caches.
    /// </summary>
    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet()
        {
            return new WorkbookSet();
        }
    }

    internal class WorkbookSet : IWorkbookSet, IWorkbooks
    {
        private readonly List<Workbook> m_Workbooks = new List<Workbook>();

        public IWorkbooks Workbooks
        {
            get { return this; }
        }

        public IWorkbook Open(string fileName)
        {
            string fullName = Path.GetFullPath(fileName);
            using (FileStream stream = File.OpenRead(fullName))
            {
                return Keep(new Workbook(this, WorkbookFactory.Create(stream), fullName));
            }
        }

        public IWorkbook Add()
        {
            HSSFWorkbook book = new HSSFWorkbook();
            book.CreateSheet("Sheet1");
            return Keep(new Workbook(this, book, "Book" + (m_Workbooks.Count + 1)));
        }

        public void Close()
        {
            foreach (Workbook workbook in m_Workbooks)
                workbook.Book.Close();
            m_Workbooks.Clear();
        }

        private Workbook Keep(Workbook workbook)
        {
            m_Workbooks.Add(workbook);
            return workbook;
        }

        internal void Forget(Workbook workbook)
        {
            m_Workbooks.Remove(workbook);
        }
    }

    internal class Workbook : IWorkbook, ISheets, IWorksheets
    {
        internal readonly NPOI.SS.UserModel.IWorkbook Book;
        private readonly WorkbookSet m_Set;
        private string m_FullName;
        private readonly Dictionary<string, ICellStyle> m_Styles = new Dictionary<string, ICellStyle>();
        private readonly Dictionary<string, NPOI.SS.UserModel.IFont> m_Fonts = new Dictionary<string, NPOI.SS.UserModel.IFont>();
        private short m_NextPaletteIndex = 0x3F;

        internal Workbook(WorkbookSet set, NPOI.SS.UserModel.IWorkbook book, string fullName)
        {
            m_Set = set;
            Book = book;
            m_FullName = fullName;
        }

        public ISheets Sheets
        {
            get { return this; }
        }

        public IWorksheets Worksheets
        {
            get { return this; }
        }

        public IEnumerable<IName> Names
        {
            get
            {
                foreach (NPOI.SS.UserModel.IName name in Book.GetAllNames())
                    yield return new Name(this, name);
            }
        }

        public string FullName
        {
            get { return m_FullName; }
        }

        /// <summary>
        /// fileFormat is ignored in this stub, so the book is written in whatever format NPOI holds
        /// it in (an opened .xlsx is written as .xlsx), unlike SpreadsheetGear, which writes the
        /// format that is asked for.
        /// </summary>
        public void SaveAs(string fileName, FileFormat fileFormat)
        {
            using (FileStream stream = File.Create(fileName))
            {
                Book.Write(stream, false);
            }
            m_FullName = Path.GetFullPath(fileName);
        }

        public void Close()
        {
            Book.Close();
            m_Set.Forget(this);
        }

        public int Count
        {
            get { return Book.NumberOfSheets; }
        }

        ISheet ISheets.this[int index]
        {
            get { return this[index]; }
        }

        public IWorksheet this[int index]
        {
            get { return new Worksheet(this, Book.GetSheetAt(index)); }
        }

        public IWorksheet this[string name]
        {
            get
            {
                NPOI.SS.UserModel.ISheet sheet = Book.GetSheet(name);
                return sheet == null ? null : new Worksheet(this, sheet);
            }
        }

        public IWorksheet Add()
        {
            return new Worksheet(this, Book.CreateSheet());
        }

        public IWorksheet AddBefore(ISheet before)
        {
            NPOI.SS.UserModel.ISheet sheet = Book.CreateSheet();
            Book.SetSheetOrder(sheet.SheetName, before.Index);
            return new Worksheet(this, sheet);
        }

        /// <summary>
        /// The style that differs from <paramref name="from"/> by one change, made once and then
        /// shared by every cell that asks for the same change.
        /// </summary>
        internal ICellStyle Style(ICellStyle from, string change, Action<ICellStyle> apply)
        {
            return Cached(m_Styles, from.Index + "|" + change, () =>
            {
                ICellStyle style = Book.CreateCellStyle();
                style.CloneStyleFrom(from);
                apply(style);
                return style;
            });
        }

        internal NPOI.SS.UserModel.IFont Font(NPOI.SS.UserModel.IFont from, string change, Action<NPOI.SS.UserModel.IFont> apply)
        {
            return Cached(m_Fonts, from.Index + "|" + change, () =>
            {
                NPOI.SS.UserModel.IFont font = Book.CreateFont();
                font.CloneStyleFrom(from);
                apply(font);
                return font;
            });
        }

        private static T Cached<T>(Dictionary<string, T> cache, string key, Func<T> make)
        {
            T value;
            if (!cache.TryGetValue(key, out value))
            {
                value = make();
                cache.Add(key, value);
            }
            return value;
        }

        /// <summary>
        /// The palette index of a colour: the .xls palette's own entry when it has the colour,
        /// otherwise a palette entry redefined to it, from the last one down.
        /// </summary>
        internal short ColorIndex(Color color)
        {
            HSSFPalette palette = ((HSSFWorkbook)Book).GetCustomPalette();
            NPOI.HSSF.Util.HSSFColor known = palette.FindColor(color.R, color.G, color.B);
            if (known != null)
                return known.Indexed;
            palette.SetColorAtIndex(m_NextPaletteIndex, color.R, color.G, color.B);
            return m_NextPaletteIndex--;
        }
    }

    internal class Worksheet : IWorksheet, ITab
    {
        private static readonly Regex s_CellReference = new Regex(@"^([A-Za-z]{0,3})([0-9]{0,7})$");
        internal readonly Workbook Owner;
        internal readonly NPOI.SS.UserModel.ISheet Sheet;

        internal Worksheet(Workbook owner, NPOI.SS.UserModel.ISheet sheet)
        {
            Owner = owner;
            Sheet = sheet;
        }

        public string Name
        {
            get { return Sheet.SheetName; }
            set { Owner.Book.SetSheetName(Index, value); }
        }

        public int Index
        {
            get { return Owner.Book.GetSheetIndex(Sheet); }
        }

        public IWorkbook Workbook
        {
            get { return Owner; }
        }

        internal int MaxRows
        {
            get { return Owner.Book.SpreadsheetVersion.MaxRows; }
        }

        internal int MaxColumns
        {
            get { return Owner.Book.SpreadsheetVersion.MaxColumns; }
        }

        public IRange Range
        {
            get { return new Range(this, 0, 0, MaxRows, MaxColumns); }
        }

        public IRange UsedRange
        {
            get
            {
                int rows = 1, columns = 1;
                foreach (IRow row in Sheet)
                {
                    rows = Math.Max(rows, row.RowNum + 1);
                    columns = Math.Max(columns, (int)row.LastCellNum);
                }
                return new Range(this, 0, 0, rows, columns);
            }
        }

        public ITab Tab
        {
            get { return this; }
        }

        Color ITab.Color
        {
            set { Sheet.TabColorIndex = Owner.ColorIndex(value); }
        }

        public void Delete()
        {
            Owner.Book.RemoveSheetAt(Index);
        }

        public IRange EvaluateRange(string reference)
        {
            string[] parts = reference.Replace("$", "").Trim().Split(':');
            Match first = s_CellReference.Match(parts[0]);
            Match last = s_CellReference.Match(parts[parts.Length - 1]);
            if (parts.Length > 2 || !first.Success || !last.Success || parts[0].Length == 0 || parts[parts.Length - 1].Length == 0)
                throw new ArgumentException("Not a range reference: " + reference);
            int row1 = first.Groups[2].Length > 0 ? int.Parse(first.Groups[2].Value, CultureInfo.InvariantCulture) - 1 : 0;
            int row2 = last.Groups[2].Length > 0 ? int.Parse(last.Groups[2].Value, CultureInfo.InvariantCulture) - 1 : MaxRows - 1;
            int column1 = first.Groups[1].Length > 0 ? CellReference.ConvertColStringToIndex(first.Groups[1].Value) : 0;
            int column2 = last.Groups[1].Length > 0 ? CellReference.ConvertColStringToIndex(last.Groups[1].Value) : MaxColumns - 1;
            if (row1 < 0 || row2 < row1 || row2 >= MaxRows || column2 < column1 || column2 >= MaxColumns)
                throw new ArgumentException("Not a range reference: " + reference);
            return new Range(this, row1, column1, row2 - row1 + 1, column2 - column1 + 1);
        }
    }

    internal class Range : IRange, IFont, IInterior, IHyperlinks
    {
        private readonly Worksheet m_Sheet;
        private readonly int m_Row, m_Column, m_RowCount, m_ColumnCount;

        internal Range(Worksheet sheet, int row, int column, int rowCount, int columnCount)
        {
            m_Sheet = sheet;
            m_Row = row;
            m_Column = column;
            m_RowCount = rowCount;
            m_ColumnCount = columnCount;
        }

        public int Row { get { return m_Row; } }
        public int Column { get { return m_Column; } }
        public int RowCount { get { return m_RowCount; } }
        public int ColumnCount { get { return m_ColumnCount; } }

        public bool IsEntireRows
        {
            get { return m_Column == 0 && m_ColumnCount == m_Sheet.MaxColumns; }
        }

        public bool IsEntireColumns
        {
            get { return m_Row == 0 && m_RowCount == m_Sheet.MaxRows; }
        }

        public IRange this[int row, int column]
        {
            get { return new Range(m_Sheet, m_Row + row, m_Column + column, 1, 1); }
        }

        public IRange this[int row1, int column1, int row2, int column2]
        {
            get { return new Range(m_Sheet, m_Row + row1, m_Column + column1, row2 - row1 + 1, column2 - column1 + 1); }
        }

        public object Value
        {
            get
            {
                IRow row = m_Sheet.Sheet.GetRow(m_Row);
                ICell cell = row == null ? null : row.GetCell(m_Column);
                return cell == null ? null : ValueOf(cell, cell.CellType);
            }
            set
            {
                ICell cell = GetCells().First();
                if (value == null)
                    cell.SetBlank();
                else if (value is string)
                    cell.SetCellValue((string)value);
                else if (value is bool)
                    cell.SetCellValue((bool)value);
                else if (value is DateTime)
                    cell.SetCellValue((DateTime)value);
                else
                    cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
        }

        private static object ValueOf(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Error:
                    return FormulaError.ForInt(cell.ErrorCellValue).String;
                case CellType.Formula:
                    return ValueOf(cell, cell.CachedFormulaResultType);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Every cell of the range, made where it is missing, the top-left one first.
        /// </summary>
        private IEnumerable<ICell> GetCells()
        {
            for (int r = m_Row; r < m_Row + m_RowCount; r++)
            {
                IRow row = m_Sheet.Sheet.GetRow(r) ?? m_Sheet.Sheet.CreateRow(r);
                for (int c = m_Column; c < m_Column + m_ColumnCount; c++)
                    yield return row.GetCell(c) ?? row.CreateCell(c);
            }
        }

        private void Restyle(string change, Action<ICellStyle> apply)
        {
            foreach (ICell cell in GetCells())
                cell.CellStyle = m_Sheet.Owner.Style(cell.CellStyle, change, apply);
        }

        private void RestyleFont(string change, Action<NPOI.SS.UserModel.IFont> apply)
        {
            NPOI.SS.UserModel.IWorkbook book = m_Sheet.Owner.Book;
            Restyle("font " + change, style => style.SetFont(m_Sheet.Owner.Font(style.GetFont(book), change, apply)));
        }

        public void Merge()
        {
            if (m_RowCount * m_ColumnCount > 1)
                m_Sheet.Sheet.AddMergedRegion(new CellRangeAddress(m_Row, m_Row + m_RowCount - 1, m_Column, m_Column + m_ColumnCount - 1));
        }

        public IFont Font
        {
            get { return this; }
        }

        Color IFont.Color
        {
            set
            {
                short index = m_Sheet.Owner.ColorIndex(value);
                RestyleFont("color " + index, font => font.Color = index);
            }
        }

        bool IFont.Bold
        {
            set { RestyleFont("bold " + value, font => font.IsBold = value); }
        }

        double IFont.Size
        {
            set { RestyleFont("size " + value, font => font.FontHeightInPoints = value); }
        }

        public IInterior Interior
        {
            get { return this; }
        }

        Color IInterior.Color
        {
            set
            {
                short index = m_Sheet.Owner.ColorIndex(value);
                Restyle("fill " + index, style =>
                {
                    style.FillForegroundColor = index;
                    style.FillPattern = FillPattern.SolidForeground;
                });
            }
        }

        public IRange Cells
        {
            get { return this; }
        }

        public IRange Columns
        {
            get { return this; }
        }

        public void AutoFit()
        {
            for (int c = m_Column; c < m_Column + m_ColumnCount; c++)
                m_Sheet.Sheet.AutoSizeColumn(c);
        }

        public IHyperlinks Hyperlinks
        {
            get { return this; }
        }

        /// <summary>
        /// screenTip is ignored in this stub, unlike SpreadsheetGear, which stores it as the link's
        /// tip text.
        /// </summary>
        void IHyperlinks.Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay)
        {
            bool inside = String.IsNullOrEmpty(address);
            IHyperlink link = m_Sheet.Owner.Book.GetCreationHelper().CreateHyperlink(inside ? HyperlinkType.Document : HyperlinkType.File);
            link.Address = inside ? subAddress : address + "#" + subAddress;
            link.Label = textToDisplay;
            anchor.Value = textToDisplay;
            foreach (ICell cell in ((Range)anchor).GetCells())
                cell.Hyperlink = link;
        }

        /// <summary>
        /// referenceStyle, external and relativeTo are ignored in this stub, so the result is
        /// always a plain A1 address without a sheet or book name. SpreadsheetGear instead prefixes
        /// the external reference when external is true.
        /// </summary>
        public string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo)
        {
            string address = new CellReference(m_Row, m_Column, rowAbsolute, columnAbsolute).FormatAsString();
            if (m_RowCount > 1 || m_ColumnCount > 1)
                address += ":" + new CellReference(m_Row + m_RowCount - 1, m_Column + m_ColumnCount - 1, rowAbsolute, columnAbsolute).FormatAsString();
            return address;
        }

        public string NumberFormat
        {
            get { return GetCells().First().CellStyle.GetDataFormatString(); }
            set
            {
                short format = m_Sheet.Owner.Book.CreateDataFormat().GetFormat(value);
                Restyle("format " + format, style => style.DataFormat = format);
            }
        }

        public bool NumberFormatDefined
        {
            get
            {
                string first = NumberFormat;
                foreach (ICell cell in GetCells())
                {
                    if (cell.CellStyle.GetDataFormatString() != first)
                        return false;
                }
                return true;
            }
        }

        public double RowHeight
        {
            set
            {
                for (int r = m_Row; r < m_Row + m_RowCount; r++)
                    (m_Sheet.Sheet.GetRow(r) ?? m_Sheet.Sheet.CreateRow(r)).HeightInPoints = (float)value;
            }
        }

        public IWorksheet Worksheet
        {
            get { return m_Sheet; }
        }
    }

    internal class Name : IName
    {
        private readonly Workbook m_Workbook;
        private readonly NPOI.SS.UserModel.IName m_Name;

        internal Name(Workbook workbook, NPOI.SS.UserModel.IName name)
        {
            m_Workbook = workbook;
            m_Name = name;
        }

        string IName.Name
        {
            get { return m_Name.NameName; }
        }

        public string RefersTo
        {
            get { return "=" + m_Name.RefersToFormula; }
        }

        public IRange RefersToRange
        {
            get
            {
                // "Sheet1!$A$1:$C$3"; a 3-D reference ("Sheet1:Sheet3!$A$1") names no one sheet.
                string formula = m_Name.RefersToFormula ?? String.Empty;
                int bang = formula.LastIndexOf('!');
                IWorksheet sheet = bang < 0 ? null : m_Workbook.Worksheets[formula.Substring(0, bang).Trim('\'')];
                try
                {
                    return sheet == null ? null : sheet.EvaluateRange(formula.Substring(bang + 1));
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }
    }
}
