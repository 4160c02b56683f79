/*
 * XmlSerializer classes for a small MSBuild project whose root holds property groups in the
 * MSBuild 2003 namespace. Each group writes its non-null strings as child elements.
 */
using System.Xml.Serialization;

// Config/OEM.properties and Config/OEM.target, the MSBuild property files that OemFactory.Configure writes (xsd style).
namespace BackupClient.Oem.target
{
    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    [XmlRoot(Namespace = "http://schemas.microsoft.com/developer/msbuild/2003", IsNullable = false)]
    public partial class Project
    {
        /// <summary>
        /// Although the property is called Items, XmlElement writes each entry as a
        /// &lt;PropertyGroup&gt; element directly under &lt;Project&gt;.
        /// </summary>
        [XmlElement("PropertyGroup")] public ProjectPropertyGroup[] Items { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectPropertyGroup
    {
        public string OEM_Prefix { get; set; }
        public string OEM_ProductName { get; set; }
        public string OEM_MfgLong { get; set; }
        public string OEM_MfgShort { get; set; }
        public string OEM_BuildNumber { get; set; }
        public string OEM_RevisionNumber { get; set; }
        public string BaseIntermediateOutputPath { get; set; }
        public string OutputPath { get; set; }
        public string IntermediateOutputPath { get; set; }
        /// <summary>
        /// Written as the group's Condition attribute, so each group can apply under its own
        /// MSBuild condition.
        /// </summary>
        [XmlAttribute] public string Condition { get; set; }
    }
}
