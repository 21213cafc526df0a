using System;
using System.Windows.Forms;

namespace ExcelCompare
{
    /// <summary>
    /// Class representing a file pair
    /// </summary>
    class CompareFileInfo
    {
        /// <summary>
        /// Either path may be null; nothing here checks it.
        /// </summary>
        public String File1;
        public String File2;
        public CompareFileInfo( String file1, String file2 )
        {
            this.File1 = file1;
            this.File2 = file2;
        }
    }
}
