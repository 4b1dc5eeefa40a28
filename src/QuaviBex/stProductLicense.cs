/*
 * A licence record: the template it was made from, its state flags, expiry date, holder and three
 * identifiers. Both ways of making one set only the template, so every other property starts at
 * its default until set.
 */
using System;

namespace QuaviBex
{
    /// <summary>
    /// A licence of the product as the licence service issues it; TripleEncryptedBuffer stores it
    /// with BinaryFormatter.
    /// </summary>
    [Serializable]
    public class stProductLicense
    {
        /// <summary>
        /// The values are separate bits, so states combine: Ok | Suspended is 9, a licence that is
        /// valid but suspended. NoLicense is no bit at all, so Enum.HasFlag(NoLicense) is true for
        /// every value.
        /// </summary>
        [Flags]
        public enum LicenseState
        {
            NoLicense = 0,
            Ok = 1,
            Expired = 2,
            Banned = 4,
            Suspended = 8
        }

        public stProductLicense(stRenderLicenseTemplate template)
        {
            LicenseTemplate = template;
        }

        /// <summary>
        /// This gives the same as the constructor: LicenseStatus NoLicense (0), ExpirationDate
        /// DateTime.MinValue, empty GUIDs and a null UserName.
        /// </summary>
        public static stProductLicense EmptyDemo(stRenderLicenseTemplate template)
        {
            return new stProductLicense(template);
        }

        public stRenderLicenseTemplate LicenseTemplate { get; private set; }
        public LicenseState LicenseStatus { get; internal set; }
        /// <summary>
        /// This is the only property besides the template with a public setter.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public string UserName { get; internal set; }
        public Guid LicenseGUID { get; internal set; }
        public Guid LicenseTemplateID { get; internal set; }
        public Guid ActivationID { get; internal set; }
    }
}
