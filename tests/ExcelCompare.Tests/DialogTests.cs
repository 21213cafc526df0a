/*
 * Drives the WinForms dialogs and the property-grid support types without a user. Control reads a
 * form's private control fields by reflection, so the tests can read labels, type into boxes and
 * press buttons. The About and Register tests show the forms and check their texts. The tab test
 * filters Profile's properties by CategoriesToEdit, and the converter test reads the filters'
 * summary text. EditorService answers the filters editor in place of a real grid.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Xunit;

namespace ExcelCompare.Tests
{
    /// <summary>
    /// The About and Register dialogs, shown under Xvfb, and the property grid's filtering and
    /// filter summary.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// The name must match the form's field name. GetField returns null for an unknown name, so
        /// GetValue then throws a NullReferenceException.
        /// </summary>
        private static T Control<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Theory]
        [InlineData(true, "(EVALUATION VERSION)")]
        [InlineData(false, "(registered)")]
        public void AboutShowsTheVersionWithItsSuffix(bool evaluation, string suffix)
        {
            using (About about = new About())
            {
                about.EvaluationVersion = evaluation;
                // The form is shown before the label is read, so any text set while it loads is
                // already in place.
                about.Show();
                Assert.Equal("XLCompare version 1.0.017 " + suffix, Control<Label>(about, "lblVersion").Text);
            }
        }

        [Fact]
        public void RegisterShowsExpiryAndKeepsARefusedKeyOpen()
        {
            using (Register register = new Register())
            {
                // A fresh License is treated as an expired evaluation, as the three texts checked
                // below show.
                register.License = new License();
                register.Show();
                // DoEvents runs the pending window messages, so work queued while the form was
                // showing has finished before the labels are read.
                Application.DoEvents();

                Assert.Equal("This evaluation version has expired.", Control<Label>(register, "lblVersion").Text);
                Assert.Equal("Please purchase a license for continued use.", Control<Label>(register, "lblEvalExpire").Text);
                Assert.Equal("Exit application", Control<Button>(register, "btnEval").Text);
                Assert.False(Control<Label>(register, "lblInvalidLicenseKey").Visible);

                // The key is refused, so the error label appears and the form stays open with no
                // DialogResult set.
                Control<TextBox>(register, "tbLK").Text = "ABCD-1234";
                Control<Button>(register, "btnRegister").PerformClick();

                Assert.True(Control<Label>(register, "lblInvalidLicenseKey").Visible);
                Assert.True(register.Visible);
                Assert.Equal(DialogResult.None, register.DialogResult);
            }
        }

        [Fact]
        public void ThePropertyTabKeepsOnlyTheCategoriesToEdit()
        {
            CustomPropertyTab tab = new CustomPropertyTab();
            Profile profile = new Profile("P");

            // An empty CategoriesToEdit filters nothing, and the tab returns every property the
            // descriptor gives.
            Assert.Equal(TypeDescriptor.GetProperties(profile).Count, tab.GetProperties(profile).Count);
            profile.CategoriesToEdit = "Options";
            PropertyDescriptorCollection options = tab.GetProperties(profile);
            Assert.Equal(10, options.Count);
            foreach (PropertyDescriptor property in options)
                Assert.Equal("Options", property.Category);
            // A comma-separated list joins the categories: Filter adds one property to the ten
            // under Options.
            profile.CategoriesToEdit = "Options,Filter";
            Assert.Equal(11, tab.GetProperties(profile).Count);
        }

        [Fact]
        public void TheFiltersSummaryCountsTheFiltersSet()
        {
            ProfileFilters filters = new ProfileFilters();
            TypeConverter converter = TypeDescriptor.GetConverter(filters);

            Assert.Equal("No filters set", converter.ConvertToString(filters));
            filters.IncludeFolders = "a";
            Assert.Equal("1 filter set", converter.ConvertToString(filters));
            filters.ExcludeWB = "b";
            // The regular-expression switch is not counted, so two text filters plus the switch
            // still read as two.
            filters.UseRegularExPressions = true;
            Assert.Equal("2 filters set", converter.ConvertToString(filters));
        }

        /// <summary>
        /// Answers the editor as the grid would, with the user's edit and the button pressed.
        /// </summary>
        private class EditorService : IServiceProvider, IWindowsFormsEditorService
        {
            /// <summary>
            /// Stands for the button the user pressed and is returned from ShowDialog.
            /// </summary>
            public DialogResult Result;

            public object GetService(Type serviceType)
            {
                // Returns itself for every service type, so the editor finds its
                // IWindowsFormsEditorService here.
                return this;
            }

            public DialogResult ShowDialog(Form dialog)
            {
                // Takes the dialog's first control to be a PropertyGrid showing a ProfileFilters,
                // and makes the user's edit on that object.
                PropertyGrid grid = (PropertyGrid)dialog.Controls[0];
                ((ProfileFilters)grid.SelectedObject).IncludeWB = "edited";
                return Result;
            }

            public void CloseDropDown()
            {
            }

            public void DropDownControl(Control control)
            {
            }
        }

        [Fact]
        public void TheFiltersEditorHandsBackAnEditedCopyOnlyOnOK()
        {
            Profile profile = new Profile("P");
            // The editor is fetched through the ProfileFilter property descriptor, the same way a
            // grid would fetch it.
            UITypeEditor editor = (UITypeEditor)TypeDescriptor.GetProperties(profile)["ProfileFilter"].GetEditor(typeof(UITypeEditor));
            EditorService service = new EditorService();

            Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle());
            service.Result = DialogResult.Cancel;
            // On Cancel the editor returns the same instance unchanged. On OK it returns a
            // different object that carries the edit, and the profile's own filters stay empty, so
            // the dialog edits a copy.
            Assert.Same(profile.ProfileFilter, editor.EditValue(service, profile.ProfileFilter));
            Assert.Equal(String.Empty, profile.ProfileFilter.IncludeWB);
            service.Result = DialogResult.OK;
            ProfileFilters edited = (ProfileFilters)editor.EditValue(service, profile.ProfileFilter);
            Assert.Equal("edited", edited.IncludeWB);
            Assert.Equal(String.Empty, profile.ProfileFilter.IncludeWB);
        }
    }
}
