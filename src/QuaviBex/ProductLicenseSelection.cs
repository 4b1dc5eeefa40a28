using System;

namespace QuaviBex
{
    /// <summary>
    /// One entry of the licence combo, as GetFreeUserLicenses reads it from the service.
    /// </summary>
    public class ProductLicenseSelection
    {
        public Guid LicenseGUID { get; set; }
        public Guid LicenseTemplateID { get; set; }
        public string LicenseTemplateName { get; set; }
    }
}
