/*
 * Shows an object in a property grid limited to the categories that the object names.
 * CustomePropertyGrid creates a CustomPropertyTab for each property tab it makes. That tab asks
 * TypeDescriptor for the component's properties and, when the component's CategoriesToEdit is
 * non-empty, keeps only those whose category text occurs in it. Every object shown in such a grid
 * must implement ICustomPropertyGrid, because the tab casts the component to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;


namespace ExcelCompare
{
    /// <summary>
    /// An object shown in CustomePropertyGrid names the categories that the grid may show.
    /// </summary>
    public interface ICustomPropertyGrid
    {
        string CategoriesToEdit { get; }
    }

    public class CustomePropertyGrid : PropertyGrid
    {
        private System.ComponentModel.Container components = null;

        public CustomePropertyGrid()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {

            this.Name = "CustomePropertyGrid";

        }

        /// <summary>
        /// Whatever tab type is asked for, the grid gets a category-filtering tab, so the filtering
        /// applies to every object it shows.
        /// </summary>
        protected override PropertyTab CreatePropertyTab(Type tabType)
        {
            return new CustomPropertyTab();
        }

    }

    public class CustomPropertyTab : PropertyTab
    {
        private Bitmap m_Bitmap = new Bitmap(16, 16);
        // Methods
        public CustomPropertyTab()
        {
        }
        public override PropertyDescriptorCollection GetProperties(object component, Attribute[] attributes)
        {
            PropertyDescriptorCollection props;
            // The grid's attribute filters are applied first, so members it would hide are gone
            // before the category check.
            if (attributes != null)
            {
                props = TypeDescriptor.GetProperties(component, attributes);
            }
            else
            {
                props = TypeDescriptor.GetProperties(component);
            }
            // Precondition: the component implements ICustomPropertyGrid; any other object makes
            // this cast throw InvalidCastException.
            ICustomPropertyGrid custom = (ICustomPropertyGrid)component;
            // A null or empty list means no filtering, and every property found above is returned.
            if (custom.CategoriesToEdit == null || custom.CategoriesToEdit == string.Empty)
                return props;
            List<PropertyDescriptor> matchedProps = new List<PropertyDescriptor>(props.Count);
            string match = custom.CategoriesToEdit.ToLower();
            foreach (PropertyDescriptor prop in props)
            {
                // The category is searched for as a substring of the list, both lower-cased. With
                // "Options,Filter", a property in category "Filter" or "Options" is kept and one
                // in "Profile" is dropped; any separator works.
                if (match.IndexOf(prop.Category.ToLower())>=0)
                {
                    matchedProps.Add(prop);
                }
            }
            return new PropertyDescriptorCollection(matchedProps.ToArray());
        }
        public override PropertyDescriptorCollection GetProperties(object component)
        {
            return this.GetProperties(component, null);
        }
        // Properties
        public override string TabName
        {
            get { return "Properties"; }
        }
        public override Bitmap Bitmap
        {
            // A blank 16x16 image, since the tab needs one, made once for the tab.
            get { return m_Bitmap; }
        }
    }
}
