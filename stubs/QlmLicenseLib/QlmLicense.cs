// Stand-in for the outside licence library InteractiveStudios.QlmLicenseLib, which no registry
// serves. It holds only the members that License.cs, Register.cs and Program.cs call, and it
// always refuses: no key validates, and nothing changes that.
using System;

namespace InteractiveStudios.QlmLicenseLib
{
    /// <summary>
    /// A licence check that refuses every key.
    /// </summary>
    public class QlmLicense
    {
        private string m_ProductName = String.Empty;

        /// <summary>
        /// Records the product that later keys are checked against.
        /// </summary>
        public void DefineProduct(int productId, string productName, int majorVersion, int minorVersion, string companyName, string productKey)
        {
            m_ProductName = productName;
        }

        /// <summary>
        /// Checks a key and returns the error text; every key is refused.
        /// </summary>
        public string ValidateLicense(string licenseKey)
        {
            if (String.IsNullOrEmpty(licenseKey))
                return String.Format("No license key for {0} was found.", m_ProductName);
            return String.Format("The license key is not valid for {0}.", m_ProductName);
        }

        /// <summary>
        /// Always false: no key validates.
        /// </summary>
        public bool IsValid()
        {
            return false;
        }

        /// <summary>
        /// Always false: there is no evaluation key either.
        /// </summary>
        public bool IsEvaluation()
        {
            return false;
        }

        /// <summary>
        /// No licence, so no days are left.
        /// </summary>
        public int DaysLeft
        {
            get { return 0; }
        }
    }
}
