/*
 * XmlSerializer classes for an MSBuild project document in the MSBuild 2003 namespace. Project is
 * the root, and its arrays hold the import, property, item-definition and item groups. Each group
 * class writes its plain string properties as child elements named after the property, and its
 * XmlAttribute properties as attributes. Null strings and null arrays are left out of the output,
 * so only the values a caller sets appear in the written file.
 */
using System.Xml.Serialization;

// Config/OEM.props, the MSBuild property sheet that OemFactory.Configure writes (xsd style).
namespace BackupClient.Oem.Props
{
    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    [XmlRoot(Namespace = "http://schemas.microsoft.com/developer/msbuild/2003", IsNullable = false)]
    public partial class Project
    {
        /// <summary>
        /// XmlElement on an array writes one ImportGroup element per entry, side by side under
        /// Project, with no wrapping element.
        /// </summary>
        [XmlElement("ImportGroup")] public ProjectImportGroup[] ImportGroup { get; set; }
        [XmlElement("PropertyGroup")] public ProjectPropertyGroup[] PropertyGroup { get; set; }
        [XmlElement("ItemDefinitionGroup")] public ProjectItemDefinitionGroup[] ItemDefinitionGroup { get; set; }
        /// <summary>
        /// Unlike the arrays above, XmlArrayItem without XmlElement makes a single ItemGroup
        /// wrapper element that holds one BuildMacro element per entry.
        /// </summary>
        [XmlArrayItem("BuildMacro", IsNullable = false)] public ProjectItemGroupBuildMacro[] ItemGroup { get; set; }
        /// <summary>
        /// Written as attributes of the root Project element, and left out when null.
        /// </summary>
        [XmlAttribute] public string ToolsVersion { get; set; }
        [XmlAttribute] public string TreatAsLocalProperty { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectImportGroup
    {
        /// <summary>
        /// An ImportGroup carries only its Label attribute, so it is written as an empty element.
        /// </summary>
        [XmlAttribute] public string Label { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectPropertyGroup
    {
        /// <summary>
        /// Each property here becomes a child element such as
        /// &lt;OEM_Prefix&gt;text&lt;/OEM_Prefix&gt;. A group may set only a few of them, and the
        /// rest are skipped because they are null.
        /// </summary>
        public string RunCodeAnalysis { get; set; }
        public string OEM_AlsaNixDir { get; set; }
        public string OEM_MfgLong { get; set; }
        public string OEM_MfgShort { get; set; }
        public string OEM_MfgShort_NS { get; set; }
        public string OEM_ProductName { get; set; }
        public string OEM_ProductName_NS { get; set; }
        public string OEM_ProductDir { get; set; }
        public string OEM_VersionMajor { get; set; }
        public string OEM_VersionMinor { get; set; }
        public string OEM_BuildNumber { get; set; }
        public string OEM_RevisionNumber { get; set; }
        public string OEM_Prefix { get; set; }
        public string OEM_GUIName { get; set; }
        public string OEM_TrayName { get; set; }
        public string OEM_EngineName { get; set; }
        public string OEM_OutputDir { get; set; }
        public string OEM_IntDir { get; set; }
        public string OEM_LibDir { get; set; }
        public string OEM_ResourceDir { get; set; }
        public string OEM_GuidDir { get; set; }
        public string OEM_ConfigDir { get; set; }
        public string OEM_CertFile { get; set; }
        public string OEM_CertPassword { get; set; }
        public string OEM_CertDescription { get; set; }
        public string OEM_CertUrl { get; set; }
        public string OEM_Id { get; set; }
        public string OEM_Copyright { get; set; }
        public string OEM_VirtualDiskMountServiceName { get; set; }
        public string MfcFlatVersionNumber { get; set; }
        public string XtremeToolkitProVersionNumber { get; set; }
        public string XtremeToolkitProDir { get; set; }
        public string XtremeToolkitProIncludeDir { get; set; }
        public string XtremeToolkitProLibDir { get; set; }
        public string XtremeToolkitProMfcFlatVersionNumber { get; set; }
        public string XtremeToolkitProLibWin32Dir { get; set; }
        public string XtremeToolkitProLibX64Dir { get; set; }
        public string OutDir { get; set; }
        public string IntDir { get; set; }
        /// <summary>
        /// Written as the group's Label attribute rather than as a child element.
        /// </summary>
        [XmlAttribute] public string Label { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectItemDefinitionGroup
    {
        /// <summary>
        /// The three arrays write their entries as repeated ClCompile, ResourceCompile and Link
        /// elements inside the same ItemDefinitionGroup.
        /// </summary>
        [XmlElement("ClCompile")] public ProjectItemDefinitionGroupClCompile[] ClCompile { get; set; }
        [XmlElement("ResourceCompile")] public ProjectItemDefinitionGroupResourceCompile[] ResourceCompile { get; set; }
        [XmlElement("Link")] public ProjectItemDefinitionGroupLink[] Link { get; set; }
        /// <summary>
        /// Written as the Condition attribute of the ItemDefinitionGroup, and MSBuild applies the
        /// group only when that condition holds.
        /// </summary>
        [XmlAttribute] public string Condition { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectItemDefinitionGroupClCompile
    {
        /// <summary>
        /// Both values are written verbatim as element text: the serializer escapes XML characters
        /// but does not split or check the path and define lists.
        /// </summary>
        public string AdditionalIncludeDirectories { get; set; }
        public string PreprocessorDefinitions { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectItemDefinitionGroupResourceCompile
    {
        public string AdditionalIncludeDirectories { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectItemDefinitionGroupLink
    {
        public string AdditionalLibraryDirectories { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://schemas.microsoft.com/developer/msbuild/2003")]
    public partial class ProjectItemGroupBuildMacro
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances, and
        /// declaring the two-argument constructor below removes the implicit one.
        /// </summary>
        public ProjectItemGroupBuildMacro()
        {
        }

        /// <summary>
        /// The name goes to the Include attribute and the value to the Value child element, giving
        /// &lt;BuildMacro Include="name"&gt;&lt;Value&gt;value&lt;/Value&gt;&lt;/BuildMacro&gt;.
        /// </summary>
        public ProjectItemGroupBuildMacro(string name, string value)
        {
            Include = name;
            Value = value;
        }

        public string Value { get; set; }
        [XmlAttribute] public string Include { get; set; }
    }
}
