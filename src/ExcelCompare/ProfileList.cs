using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ExcelCompare
{
    /// <summary>
    /// Holds all profiles, including the hidden default, in a list kept sorted by name, plus a
    /// DataTable for display. m_ProfileCopy holds a snapshot of the profile being edited so Cancel
    /// can restore it.
    /// </summary>
    public class ProfileList
    {
        public static string ApplicationName = "ZenbeDor";
        public static string ProfilesName = "Profiles.xml";
        private List<Profile> m_Profiles;
        private DataTable m_Table = null;
        private Profile m_ProfileCopy = null;
        private string m_Filename = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ProfileList()
        {
            // do not initialise profile list yet, in case Load called after instantiation.
            m_Profiles = null;
        }
        /// <summary>
        /// Get whether the profiles list is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Throws until Load has run, because the list is null before then.
                return m_Profiles.Count == 0;
            }
        }

        /// <summary>
        /// Load profiles from file, replacing existing load.
        /// </summary>
        /// <param name="fileName">File path containing past profile saves.</param>
        public void Load(string fileName)
        {
            if (File.Exists(fileName))
            {
                using (Stream reader = File.OpenRead(fileName))
                {
                    Type[] types = new Type[2];
                    types[0] = typeof(Profile);
                    types[1] = typeof(ProfileFilters);
                    XmlSerializer ser = new XmlSerializer(typeof(List<Profile>), types);
                    // Replaces the whole list; the extra types let the serializer handle Profile and
                    // ProfileFilters.
                    m_Profiles = (List<Profile>)ser.Deserialize(reader);
                }
            }
            if (m_Profiles == null)
            {
                m_Profiles = new List<Profile>();
            }
            // Later lookups use BinarySearch, which needs this sort.
            m_Profiles.Sort();
            // Remembered so Save() writes back to the same file.
            m_Filename = fileName;
        }
        /// <summary>
        /// Save profiles to the last place they were loaded from.
        /// </summary>
        public void Save()
        {
            Save(m_Filename);
        }
        /// <summary>
        /// Save profiles to disk at the location specified.
        /// </summary>
        /// <param name="fileName">Path to save profiles to.</param>
        public void Save(string fileName)
        {
            // An empty path skips saving; a null path throws, and Save() has a null path until
            // Load has run.
            if (fileName.Length == 0)
                return;
            using (Stream writer = File.Create(fileName))
            {
                Type[] types = new Type[2];
                types[0] = typeof(Profile);
                types[1] = typeof(ProfileFilters);

                XmlSerializer ser = new XmlSerializer(typeof(List<Profile>), types);
                ser.Serialize(writer, m_Profiles);
            }
        }
        private void MakeTable()
        {
            m_Table = new DataTable();
            m_Table.Columns.Add("Profile", typeof(string));
            m_Table.Columns.Add("Compare Folders", typeof(bool));
            m_Table.Columns.Add("Source 1", typeof(string));
            m_Table.Columns.Add("Source 2", typeof(string));
            m_Table.Columns.Add("Last run", typeof(DateTime));
            // The name is the key for Rows.Find, so two profiles with the same name cannot both be
            // added.
            m_Table.PrimaryKey = new DataColumn[] { m_Table.Columns["Profile"] };
        }
        /// <summary>
        /// Initialise datatable with profile information.
        /// </summary>
        public DataTable PopulateTable()
        {
            if (m_Table == null)
                MakeTable();
            if (m_Profiles != null)
            {
                foreach (Profile profile in m_Profiles)
                {
                    // The default profile stays in the list but never shows in the table.
                    if (!profile.isDefaultProfile)
                    {
                        AddToTable(profile);
                    }
                }
            }
            // Marks the rows unchanged so later edits start from a clean state.
            m_Table.AcceptChanges();
            return m_Table;
        }
        /// <summary>
        /// Add an existing profile to the table.
        /// </summary>
        /// <param name="profile">Profile to add.</param>
        public void AddToTable(Profile profile)
        {
            DataRow row = m_Table.NewRow();
            UpdateRow(row, profile);
            m_Table.Rows.Add(row);
        }

        private void UpdateTable(string name, Profile profile)
        {
            if (m_Table != null)
            {
                DataRow row = m_Table.Rows.Find(name);
                if (row != null)
                {
                    UpdateRow(row, profile);
                    m_Table.AcceptChanges();
                }
            }
        }

        private void UpdateRow(DataRow row, Profile profile)
        {
            row["Profile"] = profile.Name;
            row["Compare Folders"] = profile.CompareFolders;
            if (profile.CompareFolders)
            {
                row["Source 1"] = profile.Folder1;
                row["Source 2"] = profile.Folder2;
            }
            else
            {
                row["Source 1"] = profile.Spreadsheet1;
                row["Source 2"] = profile.Spreadsheet2;
            }
            // LastRun is set from DateTime.Now, which is already local time.
            row["Last run"] = profile.LastRun.ToLocalTime();
        }
        /// <summary>
        /// Check for existence of a profile by name.
        /// </summary>
        /// <param name="name">Profile name.</param>
        /// <returns>true if profile exists, else false.</returns>
        public bool LookupProfile(string name)
        {
            return (m_Table.Rows.Find(name) != null);
        }
        /// <summary>
        /// Edit the named profile.
        /// </summary>
        /// <param name="name">Name of profile to edit.</param>
        /// <returns>Profile if found else null.</returns>
        public Profile EditProfile(string name)
        {
            Profile profile = null;
            m_ProfileCopy = null;
            Profile dummy = new Profile(name);
            // The search compares names only, so a new Profile with just the name serves as the
            // key.
            int i = m_Profiles.BinarySearch(dummy);
            if (i >= 0)
            {
                profile = m_Profiles[i];
                // Snapshot taken before editing; CancelProfile puts it back and SaveProfile uses
                // its name to find the old row.
                m_ProfileCopy = (Profile)profile.Clone();
            }
            return profile;
        }
        /// <summary>
        /// Find the named profile.
        /// </summary>
        /// <param name="name">Name of profile to find.</param>
        /// <returns>Profile if found else null.</returns>
        public Profile FindProfile(string name)
        {
            Profile profile = null;
            // Clearing here means a find between EditProfile and Save or Cancel drops the edit
            // snapshot.
            m_ProfileCopy = null;
            Profile dummy = new Profile(name);
            int i = m_Profiles.BinarySearch(dummy);
            if (i >= 0)
            {
                profile = m_Profiles[i];
            }
            return profile;
        }
        /// <summary>
        /// Copy an existing profile with a new.
        /// </summary>
        /// <param name="origName">Original profile</param>
        /// <param name="newName">Name of new profile.</param>
        /// <returns>Profile if copy successful else null.</returns>
        public Profile CopyProfile(string origName, string newName)
        {
            Profile newProfile = null;
            Profile dummy = null;

            m_ProfileCopy = null;

            dummy = new Profile(origName);
            int i = m_Profiles.BinarySearch(dummy);
            if (i >= 0)
            {
                newProfile = (Profile)m_Profiles[i].Clone();
                // The copy is not added to the list; the caller saves it through SaveProfile as a
                // new profile.
                newProfile.Name = newName;
                m_ProfileCopy = null;
            }
            return newProfile;
        }
        /// <summary>
        /// Delete a named profile
        /// </summary>
        /// <param name="name">Profile to delete.</param>
        public void DeleteProfile(string name)
        {
            Profile dummy;
            dummy = new Profile(name);
            int i = m_Profiles.BinarySearch(dummy);
            if (i >= 0)
            {
                m_Profiles.RemoveAt(i);
                // The list is saved before the table row is removed; Find returns null if the row
                // is missing, and Delete then throws.
                Save();
                DataRow row = m_Table.Rows.Find(name);
                row.Delete();
            }
        }
        /// <summary>
        /// Create a new profile by name.
        /// </summary>
        /// <param name="name">Profile name.</param>
        /// <returns>New profile.</returns>
        public Profile NewProfile(string name)
        {
            Profile profile = FindDefaultProfile();
            // New profiles start from the default's settings, but CategoriesToEdit is cleared so
            // every category can be edited.
            Profile newProfile = (Profile)profile.Clone();
            newProfile.Name = name;
            newProfile.CategoriesToEdit = string.Empty;
            m_ProfileCopy = null;
            return newProfile;
        }
        /// <summary>
        /// Cancel editing of profile restoring copy if necessary.
        /// </summary>
        /// <param name="profile">Profile being canceled.</param>
        public void CancelProfile(Profile profile)
        {
            if (m_ProfileCopy != null)
            {
                // will have a copy for existing profiles.
                m_Profiles.Remove(profile);
                m_Profiles.Add(m_ProfileCopy);
                m_Profiles.Sort();
                m_ProfileCopy = null;
            }
        }
        /// <summary>
        /// Save profile.
        /// </summary>
        /// <param name="profile">Profile being saved.</param>
        public void SaveProfile(Profile profile)
        {
            if (m_ProfileCopy != null)
            {
                // will have a copy for existing profiles.
                UpdateTable(m_ProfileCopy.Name, profile);
                // A rename can break the sort order, so the list is sorted again; otherwise the
                // order is already right.
                if (profile.Name != m_ProfileCopy.Name)
                {
                    m_Profiles.Sort();
                }
            }
            else
            {
                // only add new profiles to table.
                if (!profile.isDefaultProfile)
                    AddToTable(profile);
                // Added without checking for a duplicate name; callers check first with
                // ProfileExists.
                m_Profiles.Add(profile);
                m_Profiles.Sort();
            }
            Save();
            m_ProfileCopy = null;

        }
        /// <summary>
        /// Update the run date time of the profile.
        /// </summary>
        /// <param name="profile">Profile to update.</param>
        /// <param name="fileName">File name of generated report if this profile has been run.</param>
        public void UpdateRunDateProfile(Profile profile, string fileName)
        {
            profile.LastRun = System.DateTime.Now;
            profile.ReportFileName = fileName;
            UpdateTable(profile.Name, profile);
            Save();
        }
        /// <summary>
        /// Export a named profile to an XML file.
        /// </summary>
        /// <param name="name">Name of profile to export.</param>
        /// <param name="fileName">Path of file to export profile to.</param>
        /// <returns>true if profile name found else false; a file that cannot be written throws
        /// with its cause.</returns>
        public bool ExportProfile(string name, string fileName)
        {
            Profile dummy = new Profile(name);
            bool wasFound = false;
            int i = m_Profiles.BinarySearch(dummy);
            if (i >= 0)
            {
                dummy = m_Profiles[i];
                using (Stream writer = File.Create(fileName))
                {
                    // Exports a single Profile, not the list, which is the format ImportProfile
                    // reads.
                    XmlSerializer ser = new XmlSerializer(typeof(Profile));
                    ser.Serialize(writer, dummy);
                }
                wasFound = true;
            }
            return wasFound;
        }
        /// <summary>
        /// Import a profile from an XML file.
        /// </summary>
        /// <param name="fileName">Path of XML file to import.</param>
        /// <returns>Profile if sucessful else returns null.</returns>
        public Profile ImportProfile(string fileName)
        {
            Profile profile = null;
            m_ProfileCopy = null;
            try
            {
                Stream reader = File.OpenRead(fileName);
                try
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // DTDs are ignored and external resolution turned off, so the imported file
                    // cannot pull in other content.
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    settings.XmlResolver = null;
                    XmlSerializer ser = new XmlSerializer(typeof(Profile));
                    using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                    {
                        profile = (Profile)ser.Deserialize(xmlReader);
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            catch
            {
                profile = null;
            }

            return profile;
        }
        /// <summary>
        /// Overwritten an existing profile with the supplied information.
        /// </summary>
        /// <param name="profile">The profile to overwrite.</param>
        public void OverwriteProfile(Profile profile)
        {
            // Matches by name, so the incoming profile replaces any stored profile with that name.
            int i = m_Profiles.BinarySearch(profile);
            if (i >= 0)
            {
                m_Profiles.RemoveAt(i);
            }
            m_Profiles.Add(profile);
            m_Profiles.Sort();
            UpdateTable(profile.Name, profile);
            Save();
        }
        /// <summary>
        /// Check whether profile exists, if necessary removing profileCopy from namespace check.
        /// </summary>
        /// <param name="profile">Profile to check for.</param>
        /// <returns>true if profile exists else false.</returns>
        public bool ProfileExists(Profile profile)
        {
            if (m_ProfileCopy == null)
                return LookupProfile(profile.Name);
            // While the profile's old name still equals the snapshot's, the name is not treated as
            // a clash.
            if (m_ProfileCopy.Name == profile.Name)
                return false;
            return LookupProfile(profile.Name);
        }
        /// <summary>
        /// Set the default profile if given profile is valid.
        /// </summary>
        /// <param name="name">Name of profile to set.</param>
        public void SetDefaultProfile(string name)
        {
            Profile newDefault = new Profile(name);
            int i = m_Profiles.BinarySearch(newDefault);
            if (i >= 0)
            {
                Profile profile = m_Profiles[i];
                Profile defProfile = FindDefaultProfile();
                // Copies only the Options settings; sources, filters and name stay as they were in
                // the default.
                defProfile.MaxDifferences = profile.MaxDifferences;
                defProfile.MaxWorkbookDifferences = profile.MaxWorkbookDifferences;
                defProfile.MaxWorksheetDifferences = profile.MaxWorksheetDifferences;
                defProfile.MaxSynchroniseRows = profile.MaxSynchroniseRows;
                defProfile.ShowOnlyWBWithDifferences = profile.ShowOnlyWBWithDifferences;
                defProfile.ShowOnlyWSWithDifferences = profile.ShowOnlyWSWithDifferences;
                defProfile.ShowInsertedRows = profile.ShowInsertedRows;
                defProfile.ReportPath = profile.ReportPath;
                defProfile.ReportTemplate = profile.ReportTemplate;
                defProfile.AppendDateTimeToReport = profile.AppendDateTimeToReport;
                Save();
            }
        }
        /// <summary>
        /// Find the default profile if it exists, else create a new one.
        /// </summary>
        /// <returns>Default profile instance for editing.</returns>
        public Profile FindDefaultProfile()
        {
            Profile dummy = new Profile(Profile.DefaultProfileName);
            int i = m_Profiles.BinarySearch(dummy);
            Profile defProfile;
            if (i >= 0)
            {
                defProfile = m_Profiles[i];
            }
            else
            {
                // Creating it also adds it to the list and saves the file.
                defProfile = CreateDefaultProfile();
            }
            return defProfile;
        }
        /// <summary>
        /// Create a default profile.
        /// </summary>
        /// <returns>New default profile</returns>
        public Profile CreateDefaultProfile()
        {
            Profile newDefProfile = new Profile(Profile.DefaultProfileName);
            newDefProfile.CategoriesToEdit = "Options";
            m_ProfileCopy = null;
            // m_ProfileCopy is cleared first so SaveProfile takes the new-profile path and adds it
            // to the list.
            SaveProfile(newDefProfile);
            return newDefProfile;
        }
        /// <summary>
        /// Get the default profile path for the current user.
        /// </summary>
        /// <returns>Path to save/load profiles.</returns>
        public static string GetDefaultProfilePath()
        {
            // The profile file is kept per user under the roaming application data folder.
            string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string filePath = Path.Combine(appDataPath, ApplicationName);
            if (!Directory.Exists(filePath))
            {
                try
                {
                    Directory.CreateDirectory(filePath);
                }
                catch
                {
                    // A failure is replaced by a message naming the path; the original exception
                    // is dropped.
                    throw new Exception("Unable to create the directory to store the profiles: " + filePath + "\n\nPlease check your file system protections and ensure you are able to create this directory.");
                }
            }
            filePath = Path.Combine(filePath, ProfilesName);
            return filePath;
        }
    }
}
