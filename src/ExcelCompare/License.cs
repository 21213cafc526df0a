using Microsoft.Win32;
using System;
using System.Data;
using InteractiveStudios.QlmLicenseLib;

namespace ExcelCompare
{
    /// <summary>
    /// This class provides the interface to 
    /// the license instance. 
    /// The CompanyName, ProductName, ProductId,
    /// and ProductKey values must match the  
    /// licenseprofile.xml values. 
    /// The QuickLicenseManager is licensed per product,
    /// at least one license unique product id and key pairs
    /// must be issued.
    /// </summary>
    public class License
    {
        #region Private Members
        String CompanyName = "Jallador Software";
        String ProductName = "XL Compare";
        int ProductId = 1;
        String ProductKey = "{00000000-0000-0000-0000-000000000000}";
        String LicenseValueName = "License Key";
        String EvalLicenseValueName = "Evaluation License Key";

        int ProductMajorVersion = 1;
        int ProductMinorVersion = 0;
        #endregion

        #region Constructor
        /// <summary>
        /// Define the License object and load the
        /// license key from the registry, falling back
        /// to the evaluation license key.
        /// </summary>
        public License()
        {
            // check in HKLM
            m_keyName = String.Format("{0}\\Software\\{1}\\{2}",
                Registry.LocalMachine.Name, CompanyName, ProductName);

            // Registry.GetValue gives null when the registry key itself is missing, and this empty
            // default only when the key exists but the value does not. So DefLicenseKey can be
            // null or empty.
            String DefLicenseKey = (String)Registry.GetValue(m_keyName, EvalLicenseValueName, String.Empty);

            // The evaluation key is passed as the default, so a missing licence value already
            // falls back to it here.
            m_licenseKey = (String)Registry.GetValue(m_keyName, LicenseValueName, DefLicenseKey);

            // A present but empty licence value, or null when the whole key is absent, would not
            // trigger the default above. This check covers both cases.
            if (m_licenseKey == null || m_licenseKey.Length == 0)
            {
                m_licenseKey = DefLicenseKey;
            }

            
            // DefineProduct must run before any ValidateLicense call, because validation is
            // checked against these product values.
            m_qlmLicense = new InteractiveStudios.QlmLicenseLib.QlmLicense();
            m_qlmLicense.DefineProduct(ProductId, ProductName, ProductMajorVersion, ProductMinorVersion, CompanyName, ProductKey);
        }
        #endregion

        #region Private Members
        private String m_licenseKey;
        private String m_errorMessage;
        private String m_keyName;
        private QlmLicense m_qlmLicense;
        #endregion

        #region Public Properties
        /// <summary>
        /// Return the error message from the last operation
        /// on the License class
        /// </summary>
        public String ErrorMessage
        {
            get { return m_errorMessage; }
        }

        /// <summary>
        /// Return the QlmLicense instance
        /// </summary>
        public QlmLicense QLMLicense
        {
            get { return m_qlmLicense; }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Validate a license key with the license library.
        /// </summary>
        /// <param name="licenseKey">The license key used to 
        /// license the application
        /// </param>
        /// <returns>true if the license key is valid</returns>
        public bool Validate(String licenseKey)
        {
            // This overwrites the message from any earlier call, so ErrorMessage only ever
            // reflects the most recent validation.
            m_errorMessage = m_qlmLicense.ValidateLicense(licenseKey);
            // Validity is read from the shared QlmLicense state after this call. A test of another
            // key changes what QLMLicense reports.
            return m_qlmLicense.IsValid();
        }

        /// <summary>
        /// Revalidate the embedded license key
        /// </summary>
        /// <returns>true if the license key is valid</returns>
        public bool Validate()
        {
            // This checks the key loaded in the constructor.
            return Validate(m_licenseKey);
        }

        /// <summary>
        /// Validate the license key without storing it...
        /// used for one time check on current license key
        /// for administrative changes
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns>true if the license key is valid</returns>
        public bool TestLicenseKey(String licenseKey)
        {
            return Validate(licenseKey);
        }

        /// <summary>
        /// This method stores the license key to the registry.
        /// To test before storing, call TestLicenseKey.
        /// </summary>
        /// <param name="licenseKey">The signed string identifying the product license</param>
        /// <returns>true if the current license key is valid</returns>
        public bool SetLicenseKey(String licenseKey)
        {
           // Registry.SetValue creates the key path if it is missing. Writing under HKLM normally
           // needs administrative rights and throws otherwise.
           Registry.SetValue(m_keyName, LicenseValueName, licenseKey);
           return Validate();
        }

        #endregion
    }
}
