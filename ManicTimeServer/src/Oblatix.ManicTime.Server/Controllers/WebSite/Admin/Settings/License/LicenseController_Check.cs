/*
 * Defines a System.ComponentModel.License holding a license key, an email and a reported file
 * version, all fixed at construction and exposed read-only.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    internal class KeyLicense : System.ComponentModel.License
    {
        private string _licenseKey;
        private int _reportedFileVersion;
        private string _email;

        public KeyLicense(string licenseKey, int reportedFileVersion, string email)
        {
            _licenseKey = licenseKey;
            _reportedFileVersion = reportedFileVersion;
            _email = email;
        }

        /// <summary>
        /// Overrides the base class key property and returns the key passed in, unchanged.
        /// </summary>
        public override string LicenseKey
        {
            get { return _licenseKey; }
        }

        public string Email
        {
            get { return _email; }
        }

        public int ReportedFileVersion
        {
            get { return _reportedFileVersion; }
        }

        /// <summary>
        /// Holds no resources, so disposing is a no-op and the instance stays usable afterwards.
        /// </summary>
        public override void Dispose()
        {
            // do nothing
        }
    }
}
