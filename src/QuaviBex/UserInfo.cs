/*
 * Holds a user's account, company and office details as plain read-write properties, with no logic
 * of its own. The class is marked serializable and has an implicit public parameterless
 * constructor. Because every property has a public getter and setter, XmlSerializer can round-trip
 * it.
 */
using System;
using System.IO.Compression;
using System.Xml.Serialization;

namespace QuaviBex
{
    [Serializable]
    public class UserInfo
    {
        /// <summary>
        /// UserId and UserCreationDate are value types, so when they are not set they stay at
        /// Guid.Empty and DateTime.MinValue.
        /// </summary>
        public Guid UserId { get; set; }
        public DateTime UserCreationDate { get; set; }
        public string UserEmail { get; set; }
        public string UserPhoneNumber { get; set; }
        public string UserPMobilePhone { get; set; }
        public string UserTitle { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserName { get; set; }
        public string UserRole { get; set; }
        public string UserPosition { get; set; }
        /// <summary>
        /// When these boolean flags are missing from the serialized input, they stay false.
        /// </summary>
        public bool UserCanPlaceOrders { get; set; }
        public bool UserCanSeePrices { get; set; }
        public bool UserEmailConfirmed { get; set; }
        public string UserFacebookId { get; set; }
        public string UserMSAccountId { get; set; }
        public string UserSkypeId { get; set; }
        public string UserTwitterId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyContactMail { get; set; }
        public string CompanyDealerType { get; set; }
        public string CompanyInfo { get; set; }
        public string OfficeName { get; set; }
        public string OfficeRole { get; set; }
        public string OfficeCountry { get; set; }
        public string OfficeCountryArea { get; set; }
        public string OfficeAddress1 { get; set; }
        public string OfficeAddress2 { get; set; }
        public string OfficeCity { get; set; }
        public string OfficeZipcode { get; set; }
        public string OfficeVATNumber { get; set; }
        public string OfficeWebSite { get; set; }
        public string OfficeTelephone { get; set; }
        public string OfficeTelephone2 { get; set; }
    }
}
