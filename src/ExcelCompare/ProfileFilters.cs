/*
 * Holds a profile's include and exclude filter strings for folders, workbooks, worksheets and
 * named ranges, plus a regular-expression flag, and lets a property grid show and edit them. The
 * TypeConverter attribute makes the grid show the filters as an expandable entry whose text counts
 * the filters that are set. ProfileFiltersUITypeEditor edits a clone in a dialog, so changes reach
 * the profile only when OK is pressed. Cloning comes from CDeepCloner, which copies each public
 * property, so the filter properties need public setters.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.ComponentModel;


namespace ExcelCompare
{
    [Serializable()]
    [TypeConverter(typeof(ProfileFiltersConverter))]
    public class ProfileFilters : CDeepCloner
    {
        // flags
        bool m_UseRegEx = false;

        // comma separated list of folders
        string m_IncludeFolders = string.Empty;
        string m_ExcludeFolders = string.Empty;
        
        // comma separated list of workbooks
        string m_IncludeWB = string.Empty;
        string m_ExcludeWB = string.Empty;
        
        // comma separated list of worksheets
        string m_IncludeWS = string.Empty;
        string m_ExcludeWS = string.Empty;

        // comma separated list of named ranges
        string m_IncludeRegion = string.Empty;
        string m_ExcludeRegion = string.Empty;

        /// <summary>
        /// Get/set whether to use regular expressions for filters.
        /// </summary>
        [Category("Document Settings")]
        public bool UseRegularExPressions 
        {
            get
            {
                return m_UseRegEx;
            }
            set
            {
                m_UseRegEx = value;
            }
        }

        public string IncludeFolders
        {
            get
            {
                return m_IncludeFolders;
            }
            set
            {
                m_IncludeFolders = value;
            }
        }
        public string ExcludeFolders
        {
            get
            {
                return m_ExcludeFolders;
            }
            set
            {
                m_ExcludeFolders = value;
            }
        }

        public string IncludeWB
        {
            get
            {
                return m_IncludeWB;
            }
            set
            {
                m_IncludeWB = value;
            }
        }
        public string ExcludeWB
        {
            get
            {
                return m_ExcludeWB;
            }
            set
            {
                m_ExcludeWB = value;
            }
        }

        public string IncludeWS
        {
            get
            {
                return m_IncludeWS;
            }
            set
            {
                m_IncludeWS = value;
            }
        }

        public string ExcludeWS
        {
            get
            {
                return m_ExcludeWS;
            }
            set
            {
                m_ExcludeWS = value;
            }
        }

        public string IncludeRegions
        {
            get
            {
                return m_IncludeRegion;
            }
            set
            {
                m_IncludeRegion = value;
            }
        }

        public string ExcludeRegions
        {
            get
            {
                return m_ExcludeRegion;
            }
            set
            {
                m_ExcludeRegion = value;
            }
        }
    }

    /// <summary>
    /// This class converts the native values of ProfileFilters into a different representation for the UI.
    /// </summary>
    public class ProfileFiltersConverter : ExpandableObjectConverter
    {
        // Method overrides CanConvertTo from TypeConverter.
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(ProfileFilters))
                return true;
            return base.CanConvertTo(context, destinationType);
        }

        // Method overrides ConvertTo from TypeConverter.
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Only the string form is custom; every other conversion goes to
            // ExpandableObjectConverter.
            if (destinationType == typeof(string) && value is ProfileFilters)
            {
                ProfileFilters filters = (ProfileFilters)value;
                // Counts the non-empty strings among the eight filters; UseRegularExPressions is
                // not counted. Each string must be non-null, because Length is read directly.
                int noFilters = 0;
                if (filters.ExcludeFolders.Length > 0)
                    noFilters++;
                if (filters.IncludeFolders.Length > 0)
                    noFilters++;
                if (filters.ExcludeWB.Length > 0)
                    noFilters++;
                if (filters.IncludeWB.Length > 0)
                    noFilters++;
                if (filters.ExcludeWS.Length > 0)
                    noFilters++;
                if (filters.IncludeWS.Length > 0)
                    noFilters++;
                if (filters.ExcludeRegions.Length > 0)
                    noFilters++;
                if (filters.IncludeRegions.Length > 0)
                    noFilters++;
                // For example, with IncludeWB and ExcludeWS set, noFilters is 2 and the text is "2
                // filters set". No filters gives "No filters set", and one filter uses the
                // singular.
                switch (noFilters)
                {
                    case 0: return "No filters set";
                    case 1: return "1 filter set";
                    default: return noFilters.ToString() + " filters set";
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Edits a profile's filters in a modal dialog that holds a property grid on a copy of them.
    /// OK hands the copy back to the profile; Cancel leaves the filters as they were.
    /// </summary>
    public class ProfileFiltersUITypeEditor : UITypeEditor
    {
        /// <summary>
        /// Modal style makes the grid show a button for this property that calls EditValue.
        /// </summary>
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The editor service comes from the grid, and ShowDialog below goes through it so the
            // form opens as a modal dialog.
            IWindowsFormsEditorService service = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            // Editing a clone leaves the profile's filters untouched until OK is pressed. The
            // value must be a ProfileFilters, or the cast throws.
            ProfileFilters copy = (ProfileFilters)((ProfileFilters)value).Clone();
            using (Form form = new Form())
            {
                PropertyGrid grid = new PropertyGrid();
                grid.Dock = DockStyle.Fill;
                grid.SelectedObject = copy;
                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                ok.Dock = DockStyle.Bottom;
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Dock = DockStyle.Bottom;
                form.Text = "Profile filters";
                // Docking works from the last added control inwards. Cancel therefore takes the
                // bottom edge, OK sits above it, and the grid, added first, fills the rest.
                form.Controls.Add(grid);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                // Enter and Escape close the dialog with the OK and Cancel results.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Returning the copy makes the grid store it as the profile's ProfileFilter. The
                // form is still disposed when the using block is left.
                if (service.ShowDialog(form) == DialogResult.OK)
                    return copy;
            }
            // Cancel, or closing the window, returns the original instance, so nothing changes.
            return value;
        }
    }
}
