/*
 * Tests IniReader against an app.ini in a temp folder that is unique to each test instance. The
 * constructor creates the folder and Dispose deletes it with its contents, so no file outlives a
 * test. The test writes values and then checks both the raw file lines and what reads return.
 */
using System;
using System.IO;
using INIReader;
using Xunit;

public class INIReaderTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "inireader-" + Guid.NewGuid().ToString("N"));

    public INIReaderTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void WritesAndReadsValues()
    {
        string file = Path.Combine(folder, "app.ini");
        IniReader ini = new IniReader(file);

        ini.Write("configuration", "Key", "old");
        ini.Write("Configuration", "KEY", "ABC-123");
        // The integer overload stores the number as text, so it reads back as the string "3".
        ini.Write("configuration", "Retries", 3);

        Assert.True(File.Exists(file));
        Assert.Equal(new[] { "[configuration]", "Key=ABC-123", "Retries=3" }, File.ReadAllLines(file));
        Assert.Equal("ABC-123", ini.ReadString("configuration", "key", defaultValue: "none"));
        Assert.Equal("3", ini.ReadString("configuration", "Retries", defaultValue: "0"));
        // A key absent from the section yields the caller's default instead of throwing.
        Assert.Equal("none", ini.ReadString("configuration", "Missing", defaultValue: "none"));
    }
}
