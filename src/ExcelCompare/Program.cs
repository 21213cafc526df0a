/*
 * Runs spreadsheet or folder comparisons from the command line after a license check. Main checks
 * the license, then init resets the static option fields and creates the single comparer that
 * every run reuses. parseArgs fills those fields and LoadProfiles reads the stored profile list.
 * Profiles then run in a fixed order: named stored profiles, then imported profile files, then one
 * ad hoc profile built from the -s1/-s2 sources. runProfile applies the command-line overrides,
 * runs the comparer, records the run date and can open the report, while onChange prints the
 * comparer's progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ExcelCompare
{
  class Program
  {
    #region Private members

    private static ProfileList    m_Profiles;
    private static CompareXL      m_Comparer;

    private static List<String>   profileNames;
    private static List<String>   profileFileNames;
    private static String         profileName;
    private static String         reportPath;
    private static String         source1;
    private static String         source2;
    private static Boolean        viewReport;
		private static Boolean        keyNeeded;

		#endregion

		#region Main

		static void Main(string[] args)
    {
			#region Licensing

			License license = new License();

			license.Validate();

			if (license.QLMLicense.IsValid() && (license.QLMLicense.IsEvaluation() || license.QLMLicense.DaysLeft <= 0))
			{
				// A valid license reaches this test only when it is an evaluation or has zero or
				// fewer days left; a non-evaluation license with no days left exits here.
				if (!license.QLMLicense.IsEvaluation())
					ExitApp("Evaluation period has expired - please purchase a license");
			}
			else
			{
				ExitApp("License key validation failed:\n\n" + license.ErrorMessage +
					"\n\nThe application will terminate");
			}

			#endregion

			init();
			// Set after init because init is what creates m_Comparer.
			m_Comparer.EvaluationVersion = license.QLMLicense.IsEvaluation();

      parseArgs(args);
      
      LoadProfiles();

      Profile profile;

      foreach (String p in profileNames)
      {
        profile = m_Profiles.FindProfile(p);
        if (profile != null)
          runProfile(profile);
        else
          Console.WriteLine("Profile '{0}' not found", p);
      }

      foreach (String f in profileFileNames)
      {
        profile = m_Profiles.ImportProfile(f);
        if (profile != null)
          runProfile(profile);
        else
          Console.WriteLine("File '{0}' not found", f);
      }

      // An ad hoc profile is built only when both -s1 and -s2 were given.
      if (source1.Length > 0 && source2.Length > 0)
      {
        String newProfileName = profileName.Length > 0 ? profileName : "Profile";
        profile = m_Profiles.NewProfile(newProfileName);
        // Two existing files take precedence over folders; a file paired with a folder, or any
        // missing path, leaves profile null.
        if (File.Exists(source1) && File.Exists(source2))
        {
          profile.Spreadsheet1 = source1;
          profile.Spreadsheet2 = source2;
        }
        else if (Directory.Exists(source1) && Directory.Exists(source2))
        {
          profile.Folder1 = source1;
          profile.Folder2 = source2;
          profile.CompareFolders = true;
          profile.IncludeSubFolders = true;
        }
        else
          profile = null;

        if (profile != null)
          runProfile(profile);
        else
          Console.WriteLine("One or both files or folders '{0}', '{1}' do not exist", source1, source2);
      }

			// The -k option keeps the console open until a key is pressed.
			if (keyNeeded)
			{
				Console.Write("press any key to continue...");
				Console.ReadKey();
			}
    }

    #endregion
    #region runProfile

    static private void runProfile(Profile profile)
    {
      try
      {
        // Reset is needed because the same comparer object is reused for every profile in one run.
        m_Comparer.Reset();
        // parseArgs clears profileName whenever named profiles or profile files were given, so the
        // name override only reaches the ad hoc profile; reportPath applies to every profile.
        if (profileName.Length > 0)
          profile.Name = profileName;
        if (reportPath.Length > 0)
          profile.ReportPath = reportPath;
        m_Comparer.CompareProfile(profile);
        // The run date is saved only when the comparison reports itself valid.
        if (m_Comparer.IsValid)
          m_Profiles.UpdateRunDateProfile(profile, m_Comparer.FileName);
        if (viewReport)
          ShowReport(profile.ReportFileName);
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error occured when running profile '{0}'", profile.Name);
        Console.WriteLine(ex.Message);
        if (ex.InnerException != null)
          Console.WriteLine(ex.InnerException.Message);
      }
    }

    #endregion
    #region init

    private static void init()
    {
      profileFileNames = new List<String>();
      profileNames = new List<String>();
      profileName = String.Empty;
      reportPath = String.Empty;
      source1 = String.Empty;
      source2 = String.Empty;
      viewReport = false;
			keyNeeded = false;
			m_Comparer = new CompareXL();
			m_Comparer.ChangeHandler = onChange;
    }

    #endregion
    #region parseArgs

    private static void parseArgs(String[] args)
    {
      Boolean isOption;
      String option;
      String value;

      foreach (String arg in args)
      {
        if (parseArg(arg, out isOption, out option, out value))
        {
          if (isOption)
          {
            // Only the first letter chooses the option, case-insensitively, so "-file=a.xml" acts
            // as -f.
            switch (option[0])
            {
              case 'f':
              case 'F':
                profileFileNames.Add(value);
                break;
              case 'n':
              case 'N':
                profileName = value;
                break;
              case 'o':
              case 'O':
                break;
              case 'p':
              case 'P':
                reportPath = value;
                break;
              case 's':
              case 'S':
                if (option.Length > 1)
                {
                  switch (option[1])
                  {
                    case '1':
                      // The first -s1 (or -s2) wins; later ones are ignored.
                      if (source1.Length == 0)
                        source1 = value;
                      break;
                    case '2':
                      if (source2.Length == 0)
                        source2 = value;
                      break;
                  }
                }
                break;
              case 'v':
              case 'V':
                viewReport = true;
                break;
							case 'k':
							case 'K':
								keyNeeded = true;
								break;
            }
          }
          else
            profileNames.Add(value);
        }
      }

      // A -n name is dropped when stored profiles or profile files are also being run.
      if (profileName.Length > 0)
      {
        if (profileNames.Count > 0 || profileFileNames.Count > 0)
          profileName = String.Empty;
      }
    }

    #endregion
    #region parseArg

    /// <summary>
    /// Splits one argument into option and value. For example, "-p=C:\Reports" gives option "p" and
    /// value "C:\Reports", "-v" gives option "v" with an empty value, and "Daily" gives isOption
    /// false and value "Daily". Only a bare "-" returns false. An empty argument returns true as a
    /// non-option with an empty value.
    /// </summary>
    static private Boolean parseArg(String arg, out Boolean isOption, out String option, out String value)
    {
      Boolean valid = true;
      isOption = false;
      option = String.Empty;
      value = String.Empty;

      if (arg.Length > 0)
      {
        isOption = (arg[0] == '-');
        if (isOption)
        {
          arg = arg.Substring(1, arg.Length - 1);
          if (arg.Length > 0)
          {
            int eq = arg.IndexOf('=');
            // eq must be above zero, so an argument such as "-=x" keeps "=x" whole as the option
            // name.
            if (eq > 0)
            {
              option = arg.Substring(0, eq).Trim();
              // Option and value are both trimmed, so "-n = Weekly" yields "n" and "Weekly".
              value = arg.Substring(eq + 1, arg.Length - eq - 1).Trim();
            }
            else
              option = arg;
          }
          else
            valid = false;
        }
        else
          value = arg;
      }

      return valid;
    }

    #endregion
    #region ExitApp

    /// <summary>
    /// Prints the message and ends the process with exit code -1.
    /// </summary>
    private static void ExitApp(String message)
    {
      Console.WriteLine(message);
      Environment.Exit(-1);
    }

    #endregion
    #region LoadProfiles

    private static void LoadProfiles()
    {
      m_Profiles = new ProfileList();
      try
      {
        // Any failure to load the profile list ends the application with the exception's message.
        m_Profiles.Load(ProfileList.GetDefaultProfilePath());
      }
      catch (Exception e)
      {
        ExitApp(e.Message);
      }
    }

    #endregion
    #region onChange

    /// <summary>
    /// Progress callback from the comparer. Item names are matched case-insensitively, and unknown
    /// items print nothing. All exceptions are caught so that progress output cannot interrupt a
    /// comparison.
    /// </summary>
    static private void onChange(String item, String value, Boolean refresh)
    {
      try
      {
				switch(item.ToLower())
        {
          case "sheet":
            Console.WriteLine(String.Format("Sheet: {0}", value));
            break;
          case "wb1":
            Console.WriteLine(String.Format("Workbook 1: {0}", value));
            break;
          case "wb2":
            Console.WriteLine(String.Format("Workbook 2: {0}", value));
            break;
          case "startfolderscan":
            Console.WriteLine("Scanning folders");
            break;
          case "numfolders":
            Console.WriteLine(String.Format("Scanning folders ({0})", value));
            break;
        }
      }
      catch
      {
      }
    }

    #endregion
    #region ShowReport

    static private void ShowReport(String fileName)
    {
      // The report may have been removed after the comparison wrote it, so existence is checked
      // before launching.
      if (!File.Exists(fileName))
      {
        Console.WriteLine("The report file no longer exists.");
        return;
      }

      try
      {
        // Starts a process with the report file itself as the file name.
        Process proc = new Process();

        proc.StartInfo.FileName = fileName;
        proc.StartInfo.Arguments = "";
        proc.StartInfo.CreateNoWindow = false;
        proc.Start();
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error viewing the report:\n" + ex.Message);
      }
    }

    #endregion
  }
}
