/*
 * Checks ProfileList against a real store on disk. Each test instance points the store at a fresh
 * temporary folder, loads it and builds its DataTable before changing anything. The tests can then
 * check both the table a window would bind and what a second ProfileList reads back from the same
 * path through Reloaded. Add creates, configures and saves a profile in one step.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace ExcelCompare.Tests
{
    /// <summary>
    /// The profile store as a window uses it: loaded from a temporary folder, its table populated
    /// first.
    /// </summary>
    public class ProfileListTests
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the environment variable is set
        /// before Load resolves the default path.
        /// </summary>
        private readonly string m_Folder = CommandLine.UseTemporaryStore();
        private readonly ProfileList m_Profiles = new ProfileList();
        private readonly DataTable m_Table;

        public ProfileListTests()
        {
            m_Profiles.Load(ProfileList.GetDefaultProfilePath());
            // The table is built only once. Later assertions on m_Table check that saves and
            // overwrites update this same table.
            m_Table = m_Profiles.PopulateTable();
        }

        private Profile Add(string name, int maxDifferences)
        {
            Profile profile = m_Profiles.NewProfile(name);
            profile.MaxDifferences = maxDifferences;
            profile.Spreadsheet1 = name + ".xls";
            // The workbook filter and file name change with the profile name, so copies and
            // reloads can be told apart.
            profile.ProfileFilter.IncludeWS = name + "*";
            m_Profiles.SaveProfile(profile);
            return profile;
        }

        private static ProfileList Reloaded()
        {
            ProfileList profiles = new ProfileList();
            profiles.Load(ProfileList.GetDefaultProfilePath());
            return profiles;
        }

        [Fact]
        public void NewProfilesStartFromTheHiddenDefaultWhichTakesOnlyOptions()
        {
            Profile defaults = m_Profiles.FindDefaultProfile();
            defaults.MaxSynchroniseRows = 4;
            // The new profile takes the default's options, such as MaxSynchroniseRows 4. It does
            // not take CategoriesToEdit, and it gets its own filter object.
            Profile profile = m_Profiles.NewProfile("New");

            Assert.Equal(4, profile.MaxSynchroniseRows);
            Assert.Equal("Options", defaults.CategoriesToEdit);
            Assert.Equal(String.Empty, profile.CategoriesToEdit);
            Assert.NotSame(defaults.ProfileFilter, profile.ProfileFilter);
            m_Profiles.SaveProfile(profile);
            // Only the saved profile makes a row, so the hidden default stays out of the table.
            Assert.Equal(1, m_Table.Rows.Count);

            Add("Source", 9);
            // Only the options of Source reach the stored default: MaxDifferences 9 is kept, while
            // the spreadsheet and the workbook filter stay empty.
            m_Profiles.SetDefaultProfile("Source");
            Profile stored = Reloaded().FindDefaultProfile();
            Assert.Equal(9, stored.MaxDifferences);
            Assert.Equal(String.Empty, stored.Spreadsheet1);
            Assert.Equal(String.Empty, stored.ProfileFilter.IncludeWS);
        }

        [Fact]
        public void EditThenCancelRestoresAndSavingARenameKeepsLookups()
        {
            Add("A", 1);
            Add("B", 2);
            Add("C", 3);

            // EditProfile hands out a working copy, and CancelProfile brings back A's
            // MaxDifferences of 1.
            Profile edited = m_Profiles.EditProfile("A");
            edited.MaxDifferences = 99;
            m_Profiles.CancelProfile(edited);
            Assert.Equal(1, m_Profiles.FindProfile("A").MaxDifferences);

            edited = m_Profiles.EditProfile("A");
            // Under its own name the copy does not count as a clash. Once renamed to B it does.
            Assert.False(m_Profiles.ProfileExists(edited));
            edited.Name = "B";
            Assert.True(m_Profiles.ProfileExists(edited));
            edited.Name = "Z";
            // Saving the renamed copy replaces A with Z, both in memory and on disk, and leaves B
            // alone.
            m_Profiles.SaveProfile(edited);
            Assert.Null(m_Profiles.FindProfile("A"));
            Assert.NotNull(m_Profiles.FindProfile("B"));
            Assert.Equal(1, m_Profiles.FindProfile("Z").MaxDifferences);
            Assert.True(m_Profiles.LookupProfile("Z"));
            Assert.False(m_Profiles.LookupProfile("A"));
            Assert.NotNull(Reloaded().FindProfile("Z"));
        }

        [Fact]
        public void CopyDeleteAndOverwriteChangeTheStoreAndItsTable()
        {
            Add("A", 1);
            Profile copy = m_Profiles.CopyProfile("A", "Copy");
            // The copy has its own filters, so the change leaves A's "A*" as it was.
            copy.ProfileFilter.IncludeWS = "changed";
            m_Profiles.SaveProfile(copy);
            Assert.Equal("A*", m_Profiles.FindProfile("A").ProfileFilter.IncludeWS);
            Assert.Equal(1, Reloaded().FindProfile("Copy").MaxDifferences);

            m_Profiles.DeleteProfile("A");
            Assert.Null(Reloaded().FindProfile("A"));
            Assert.False(m_Profiles.LookupProfile("A"));

            Profile replacement = new Profile("Copy");
            replacement.CompareFolders = true;
            replacement.Folder1 = "dir";
            // OverwriteProfile replaces by name. In folder mode the table's Source 1 column shows
            // Folder1.
            m_Profiles.OverwriteProfile(replacement);
            Assert.True(Reloaded().FindProfile("Copy").CompareFolders);
            Assert.Equal("dir", m_Table.Rows.Find("Copy")["Source 1"]);
        }

        [Fact]
        public void ExportThenImportGivesTheSameSettings()
        {
            Add("A", 5);
            string file = Path.Combine(m_Folder, "a.xml");
            Assert.True(m_Profiles.ExportProfile("A", file));
            // Exporting a name that does not exist returns false rather than writing the file.
            Assert.False(m_Profiles.ExportProfile("Missing", file));

            Profile imported = m_Profiles.ImportProfile(file);
            Assert.Equal(5, imported.MaxDifferences);
            Assert.Equal("A*", imported.ProfileFilter.IncludeWS);

            File.WriteAllText(file, "<Profile><MaxDifferences>x");
            // Both broken XML and a missing file give null instead of an exception.
            Assert.Null(m_Profiles.ImportProfile(file));
            Assert.Null(m_Profiles.ImportProfile(Path.Combine(m_Folder, "none.xml")));
        }

        public class ArrayHolder : CDeepCloner
        {
            /// <summary>
            /// Holds arrays in a public field and in a property, so the clone has to deal with
            /// both.
            /// </summary>
            public int[] Numbers = { 1, 2 };
            public string[] Names { get; set; }
        }

        [Fact]
        public void CopiesCloneArraysHeldInPropertiesAndFields()
        {
            ArrayHolder holder = new ArrayHolder();
            holder.Names = new[] { "a" };

            ArrayHolder copy = (ArrayHolder)holder.Clone();

            // For the property only the contents are compared. For the field the copy must also be
            // a different array.
            Assert.Equal(holder.Names, copy.Names);
            Assert.NotSame(holder.Numbers, copy.Numbers);
            Assert.Equal(holder.Numbers, copy.Numbers);
        }

        [Fact]
        public void SaveAndLoadKeepTheFilters()
        {
            Profile profile = Add("A", 1);
            profile.ProfileFilter.UseRegularExPressions = true;
            profile.ProfileFilter.ExcludeRegions = "=S!A1";
            // Add returns the instance the list holds, so changing it and calling Save writes the
            // change to disk.
            m_Profiles.Save();

            ProfileFilters filters = Reloaded().FindProfile("A").ProfileFilter;
            Assert.True(filters.UseRegularExPressions);
            Assert.Equal("=S!A1", filters.ExcludeRegions);
            Assert.Equal("A*", filters.IncludeWS);
        }
    }
}
