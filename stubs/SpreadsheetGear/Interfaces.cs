// Stand-in for the outside spreadsheet library SpreadsheetGear, which no registry serves: the
// types and members that CompareXL.cs calls, and only those. Factory.cs does the work through
// NPOI. Rows and columns are 0-based, as CompareXL.cs counts them.
using System.Collections.Generic;
using System.Drawing;

namespace SpreadsheetGear
{
    public enum FileFormat { Excel8 }

    public enum ReferenceStyle { A1 }

    public interface IWorkbookSet
    {
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Open(string fileName);
        IWorkbook Add();
        void Close();
    }

    public interface IWorkbook
    {
        ISheets Sheets { get; }
        IWorksheets Worksheets { get; }
        IEnumerable<IName> Names { get; }
        string FullName { get; }
        void SaveAs(string fileName, FileFormat fileFormat);
        /// <summary>Closes this workbook alone and takes it out of its set.</summary>
        void Close();
    }

    public interface ISheets
    {
        int Count { get; }
        ISheet this[int index] { get; }
    }

    public interface IWorksheets
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
        /// <summary>Null when the workbook has no sheet of that name.</summary>
        IWorksheet this[string name] { get; }
        IWorksheet Add();
        IWorksheet AddBefore(ISheet before);
    }

    public interface ISheet
    {
        string Name { get; }
        int Index { get; }
        IWorkbook Workbook { get; }
        /// <summary>"A1:C3", "$B$2", "2:4" (whole rows) or "B:D" (whole columns).</summary>
        IRange EvaluateRange(string reference);
    }

    public interface IWorksheet : ISheet
    {
        new string Name { get; set; }
        /// <summary>From A1 to the last row and column that hold a cell.</summary>
        IRange UsedRange { get; }
        IRange Range { get; }
        ITab Tab { get; }
        void Delete();
    }

    public interface ITab
    {
        Color Color { set; }
    }

    public interface IRange
    {
        int Row { get; }
        int Column { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        bool IsEntireRows { get; }
        bool IsEntireColumns { get; }
        /// <summary>One cell, relative to this range.</summary>
        IRange this[int row, int column] { get; }
        /// <summary>A block of cells, relative to this range.</summary>
        IRange this[int row1, int column1, int row2, int column2] { get; }
        /// <summary>The top-left cell's value, null when it is empty; the one a merged range shows.</summary>
        object Value { get; set; }
        void Merge();
        IFont Font { get; }
        IInterior Interior { get; }
        IRange Cells { get; }
        IRange Columns { get; }
        void AutoFit();
        IHyperlinks Hyperlinks { get; }
        string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo);
        string NumberFormat { get; set; }
        /// <summary>True when every cell of the range has the same number format.</summary>
        bool NumberFormatDefined { get; }
        double RowHeight { set; }
        IWorksheet Worksheet { get; }
    }

    public interface IFont
    {
        Color Color { set; }
        bool Bold { set; }
        double Size { set; }
    }

    public interface IInterior
    {
        Color Color { set; }
    }

    public interface IHyperlinks
    {
        /// <summary>An empty address links inside this workbook; otherwise to subAddress in that file.</summary>
        void Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay);
    }

    public interface IName
    {
        string Name { get; }
        /// <summary>The reference as a formula, starting with '='.</summary>
        string RefersTo { get; }
        /// <summary>Null for a 3-D reference, which spans several sheets.</summary>
        IRange RefersToRange { get; }
    }
}
