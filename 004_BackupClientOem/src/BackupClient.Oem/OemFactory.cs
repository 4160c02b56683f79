/*
 * Turns an OEM branding XML document into the build and installer inputs for one product.
 * CreateFromFile and Create deserialize the XML into an Xml.OEM object graph, then ExpandMacros
 * walks its serializable properties and replaces bracketed macros with configuration values.
 * Configure drives everything else in a fixed order: it prepares the Config and Source\OEM
 * folders, writes the MSBuild property sheet and target files, a version resource, C data and GUID
 * headers, an include file, setup.inf and setup.config, updates INI profiles, and finally copies
 * the XML next to its outputs. Most values come from the first element of each deserialized array,
 * and small helpers turn yes/no and true/false strings into flags.
 */
using FileSystemHelper;
using INIReader;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

// ReSharper disable PossiblyMistakenUseOfParamsMethod

namespace BackupClient.Oem
{
    /// <summary>
    /// Stateless static helper: no fields hold data between calls, so each Configure run works only
    /// from its arguments, the XML, the machine name and the files it reads on disk.
    /// </summary>
    public class OemFactory
    {
        /// <summary>
        /// Toolkit release used in two places: as the last folder of XtremeToolkitProDir in
        /// OEM.props, and in setup.config, where the flat form drops the dots so "18.6.0" becomes
        /// "1860".
        /// </summary>
        const string XtremeToolkitProVersionNumber = "18.6.0";
        /// <summary>
        /// Written verbatim both into OEM.props and into the mfc_version define of setup.config, so
        /// one change here updates both files.
        /// </summary>
        const string MfcFlatVersionNumber = "140";
        /// <summary>
        /// Suffix for the toolkit library folders: with "150" the Win32 path ends in \vc150 and the
        /// x64 path in \vc150x64, and setup.config gets xtreme_toolkit_flat_version "1860vc150".
        /// </summary>
        const string XtremeToolkitProMfcFlatVersionNumber = "150";

        /// <summary>
        /// Reads and deserializes the OEM XML from disk. Macros are expanded only when a project
        /// directory is given; with null the returned object still holds the raw bracketed text,
        /// including user macros such as [prefix], which differs from Create.
        /// </summary>
        public static Xml.OEM CreateFromFile(string oemXmlFilePath, string projectDirectory = null)
        {
            // The reader stays open until deserialization and macro expansion are both done and is
            // disposed when the using block ends, also when either throws.
            using (StreamReader textReader = new StreamReader(oemXmlFilePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof (Xml.OEM));
                // Deserialize throws InvalidOperationException for malformed XML or a root that
                // does not match Xml.OEM; nothing is caught here, so the exception reaches the
                // caller of Configure.
                Xml.OEM oem = (Xml.OEM)serializer.Deserialize(textReader);

                if (projectDirectory != null)
                {
                    // Passing the directory also enables the internal macros [dir_output_profile]
                    // and [branch_dir], which need a real path to resolve.
                    ExpandMacros(oem, projectDirectory);
                }

                // The returned object is the expanded graph; the file on disk is not changed.
                return oem;
            }
        }

        /// <summary>
        /// Builds the object from an XML string instead of a file. User macros are always expanded,
        /// but no project directory is passed, so [dir_output_profile] and [branch_dir] stay in the
        /// values as literal text.
        /// </summary>
        public static Xml.OEM Create(string oemXml)
        {
            // The string is encoded to UTF-8 bytes and wrapped in a memory stream, because the
            // serializer is given a stream here rather than a text reader.
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(oemXml)))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Xml.OEM));
                Xml.OEM oem = (Xml.OEM)serializer.Deserialize(memoryStream);

                // Called without a project directory, so only the user macros are replaced.
                ExpandMacros(oem);

                return oem;
            }
        }

        /// <summary>
        /// Regenerates all OEM-specific build and installer files under projectDirectory. The steps
        /// run in order and each writes its file immediately, so a throw partway (unknown platform
        /// or language, a missing XML element, a non-numeric version or a bad boolean) leaves the
        /// earlier files rewritten and the later ones from the previous run.
        /// </summary>
        public static void Configure(string oemXmlFile, string projectDirectory)
        {
            #region get some values
            // Loads with projectDirectory so internal macros already resolve to paths under this
            // project before any value is used below, including the INI file paths written later.
            Xml.OEM oem = CreateFromFile(oemXmlFile, projectDirectory: projectDirectory);

            // All generated configuration lives under <projectDirectory>\Config; for C:\Src\Proj
            // that means C:\Src\Proj\Config\OEM.props, C:\Src\Proj\Config\Res\OEMVer.rc and so on.
            string configFolder = Path.Combine(projectDirectory, "Config");

            string oemPropsFile = Path.Combine(configFolder, "OEM.props");
            string resDir = Path.Combine(configFolder, "Res");
            string oemTargetFile = Path.Combine(configFolder, "OEM.target");
            string oemPropertiesFile = Path.Combine(configFolder, "OEM.properties");
            string oemVerRcFile = Path.Combine(resDir, "OEMVer.rc");
            string oemDataFile = Path.Combine(configFolder, "OEMData.c");
            string sbxIncFile = Path.Combine(configFolder, "sbxxcor.inc");
            string infFile = Path.Combine(configFolder, "setup.inf");
            string setupConfigFile = Path.Combine(configFolder, "setup.config");
            string profilesDir = Path.Combine(configFolder, "Profiles");
            
            // Per-product source folder Source\OEM\<MfgShortName>\<ProductDir>. The same layout is
            // spelled out again as OEM_ResourceDir and OEM_GuidDir in OEM.props, so changing one
            // means changing the other.
            string projectOemDir = Path.Combine(new[] { projectDirectory, "Source", "OEM", oem.Configuration[0].MfgShortName[0].name, oem.Configuration[0].ProductDir[0].name });
            string projectOemGuidDir = Path.Combine(projectOemDir, "Guid");
            string projectOemProfilesDir = Path.Combine(projectOemDir, "Profiles");
            string projectOemResDir = Path.Combine(projectOemDir, "Res");
            string projectOemSetupDir = Path.Combine(projectOemDir, "Setup");

            string projectOemGuidFile = Path.Combine(projectOemGuidDir, "Guid.h");
            // Profile INI that receives the license key at the end of Configure; with prefix "ab"
            // it is Config\Profiles\abreg.ini.
            string profileIni = Path.Combine(profilesDir, oem.Configuration[0].ProductPrefix[0].value + "reg.ini");
            #endregion

            #region make folders when necessary
            // Created before the cleanup loop because Directory.GetFiles throws
            // DirectoryNotFoundException when the folder is missing; CreateDirectory also creates
            // Config itself.
            Directory.CreateDirectory(profilesDir);
            #endregion 

            #region delete existing config files
            // Empties the Profiles folder of loose files only. Subfolders survive, including the
            // one named after this machine that the INI copy step reads later.
            foreach (string file in Directory.GetFiles(profilesDir))
            {
                // File.Delete throws on a read-only file, so the attribute is cleared first.
                FileSystemHelper.FileSystemHelper.RemoveReadOnlyAttribute(file);
                File.Delete(file);
            }
            // CreateDirectory does nothing for folders that already exist; the writers below need
            // every target folder in place, because File.CreateText and StreamWriter do not create
            // folders.
            Directory.CreateDirectory(resDir);
            Directory.CreateDirectory(projectOemGuidDir);
            Directory.CreateDirectory(projectOemProfilesDir);
            Directory.CreateDirectory(projectOemResDir);
            Directory.CreateDirectory(projectOemSetupDir);
            #endregion

            #region generate OEM.props
            // Parent of the project directory, published as OEM_AlsaNixDir and used for the
            // CommonLibs and Common include folders. Directory.GetParent returns null for a root
            // path, so .FullName would then throw.
            string alsaNixDir = Directory.GetParent(projectDirectory).FullName;
            // Space-free variants feed the _NS macros, the preprocessor defines and setup.config;
            // "My Brand" becomes "MyBrand".
            string mfgShort_NS = RemoveSpaces(oem.Configuration[0].MfgShortName[0].name);
            string productName_NS = RemoveSpaces(oem.Configuration[0].ProductName[0].name);

            
            
                // Builds a C++ property sheet in memory. Strings such as $(SolutionDir),
                // $(Configuration) and $(OEM_MfgShort) are written literally for MSBuild to expand
                // at build time, while the oem values are filled in now, so the sheet must be
                // regenerated whenever the XML changes.
                Props.Project project = new Props.Project
                {
                    ToolsVersion                = "4.0",
                    TreatAsLocalProperty        = "RunCodeAnalysis",
                    ImportGroup                 = new[]
                    {
                        new Props.ProjectImportGroup
                        {
                            Label = "PropertySheets",
                        },
                    },
                    PropertyGroup               = new[]
                    {
                        new Props.ProjectPropertyGroup
                        {
                            // RunCodeAnalysis is forced off; listing it in TreatAsLocalProperty
                            // above lets this value take effect even when the same property is
                            // passed as a global property.
                            Label                                   = "Globals",
                            RunCodeAnalysis                         = "False",
                        },
                        new Props.ProjectPropertyGroup
                        {
                            Label                                   = "UserMacros",
                            OEM_AlsaNixDir                         = alsaNixDir,
                            OEM_MfgLong                             = oem.Configuration[0].MfgLongName[0].name,
                            OEM_MfgShort                            = oem.Configuration[0].MfgShortName[0].name,
                            OEM_MfgShort_NS                         = mfgShort_NS,
                            OEM_ProductName                         = oem.Configuration[0].ProductName[0].name,
                            OEM_ProductName_NS                      = productName_NS,
                            OEM_ProductDir                          = oem.Configuration[0].ProductDir[0].name,
                            OEM_VersionMajor                        = oem.Configuration[0].VersionMajor[0].value,
                            OEM_VersionMinor                        = oem.Configuration[0].VersionMinor[0].value,
                            OEM_BuildNumber                         = oem.Configuration[0].BuildId[0].value,
                            OEM_RevisionNumber                      = oem.Configuration[0].VersionRevision[0].value,
                            OEM_Prefix                              = oem.Configuration[0].ProductPrefix[0].value,
                            OEM_GUIName                             = oem.Executables[0].Gui[0].name,
                            OEM_TrayName                            = oem.Executables[0].Tray[0].name,
                            OEM_EngineName                          = oem.Executables[0].Service[0].name,
                            OEM_OutputDir                           = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Bin\$(PlatformName)",
                            OEM_IntDir                              = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Obj\$(PlatformName)",
                            OEM_LibDir                              = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Bin\$(PlatformName)",
                            OEM_ResourceDir                         = @"$(SolutionDir)Source\OEM\$(OEM_MfgShort)\$(OEM_ProductDir)\Res",
                            OEM_GuidDir                             = @"$(SolutionDir)Source\OEM\$(OEM_MfgShort)\$(OEM_ProductDir)\Guid",
                            OEM_ConfigDir                           = @"$(SolutionDir)Config",
                            OEM_CertFile                            = oem.CodeSignatureCertificate[0].File[0].value,
                            OEM_CertPassword                        = oem.CodeSignatureCertificate[0].Password[0].value,
                            OEM_CertDescription                     = oem.CodeSignatureCertificate[0].Description[0].value,
                            OEM_CertUrl                             = oem.CodeSignatureCertificate[0].Url[0].value,
                            OEM_Id                                  = oem.Configuration[0].OEMId[0].value,
                            OEM_Copyright                           = oem.Configuration[0].Copyright[0].info,
                            OEM_VirtualDiskMountServiceName         = oem.Plugins[0].virtualDiskMountServiceName,
                            MfcFlatVersionNumber                    = MfcFlatVersionNumber,
                            XtremeToolkitProVersionNumber           = XtremeToolkitProVersionNumber,
                            XtremeToolkitProDir                     = @"$(SolutionDir)..\Third Party\Xtreme ToolkitPro\" + XtremeToolkitProVersionNumber,
                            XtremeToolkitProIncludeDir              = @"$(XtremeToolkitProDir)\Source",
                            XtremeToolkitProLibDir                  = @"$(XtremeToolkitProDir)\Lib",
                            XtremeToolkitProMfcFlatVersionNumber    = XtremeToolkitProMfcFlatVersionNumber,
                            XtremeToolkitProLibWin32Dir             = @"$(XtremeToolkitProLibDir)\vc$(XtremeToolkitProMfcFlatVersionNumber)",
                            XtremeToolkitProLibX64Dir               = @"$(XtremeToolkitProLibDir)\vc$(XtremeToolkitProMfcFlatVersionNumber)x64",
                        },
                        new Props.ProjectPropertyGroup
                        {
                            OutDir                                  = "$(OEM_OutputDir)\\"
                        },
                        new Props.ProjectPropertyGroup
                        {
                            IntDir                                  = "$(OEM_IntDir)\\$(ProjectName)\\",
                        },
                    },
                    ItemDefinitionGroup         = new[]
                    {
                        new Props.ProjectItemDefinitionGroup
                        {
                            ClCompile                                       = new[]
                            {
                                new Props.ProjectItemDefinitionGroupClCompile
                                {
                                    // Include order decides which header wins when names collide:
                                    // generated output and IntDir come before the OEM resource,
                                    // GUID and Config folders, then the shared folders and the
                                    // toolkit sources. %(AdditionalIncludeDirectories) keeps what
                                    // each project adds. The defines pass product names unquoted,
                                    // so C code sees them as tokens.
                                    AdditionalIncludeDirectories            = @"$(SolutionDir)Source\Include;$(OEM_OutputDir);$(IntDir);$(OEM_ResourceDir);$(OEM_GuidDir);$(OEM_ConfigDir);$(OEM_AlsaNixDir)\CommonLibs\SOURCE;$(OEM_AlsaNixDir)\Common;$(XtremeToolkitProIncludeDir);%(AdditionalIncludeDirectories)",
                                    PreprocessorDefinitions                 = @"OEM_MFGSHORT_NS=$(OEM_MfgShort_NS);OEM_PRODUCTNAME_NS=$(OEM_ProductName_NS);OEM_PREFIX=$(OEM_Prefix);OEM_MFGSHORT=$(OEM_MfgShort);OEM_PRODUCTNAME=$(OEM_ProductName);OEM_ENGINENAME=$(OEM_EngineName);OEM_VERSIONMAJOR=$(OEM_VersionMajor);OEM_VERSIONMINOR=$(OEM_VersionMinor);OEM_VIRTUALDISKMONTSERVICENAME=$(OEM_VirtualDiskMountServiceName);%(PreprocessorDefinitions)",
                                },
                            },
                            ResourceCompile                                 = new[]
                            {
                                new Props.ProjectItemDefinitionGroupResourceCompile
                                {
                                    // Resource compiler search path runs from the product folder
                                    // up through the manufacturer folder to Source\OEM and Config,
                                    // so a resource in the product folder shadows one of the same
                                    // name higher up.
                                    AdditionalIncludeDirectories            = @"$(SolutionDir)..\;$(SolutionDir)Source\OEM\$(OEM_MfgShort)\$(OEM_ProductDir);$(SolutionDir)Source\OEM\$(OEM_MfgShort);$(SolutionDir)Source\OEM;$(SolutionDir)Config;%(AdditionalIncludeDirectories)",
                                },
                            },
                        },
                        new Props.ProjectItemDefinitionGroup
                        {
                            Condition                                       = @"'$(Platform)'=='Win32'",
                            Link                                            = new[]
                            {
                                new Props.ProjectItemDefinitionGroupLink
                                {
                                    // Applied only when Platform is Win32; the next group points
                                    // x64 builds at the x64 library folder instead, and other
                                    // platforms get neither.
                                    AdditionalLibraryDirectories            = @"$(XtremeToolkitProLibWin32Dir);%(AdditionalLibraryDirectories)",
                                },
                            },
                        },
                        new Props.ProjectItemDefinitionGroup
                        {
                            Condition                                       = @"'$(Platform)'=='x64'",
                            Link                                            = new[]
                            {
                                new Props.ProjectItemDefinitionGroupLink
                                {
                                    // The x64 counterpart of the Win32 link group; both prepend to
                                    // the inherited library directories.
                                    AdditionalLibraryDirectories            = @"$(XtremeToolkitProLibX64Dir);%(AdditionalLibraryDirectories)",
                                },
                            },
                        },
                    },
                    ItemGroup                   = new[]
                    {
                        new Props.ProjectItemGroupBuildMacro("OEM_AlsaNixDir", @"$(OEM_AlsaNixDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_MfgLong", @"$(OEM_MfgLong)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_MfgShort", @"$(OEM_MfgShort)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_MfgShort_NS", @"$(OEM_MfgShort_NS)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_ProductName", @"$(OEM_ProductName)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_ProductName_NS", @"$(OEM_ProductName_NS)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_ProductDir", @"$(OEM_ProductDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_VersionMajor", @"$(OEM_VersionMajor)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_VersionMinor", @"$(OEM_VersionMinor)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_BuildNumber", @"$(OEM_BuildNumber)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_RevisionNumber", @"$(OEM_RevisionNumber)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_Prefix", @"$(OEM_Prefix)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_GUIName", @"$(OEM_GUIName)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_TrayName", @"$(OEM_TrayName)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_EngineName", @"$(OEM_EngineName)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_OutputDir", @"$(OEM_OutputDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_IntDir", @"$(OEM_IntDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_LibDir", @"$(OEM_LibDir)"),
                        new Props.ProjectItemGroupBuildMacro(name: "OEM_ResourceDir", value: @"$(OEM_ResourceDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_GuidDir", @"$(OEM_GuidDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_ConfigDir", @"$(OEM_ConfigDir)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_Msi", @"$(OEM_Msi)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_CertFile", @"$(OEM_CertFile)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_CertPassword", @"$(OEM_CertPassword)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_CertDescription", @"$(OEM_CertDescription)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_CertUrl", @"$(OEM_CertUrl)"),
                        new Props.ProjectItemGroupBuildMacro("OEM_Id", value: @"$(OEM_Id)"),
                    },
                };

                // Maps the empty prefix to the MSBuild schema namespace so the serializer writes
                // unprefixed elements in that namespace, as an MSBuild project file needs.
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, "http://schemas.microsoft.com/developer/msbuild/2003");
                XmlSerializer serializer = new XmlSerializer(typeof(Props.Project));
                // false overwrites any existing OEM.props; Encoding.UTF8 writes a byte-order mark
                // at the start of the file.
                using (TextWriter textWriter = new StreamWriter(oemPropsFile, false, Encoding.UTF8))
                {
                    serializer.Serialize(textWriter, project, namespaces);
                    textWriter.Close();
                }
            
            #endregion

            #region generate OEM.properties and OEM.target
            // One Project object with four group slots serves two files: it is serialized to
            // OEM.properties while only slot 0 is filled, then slots 1 to 3 are filled and the
            // same object is serialized again to OEM.target.
            target.ProjectPropertyGroup[] propertyGroups = new target.ProjectPropertyGroup[4];
            target.Project projectProps = new target.Project
            {
                Items = propertyGroups
            };
            // Common name and version values; the platform paths in slots 1 and 2 refer to
            // $(OEM_MfgShort) and $(OEM_ProductName), which these supply.
            propertyGroups[0] = new target.ProjectPropertyGroup
            {
                OEM_Prefix          = oem.Configuration[0].ProductPrefix[0].value,
                OEM_ProductName     = oem.Configuration[0].ProductName[0].name,
                OEM_MfgLong         = oem.Configuration[0].MfgLongName[0].name,
                OEM_MfgShort        = oem.Configuration[0].MfgShortName[0].name,
                OEM_BuildNumber     = oem.Configuration[0].BuildId[0].value,
                OEM_RevisionNumber  = oem.Configuration[0].VersionRevision[0].value
            };
            // The serializer variable is reused for the target.Project type; the property sheet
            // was already written with the previous one.
            serializer = new XmlSerializer(typeof(target.Project));
            // StreamWriter(path) overwrites the file and writes UTF-8 without a byte-order mark,
            // unlike OEM.props.
            using (TextWriter textWriter = new StreamWriter(oemPropertiesFile))
            {
                serializer.Serialize(textWriter, projectProps);
                textWriter.Close();
            }
            // The condition tests for 'x86' while the folders end in Win32, so 32-bit output lands
            // in the same Bin\Win32 and Obj\Win32 folders that OEM.props gives its Win32 platform.
            propertyGroups[1] = new target.ProjectPropertyGroup
            {
                Condition                  = "'$(Platform)' == 'x86'",
                BaseIntermediateOutputPath = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Obj\Win32",
                OutputPath                 = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Bin\Win32",
            };
            // x64 builds share the Output tree with the native projects, under Bin\x64 and
            // Obj\x64.
            propertyGroups[2] = new target.ProjectPropertyGroup
            {
                Condition                  = "'$(Platform)' == 'x64'",
                BaseIntermediateOutputPath = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Obj\x64",
                OutputPath                 = @"$(SolutionDir)Output\$(Configuration)\$(OEM_MfgShort)\$(OEM_ProductName)\Bin\x64",
            };
            // Unconditional, so IntermediateOutputPath follows whichever
            // BaseIntermediateOutputPath the platform group chose; with neither platform matching
            // it is left to MSBuild's own default.
            propertyGroups[3] = new target.ProjectPropertyGroup
            {
                IntermediateOutputPath     = "$(BaseIntermediateOutputPath)",
            };
            // Second serialization of the same object, now with all four groups filled.
            using (TextWriter textWriter = new StreamWriter(oemTargetFile))
            {
                serializer.Serialize(textWriter, projectProps);
                textWriter.Close();
            }
            #endregion 

            #region generate version information (rc file)
            using (StreamWriter file = File.CreateText(oemVerRcFile))
            {
                file.WriteLine(@"VS_VERSION_INFO VERSIONINFO");
                // FILEVERSION takes comma-separated numbers: major 6, minor 1 and build 1234 give
                // 6,1,1234, while PRODUCTVERSION gets only 6,1. The values must be numeric for the
                // resource compiler to accept them.
                file.WriteLine(@" FILEVERSION    {0},{1},{2}", oem.Configuration[0].VersionMajor[0].value, oem.Configuration[0].VersionMinor[0].value, oem.Configuration[0].BuildId[0].value);
                file.WriteLine(@" PRODUCTVERSION {0},{1}", oem.Configuration[0].VersionMajor[0].value, oem.Configuration[0].VersionMinor[0].value);
                file.WriteLine(@" FILEFLAGSMASK 0x3fL");
                // The flag value is chosen by the resource compiler's preprocessor through _DEBUG,
                // so one generated file serves both debug and release builds.
                file.WriteLine(@"#ifdef _DEBUG");
                file.WriteLine(@" FILEFLAGS 0x1L");
                file.WriteLine(@"#else");
                file.WriteLine(@" FILEFLAGS 0x0L");
                file.WriteLine(@"#endif");
                file.WriteLine(@" FILEOS 0x40004L");
                file.WriteLine(@" FILETYPE 0x1L");
                file.WriteLine(@" FILESUBTYPE 0x0L");
                file.WriteLine(@"BEGIN");
                file.WriteLine(@"    BLOCK ""StringFileInfo""");
                file.WriteLine(@"    BEGIN");
                file.WriteLine(@"        BLOCK ""040904b0""");
                file.WriteLine(@"        BEGIN");
                file.WriteLine(@"            VALUE ""CompanyName"",     ""{0}""", oem.Configuration[0].MfgLongName[0].name);
                // VERINFO_DESC is written outside the quotes, leaving it to the resource
                // compiler's preprocessor to expand where this file is included.
                file.WriteLine(@"            VALUE ""FileDescription"", ""{0} "" VERINFO_DESC", oem.Configuration[0].ProductName[0].name);
                file.WriteLine(@"            VALUE ""FileVersion"",     ""{0}""", oem.Configuration[0].BuildId[0].value);
                file.WriteLine(@"            VALUE ""InternalName"",    ""{0}""", oem.Configuration[0].ProductName[0].name);
                file.WriteLine(@"            VALUE ""LegalCopyright"",  ""{0}""", oem.Configuration[0].Copyright[0].info);
                file.WriteLine(@"            VALUE ""ProductName"",     ""{0}""", oem.Configuration[0].ProductName[0].name);
                // ProductVersion is dotted, 6.1.1234 for the example above, while the FileVersion
                // string holds only the build id.
                file.WriteLine(@"            VALUE ""ProductVersion"",  ""{0}.{1}.{2}""", oem.Configuration[0].VersionMajor[0].value, oem.Configuration[0].VersionMinor[0].value, oem.Configuration[0].BuildId[0].value);
                file.WriteLine(@"        END");
                file.WriteLine(@"    END");
                file.WriteLine(@"    BLOCK ""VarFileInfo""");
                file.WriteLine(@"    BEGIN");
                file.WriteLine(@"        VALUE ""Translation"", 0x409, 1200");
                file.WriteLine(@"    END");
                file.WriteLine(@"END");
                file.Flush();
                file.Close();
            }
            #endregion 

            #region generate OEM data file
            // Bit map of supported platforms, filled from the Platforms list and written to
            // OEMData.c and sbxxcor.inc.
            long platformSupportMap = 0;

            // Unknown ids throw and stop Configure after OEM.props, OEM.properties, OEM.target and
            // OEMVer.rc have already been rewritten.
            foreach (Xml.OEMPlatformsPlatform platform in oem.Platforms)
            {
                switch (platform.id)
                {
                    case "w32":
                        // OR with zero leaves the map unchanged, so a list with only w32 yields 0.
                        platformSupportMap |= 0x0;
                        break;
                    case "w64":
                        platformSupportMap |= 0x1;
                        break;
                    case "ppc":
                        platformSupportMap |= 0x2;
                        break;
                    default:
                        throw new Exception("Unrecognized platform: " + platform.id);
                }
            }
            // Only bit 0 survives this mask: the map ends as 1 when w64 is listed and 0 otherwise,
            // so the ppc bit set above does not reach either output file.
            platformSupportMap &= 0x1;

            // Each flag stays "no" unless its language appears; the same strings feed the
            // [languages] section of setup.inf and the lng_ defines in setup.config.
            string enableGerman         = "no";
            string enableEnglish        = "no";
            string enableSpanish        = "no";
            string enableFrench         = "no";
            string enableItalian        = "no";
            string enablePortuguese     = "no";
            string enableSimplifiedChinese = "no";
            string enableTraditionalChinese = "no";
            string enableJapanese       = "no";
            string enableTurkish        = "no";
            string enableRussian        = "no";
            string enableKorean         = "no";
            // Language bits by id: ENU 0, FRA 1, DEU 2, ITA 3, ESN 4, JPN 5, KOR 6, CHS 7, CHT 8,
            // RUS 9, POR 10, TUR 11. With ENU and DEU the map is binary 101, written later as
            // 0x00000005.
            long languageSupportMap     = 0;
            // Listing a language twice changes nothing because setting a flag and OR-ing a bit are
            // both idempotent; an unknown id throws, with the same partial-output effect as for
            // platforms.
            foreach (Xml.OEMLanguagesLanguage language in oem.Languages)
            {
                switch (language.id)
                {
                    case "DEU":
                        enableGerman = "yes";
                        languageSupportMap |= 1 << 0x2;
                        break;
                    case "ENU":
                        enableEnglish = "yes";
                        languageSupportMap |= 1 << 0x0;
                        break;
                    case "ESN":
                        enableSpanish = "yes";
                        languageSupportMap |= 1 << 0x4;
                        break;
                    case "FRA":
                        enableFrench = "yes";
                        languageSupportMap |= 1 << 0x1;
                        break;
                    case "ITA":
                        enableItalian = "yes";
                        languageSupportMap |= 1 << 0x3;
                        break;
                    case "JPN":
                        enableJapanese = "yes";
                        languageSupportMap |= 1 << 0x5;
                        break;
                    case "KOR":
                        enableKorean = "yes";
                        languageSupportMap |= 1 << 0x6;
                        break;
                    case "CHT":
                        enableTraditionalChinese = "yes";
                        languageSupportMap |= 1 << 0x8;
                        break;
                    case "CHS":
                        enableSimplifiedChinese = "yes";
                        languageSupportMap |= 1 << 0x7;
                        break;
                    case "RUS":
                        enableRussian = "yes";
                        languageSupportMap |= 1 << 0x9;
                        break;
                    case "POR":
                        enablePortuguese = "yes";
                        languageSupportMap |= 1 << 0xA;
                        break;
                    case "TUR":
                        enableTurkish = "yes";
                        languageSupportMap |= 1 << 0xB;
                        break;
                    default:
                        throw new Exception("Unrecognized language: " + language.id);
                }
            }

            // The mask keeps bits 0 to 11, exactly the twelve bits set above, so it changes
            // nothing for recognised ids.
            languageSupportMap &= 0xFFF;

            // The days attribute is passed through as text, unparsed, into both OEMData.c and
            // setup.config.
            string evalTime = oem.License[0].DefaultEvalTime[0].days;

            string supportTab = oem.Options[0].supportTab;
            // A missing or empty supportTab attribute counts as "no"; only the exact string "yes"
            // turns the tab on in OEMData.c, while setup.config gets the string itself.
            if (string.IsNullOrEmpty(supportTab)) supportTab = "no";

            // OEMData.c holds C struct initializers. Each one is positional, so line order is
            // field order: adding, dropping or moving a line shifts every later field of the C
            // structure it fills.
            using (StreamWriter file = File.CreateText(oemDataFile))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(@"Public(SYSOEM)    __OEMData    =");
                sb.AppendLine(@"{");
                // Numeric fields are pasted unquoted and must already be valid C literals; string
                // fields are wrapped in quotes without escaping, so a backslash or double quote in
                // the XML value changes or ends the C string.
                sb.AppendLine(@"    " + oem.Configuration[0].OEMId[0].value + @",    // oem id");
                sb.AppendLine(@"    " + oem.Configuration[0].BuildId[0].value + @",        // build id");
                sb.AppendLine(@"    " + oem.Configuration[0].VersionMajor[0].value + @",        // major version");
                sb.AppendLine(@"    " + oem.Configuration[0].VersionMinor[0].value + @",        // minor version");
                // Service pack major and minor are fixed at zero; no XML value feeds them.
                sb.AppendLine(@"    " + 0 + @",        // sp major version");
                sb.AppendLine(@"    " + 0 + @",        // sp minor version");
                sb.AppendLine(@"    """ + oem.Configuration[0].ProductPrefix[0].value + @""",        // file prefix");
                sb.AppendLine(@"    """ + oem.Configuration[0].MfgShortName[0].name + @""",        // mfg short name");
                sb.AppendLine(@"    """ + oem.Configuration[0].MfgLongName[0].name + @""",        // mfg full name");
                sb.AppendLine(@"    """ + oem.Configuration[0].MfgDir[0].name + @""",        // mfg dir name");
                sb.AppendLine(@"    """ + oem.Configuration[0].ProductName[0].name + @""",        // product name");
                sb.AppendLine(@"    """ + oem.Configuration[0].ProductDir[0].name + @""",        // product dir name");
                sb.AppendLine(@"    """ + oem.Executables[0].Gui[0].name + @""",        // admin gui name");
                sb.AppendLine(@"    """ + oem.Executables[0].Service[0].name + @""",        // service name");
                sb.AppendLine(@"    """ + oem.Executables[0].Tray[0].name + @""",        // tray name");
                // Emits one positional field per Scripts entry, so adding or removing a script
                // shifts every field after it.
                foreach (var script in oem.Scripts)
                {
                    sb.AppendLine(@"    """ + script.name + @""",        // script extension");
                }
                // Data file extensions go into a nested brace list, one quoted entry per DiskData
                // element, each followed by a comma, which C initializer lists accept.
                sb.AppendLine(@"    {");
                foreach (var diskData in oem.DiskData)
                {
                    sb.AppendLine(@"     """ + diskData.name + @""",");
                }
                sb.AppendLine(@"    },        // data file extensions");
                sb.AppendLine(@"    """ + oem.Configuration[0].Support[0].info + @""",        // support info");
                sb.AppendLine(@"    """ + oem.Configuration[0].Copyright[0].info + @""",        // copyright");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_companyURL[0].addr + @""",        // company address");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webContactSupport[0].addr + @""",        // support page");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webCustomerCenter[0].addr + @""",        // customer landing");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webPurchase[0].addr + @""",        // purchase page");
                // bool.Parse accepts only true or false, in any case with surrounding whitespace,
                // and throws on null or any other text, unlike ConvertBooleanStringToInt below,
                // which yields 0. This flag is written inside quotes, unlike the two update flags
                // further down.
                sb.AppendLine(@"    """ + (bool.Parse(oem.WebLinks[0].link_webPurchase[0].displayLinkInHelpMenu) ? 1 : 0) + @""",        // display Product Purchase in the Help > On The Web menu");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webProductInfo[0].addr + @""",        // product page");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webRegister[0].addr + @""",        // reg page");
                sb.AppendLine(@"    """ + oem.WebLinks[0].link_webUpdates[0].addr + @""",        // update page");
                // Same bool.Parse rule for both update flags; each result is written as an
                // unquoted 0 or 1.
                sb.AppendLine(@"    " + (bool.Parse(oem.Configuration[0].UpgradeUrl[0].automaticallyCheckForUpdates) ? 1 : 0) + @",        // automatically check for updates");
                sb.AppendLine(@"    " + (bool.Parse(oem.Configuration[0].UpgradeUrl[0].displayCheckForUpdatesInHelpMenu) ? 1 : 0) + @",        // display check for updates in help menu");
                // Both maps are printed as eight hex digits after 0x, so 5 becomes 0x00000005.
                sb.AppendLine(@"    " + @"0x" + platformSupportMap.ToString("X8") + @",    // platform map");
                sb.AppendLine(@"    " + @"0x" + languageSupportMap.ToString("X8") + @",    // language map");
                // OptionControl is parsed as a decimal long and rewritten in hex: "4660" gives
                // 0x00001234; a non-numeric or empty value throws FormatException.
                sb.AppendLine(@"    " + @"0x" + long.Parse(oem.OptionControl[0].value).ToString("X8") + @",    // runtime options");
                string includeUsageTracking = oem.Setup[0].includeUsageTracking;
                if (string.IsNullOrEmpty(includeUsageTracking)) includeUsageTracking = "no";
                // A missing usage-tracking setting defaults to "no"; only the exact "yes" gives 1.
                sb.AppendLine(@"    " + (includeUsageTracking == "yes" ? 1 : 0) + @",    // usage tracking");
                sb.AppendLine(@"    " + (supportTab == "yes" ? 1 : 0) + @",    // support tab");
                // The build year comes from the UTC clock at generation time, so rerunning in a
                // new year changes this file even with identical XML.
                sb.AppendLine(string.Format(@"    {0},    // build year", DateTime.UtcNow.Year));
                sb.AppendLine(@"};");
                sb.AppendLine(string.Empty);
                // Second struct, filled from the first License element in the same positional
                // manner.
                sb.AppendLine(@"Public(SYSLIC_SUB) __SubLicData      =");
                sb.AppendLine(@"{");
                // License type is written unquoted, so it must already be a C expression such as a
                // number or a defined name.
                sb.AppendLine(@"    " + oem.License[0].Type[0].value + @",   // license type");
                sb.AppendLine(@"    """ + oem.License[0].Name[0].value + @""",    // license name");
                sb.AppendLine(@"    """ + oem.License[0].Key[0].value + @""",    // default keycode");
                sb.AppendLine(@"    """ + oem.License[0].LicenseURL[0].value + @""",    // License URL. If exists, ignores default keycode and forces user to get new one.");
                sb.AppendLine(@"    " + evalTime + @",    // default evaluation days");
                // The yes/no license flags compare with "yes" exactly and case-sensitively; "Yes",
                // "true" or a missing value all give 0.
                sb.AppendLine(@"    " + (oem.License[0].RegistrationInformationRequired[0].value == "yes" ? 1 : 0) + @",    // registration information required?");
                sb.AppendLine(@"    " + (oem.License[0].SilentActivationEnabled[0].value == "yes" ? 1 : 0) + @",    // silent registration\activation enabled?");
                sb.AppendLine(@"    " + (oem.License[0].SuppressOnlineActivation[0].value == "yes" ? 1 : 0) + @",    // suppress online activation?");
                sb.AppendLine(@"    " + (oem.License[0].SuppressRegistrationDialog[0].value == "yes" ? 1 : 0) + @",    // suppress registration dialog?");
                // These three display attributes go through bool.Parse instead, so they throw when
                // absent or not true/false.
                sb.AppendLine(@"    " + (bool.Parse(oem.License[0].displayRemainingEvaluationDaysNotification) ? 1 : 0) + @",    // display remaining evaluation days notification");
                sb.AppendLine(@"    " + (bool.Parse(oem.License[0].displayLicenseExpiration) ? 1 : 0) + @",    // display License or NovaCare Subscription expiration date in splash screen and Help > About dialog");
                sb.AppendLine(@"    " + (bool.Parse(oem.License[0].displayLicenseKey) ? 1 : 0) + @",    // display License Key in the Help > About dialog");
                sb.AppendLine(@"    """ + oem.License[0].ActivationKey[0].value + @""",    // activation key");
                // Feature flags below follow the same exact "yes" rule, one line per feature in a
                // fixed order the C side reads positionally.
                sb.AppendLine(@"    " + (oem.License[0].Copy[0].enabled == "yes" ? 1 : 0) + @",    // copy");
                sb.AppendLine(@"    " + (oem.License[0].Backup[0].enabled == "yes" ? 1 : 0) + @",    // backup");
                sb.AppendLine(@"    " + (oem.License[0].MagneticDisk[0].enabled == "yes" ? 1 : 0) + @",    // magnetic disk (a.k.a. hdd)");
                sb.AppendLine(@"    " + (oem.License[0].Optical[0].enabled == "yes" ? 1 : 0) + @",    // optical");
                sb.AppendLine(@"    " + (oem.License[0].Tape[0].enabled == "yes" ? 1 : 0) + @",    // tape");
                sb.AppendLine(@"    " + (oem.License[0].Internet[0].enabled == "yes" ? 1 : 0) + @",    // internet");
                sb.AppendLine(@"    " + (oem.License[0].NovaNetWEB[0].enabled == "yes" ? 1 : 0) + @",    // novanetweb");
                sb.AppendLine(@"    " + (oem.License[0].NetworkDevices[0].enabled == "yes" ? 1 : 0) + @",    // network devices");
                sb.AppendLine(@"    " + (oem.License[0].RemovableDevices[0].enabled == "yes" ? 1 : 0) + @",    // removable devices");
                sb.AppendLine(@"    " + (oem.License[0].DisasterRecovery[0].enabled == "yes" ? 1 : 0) + @",    // disaster recovery");
                sb.AppendLine(@"    " + (oem.License[0].VirtualMachines[0].enabled == "yes" ? 1 : 0) + @",    // virtual machines");
                sb.AppendLine(@"    " + (oem.License[0].LocalBackup[0].enabled == "yes" ? 1 : 0) + @",    // local backup (mostly for xSP)");
                sb.AppendLine(@"    " + (oem.License[0].Exchange[0].enabled == "yes" ? 1 : 0) + @",    // exchange");
                sb.AppendLine(@"    " + (oem.License[0].SQL[0].enabled == "yes" ? 1 : 0) + @",    // SQL");
                sb.AppendLine(@"    " + (oem.License[0].ServerOS[0].enabled == "yes" ? 1 : 0) + @",    // allowed on server os?");
                // These use ConvertBooleanStringToInt, so a missing or malformed value quietly
                // becomes 0 rather than throwing.
                sb.AppendLine(@"    " + ConvertBooleanStringToInt(oem.License[0].virtualMachineReplication) + @",    // virtual machine replication");
                sb.AppendLine(@"    " + ConvertBooleanStringToInt(oem.License[0].virtualMachineSingleFileRestore) + @",    // virtual machine single file restore");
                sb.AppendLine(@"    " + ConvertBooleanStringToInt(oem.License[0].exchangeSingleMailboxRestore) + @",    // exchange single mailbox restore");
                string exchangeSingleMailboxRestoreNumberOfMailboxes = oem.License[0].exchangeSingleMailboxRestoreNumberOfMailboxes;
                // An empty count becomes 0 here so the C initializer never gets an empty field;
                // setup.config writes the raw attribute without this default.
                if (string.IsNullOrEmpty(exchangeSingleMailboxRestoreNumberOfMailboxes)) exchangeSingleMailboxRestoreNumberOfMailboxes = @"0";
                sb.AppendLine(@"    " + exchangeSingleMailboxRestoreNumberOfMailboxes + @",    // exchange single mailbox restore number of mailboxes");
                sb.AppendLine(@"};");
                sb.AppendLine(string.Empty);
                // Third struct: text fields are quoted, while the authentication flag, retries,
                // timeout, port and SSL flag are pasted raw and must already be C literals.
                sb.AppendLine(@"Public(OEM_EMAIL_INFO) __OEMEmailInfo =");
                sb.AppendLine(@"{");
                sb.AppendLine(@"    """ + oem.Email[0].smtpServer + @"""" + @",   // SMTP Server");
                sb.AppendLine(@"    """ + oem.Email[0].senderName + @"""" + @",   // Sender's Name");
                sb.AppendLine(@"    """ + oem.Email[0].senderAddress + @"""" + @",   // Sender's Address");
                sb.AppendLine(@"    " + oem.Email[0].useAuthentication + @",   // Authentication required");
                sb.AppendLine(@"    """ + oem.Email[0].username + @"""" + @",   // Username");
                sb.AppendLine(@"    """ + oem.Email[0].password + @"""" + @",   // Password");
                sb.AppendLine(@"    " + oem.Email[0].retries + @",   // Number of retries. 0-5");
                sb.AppendLine(@"    " + oem.Email[0].timeoutInterval + @",   // Timeout interval in seconds between retries");
                sb.AppendLine(@"    " + oem.Email[0].smtpPort + @",   // SMTP Port");
                sb.AppendLine(@"    " + oem.Email[0].useSsl + @",   // Use SSL");
                sb.AppendLine(@"    """ + oem.Email[0].reportEmailFooterCompanyAddress + @"""" + @",   // Email footer company address");
                sb.AppendLine(@"    """ + oem.Email[0].reportEmailFooterLogoUrl + @"""" + @",   // Email footer logo url");
                sb.AppendLine(@"    """ + oem.Email[0].reportEmailHeaderLogoUrl + @"""" + @",   // Email header logo url");
                sb.AppendLine(@"};");
                // The whole text is built first and written in one call, so a throw while building
                // any struct leaves OEMData.c empty, since File.CreateText has already truncated
                // it.
                file.Write(sb.ToString());
                file.Flush();
                file.Close();
            }
            #endregion

            #region generate OEM GUID file (Guid.h)
            // Guid.h defines each macro from the XML value exactly as given, with no formatting,
            // so the XML must hold the text the C code expects after each define.
            using (StreamWriter file = File.CreateText(projectOemGuidFile))
            {
                StringBuilder sb = new StringBuilder(@"#pragma once");
                sb.AppendLine();
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"// Define the Guids for GUI/Engine");
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"#define    GUID_SERVICE_CONTROL_INTERFACE        " + oem.Guids[0].Guid_SERVICE_CONTROL_INTERFACE[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_CONTROL_CLASS            " + oem.Guids[0].Guid_SERVICE_CONTROL_CLASS[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_SETTINGS_INTERFACE        " + oem.Guids[0].Guid_SERVICE_SETTINGS_INTERFACE[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_SETTINGS_CLASS            " + oem.Guids[0].Guid_SERVICE_SETTINGS_CLASS[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_APPID                    " + oem.Guids[0].Guid_SERVICE_APPID[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_EVENTS_INTERFACE        " + oem.Guids[0].Guid_SERVICE_EVENTS_INTERFACE[0].value);
                sb.AppendLine(@"#define    GUID_SERVICE_TYPE_LIBRARY            " + oem.Guids[0].Guid_SERVICE_TYPE_LIBRARY[0].value);
                // The interface version numbers are placed in the same header as the GUIDs,
                // verbatim.
                sb.AppendLine(@"#define    INTERFACE_VERSIONMAJOR                " + oem.Guids[0].Interface_VERSIONMAJOR[0].value);
                sb.AppendLine(@"#define    INTERFACE_VERSIONMINOR                " + oem.Guids[0].Interface_VERSIONMINOR[0].value);
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"// Define the Guids for SQL COM driver");
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"#define    GUID_SQL_INTERFACE_V1                " + oem.Guids[0].Guid_SQL_INTERFACE_V1[0].value);
                sb.AppendLine(@"#define    GUID_SQL_INTERFACE_V2                " + oem.Guids[0].Guid_SQL_INTERFACE_V2[0].value);
                sb.AppendLine(@"#define    GUID_SQL_CLASS                        " + oem.Guids[0].Guid_SQL_CLASS[0].value);
                sb.AppendLine(@"#define    GUID_SQL_APPID                        " + oem.Guids[0].Guid_SQL_APPID[0].value);
                sb.AppendLine(@"#define    GUID_SQL_TYPE_LIBRARY                " + oem.Guids[0].Guid_SQL_TYPE_LIBRARY[0].value);
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"// Define the Guids for Exchange COM driver");
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"#define    GUID_EXC_INTERFACE_V1                " + oem.Guids[0].Guid_EXC_INTERFACE_V1[0].value);
                sb.AppendLine(@"#define    GUID_EXC_INTERFACE_V2                " + oem.Guids[0].Guid_EXC_INTERFACE_V2[0].value);
                sb.AppendLine(@"#define    GUID_EXC_CLASS                        " + oem.Guids[0].Guid_EXC_CLASS[0].value);
                sb.AppendLine(@"#define    GUID_EXC_APPID                        " + oem.Guids[0].Guid_EXC_APPID[0].value);
                sb.AppendLine(@"#define    GUID_EXC_TYPE_LIBRARY                " + oem.Guids[0].Guid_EXC_TYPE_LIBRARY[0].value);
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"// Define the System State COM driver");
                sb.AppendLine(@"//----------------------------------------------------------------------------");
                sb.AppendLine(@"#define    GUID_SYS_INTERFACE                    " + oem.Guids[0].Guid_SYS_INTERFACE[0].value);
                sb.AppendLine(@"#define    GUID_SYS_CLASS                        " + oem.Guids[0].Guid_SYS_CLASS[0].value);
                sb.AppendLine(@"#define    GUID_SYS_APPID                        " + oem.Guids[0].Guid_SYS_APPID[0].value);
                sb.AppendLine(@"#define    GUID_SYS_TYPE_LIBRARY                " + oem.Guids[0].Guid_SYS_TYPE_LIBRARY[0].value);
                // Built completely before writing, as for OEMData.c.
                file.Write(sb.ToString());
                file.Flush();
                file.Close();
            }
            #endregion

            #region Copy ini files to current computer's name
            // Profiles\<machine name> may hold INI files for the build computer; they are copied
            // up after the cleanup, so they take the place of the deleted loose files.
            string currentMachineNameDir = Path.Combine(profilesDir, Environment.MachineName);
            if (Directory.Exists(currentMachineNameDir))
            {
                // Only files named <prefix>*.ini directly in that folder are copied, for example
                // ab*.ini for prefix "ab"; nested folders are ignored.
                foreach (string file in Directory.GetFiles(currentMachineNameDir, oem.Configuration[0].ProductPrefix[0].value + "*.ini", SearchOption.TopDirectoryOnly))
                {
                    string destFile = Path.Combine(profilesDir, Path.GetFileName(file));
                    File.Copy(file, destFile, overwrite: true);
                    // File.Copy carries the source's attributes over, so a read-only source gives
                    // a read-only copy; clearing it keeps the later INI writes and the next
                    // cleanup working.
                    FileSystemHelper.FileSystemHelper.RemoveReadOnlyAttribute(destFile);
                }
            }
            #endregion

            #region OEM.xml ini files
            // Entries are grouped by file and then by section so one IniReader serves each file;
            // within a section keys are written in XML order. File paths were macro-expanded at
            // load, so [dir_output_profile] already stands for Config\Profiles under the project.
            var iniGroups = oem.IniFiles.GroupBy(x => x.file);
            foreach (var iniGroup in iniGroups)
            {
                // The reader is built from the file path exactly as the XML gives it, after macro
                // expansion.
                IniReader reader = new IniReader(iniGroup.Key);

                var sectionGroups = iniGroup.GroupBy(x => x.section);
                foreach (var sectionGroup in sectionGroups)
                {
                    foreach (Xml.OEMIniFilesAddKey iniKey in sectionGroup)
                    {
                        // Each entry is written one by one, so when the same key appears twice the
                        // later write is the last one made.
                        reader.Write(iniKey.section, iniKey.key, iniKey.value);
                    }
                }
            }
            #endregion

            #region generate sbxxcor.inc
            // sbxxcor.inc reuses the platform and language maps computed for OEMData.c and formats
            // options the same way, so within one run both files carry the same numbers.
            using (StreamWriter file = File.CreateText(sbxIncFile))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(@"macro    mfgShort=""" + oem.Configuration[0].MfgShortName[0].name + @"""");
                sb.AppendLine(@"macro    mfgLong=""" + oem.Configuration[0].MfgLongName[0].name + @"""");
                sb.AppendLine(@"macro    product=""" + oem.Configuration[0].ProductName[0].name + @"""");
                sb.AppendLine(@"macro    prefix=""" + oem.Configuration[0].ProductPrefix[0].value + @"""");
                sb.AppendLine(@"macro    platMap=""0x" + platformSupportMap.ToString("X8") + @"""");
                sb.AppendLine(@"macro    langMap=""0x" + languageSupportMap.ToString("X8") + @"""");
                // Parses OptionControl again, with the same FormatException on bad input.
                sb.AppendLine(@"macro    options=""0x" + long.Parse(oem.OptionControl[0].value).ToString("X8") + @"""");
                file.Write(sb.ToString());
                file.Flush();
                file.Close();
            }
            #endregion

            #region generate setup.inf and setup.config
            // setup.inf is written with File.CreateText, which uses UTF-8, matching its header
            // comment and the non-ASCII language names.
            using (StreamWriter file = File.CreateText(infFile))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(@";-----------------------------------------------------------");
                sb.AppendLine(@"; This file is in UTF-8 format");
                sb.AppendLine(@";-----------------------------------------------------------");
                sb.AppendLine(string.Empty);
                sb.AppendLine(@"[languages]");
                // Language lines follow this fixed order, not the order of the Languages list; a
                // language appears only if its flag was set above.
                if (enableEnglish == "yes")     sb.AppendLine(@"1033=English");
                if (enableGerman == "yes")      sb.AppendLine(@"1031=Deutsch");
                if (enableSpanish == "yes")     sb.AppendLine(@"1034=Español");
                if (enableFrench == "yes")      sb.AppendLine(@"1036=Français");
                if (enableItalian == "yes")     sb.AppendLine(@"1040=Italiano");
                if (enablePortuguese == "yes")  sb.AppendLine(@"1046=Português brasileiro");
                if (enableSimplifiedChinese == "yes")   sb.AppendLine(@"2052=简体中文");
                if (enableTraditionalChinese == "yes")  sb.AppendLine(@"1028=繁體中文");
                if (enableJapanese == "yes")    sb.AppendLine(@"1041=日本語");
                if (enableTurkish == "yes")     sb.AppendLine(@"1055=Tϋrkçe");
                if (enableRussian == "yes")     sb.AppendLine(@"1049=Pyccĸий");
                if (enableKorean == "yes")      sb.AppendLine(@"1042=한국어");
                sb.AppendLine(string.Empty);
                // A null DownloadSite address would throw on Length.
                string downloadSite = oem.Setup[0].DownloadSite[0].addr;
                // The [download] section is written only when a download site is set; an empty
                // address omits it.
                if (downloadSite.Length > 0)
                {
                    sb.AppendLine(@"[download]");
                    sb.AppendLine(@"source=""" + downloadSite + @"""");
                    sb.AppendLine(string.Empty);
                }
                // The [commandLineOptions] section is written empty, with usage notes above it.
                sb.AppendLine(@"; Each option must reside on its own line");
                sb.AppendLine(@"; For example, to default to German language");
                sb.AppendLine(@";    option=/lang");
                sb.AppendLine(@";    option=1031");
                sb.AppendLine(@"[commandLineOptions]");
                sb.AppendLine(string.Empty);
                file.Write(sb.ToString());
                file.Flush();
                file.Close();
            }
            // setup.config is a list of installer preprocessor defines inside <Include>. Every
            // value is quoted but not escaped, so a double quote in an XML value breaks its
            // define.
            using (StreamWriter file = File.CreateText(setupConfigFile))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(@"<Include>");
                sb.AppendLine(@"     <?define oem_id=""" + oem.Configuration[0].OEMId[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_guiName=""" + oem.Executables[0].Gui[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_trayName=""" + oem.Executables[0].Tray[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_serviceName = """ + oem.Executables[0].Service[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_productName=""" + oem.Configuration[0].ProductName[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_productName_ns=""" + productName_NS + @""" ?>");
                sb.AppendLine(@"     <?define oem_lic_productType=""" + oem.License[0].Type[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_lic_productName=""" + oem.License[0].Name[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_productDir=""" + oem.Configuration[0].ProductDir[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_mfgShort=""" + oem.Configuration[0].MfgShortName[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_mfgShort_ns=""" + mfgShort_NS + @""" ?>");
                sb.AppendLine(@"     <?define oem_mfgFull = """ + oem.Configuration[0].MfgLongName[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_mfgDir = """ + oem.Configuration[0].MfgDir[0].name + @""" ?>");
                sb.AppendLine(@"     <?define oem_buildNumber = """ + oem.Configuration[0].BuildId[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_revisionNumber = """ + oem.Configuration[0].VersionRevision[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_prefix = """ + oem.Configuration[0].ProductPrefix[0].value + @""" ?>");
                string oem_version_major = oem.Configuration[0].VersionMajor[0].value;
                string oem_version_minor = oem.Configuration[0].VersionMinor[0].value;
                string oem_version_build = oem.Configuration[0].BuildId[0].value;
                // oem_version joins major, minor and build with dots, for example 6.1.1234.
                sb.AppendLine(@"     <?define oem_version = """ + oem_version_major + @"." + oem_version_minor + @"." + oem_version_build + @""" ?>");
                sb.AppendLine(@"     <?define oem_guidPrefix = """ + oem.Setup[0].GuidComponentPrefix[0].guid + @""" ?>");
                sb.AppendLine(@"     <?define oem_upgradeCode = """ + oem.Setup[0].UpgradeCode[0].guid + @""" ?>");
                sb.AppendLine(@"     <?define oem_version_major = """ + oem_version_major + @""" ?>");
                sb.AppendLine(@"     <?define oem_version_minor = """ + oem_version_minor + @""" ?>");
                {
                    // Packs the version into one int: major in the top 8 bits, minor in the next 8
                    // and build in the low 16. For 6.1.1234: (6<<24)|(1<<16)|1234 = 100730066.
                    // int.Parse throws on any non-numeric part, and a build above 65535 overlaps
                    // the minor bits.
                    int oem_version_int = (int.Parse(oem_version_major) << 24) | (int.Parse(oem_version_minor) << 16) | (int.Parse(oem_version_build));
                    sb.AppendLine(@"     <?define oem_version_int = """ + oem_version_int + @""" ?>");
                }
                // The upgrade URL and certificate values are written verbatim, after macro
                // expansion.
                sb.AppendLine(@"     <?define upg_url = """ + oem.Configuration[0].UpgradeUrl[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_cert_file = """ + oem.CodeSignatureCertificate[0].File[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_cert_password = """ + oem.CodeSignatureCertificate[0].Password[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_cert_description = """ + oem.CodeSignatureCertificate[0].Description[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_cert_url = """ + oem.CodeSignatureCertificate[0].Url[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_purchase_url = """ + oem.WebLinks[0].link_webPurchase[0].addr + @""" ?>");
                sb.AppendLine(@"     <?define oem_purchase_upgrade_url = """ + oem.WebLinks[0].link_webPurchaseUpgrade[0].addr + @""" ?>");
                sb.AppendLine(@"     <?define oem_registration_information_required = """ + oem.License[0].RegistrationInformationRequired[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_optin_email_marketing = """ + oem.License[0].OptInEmailMarketing[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_license_key = """ + oem.License[0].Key[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_activation_key = """ + oem.License[0].ActivationKey[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_use_previous_license = """ + oem.License[0].UsePreviousLicenseKey[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_use_previous_registration_optin =""" + oem.License[0].UsePreviousRegistrationOptin[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_suppress_online_activation =""" + oem.License[0].SuppressOnlineActivation[0].value + @""" ?>");
                sb.AppendLine(@"     <?define oem_suppress_registration_dialog =""" + oem.License[0].SuppressRegistrationDialog[0].value + @""" ?>");
                sb.AppendLine(@"     <?define mfc_version = """ + MfcFlatVersionNumber + @""" ?>");
                sb.AppendLine(@"     <?define xtreme_toolkit_version = """ + XtremeToolkitProVersionNumber + @""" ?>");
                // Flat toolkit version: "18.6.0" loses its dots and gains "vc" plus the MFC flat
                // number, giving "1860vc150".
                sb.AppendLine(@"     <?define xtreme_toolkit_flat_version = """ + XtremeToolkitProVersionNumber.Replace(@".", string.Empty) + @"vc" + XtremeToolkitProMfcFlatVersionNumber + @""" ?>");

                // cloud storage
                string includeStdWebStorage = @"no";
                // Each storage driver element is optional: a null array keeps "no" and empty name
                // and provisioning strings, otherwise the first entry's attributes are taken as
                // written.
                if (oem.Drivers[0].StdWebStorage != null)
                {
                    includeStdWebStorage = oem.Drivers[0].StdWebStorage[0].enabled;
                }
                string includeOEMWebStorage = @"no";
                string oemWebStorageName = string.Empty;
                string oemWebStorageConfig = string.Empty;
                // Optional OEM variants carry a name and provisioning as well as the enabled flag;
                // all three fall back together when the element is absent.
                if (oem.Drivers[0].OEMWebStorage != null)
                {
                    includeOEMWebStorage = oem.Drivers[0].OEMWebStorage[0].enabled;
                    oemWebStorageName = oem.Drivers[0].OEMWebStorage[0].name;
                    oemWebStorageConfig = oem.Drivers[0].OEMWebStorage[0].provisioning;
                }
                string includeStdFTPStorage = "no";
                if (oem.Drivers[0].StdFTPStorage != null)
                {
                    includeStdFTPStorage = oem.Drivers[0].StdFTPStorage[0].enabled;
                }
                string includeOEMFTPStorage = "no";
                string oemFTPStorageName = string.Empty;
                string oemFTPStorageConfig = string.Empty;
                if (oem.Drivers[0].OEMFTPStorage != null)
                {
                    includeOEMFTPStorage = oem.Drivers[0].OEMFTPStorage[0].enabled;
                    oemFTPStorageName = oem.Drivers[0].OEMFTPStorage[0].name;
                    oemFTPStorageConfig = oem.Drivers[0].OEMFTPStorage[0].provisioning;
                }
                string includeStdDigiDataStorage = "no";
                if (oem.Drivers[0].StdDigiDataStorage != null)
                {
                    includeStdDigiDataStorage = oem.Drivers[0].StdDigiDataStorage[0].enabled;
                }
                string includeOEMDigiDataStorage = "no";
                string oemDigiDataStorageName = string.Empty;
                string oemDigiDataStorageConfig = string.Empty;
                if (oem.Drivers[0].OEMDigiDataStorage != null)
                {
                    includeOEMDigiDataStorage = oem.Drivers[0].OEMDigiDataStorage[0].enabled;
                    oemDigiDataStorageName = oem.Drivers[0].OEMDigiDataStorage[0].name;
                    oemDigiDataStorageConfig = oem.Drivers[0].OEMDigiDataStorage[0].provisioning;
                }
                // nnw
                string includeNNW = "no";
                string nnwStorageName = string.Empty;
                string nnwStorageConfig = string.Empty;
                string nnwStorageServer = string.Empty;
                // This storage also carries a server attribute; all four values fall back together
                // when the element is absent.
                if (oem.Drivers[0].NNWStorage != null)
                {
                    includeNNW = oem.Drivers[0].NNWStorage[0].enabled;
                    nnwStorageName = oem.Drivers[0].NNWStorage[0].name;
                    nnwStorageConfig = oem.Drivers[0].NNWStorage[0].provisioning;
                    nnwStorageServer = oem.Drivers[0].NNWStorage[0].server;
                }
                // local storage
                string includeLocal = "no";
                // Local storage has only the enabled flag.
                if (oem.Drivers[0].LocalStorage != null)
                {
                    includeLocal = oem.Drivers[0].LocalStorage[0].enabled;
                }
                                                
                sb.AppendLine(@"     <?define drv_includeStdWebStorage = """ + includeStdWebStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeOEMWebStorage = """ + includeOEMWebStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemWebStorageName = """ + oemWebStorageName + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemWebStorageConfig = """ + oemWebStorageConfig + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeStdFTPStorage = """ + includeStdFTPStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeOEMFTPStorage = """ + includeOEMFTPStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemFTPStorageName = """ + oemFTPStorageName + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemFTPStorageConfig = """ + oemFTPStorageConfig + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeStdDigiDataStorage = """ + includeStdDigiDataStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeOEMDigiDataStorage = """ + includeOEMDigiDataStorage + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemDigiDataStorageName = """ + oemDigiDataStorageName + @""" ?>");
                sb.AppendLine(@"     <?define drv_oemDigiDataStorageConfig = """ + oemDigiDataStorageConfig + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeNovaNetWeb = """ + includeNNW + @""" ?>");
                sb.AppendLine(@"     <?define drv_NNWStorageName = """ + nnwStorageName + @""" ?>");
                sb.AppendLine(@"     <?define drv_NNWStorageConfig = """ + nnwStorageConfig + @""" ?>");
                sb.AppendLine(@"     <?define drv_NNWStorageServer = """ + nnwStorageServer + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeLocal = """ + includeLocal + @""" ?>");
                // Plugin and option flags are copied verbatim with no defaults, unlike the driver
                // flags above; a missing Plugins or Options element throws here.
                sb.AppendLine(@"     <?define drv_includeSQL = """ + oem.Plugins[0].SQL[0].enabled + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeEXC = """ + oem.Plugins[0].Exchange[0].enabled + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeVMware = """ + oem.Plugins[0].VMware[0].enabled + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeAdvancedVirtualDashboard = """ + oem.Plugins[0].advancedVirtualDashboard + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeDR = """ + oem.Options[0].DisasterRecovery[0].enabled + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeAgentService = """ + oem.Options[0].AgentService[0].enabled + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeExtendedFileSystemDriver = """ + oem.Plugins[0].extendedFileSystemDriver + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeVMwareVirtualStorageDriver = """ + oem.Plugins[0].vmwareVirtualStorageDriver + @""" ?>");
                sb.AppendLine(@"     <?define drv_includeVirtualDiskMountService = """ + oem.Plugins[0].virtualDiskMountService + @""" ?>");
                
                // Language defines reuse the yes/no strings set earlier; Spanish appears as
                // lng_SPA although its XML id is ESN.
                sb.AppendLine(@"     <?define lng_DEU = """ + enableGerman + @""" ?>");
                sb.AppendLine(@"     <?define lng_ENU = """ + enableEnglish + @""" ?>");
                sb.AppendLine(@"     <?define lng_SPA = """ + enableSpanish + @""" ?>");
                sb.AppendLine(@"     <?define lng_FRA = """ + enableFrench + @""" ?>");
                sb.AppendLine(@"     <?define lng_ITA = """ + enableItalian + @""" ?>");
                sb.AppendLine(@"     <?define lng_RUS = """ + enableRussian + @""" ?>");
                sb.AppendLine(@"     <?define lng_CHS = """ + enableSimplifiedChinese + @""" ?>");
                sb.AppendLine(@"     <?define lng_CHT = """ + enableTraditionalChinese + @""" ?>");
                sb.AppendLine(@"     <?define lng_JPN = """ + enableJapanese + @""" ?>");
                sb.AppendLine(@"     <?define lng_POR = """ + enablePortuguese + @""" ?>");
                sb.AppendLine(@"     <?define lng_TUR = """ + enableTurkish + @""" ?>");
                sb.AppendLine(@"     <?define lng_KOR = """ + enableKorean + @""" ?>");
                // bindir joins the absolute project directory with the literal $(var.config),
                // which the installer preprocessor expands, giving
                // <project>\Output\<config>\<MfgShort>\<ProductName>\Bin.
                sb.AppendLine(@"     <?define bindir= """ + projectDirectory + @"\Output\$(var.config)\" + oem.Configuration[0].MfgShortName[0].name + @"\" + oem.Configuration[0].ProductName[0].name + @"\Bin"" ?>");
                // Reads <prefix>config.ini from Config\Profiles, which exists only if the machine
                // folder copy or the IniFiles entries produced it; the defaults passed here are
                // "0" for CMCDeviceControl and the XML port for VirtualDiskMountServicePort.
                IniReader iniReader = new IniReader(profilesDir + "\\" + oem.Configuration[0].ProductPrefix[0].value + "config.ini");
                string cmcDeviceControl = iniReader.ReadString("configuration", "CMCDeviceControl", defaultValue: "0");
                string virtualDiskMountServicePort = iniReader.ReadString("configuration", "VirtualDiskMountServicePort", oem.Plugins[0].virtualDiskMountServicePort);
                // Besides reading, this step writes EnableMailboxRestoreDownload as 0 or 1 into
                // the same INI, so generating setup.config also changes a profile file.
                iniReader.Write("configuration", "EnableMailboxRestoreDownload", ConvertBooleanStringToInt(oem.Plugins[0].enableExchangeSingleMailboxRestoreDownloadLink));
                // Agent service settings are passed through verbatim from the first AgentService
                // entry.
                sb.AppendLine(@"     <?define cmcServerAddress = """ + oem.Options[0].AgentService[0].serverAddress + @""" ?>");
                sb.AppendLine(@"     <?define cmcServerPort = """ + oem.Options[0].AgentService[0].serverPort + @""" ?>");
                sb.AppendLine(@"     <?define agentServiceStartMode = """ + oem.Options[0].AgentService[0].startMode + @""" ?>");
                sb.AppendLine(@"     <?define startAgentService = """ + oem.Options[0].AgentService[0].start + @""" ?>");
                sb.AppendLine(@"     <?define cmcDefaultSubscriptionGroup = """ + oem.Options[0].AgentService[0].defaultSubscriptionGroup + @""" ?>");
                sb.AppendLine(@"     <?define cmcServerCanConfigureDevices = """ + cmcDeviceControl + @""" ?>");
                
                sb.AppendLine(@"     <?define uninstallUri = """ + oem.WebLinks[0].uninstallUri + @""" ?>");
                sb.AppendLine(@"     <?define virtualDiskMountServiceName = """ + oem.Plugins[0].virtualDiskMountServiceName + @""" ?>");
                sb.AppendLine(@"     <?define virtualDiskMountServicePort = """ + virtualDiskMountServicePort + @""" ?>");
                sb.AppendLine(@"     <?define backupClientAgentServiceName = ""Backup Client Agent Service"" ?>");

                // Same usage-tracking default as in OEMData.c, but here the string itself is
                // written rather than 1 or 0.
                string includeUsageTracking = oem.Setup[0].includeUsageTracking;
                if (string.IsNullOrEmpty(includeUsageTracking)) includeUsageTracking = "no";
                sb.AppendLine(@"     <?define includeUsageTracking = """ + includeUsageTracking + @""" ?>");

                // evaluationDays is the raw days attribute, the same text OEMData.c used.
                sb.AppendLine(string.Format(@"     <?define evaluationDays = ""{0}"" ?>", evalTime));
                // AffirmationToBool formats as True or False, so these defines carry True/False
                // where OEMData.c wrote 1/0 for the same settings.
                sb.AppendLine(string.Format(@"     <?define copy = ""{0}"" ?>", AffirmationToBool(oem.License[0].Copy[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define backup = ""{0}"" ?>", AffirmationToBool(oem.License[0].Backup[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define magneticDisk = ""{0}"" ?>", AffirmationToBool(oem.License[0].MagneticDisk[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define optical = ""{0}"" ?>", AffirmationToBool(oem.License[0].Optical[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define tape = ""{0}"" ?>", AffirmationToBool(oem.License[0].Tape[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define internet = ""{0}"" ?>", AffirmationToBool(oem.License[0].Internet[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define novaNetWeb = ""{0}"" ?>", AffirmationToBool(oem.License[0].NovaNetWEB[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define networkDevices = ""{0}"" ?>", AffirmationToBool(oem.License[0].NetworkDevices[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define removableDevices = ""{0}"" ?>", AffirmationToBool(oem.License[0].RemovableDevices[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define disasterRecovery = ""{0}"" ?>", AffirmationToBool(oem.License[0].DisasterRecovery[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define vmwarePlugin = ""{0}"" ?>", AffirmationToBool(oem.License[0].VirtualMachines[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define localBackup = ""{0}"" ?>", AffirmationToBool(oem.License[0].LocalBackup[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define exchange = ""{0}"" ?>", AffirmationToBool(oem.License[0].Exchange[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define sql = ""{0}"" ?>", AffirmationToBool(oem.License[0].SQL[0].enabled)));
                sb.AppendLine(string.Format(@"     <?define serverOsAllowed = ""{0}"" ?>", AffirmationToBool(oem.License[0].ServerOS[0].enabled)));
                // The true/false license attributes go through BooleanStringToBool; missing or
                // malformed values become False instead of throwing.
                sb.AppendLine(string.Format(@"     <?define virtualMachineReplication = ""{0}"" ?>", BooleanStringToBool(oem.License[0].virtualMachineReplication)));
                sb.AppendLine(string.Format(@"     <?define virtualMachineSingleFileRestore = ""{0}"" ?>", BooleanStringToBool(oem.License[0].virtualMachineSingleFileRestore)));
                sb.AppendLine(string.Format(@"     <?define exchangeSingleMailboxRestore = ""{0}"" ?>", BooleanStringToBool(oem.License[0].exchangeSingleMailboxRestore)));
                // Raw attribute, which can be empty here even though OEMData.c substituted 0.
                sb.AppendLine(string.Format(@"     <?define exchangeSingleMailboxRestoreNumberOfMailboxes = ""{0}"" ?>", oem.License[0].exchangeSingleMailboxRestoreNumberOfMailboxes));
                sb.AppendLine(string.Format(@"     <?define supportTab = ""{0}"" ?>", supportTab));
                sb.AppendLine(@"</Include>");
                file.Write(sb.ToString());
                file.Flush();
                file.Close();
            }
            #endregion

            #region set license key
            // Writes the license key into <prefix>reg.ini in Profiles, so the key is present after
            // Configure even when the copied profiles did not include that file.
            IniReader oemKeyIni = new IniReader(profileIni);
            oemKeyIni.Write("configuration", "Key", oem.License[0].Key[0].value);
            #endregion

            #region copy oem.xml to project
            // Copies the original XML file, not the macro-expanded object, to Config\OEM.xml.
            FileSystemHelper.FileSystemHelper.CopyAsWriteableFile(sourceFilePath: oemXmlFile, destinationFilePath: Path.Combine(configFolder, "OEM.xml"));
            #endregion
        }

        /// <summary>
        /// Rewrites values in the OEM object graph in place, recursively. obj starts at the root;
        /// properties marked XmlIgnore are skipped, array-valued properties are walked element by
        /// element, and other non-null, non-empty values get the bracket macros replaced and are
        /// set back. Replace is ordinal and case-sensitive, so [Prefix] stays. Values come from oem
        /// as it is at that moment, so a macro inside a source value such as ProductName is
        /// expanded only if the walk has already visited it.
        /// </summary>
        static void ExpandMacros(Xml.OEM oem, string projectDirectory = null, object obj = null)
        {
            // Top-level calls pass no obj, so the walk starts at the root object itself.
            if (obj == null) obj = oem;
            foreach (var propertyInfo in obj.GetType().GetProperties().Where(x => x.GetCustomAttributes(false).Any(y => (y is XmlIgnoreAttribute)) == false).ToArray())
            {
                object propVal = propertyInfo.GetValue(obj, null);

                // An obj that is itself an array has its items visited recursively.
                if (obj is Array)
                {
                    foreach (object propertyObj in (Array)obj)
                    {
                        ExpandMacros(oem, projectDirectory, propertyObj);
                    }
                }
                else if (propVal is Array)
                {
                    // Array-valued properties such as Configuration or Platforms are descended
                    // into, which is how nested elements get expanded.
                    foreach (object propertyObj in (Array)propVal)
                    {
                        ExpandMacros(oem, projectDirectory, propertyObj);
                    }
                }
                else if (propVal != null)
                {
                    // The value's text form is what gets searched for macros.
                    string newValue = propVal.ToString();

                    // Empty strings are left untouched and never set back.
                    if (newValue.Length > 0)
                    {
                        // Internal macros need a real directory: for C:\Src\Proj,
                        // [dir_output_profile] becomes C:\Src\Proj\Config\Profiles and
                        // [branch_dir] becomes C:\Src.
                        if (projectDirectory != null)
                        {
                            // internal macros
                            newValue = newValue.Replace("[dir_output_profile]", projectDirectory + @"\Config\Profiles");
                            newValue = newValue.Replace("[branch_dir]", Directory.GetParent(projectDirectory).FullName);
                        }

                        // user macros
                        newValue = newValue.Replace("[mfgFullName]", oem.Configuration[0].MfgLongName[0].name);
                        // User macros take their values from the first Configuration and Title
                        // entries; with prefix "ab", "[prefix]reg.ini" turns into "abreg.ini".
                        newValue = newValue.Replace("[prefix]", oem.Configuration[0].ProductPrefix[0].value);
                        newValue = newValue.Replace("[mfgShortName]", oem.Configuration[0].MfgShortName[0].name);
                        newValue = newValue.Replace("[productName]", oem.Configuration[0].ProductName[0].name);
                        newValue = newValue.Replace("[buildName]", oem.Title[0].name);
                        newValue = newValue.Replace("[vermajor]", oem.Configuration[0].VersionMajor[0].value);
                        newValue = newValue.Replace("[verminor]", oem.Configuration[0].VersionMinor[0].value);
                        newValue = newValue.Replace("[buildId]", oem.Configuration[0].BuildId[0].value);
                        // [currentYear] uses the local clock with invariant formatting, whereas
                        // the build year in OEMData.c uses UTC; around New Year the two can
                        // differ.
                        newValue = newValue.Replace("[currentYear]", DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));

                        // The expanded text replaces the property value on obj itself, so the
                        // caller's object changes in place.
                        propertyInfo.SetValue(obj, newValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// True only for exactly "yes"; "Yes", "true" or null give false.
        /// </summary>
        static bool AffirmationToBool(string affirmation)
        {
            return affirmation == "yes" ? true : false;
        }

        /// <summary>
        /// bool.TryParse accepts true or false in any case with surrounding whitespace; null or any
        /// other text gives false rather than throwing.
        /// </summary>
        static bool BooleanStringToBool(string booleanAsString)
        {
            bool result;
            if (!bool.TryParse(booleanAsString, out result)) return false;
            return result;
        }

        /// <summary>
        /// Same parsing as BooleanStringToBool, but as 1 or 0 for the unquoted C fields and INI
        /// values: "True" gives 1, while "yes" or null give 0.
        /// </summary>
        static int ConvertBooleanStringToInt(string booleanAsString)
        {
            bool result;
            if (!bool.TryParse(booleanAsString, out result)) return 0;
            if (result == false) return 0;
            return 1;
        }

        /// <summary>
        /// Removes only space characters, so tabs and other whitespace stay; a null input throws
        /// because Replace is called on it.
        /// </summary>
        static string RemoveSpaces(string input)
        {
            return input.Replace(" ", string.Empty);
        }
    }
}
