/*
 * Shared test support. Books writes .xls inputs and flattens report sheets into '|'-joined lines,
 * so assertions can match whole rows as strings. CommandLine reaches the non-public static members
 * of ExcelCompare.Program by reflection, with the profile store moved to a temporary folder.
 * Parallel test runs are turned off because CommandLine changes the process-wide XDG_CONFIG_HOME
 * and Console.Out and reads Program's static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelCompare.Tests
{
    /// <summary>
    /// Makes input workbooks with NPOI and reads the reports back.
    /// </summary>
    internal static class Books
    {
        public static string TempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a new folder
            // name.
            string folder = Path.Combine(Path.GetTempPath(), "xlc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes an .xls holding the sheets given as name, rows, name, rows...; a null value leaves
        /// the cell empty.
        /// </summary>
        public static string Write(string path, params object[] sheets)
        {
            HSSFWorkbook book = new HSSFWorkbook();
            // The arguments alternate name and rows, so the array needs an even length. An odd
            // count throws IndexOutOfRangeException when the missing rows are read.
            for (int i = 0; i < sheets.Length; i += 2)
            {
                ISheet sheet = book.CreateSheet((string)sheets[i]);
                object[][] rows = (object[][])sheets[i + 1];
                for (int r = 0; r < rows.Length; r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        // Strings become text cells and any other non-null value is converted to a
                        // double. Null creates no cell at all, and a value Convert cannot turn
                        // into a double throws.
                        if (rows[r][c] is string)
                            row.CreateCell(c).SetCellValue((string)rows[r][c]);
                        else if (rows[r][c] != null)
                            row.CreateCell(c).SetCellValue(Convert.ToDouble(rows[r][c]));
                    }
                }
            }
            // Creates parent folders such as one/Old before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
                book.Write(stream, false);
            return path;
        }

        public static object[] Row(params object[] values)
        {
            return values;
        }

        public static object[][] Rows(params object[][] rows)
        {
            return rows;
        }

        public static HSSFWorkbook Read(string path)
        {
            // The stream is disposed as soon as the constructor has read it, so the file can be
            // overwritten while the workbook is still in use.
            using (FileStream stream = File.OpenRead(path))
                return new HSSFWorkbook(stream);
        }

        /// <summary>
        /// Every row of a sheet, by its number, as the text of its cells joined by '|'.
        /// </summary>
        public static List<string> Lines(ISheet sheet)
        {
            List<string> lines = new List<string>();
            // LastRowNum is the last index, not a count, so the loop goes up to and including it.
            // Missing rows add an empty string, which keeps each list index equal to its sheet row
            // number; the Cell lookups after IndexOf rely on this.
            for (int r = 0; r <= sheet.LastRowNum; r++)
            {
                List<string> cells = new List<string>();
                if (sheet.GetRow(r) != null)
                {
                    // Enumerating a row yields only the cells that exist, so a missing cell in the
                    // middle leaves no gap between separators.
                    foreach (ICell cell in sheet.GetRow(r))
                        cells.Add(cell.ToString());
                }
                // Only '|' is trimmed, so "Row 2|y|2|" becomes "Row 2|y|2" while text such as
                // "Sheet: Same   (0)  " keeps its spaces.
                lines.Add(String.Join("|", cells).TrimEnd('|'));
            }
            return lines;
        }

        public static ICell Cell(ISheet sheet, int row, int column)
        {
            return sheet.GetRow(row).GetCell(column);
        }

        public static bool Filled(ICell cell)
        {
            // A difference is marked as highlighted when the cell style uses a solid foreground
            // fill.
            return cell.CellStyle.FillPattern == FillPattern.SolidForeground;
        }
    }

    /// <summary>
    /// The command line's steps, which Main joins behind the licence check, reached by reflection;
    /// the profile store lies in a temporary folder.
    /// </summary>
    internal static class CommandLine
    {
        /// <summary>
        /// Program is not public, so it is found by its full name in the application's assembly.
        /// </summary>
        private static readonly Type Program = typeof(CompareXL).Assembly.GetType("ExcelCompare.Program");

        public static string UseTemporaryStore()
        {
            string folder = Books.TempFolder();
            // Sets the variable for the whole process, so every later lookup of the default
            // profile path sees this folder until another call replaces it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }

        public static object Call(string name, params object[] args)
        {
            // Finds non-public static methods only. Exceptions thrown inside them arrive wrapped
            // in a TargetInvocationException.
            return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        public static T Field<T>(string name)
        {
            return (T)Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Runs Main's steps after the licence check for these arguments, and returns what they
        /// printed.
        /// </summary>
        public static string Run(params string[] args)
        {
            return Capture(() =>
            {
                Call("init");
                // args is wrapped in an object[] so that the string array arrives as the single
                // parameter, instead of being spread into several arguments.
                Call("parseArgs", new object[] { args });
                Call("LoadProfiles");
                ProfileList profiles = Field<ProfileList>("m_Profiles");
                // Named profiles run first, then imported files, then the direct pair, and the
                // printed output follows that order.
                foreach (string name in Field<List<string>>("profileNames"))
                    RunOrSay(profiles.FindProfile(name), "Profile '{0}' not found", name);
                foreach (string file in Field<List<string>>("profileFileNames"))
                    RunOrSay(profiles.ImportProfile(file), "File '{0}' not found", file);
                string source1 = Field<string>("source1"), source2 = Field<string>("source2");
                // Both sources are needed, and whether the first one is a directory decides folder
                // mode for both.
                if (source1.Length > 0 && source2.Length > 0)
                {
                    Profile profile = profiles.NewProfile("Profile");
                    if (Directory.Exists(source1))
                    {
                        profile.Folder1 = source1;
                        profile.Folder2 = source2;
                        profile.CompareFolders = true;
                    }
                    else
                    {
                        profile.Spreadsheet1 = source1;
                        profile.Spreadsheet2 = source2;
                    }
                    Call("runProfile", profile);
                }
            });
        }

        /// <summary>
        /// What the action printed to the console.
        /// </summary>
        public static string Capture(Action action)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // The console writer is restored even when the action throws, so a failing test
                // does not leave output captured.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static void RunOrSay(Profile profile, string notFound, string name)
        {
            if (profile != null)
                Call("runProfile", profile);
            else
                Console.WriteLine(notFound, name);
        }
    }
}
