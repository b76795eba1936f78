/*
 * License details returned to the settings page; for a trial, only the type and quantity are
 * filled in.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }

        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
    }
}
