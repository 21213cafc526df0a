/*
 * Holds the settings for one comparison run, which are edited in a property grid, saved as XML and
 * kept sorted by name. Category attributes group the editable properties so that CustomPropertyTab
 * can show only those named in CategoriesToEdit, and Browsable(false) hides the bookkeeping ones.
 * CDeepCloner's Clone copies the public properties one by one, and XmlSerializer saves and reads
 * them, so a new setting needs a public getter and setter to survive a copy or a save. Profiles
 * order by name ignoring case, which ProfileList's Sort and BinarySearch depend on.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.IO;
using System.Xml.Serialization;
namespace ExcelCompare
{
    [Serializable()]
    public class Profile : CDeepCloner, IComparable<Profile>, IEquatable<Profile>, ICustomPropertyGrid
    {
        /// <summary>
        /// This name marks the default profile. ProfileList finds that profile with BinarySearch,
        /// leaves it out of the profile table and clones it to start each new profile.
        /// </summary>
        public static string DefaultProfileName = "_?Default@Profile#_";
        private bool m_CompareFolders = false;
        private string m_Name = string.Empty;
        private bool m_IncludeSubFolders = true;
        private string m_Folder1 = string.Empty;
        private string m_Folder2 = string.Empty;
        private string m_File1 = string.Empty;
        private string m_File2 = string.Empty;
        private int m_MaxDiffs = 0;
        private int m_MaxDiffsWB = 0;
        private int m_MaxDiffsWS = 0;
        private int m_MaxSynchroniseRows = 0;
        private bool m_ShowOnlyWBDiffs = true;
        private bool m_ShowOnlyWSDiffs = true;
        private bool m_ShowInsertedRows = false;
        private string m_ReportPath = string.Empty;
        private string m_ReportTemplate = string.Empty;
        private string m_ReportFileName = string.Empty;
        private bool m_AppendDateTime = true;
        private DateTime m_LastRun = DateTime.MinValue;
        /// <summary>
        /// Stays null unless set, and null or empty lets the grid show every category. ProfileList
        /// sets "Options" for the default profile and an empty string for new ones.
        /// </summary>
        private string m_CategoriesToEdit;
        /// <summary>
        /// Each profile starts with its own empty filter set. ProfileFilters is ICloneable through
        /// CDeepCloner, so Clone gives a copied profile its own filters.
        /// </summary>
        private ProfileFilters m_Filters = new ProfileFilters();

        /// <summary>
        /// Needed by CDeepCloner, which builds copies with Activator.CreateInstance, and by
        /// XmlSerializer when it reads profiles back.
        /// </summary>
        public Profile()
        {
        }
        public Profile(string name)
        {
            m_Name = name;
        }
        /// <summary>
        /// Worked out from the name on every read. The empty setter makes this a read/write
        /// property, so XmlSerializer writes it and Clone can assign it without throwing; any value
        /// read back or assigned is dropped.
        /// </summary>
        [Browsable(false)]
        public bool isDefaultProfile
        {
            get
            {
                return m_Name == DefaultProfileName;
            }
            set
            {
                // do nothing
            }
        }
        /// <summary>
        /// The name is the profile's key: CompareTo, Equals, ProfileList's BinarySearch and its
        /// table's primary key all go by it. After a rename the list has to be sorted again, which
        /// SaveProfile does.
        /// </summary>
        [Category("Profile"), Description("Name for the profile.")]
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
        /// <summary>
        /// When true, ProfileList's table shows Folder1 and Folder2 as the sources; when false, it
        /// shows Spreadsheet1 and Spreadsheet2.
        /// </summary>
        [Category("Compare spreadsheets"), Description("Compare spreadsheets found within folders."), DisplayName("Compare folders?")]
        public bool CompareFolders
        {
            get
            {
                return m_CompareFolders;
            }
            set
            {
                m_CompareFolders = value;
            }
        }
        [Category("Compare spreadsheets"), Description("Search sub-folders for spreadsheets to compare."), DisplayName("Include sub-folders?")]
        public bool IncludeSubFolders
        {
            get
            {
                return m_IncludeSubFolders;
            }
            set
            {
                m_IncludeSubFolders = value;
            }
        }
        [Category("Compare spreadsheets"), Description("First folder to search."), DisplayName("Folder 1")]
        [EditorAttribute(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Folder1
        {
            get
            {
                return m_Folder1;
            }
            set
            {
                m_Folder1 = value;
            }
        }
        [Category("Compare spreadsheets"), Description("Second folder to search."), DisplayName("Folder 2")]
        [EditorAttribute(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Folder2
        {
            get
            {
                return m_Folder2;
            }
            set
            {
                m_Folder2 = value;
            }
        }
        [Category("Compare spreadsheets"), Description("First spreadsheet for comparison."), DisplayName("Spreadsheet 1")]
        [EditorAttribute(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Spreadsheet1
        {
            get
            {
                return m_File1;
            }
            set
            {
                m_File1 = value;
            }
        }
        [Category("Compare spreadsheets"), Description("Second spreadsheet for comparison."), DisplayName("Spreadsheet 2")]        
        [EditorAttribute(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string Spreadsheet2
        {
            get
            {
                return m_File2;
            }
            set
            {
                m_File2 = value;
            }
        }
        
        /// <summary>
        /// ProfileList.SetDefaultProfile copies every property in the Options category, from here
        /// down to AppendDateTimeToReport, into the default profile. The name, the sources and the
        /// filters are not copied.
        /// </summary>
        [Category("Options"), Description("Stop comparison after this number of differences found."), DisplayName("Max differences")]
        public int MaxDifferences
        {
            get
            {
                return m_MaxDiffs;
            }
            set
            {
                m_MaxDiffs = value;
            }
        }

        [Category("Options"), Description("Stop comparison of a pair of workbooks after this number of differences found."), DisplayName("Max workbook differences")]
        public int MaxWorkbookDifferences
        {
            get
            {
                return m_MaxDiffsWB;
            }
            set
            {
                m_MaxDiffsWB = value;
            }
        }
        [Category("Options"), Description("Stop comparison of a pair of worksheets after this number of differences found."), DisplayName("Max worksheet differences")]
        public int MaxWorksheetDifferences
        {
            get
            {
                return m_MaxDiffsWS;
            }
            set
            {
                m_MaxDiffsWS = value;
            }
        }
        [Category("Options"), Description("Maximum number of rows in one worksheet to skip when trying to synchronise the two worksheets."), DisplayName("Max synchronise rows")]
        public int MaxSynchroniseRows
        {
            get
            {
                return m_MaxSynchroniseRows;
            }
            set
            {
                m_MaxSynchroniseRows = value;
            }
        }
        [Category("Options"), Description("Show only workbooks with diferences in the summary."), DisplayName("Show only W/B with differences")]
        public bool ShowOnlyWBWithDifferences
        {
            get
            {
                return m_ShowOnlyWBDiffs;
            }
            set
            {
                m_ShowOnlyWBDiffs = value;
            }
        }
        [Category("Options"), Description("Show only worksheets with diferences in the summary."), DisplayName("Show only W/S with differences")]
        public bool ShowOnlyWSWithDifferences
        {
            get
            {
                return m_ShowOnlyWSDiffs;
            }
            set
            {
                m_ShowOnlyWSDiffs = value;
            }
        }
        [Category("Options"), Description("Show all inserted rows. Alternative is to indicate how many rows inserted with link to view them."), DisplayName("Show inserted rows")]
        public bool ShowInsertedRows
        {
            get
            {
                return m_ShowInsertedRows;
            }
            set
            {
                m_ShowInsertedRows = value;
            }
        }
        [Category("Options"), Description("Path to save reports to - defaults to temporary folder."), DisplayName("Report path")]
        [EditorAttribute(typeof(System.Windows.Forms.Design.FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string ReportPath
        {
            get
            {
                return m_ReportPath;
            }
            set
            {
                m_ReportPath = value;
            }
        }
        [Category("Options"), Description("Template for report. Can be used to preserve macros."), DisplayName("Report template")]
        [EditorAttribute(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string ReportTemplate
        {
            get
            {
                return m_ReportTemplate;
            }
            set
            {
                m_ReportTemplate = value;
            }
        }
        [Category("Options"), Description("Append datetime to the report filename."), DisplayName("Append date time?")]
        public bool AppendDateTimeToReport
        {
            get
            {
                return m_AppendDateTime;
            }
            set
            {
                m_AppendDateTime = value;
            }
        }
        /// <summary>
        /// Starts as DateTime.MinValue. ProfileList.UpdateRunDateProfile sets it to DateTime.Now
        /// after a run, and the profile table shows it in local time.
        /// </summary>
        [Browsable(false)]
        public DateTime LastRun
        {
            get
            {
                return m_LastRun;
            }
            set
            {
                m_LastRun = value;
            }
        }
        /// <summary>
        /// Holds the file name of the report from the last run, as stored by UpdateRunDateProfile.
        /// </summary>
        [Browsable(false)]
        public string ReportFileName
        {
            get
            {
                return m_ReportFileName;
            }
            set
            {
                m_ReportFileName = value;
            }
        }
        /// <summary>
        /// The grid shows this as a summary through ProfileFiltersConverter and edits it in
        /// ProfileFiltersUITypeEditor's dialog. On OK, the grid assigns the edited copy through
        /// this setter, which replaces the instance.
        /// </summary>
        [Category("Filter"), Description("Filter by Folders, Workbooks, Worksheets and Named Ranges."), DisplayName("Profile filters")]
        [EditorAttribute(typeof(ProfileFiltersUITypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public ProfileFilters ProfileFilter
        {
            get
            {
                return m_Filters;
            }
            set
            {
                m_Filters = value;
            }
        }

        public void Add(object o)
        {
        }
        #region IComparable<Profile> Members

        /// <summary>
        /// Orders by name ignoring case, using the current culture. For example, "beta" sorts after
        /// "Alpha", and "ALPHA" compares equal to "alpha", so BinarySearch finds a profile whatever
        /// case the searched name has.
        /// </summary>
        public int CompareTo(Profile otherProfile)
        {
            return m_Name.ToLower().CompareTo(otherProfile.m_Name.ToLower());
        }

        #endregion
        #region IEquatable<Profile> Members
        /// <summary>
        /// Unlike CompareTo, this is case-sensitive, so "Alpha" and "alpha" are not equal.
        /// List.Remove uses it, so CancelProfile removes the first profile with exactly that name.
        /// </summary>
        public bool Equals(Profile u)
        {
            return m_Name == u.m_Name;
        }
        #endregion

        /// <summary>
        /// CustomPropertyTab reads this to pick which categories the grid shows.
        /// </summary>
        [Browsable(false)]
        public string CategoriesToEdit
        {
            get
            {
                return m_CategoriesToEdit;
            }
            set
            {
                m_CategoriesToEdit = value;
            }
        }
    }
}
