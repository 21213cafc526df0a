using System;
using System.Windows.Forms;

namespace ExcelCompare.Examples
{
    /// <summary>
    /// Does the host's part for the program's dialogs: opens About, Register and a property grid
    /// on a new profile, one after another.
    /// </summary>
    static class Dialogs
    {
        [STAThread]
        static void Main()
        {
            License license = new License();
            license.Validate();
            using (About about = new About())
            {
                about.EvaluationVersion = license.QLMLicense.IsEvaluation();
                about.ShowDialog();
            }
            using (Register register = new Register())
            {
                register.License = new License();
                register.ShowDialog();
            }
            ProfileList profiles = new ProfileList();
            profiles.Load(ProfileList.GetDefaultProfilePath());
            using (Form form = new Form())
            {
                CustomePropertyGrid grid = new CustomePropertyGrid();
                grid.Dock = DockStyle.Fill;
                grid.SelectedObject = profiles.NewProfile("New profile");
                form.Text = "Profile";
                form.Controls.Add(grid);
                Application.Run(form);
            }
        }
    }
}
