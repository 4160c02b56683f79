/*
 * XmlSerializer classes that read an OEM document whose root is an <OEM> element in no namespace.
 * The root holds one array per kind of child element. Each child class maps either more nested
 * elements, again as arrays, or attributes kept as raw text. Most leaf elements reuse the
 * one-attribute classes at the end, so <ProductName name="..."/> and <VersionMajor value="..."/>
 * need no type of their own. Absent elements leave their array null, absent attributes leave their
 * string null, and unknown elements or attributes are skipped without an error.
 */
using System.Xml.Serialization;

// OEM.xml, the OEM description read by OemFactory (xsd style: child elements as arrays, attributes as strings).
// Every scalar property is a string: OemFactory.ExpandMacros sets them by reflection.
namespace BackupClient.Oem.Xml
{
    [XmlRoot(Namespace = "", IsNullable = false)]
    public partial class OEM
    {
        /// <summary>
        /// Each repeated &lt;Title name="..."/&gt; under the root adds one entry, so a reader that
        /// wants one title has to pick an index and handle a null array.
        /// </summary>
        [XmlElement("Title")] public OEMName[] Title { get; set; }
        /// <summary>
        /// Configuration, Executables, Plugins and the other XmlElement arrays work the same way:
        /// their elements sit directly under &lt;OEM&gt; with no wrapper, and the array keeps them
        /// in file order.
        /// </summary>
        [XmlElement("Configuration")] public OEMConfiguration[] Configuration { get; set; }
        [XmlElement("Executables")] public OEMExecutables[] Executables { get; set; }
        [XmlElement("CodeSignatureCertificate")] public OEMCodeSignatureCertificate[] CodeSignatureCertificate { get; set; }
        [XmlElement("Plugins")] public OEMPlugins[] Plugins { get; set; }
        /// <summary>
        /// XmlArrayItem without XmlArray makes Platforms a wrapper element named after the
        /// property, &lt;Platforms&gt;&lt;Platform id="..."/&gt;&lt;/Platforms&gt;, and any other
        /// child names inside it are ignored.
        /// </summary>
        [XmlArrayItem("Platform", IsNullable = false)] public OEMPlatformsPlatform[] Platforms { get; set; }
        /// <summary>
        /// Languages follows the same wrapper pattern, with &lt;Language id="..."/&gt; items.
        /// </summary>
        [XmlArrayItem("Language", IsNullable = false)] public OEMLanguagesLanguage[] Languages { get; set; }
        [XmlElement("License")] public OEMLicense[] License { get; set; }
        [XmlElement("Options")] public OEMOptions[] Options { get; set; }
        /// <summary>
        /// Scripts and DiskData reuse OEMName, so their items are &lt;Script name="..."/&gt; and
        /// &lt;Extension name="..."/&gt; inside &lt;Scripts&gt; and &lt;DiskData&gt;.
        /// </summary>
        [XmlArrayItem("Script", IsNullable = false)] public OEMName[] Scripts { get; set; }
        [XmlArrayItem("Extension", IsNullable = false)] public OEMName[] DiskData { get; set; }
        [XmlElement("WebLinks")] public OEMWebLinks[] WebLinks { get; set; }
        /// <summary>
        /// OptionControl elements repeat directly under the root, each with a value attribute.
        /// </summary>
        [XmlElement("OptionControl")] public OEMValue[] OptionControl { get; set; }
        [XmlElement("Setup")] public OEMSetup[] Setup { get; set; }
        [XmlElement("Email")] public OEMEmail[] Email { get; set; }
        [XmlElement("Guids")] public OEMGuids[] Guids { get; set; }
        [XmlElement("Drivers")] public OEMDrivers[] Drivers { get; set; }
        /// <summary>
        /// IniFiles is a wrapper of &lt;AddKey&gt; items, each naming a file, section, key and
        /// value.
        /// </summary>
        [XmlArrayItem("AddKey", IsNullable = false)] public OEMIniFilesAddKey[] IniFiles { get; set; }
    }

    public partial class OEMConfiguration
    {
        /// <summary>
        /// Names use OEMName and numbers or identifiers use OEMValue, so the attribute to set
        /// differs: &lt;MfgShortName name="..."/&gt; but &lt;VersionMajor value="..."/&gt;.
        /// </summary>
        [XmlElement("MfgShortName")] public OEMName[] MfgShortName { get; set; }
        [XmlElement("MfgLongName")] public OEMName[] MfgLongName { get; set; }
        [XmlElement("MfgDir")] public OEMName[] MfgDir { get; set; }
        [XmlElement("ProductName")] public OEMName[] ProductName { get; set; }
        [XmlElement("ProductDir")] public OEMName[] ProductDir { get; set; }
        /// <summary>
        /// ProductPrefix is read from a value attribute, not a name attribute.
        /// </summary>
        [XmlElement("ProductPrefix")] public OEMValue[] ProductPrefix { get; set; }
        [XmlElement("VersionMajor")] public OEMValue[] VersionMajor { get; set; }
        [XmlElement("VersionMinor")] public OEMValue[] VersionMinor { get; set; }
        [XmlElement("VersionRevision")] public OEMValue[] VersionRevision { get; set; }
        [XmlElement("BuildId")] public OEMValue[] BuildId { get; set; }
        [XmlElement("OEMId")] public OEMValue[] OEMId { get; set; }
        [XmlElement("Copyright")] public OEMInfo[] Copyright { get; set; }
        [XmlElement("Support")] public OEMInfo[] Support { get; set; }
        /// <summary>
        /// UpgradeUrl needs its own class because it carries three attributes instead of one.
        /// </summary>
        [XmlElement("UpgradeUrl")] public OEMConfigurationUpgradeUrl[] UpgradeUrl { get; set; }
    }

    public partial class OEMConfigurationUpgradeUrl
    {
        /// <summary>
        /// XmlAttribute without a name binds to the property name exactly, and the match is
        /// case-sensitive, so the file must spell these attributes in this lower camel case.
        /// </summary>
        [XmlAttribute] public string value { get; set; }
        [XmlAttribute] public string automaticallyCheckForUpdates { get; set; }
        [XmlAttribute] public string displayCheckForUpdatesInHelpMenu { get; set; }
    }

    public partial class OEMExecutables
    {
        /// <summary>
        /// Each executable role is read from the name attribute of a Gui, Tray or Service element.
        /// </summary>
        [XmlElement("Gui")] public OEMName[] Gui { get; set; }
        [XmlElement("Tray")] public OEMName[] Tray { get; set; }
        [XmlElement("Service")] public OEMName[] Service { get; set; }
    }

    public partial class OEMCodeSignatureCertificate
    {
        /// <summary>
        /// The certificate parts are separate elements, each with a value attribute, for example
        /// &lt;Password value="..."/&gt;.
        /// </summary>
        [XmlElement("File")] public OEMValue[] File { get; set; }
        [XmlElement("Password")] public OEMValue[] Password { get; set; }
        [XmlElement("Description")] public OEMValue[] Description { get; set; }
        [XmlElement("Url")] public OEMValue[] Url { get; set; }
    }

    public partial class OEMPlugins
    {
        /// <summary>
        /// These plugin elements hold only an enabled attribute, while the other plugin settings
        /// are attributes of &lt;Plugins&gt; itself.
        /// </summary>
        [XmlElement("SQL")] public OEMEnabled[] SQL { get; set; }
        [XmlElement("Exchange")] public OEMEnabled[] Exchange { get; set; }
        [XmlElement("VMware")] public OEMEnabled[] VMware { get; set; }
        [XmlAttribute] public string advancedVirtualDashboard { get; set; }
        [XmlAttribute] public string extendedFileSystemDriver { get; set; }
        [XmlAttribute] public string vmwareVirtualStorageDriver { get; set; }
        [XmlAttribute] public string virtualDiskMountService { get; set; }
        [XmlAttribute] public string virtualDiskMountServiceName { get; set; }
        /// <summary>
        /// Port and name attributes stay text here, and nothing in the serializer checks that a
        /// port is numeric or in range.
        /// </summary>
        [XmlAttribute] public string virtualDiskMountServicePort { get; set; }
        [XmlAttribute] public string enableExchangeSingleMailboxRestoreDownloadLink { get; set; }
    }

    public partial class OEMPlatformsPlatform
    {
        /// <summary>
        /// Platform ids are plain text, and duplicates are kept as separate entries.
        /// </summary>
        [XmlAttribute] public string id { get; set; }
    }

    public partial class OEMLanguagesLanguage
    {
        [XmlAttribute] public string id { get; set; }
    }

    public partial class OEMLicense
    {
        /// <summary>
        /// License mixes value-carrying elements such as Type and Key with feature switches such as
        /// Copy and Tape, which use OEMEnabled.
        /// </summary>
        [XmlElement("Type")] public OEMValue[] Type { get; set; }
        [XmlElement("Name")] public OEMValue[] Name { get; set; }
        [XmlElement("Key")] public OEMValue[] Key { get; set; }
        [XmlElement("ActivationKey")] public OEMValue[] ActivationKey { get; set; }
        [XmlElement("LicenseURL")] public OEMValue[] LicenseURL { get; set; }
        /// <summary>
        /// DefaultEvalTime has its own class because its attribute is days, not value, and the
        /// count is kept as unparsed text.
        /// </summary>
        [XmlElement("DefaultEvalTime")] public OEMLicenseDefaultEvalTime[] DefaultEvalTime { get; set; }
        [XmlElement("RegistrationInformationRequired")] public OEMValue[] RegistrationInformationRequired { get; set; }
        [XmlElement("SilentActivationEnabled")] public OEMValue[] SilentActivationEnabled { get; set; }
        [XmlElement("SuppressOnlineActivation")] public OEMValue[] SuppressOnlineActivation { get; set; }
        [XmlElement("SuppressRegistrationDialog")] public OEMValue[] SuppressRegistrationDialog { get; set; }
        [XmlElement("OptInEmailMarketing")] public OEMValue[] OptInEmailMarketing { get; set; }
        [XmlElement("UsePreviousLicenseKey")] public OEMValue[] UsePreviousLicenseKey { get; set; }
        [XmlElement("UsePreviousRegistrationOptin")] public OEMValue[] UsePreviousRegistrationOptin { get; set; }
        [XmlElement("Copy")] public OEMEnabled[] Copy { get; set; }
        [XmlElement("Backup")] public OEMEnabled[] Backup { get; set; }
        [XmlElement("MagneticDisk")] public OEMEnabled[] MagneticDisk { get; set; }
        [XmlElement("Optical")] public OEMEnabled[] Optical { get; set; }
        [XmlElement("Tape")] public OEMEnabled[] Tape { get; set; }
        [XmlElement("Internet")] public OEMEnabled[] Internet { get; set; }
        [XmlElement("NovaNetWEB")] public OEMEnabled[] NovaNetWEB { get; set; }
        [XmlElement("NetworkDevices")] public OEMEnabled[] NetworkDevices { get; set; }
        [XmlElement("RemovableDevices")] public OEMEnabled[] RemovableDevices { get; set; }
        [XmlElement("DisasterRecovery")] public OEMEnabled[] DisasterRecovery { get; set; }
        [XmlElement("VirtualMachines")] public OEMEnabled[] VirtualMachines { get; set; }
        [XmlElement("LocalBackup")] public OEMEnabled[] LocalBackup { get; set; }
        /// <summary>
        /// Exchange and SQL also appear under Plugins, but the serializer maps each by its parent,
        /// so the license and plugin switches are read independently.
        /// </summary>
        [XmlElement("Exchange")] public OEMEnabled[] Exchange { get; set; }
        [XmlElement("SQL")] public OEMEnabled[] SQL { get; set; }
        [XmlElement("ServerOS")] public OEMEnabled[] ServerOS { get; set; }
        [XmlAttribute] public string displayRemainingEvaluationDaysNotification { get; set; }
        [XmlAttribute] public string displayLicenseExpiration { get; set; }
        [XmlAttribute] public string displayLicenseKey { get; set; }
        [XmlAttribute] public string virtualMachineReplication { get; set; }
        [XmlAttribute] public string virtualMachineSingleFileRestore { get; set; }
        [XmlAttribute] public string exchangeSingleMailboxRestore { get; set; }
        /// <summary>
        /// A count kept as text: empty or non-numeric input passes deserialization unchanged.
        /// </summary>
        [XmlAttribute] public string exchangeSingleMailboxRestoreNumberOfMailboxes { get; set; }
    }

    public partial class OEMLicenseDefaultEvalTime
    {
        [XmlAttribute] public string days { get; set; }
    }

    public partial class OEMOptions
    {
        /// <summary>
        /// This has the same element name as License/DisasterRecovery but is read into a separate
        /// array because the parent differs.
        /// </summary>
        [XmlElement("DisasterRecovery")] public OEMEnabled[] DisasterRecovery { get; set; }
        /// <summary>
        /// AgentService keeps its connection and start settings as attributes on one element.
        /// </summary>
        [XmlElement("AgentService")] public OEMOptionsAgentService[] AgentService { get; set; }
        [XmlAttribute] public string supportTab { get; set; }
    }

    public partial class OEMOptionsAgentService
    {
        [XmlAttribute] public string enabled { get; set; }
        [XmlAttribute] public string serverAddress { get; set; }
        [XmlAttribute] public string serverPort { get; set; }
        [XmlAttribute] public string startMode { get; set; }
        [XmlAttribute] public string start { get; set; }
        [XmlAttribute] public string defaultSubscriptionGroup { get; set; }
    }

    public partial class OEMWebLinks
    {
        /// <summary>
        /// Every link except link_webPurchase is an OEMAddr with a single addr attribute.
        /// </summary>
        [XmlElement("link_companyURL")] public OEMAddr[] link_companyURL { get; set; }
        [XmlElement("link_webContactSupport")] public OEMAddr[] link_webContactSupport { get; set; }
        [XmlElement("link_webCustomerCenter")] public OEMAddr[] link_webCustomerCenter { get; set; }
        /// <summary>
        /// link_webPurchase has its own class so it can carry displayLinkInHelpMenu beside addr.
        /// </summary>
        [XmlElement("link_webPurchase")] public OEMWebLinksLink_webPurchase[] link_webPurchase { get; set; }
        [XmlElement("link_webPurchaseUpgrade")] public OEMAddr[] link_webPurchaseUpgrade { get; set; }
        [XmlElement("link_webProductInfo")] public OEMAddr[] link_webProductInfo { get; set; }
        [XmlElement("link_webRegister")] public OEMAddr[] link_webRegister { get; set; }
        [XmlElement("link_webUpdates")] public OEMAddr[] link_webUpdates { get; set; }
        /// <summary>
        /// uninstallUri is an attribute of &lt;WebLinks&gt; itself rather than a child link.
        /// </summary>
        [XmlAttribute] public string uninstallUri { get; set; }
    }

    public partial class OEMWebLinksLink_webPurchase
    {
        [XmlAttribute] public string addr { get; set; }
        [XmlAttribute] public string displayLinkInHelpMenu { get; set; }
    }

    public partial class OEMSetup
    {
        /// <summary>
        /// GuidComponentPrefix and UpgradeCode read a guid attribute through OEMGuid, and the text
        /// is not checked as a GUID.
        /// </summary>
        [XmlElement("DownloadSite")] public OEMAddr[] DownloadSite { get; set; }
        [XmlElement("GuidComponentPrefix")] public OEMGuid[] GuidComponentPrefix { get; set; }
        [XmlElement("UpgradeCode")] public OEMGuid[] UpgradeCode { get; set; }
        [XmlAttribute] public string includeUsageTracking { get; set; }
    }

    public partial class OEMEmail
    {
        /// <summary>
        /// All mail settings are attributes of one &lt;Email&gt; element. Numbers such as smtpPort,
        /// retries and timeoutInterval and flags such as useSsl are not converted or range-checked
        /// when read.
        /// </summary>
        [XmlAttribute] public string smtpServer { get; set; }
        [XmlAttribute] public string smtpPort { get; set; }
        [XmlAttribute] public string useSsl { get; set; }
        [XmlAttribute] public string senderName { get; set; }
        [XmlAttribute] public string senderAddress { get; set; }
        [XmlAttribute] public string useAuthentication { get; set; }
        [XmlAttribute] public string username { get; set; }
        [XmlAttribute] public string password { get; set; }
        [XmlAttribute] public string retries { get; set; }
        [XmlAttribute] public string timeoutInterval { get; set; }
        [XmlAttribute] public string reportEmailFooterCompanyAddress { get; set; }
        [XmlAttribute] public string reportEmailFooterLogoUrl { get; set; }
        [XmlAttribute] public string reportEmailHeaderLogoUrl { get; set; }
    }

    public partial class OEMGuids
    {
        /// <summary>
        /// Every identifier here is an element with a value attribute, read as text, and neither
        /// the GUID format nor the version numbers are validated.
        /// </summary>
        [XmlElement("Guid_SERVICE_CONTROL_INTERFACE")] public OEMValue[] Guid_SERVICE_CONTROL_INTERFACE { get; set; }
        [XmlElement("Guid_SERVICE_CONTROL_CLASS")] public OEMValue[] Guid_SERVICE_CONTROL_CLASS { get; set; }
        [XmlElement("Guid_SERVICE_SETTINGS_INTERFACE")] public OEMValue[] Guid_SERVICE_SETTINGS_INTERFACE { get; set; }
        [XmlElement("Guid_SERVICE_SETTINGS_CLASS")] public OEMValue[] Guid_SERVICE_SETTINGS_CLASS { get; set; }
        [XmlElement("Guid_SERVICE_APPID")] public OEMValue[] Guid_SERVICE_APPID { get; set; }
        [XmlElement("Guid_SERVICE_EVENTS_INTERFACE")] public OEMValue[] Guid_SERVICE_EVENTS_INTERFACE { get; set; }
        [XmlElement("Guid_SERVICE_TYPE_LIBRARY")] public OEMValue[] Guid_SERVICE_TYPE_LIBRARY { get; set; }
        [XmlElement("Interface_VERSIONMAJOR")] public OEMValue[] Interface_VERSIONMAJOR { get; set; }
        [XmlElement("Interface_VERSIONMINOR")] public OEMValue[] Interface_VERSIONMINOR { get; set; }
        [XmlElement("Guid_SQL_INTERFACE_V1")] public OEMValue[] Guid_SQL_INTERFACE_V1 { get; set; }
        [XmlElement("Guid_SQL_INTERFACE_V2")] public OEMValue[] Guid_SQL_INTERFACE_V2 { get; set; }
        [XmlElement("Guid_SQL_CLASS")] public OEMValue[] Guid_SQL_CLASS { get; set; }
        [XmlElement("Guid_SQL_APPID")] public OEMValue[] Guid_SQL_APPID { get; set; }
        [XmlElement("Guid_SQL_TYPE_LIBRARY")] public OEMValue[] Guid_SQL_TYPE_LIBRARY { get; set; }
        [XmlElement("Guid_EXC_INTERFACE_V1")] public OEMValue[] Guid_EXC_INTERFACE_V1 { get; set; }
        [XmlElement("Guid_EXC_INTERFACE_V2")] public OEMValue[] Guid_EXC_INTERFACE_V2 { get; set; }
        [XmlElement("Guid_EXC_CLASS")] public OEMValue[] Guid_EXC_CLASS { get; set; }
        [XmlElement("Guid_EXC_APPID")] public OEMValue[] Guid_EXC_APPID { get; set; }
        [XmlElement("Guid_EXC_TYPE_LIBRARY")] public OEMValue[] Guid_EXC_TYPE_LIBRARY { get; set; }
        [XmlElement("Guid_SYS_INTERFACE")] public OEMValue[] Guid_SYS_INTERFACE { get; set; }
        [XmlElement("Guid_SYS_CLASS")] public OEMValue[] Guid_SYS_CLASS { get; set; }
        [XmlElement("Guid_SYS_APPID")] public OEMValue[] Guid_SYS_APPID { get; set; }
        [XmlElement("Guid_SYS_TYPE_LIBRARY")] public OEMValue[] Guid_SYS_TYPE_LIBRARY { get; set; }
    }

    public partial class OEMDrivers
    {
        /// <summary>
        /// Std* drivers only switch on or off through OEMEnabled, while the OEM* and NNWStorage
        /// entries use OEMDriversStorage to add a name, provisioning and server.
        /// </summary>
        [XmlElement("StdWebStorage")] public OEMEnabled[] StdWebStorage { get; set; }
        [XmlElement("OEMWebStorage")] public OEMDriversStorage[] OEMWebStorage { get; set; }
        [XmlElement("StdFTPStorage")] public OEMEnabled[] StdFTPStorage { get; set; }
        [XmlElement("OEMFTPStorage")] public OEMDriversStorage[] OEMFTPStorage { get; set; }
        [XmlElement("StdDigiDataStorage")] public OEMEnabled[] StdDigiDataStorage { get; set; }
        [XmlElement("OEMDigiDataStorage")] public OEMDriversStorage[] OEMDigiDataStorage { get; set; }
        [XmlElement("NNWStorage")] public OEMDriversStorage[] NNWStorage { get; set; }
        [XmlElement("LocalStorage")] public OEMEnabled[] LocalStorage { get; set; }
    }

    public partial class OEMDriversStorage
    {
        [XmlAttribute] public string enabled { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public string provisioning { get; set; }
        [XmlAttribute] public string server { get; set; }
    }

    public partial class OEMIniFilesAddKey
    {
        /// <summary>
        /// An AddKey entry names an INI file, section, key and value, and a missing attribute
        /// leaves that string null.
        /// </summary>
        [XmlAttribute] public string file { get; set; }
        [XmlAttribute] public string section { get; set; }
        [XmlAttribute] public string key { get; set; }
        [XmlAttribute] public string value { get; set; }
    }

    // elements that carry one attribute, shared by the elements above

    public partial class OEMName
    {
        /// <summary>
        /// The element names come from the properties that use these classes, so one class serves
        /// many different elements.
        /// </summary>
        [XmlAttribute] public string name { get; set; }
    }

    public partial class OEMValue
    {
        [XmlAttribute] public string value { get; set; }
    }

    public partial class OEMInfo
    {
        [XmlAttribute] public string info { get; set; }
    }

    public partial class OEMEnabled
    {
        /// <summary>
        /// The serializer does not convert the enabled text to bool, so any comparison against it
        /// is up to the reader.
        /// </summary>
        [XmlAttribute] public string enabled { get; set; }
    }

    public partial class OEMAddr
    {
        [XmlAttribute] public string addr { get; set; }
    }

    public partial class OEMGuid
    {
        [XmlAttribute] public string guid { get; set; }
    }
}
