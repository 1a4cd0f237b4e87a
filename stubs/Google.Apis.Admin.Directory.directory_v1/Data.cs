// Stand-in for the data classes of Google's Admin SDK Directory client library (not served here):
// the members this program uses, named in JSON as in the Admin SDK REST API.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChromeOsDevice
    {
        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public string BootMode { get; set; }
        public string DeviceId { get; set; }
        [JsonProperty("etag")]
        public string ETag { get; set; }
        public string EthernetMacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string Kind { get; set; }
        [JsonProperty("lastEnrollmentTime")]
        public string LastEnrollmentTimeRaw { get; set; }
        /// <summary>
        /// In this stub LastEnrollmentTime is its own property that JSON never fills and that is
        /// not tied to LastEnrollmentTimeRaw, unlike the Google library, where the DateTime
        /// property converts to and from the raw string.
        /// </summary>
        [JsonIgnore]
        public DateTime? LastEnrollmentTime { get; set; }
        [JsonProperty("lastSync")]
        public string LastSyncRaw { get; set; }
        /// <summary>
        /// Likewise LastSync is not read from LastSyncRaw here.
        /// </summary>
        [JsonIgnore]
        public DateTime? LastSync { get; set; }
        public string MacAddress { get; set; }
        public string Meid { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OrderNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string OsVersion { get; set; }
        public string PlatformVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        [JsonProperty("supportEndDate")]
        public string SupportEndDateRaw { get; set; }
        /// <summary>
        /// Likewise SupportEndDate is not read from SupportEndDateRaw here.
        /// </summary>
        [JsonIgnore]
        public DateTime? SupportEndDate { get; set; }
        public bool? WillAutoRenew { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    /// <summary>
    /// An empty class in this stub, unlike the Google library's MobileDevice, which carries the
    /// device's properties.
    /// </summary>
    public class MobileDevice
    {
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChromeOsDeviceAction
    {
        public string Action { get; set; }
        public string DeprovisionReason { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChromeOsMoveDevicesToOu
    {
        public IList<string> DeviceIds { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DirectoryChromeosdevicesIssueCommandRequest
    {
        public string CommandType { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DirectoryChromeosdevicesIssueCommandResponse
    {
        public long? CommandId { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class OrgUnit
    {
        public string Name { get; set; }
        public string OrgUnitPath { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class OrgUnits
    {
        public IList<OrgUnit> OrganizationUnits { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class User
    {
        public string Id { get; set; }
        public string PrimaryEmail { get; set; }
        public UserName Name { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UserName
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string FullName { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Users
    {
        [JsonProperty("users")]
        public IList<User> UsersValue { get; set; }
        public string NextPageToken { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Customer
    {
        public string Id { get; set; }
        public string CustomerDomain { get; set; }
        public CustomerPostalAddress PostalAddress { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CustomerPostalAddress
    {
        public string OrganizationName { get; set; }
        public string CountryCode { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Domains
    {
        public string DomainName { get; set; }
        public bool? IsPrimary { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Domains2
    {
        [JsonProperty("domains")]
        public IList<Domains> Domains { get; set; }
    }
}
