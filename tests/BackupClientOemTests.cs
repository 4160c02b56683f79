/*
 * Checks OemFactory against the sample OEM.xml in two ways. First it loads the file with and
 * without a project folder and checks which macros each case expands. Then it runs Configure,
 * which writes build files, resource and source files, install configuration and INI profiles
 * under the project folder. Each test gets a fresh temporary branch folder holding a Client
 * project folder; the constructor creates it and Dispose deletes it with its contents. Configure's
 * output is checked by reading the files back as MSBuild XML, as text, or through IniReader.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BackupClient.Oem;
using INIReader;
using Xunit;

public class BackupClientOemTests : IDisposable
{
    /// <summary>
    /// The path is resolved against the test output folder, so the data/004 sample must be copied
    /// there. The last check of ConfigureGeneratesTheOemBuildFiles expects Configure to copy this
    /// file unchanged to Config/OEM.xml.
    /// </summary>
    static readonly string SampleOemXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "004", "OEM.xml");

    /// <summary>
    /// A new GUID per test-class instance keeps the tests apart. The project folder is the Client
    /// child of this folder, so expected values built from branchDirectory, such as the certificate
    /// path and OEM_AlsaNixDir, point to the parent of the project folder.
    /// </summary>
    readonly string branchDirectory = Path.Combine(Path.GetTempPath(), "oem-" + Guid.NewGuid().ToString("N"));
    readonly string projectDirectory;

    public BackupClientOemTests()
    {
        projectDirectory = Path.Combine(branchDirectory, "Client");
        Directory.CreateDirectory(projectDirectory);
    }

    public void Dispose() => Directory.Delete(branchDirectory, recursive: true);

    /// <summary>
    /// Joins the parts under the project folder; for example, Read("Config", "OEMData.c") reads
    /// projectDirectory/Config/OEMData.c.
    /// </summary>
    string Read(params string[] path) => File.ReadAllText(Path.Combine(new[] { projectDirectory }.Concat(path).ToArray()));

    [Fact]
    public void CreateFromFileExpandsMacros()
    {
        var oem = OemFactory.CreateFromFile(SampleOemXml, projectDirectory);

        Assert.Equal("Safe Backup 7.2 retail", oem.Title[0].name);
        Assert.Equal("Copyright (c) 2004-" + DateTime.Now.Year + " Acme Data Systems Ltd.", oem.Configuration[0].Copyright[0].info);
        // The expected paths are built with backslashes, so the expanded macros must join the
        // folder and the rest of the path with a backslash.
        Assert.Equal(projectDirectory + @"\Config\Profiles\sbkconfig.ini", oem.IniFiles[0].file);
        Assert.Equal(branchDirectory + @"\Certificates\acme.pfx", oem.CodeSignatureCertificate[0].File[0].value);
    }

    [Fact]
    public void WithoutProjectFolderOnlyUserMacrosAreExpanded()
    {
        // The two loads behave differently. Loading from text expands [productName] but keeps
        // [dir_output_profile], while loading the file without a project folder leaves
        // [productName] unexpanded.
        var created = OemFactory.Create(File.ReadAllText(SampleOemXml));
        var read = OemFactory.CreateFromFile(SampleOemXml);

        Assert.Equal("Safe Backup Professional", created.License[0].Name[0].value);
        Assert.Equal(@"[dir_output_profile]\sbkconfig.ini", created.IniFiles[0].file);
        Assert.Equal("[productName] Professional", read.License[0].Name[0].value);
    }

    [Fact]
    public void ConfigureGeneratesTheOemBuildFiles()
    {
        OemFactory.Configure(SampleOemXml, projectDirectory);

        XNamespace msbuild = "http://schemas.microsoft.com/developer/msbuild/2003";
        XDocument props = XDocument.Load(Path.Combine(projectDirectory, "Config", "OEM.props"));
        Assert.Equal("Safe Backup", props.Descendants(msbuild + "OEM_ProductName").Single().Value);
        Assert.Equal(branchDirectory, props.Descendants(msbuild + "OEM_AlsaNixDir").Single().Value);
        // These counts, like the other expected values below, are fixed by the sample OEM.xml.
        Assert.Equal(27, props.Descendants(msbuild + "BuildMacro").Count());
        Assert.Equal("sbk", XDocument.Load(Path.Combine(projectDirectory, "Config", "OEM.properties")).Descendants(msbuild + "OEM_Prefix").Single().Value);
        Assert.Equal(4, XDocument.Load(Path.Combine(projectDirectory, "Config", "OEM.target")).Descendants(msbuild + "PropertyGroup").Count());

        // The Contains checks compare exact spacing, so the whitespace in the generated resource
        // and C files is part of what is tested.
        Assert.Contains(@" FILEVERSION    7,2,1234", Read("Config", "Res", "OEMVer.rc"));
        Assert.Contains(@"""CompanyName"",     ""Acme Data Systems Ltd.""", Read("Config", "Res", "OEMVer.rc"));
        Assert.Contains(@"""SBK7-AC42-9F3D-11E0"",    // default keycode", Read("Config", "OEMData.c"));
        Assert.Contains(@"0x00000007,    // language map", Read("Config", "OEMData.c"));
        Assert.Contains(@"macro    options=""0x000000FF""", Read("Config", "sbxxcor.inc"));
        Assert.Contains("1036=Français", Read("Config", "setup.inf"));
        Assert.Contains(@"source=""https://download.acme.example/sbk/7.2""", Read("Config", "setup.inf"));
        Assert.Contains(@"<?define oem_license_key = ""SBK7-AC42-9F3D-11E0"" ?>", Read("Config", "setup.config"));
        Assert.Contains(@"<?define cmcServerCanConfigureDevices = ""1"" ?>", Read("Config", "setup.config"));
        Assert.Contains(@"<?define virtualDiskMountServicePort = ""8642"" ?>", Read("Config", "setup.config"));
        Assert.Contains(@"<?define exchangeSingleMailboxRestoreNumberOfMailboxes = ""10"" ?>", Read("Config", "setup.config"));
        Assert.Contains("GUID_SYS_TYPE_LIBRARY                {0A1B2C3D-0034-4000-8000-000000000034}", Read("Source", "OEM", "Acme Data", "SafeBackup", "Guid", "Guid.h"));
        Assert.Equal(File.ReadAllText(SampleOemXml), Read("Config", "OEM.xml"));

        string profiles = Path.Combine(projectDirectory, "Config", "Profiles");
        Assert.Equal("SBK7-AC42-9F3D-11E0", new IniReader(Path.Combine(profiles, "sbkreg.ini")).ReadString("configuration", "Key", defaultValue: ""));
        IniReader config = new IniReader(Path.Combine(profiles, "sbkconfig.ini"));
        Assert.Equal("1", config.ReadString("configuration", "EnableMailboxRestoreDownload", defaultValue: ""));
        Assert.Equal("3", config.ReadString("logging", "Level", defaultValue: ""));
        Assert.Equal("02:30", new IniReader(Path.Combine(profiles, "sbksched.ini")).ReadString("schedule", "StartTime", defaultValue: ""));
    }

    [Fact]
    public void ConfigureReplacesOldProfilesAndTakesThisMachinesProfiles()
    {
        string profiles = Path.Combine(projectDirectory, "Config", "Profiles");
        // A profiles subfolder named after this machine supplies overrides. Its sbkconfig.ini port
        // 9000 replaces the sample's 8642 in setup.config, while keys it lacks, such as
        // CMCDeviceControl, still come from the generated profile.
        string machineProfiles = Path.Combine(profiles, Environment.MachineName);
        Directory.CreateDirectory(machineProfiles);
        File.WriteAllText(Path.Combine(profiles, "old.ini"), "[old]\r\n");
        // The files are marked read-only to check that Configure can still delete or replace them.
        File.SetAttributes(Path.Combine(profiles, "old.ini"), FileAttributes.ReadOnly);
        File.WriteAllText(Path.Combine(machineProfiles, "sbkconfig.ini"), "[configuration]\r\nVirtualDiskMountServicePort=9000\r\n");
        File.SetAttributes(Path.Combine(machineProfiles, "sbkconfig.ini"), FileAttributes.ReadOnly);

        OemFactory.Configure(SampleOemXml, projectDirectory);

        Assert.False(File.Exists(Path.Combine(profiles, "old.ini")));
        // The profile taken from the machine folder must not keep that file's read-only attribute.
        Assert.False(File.GetAttributes(Path.Combine(profiles, "sbkconfig.ini")).HasFlag(FileAttributes.ReadOnly));
        Assert.Contains(@"<?define virtualDiskMountServicePort = ""9000"" ?>", Read("Config", "setup.config"));
        Assert.Equal("1", new IniReader(Path.Combine(profiles, "sbkconfig.ini")).ReadString("configuration", "CMCDeviceControl", defaultValue: ""));
    }

    /// <summary>
    /// Each case writes a copy of the sample next to the project folder, with one known element
    /// swapped for an unknown id.
    /// </summary>
    [Theory]
    [InlineData(@"<Platform id=""w64"" />", @"<Platform id=""arm"" />", "Unrecognized platform: arm")]
    [InlineData(@"<Language id=""FRA"" />", @"<Language id=""ESP"" />", "Unrecognized language: ESP")]
    public void ConfigureRejectsUnknownPlatformsAndLanguages(string element, string unknownElement, string message)
    {
        string oemXml = Path.Combine(branchDirectory, "OEM.xml");
        File.WriteAllText(oemXml, File.ReadAllText(SampleOemXml).Replace(element, unknownElement));

        // Assert.Throws matches the exact type, so Configure must throw a plain Exception, not a
        // subclass.
        Exception error = Assert.Throws<Exception>(() => OemFactory.Configure(oemXml, projectDirectory));

        Assert.Equal(message, error.Message);
    }
}
