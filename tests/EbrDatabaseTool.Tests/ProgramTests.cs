/*
 * Tests run the tool's entry point and its two processing methods against a throwaway folder tree
 * under the system temp folder. Each test builds source and destination trees with WriteFile, runs
 * the code under test, then reads files back to check backups, rewritten XML and created or
 * untouched folders. The entry-point test writes appsettings.json beside the test assembly and
 * redirects console input and output before invoking Main by reflection. Dispose deletes the whole
 * tree after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own root
    /// folder.
    /// </summary>
    private readonly string rootPath = Path.Combine(Path.GetTempPath(), "EbrDatabaseToolTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Backup names carry the local date as eight digits, year then month then day, so the expected
    /// backup paths are built from it.
    /// </summary>
    private readonly string dateStamp = DateTime.Now.ToString("yyyyMMdd");

    public void Dispose()
    {
        // Recursive delete also removes the backup folders the code under test created.
        Directory.Delete(rootPath, true);
    }

    private string WriteFile(string relativePath, string content)
    {
        string filePath = Path.Combine(rootPath, relativePath);
        // Creates any missing parent folders, so a nested path can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllText(filePath, content);
        return filePath;
    }

    [Fact]
    public void Main_WithProviderIdEmpty_PrintsErrorAndTouchesNoFile()
    {
        WriteFile("source/Return-Database folder/1234/TabelMapping.xml", "<Root><Row TableName=\"A\" Column=\"new\" /></Root>");
        string destinationXmlPath = WriteFile("destination/1234/TabelMapping.xml", "<Root><Row TableName=\"A\" Column=\"old\" /></Root>");
        var settings = new
        {
            AppSettings = new
            {
                SourceRootPath = Path.Combine(rootPath, "source"),
                DestinationRootPath = Path.Combine(rootPath, "destination"),
                ProviderId = string.Empty
            }
        };
        // Overwrites any appsettings.json already next to the test assembly; the empty ProviderId
        // should make the run stop before it touches files.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(settings));

        TextWriter originalOut = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // With empty input, a console read gets end of input at once instead of waiting.
        Console.SetIn(new StringReader(string.Empty));
        try
        {
            // Invoke takes its arguments as an object array, so the empty args array is wrapped in
            // one.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            // Restored in finally so later output reaches the real console even if Main throws.
            Console.SetOut(originalOut);
        }

        Assert.Contains("ERROR: SourceRootPath, DestinationRootPath, and ProviderId are required in appsettings.json.", output.ToString());
        Assert.Equal("<Root><Row TableName=\"A\" Column=\"old\" /></Root>", File.ReadAllText(destinationXmlPath));
        Assert.False(Directory.Exists(Path.Combine(rootPath, "destination", "1234", "_Backup")));
    }

    [Fact]
    public void ProcessReturnDatabase_UpdatesExistingFilesAfterBackupAndCreatesMissingVersionFiles()
    {
        string sourcePath = Path.Combine(rootPath, "source", "Return-Database folder");
        string destinationPath = Path.Combine(rootPath, "destination");
        // "Orders" should match the destination's "ORDERS" row, and the row with no destination
        // match should not be added.
        WriteFile("source/Return-Database folder/1234/TabelMapping.xml",
            "<Root><Row TableName=\"Orders\" Column=\"new\" /><Row TableName=\"NotInDestination\" /></Root>");
        WriteFile("destination/1234/TabelMapping.xml",
            "<Root><Row TableName=\"ORDERS\" Column=\"old\" Extra=\"old\"><Field Name=\"Id\" /></Row></Root>");
        WriteFile("source/Return-Database folder/5001/1.2.3/TabelMapping.xml",
            "<Root Version=\"1.2.3\"><Row TableName=\"Items\" Column=\"new\"><Field Name=\"Id\" /></Row></Root>");
        // The 5001 folder exists but has no version subfolder, so 1.2.3 and its file must be
        // created.
        Directory.CreateDirectory(Path.Combine(destinationPath, "5001"));

        Program.ProcessReturnDatabase(sourcePath, destinationPath, "_Backup");

        string backupPath = Path.Combine(destinationPath, "1234", "_Backup", $"TabelMapping_{dateStamp}.xml.bak");
        Assert.Contains("Column=\"old\"", File.ReadAllText(backupPath));
        // Single fails if the unmatched source row was appended.
        XElement updatedRow = XDocument.Load(Path.Combine(destinationPath, "1234", "TabelMapping.xml")).Root.Elements("Row").Single();
        Assert.Equal("Orders", updatedRow.Attribute("TableName").Value);
        Assert.Equal("new", updatedRow.Attribute("Column").Value);
        // Attributes come from the source row, including its TableName casing, so Extra is gone,
        // while the child Field element is kept.
        Assert.Null(updatedRow.Attribute("Extra"));
        Assert.Equal("Id", updatedRow.Element("Field").Attribute("Name").Value);

        XElement createdRoot = XDocument.Load(Path.Combine(destinationPath, "5001", "1.2.3", "TabelMapping.xml")).Root;
        Assert.Equal("1.2.3", createdRoot.Attribute("Version").Value);
        XElement createdRow = createdRoot.Elements("Row").Single();
        Assert.Equal("new", createdRow.Attribute("Column").Value);
        // The copy made for a missing file keeps the root's Version attribute but drops the Field
        // child the source row had.
        Assert.False(createdRow.HasElements);
    }

    [Fact]
    public void ProcessElementDatabase_ReplacesFolderAfterBackupAndSetsProviderId()
    {
        string sourcePath = Path.Combine(rootPath, "source", "Elements-Database folder");
        string destinationPath = Path.Combine(rootPath, "destination");
        WriteFile("source/Elements-Database folder/12345/XML_Query.xml", "<Root><Row ProviderId=\"0\" /><Row Name=\"NoProvider\" /></Root>");
        WriteFile("source/Elements-Database folder/12345/XML_Query_EBR.xml", "<Root><Group><Row ProviderId=\"0\" /></Group></Root>");
        WriteFile("source/Elements-Database folder/12345/Sub/Data.txt", "new");
        // 54321 exists only in the source and is expected not to be copied.
        WriteFile("source/Elements-Database folder/54321/XML_Query.xml", "<Root />");
        WriteFile("destination/12345/Old.txt", "old");

        Program.ProcessElementDatabase(sourcePath, destinationPath, "P42", "_Backup");

        // This backup goes to a _Backup folder at the destination root, named after the element
        // folder plus the date.
        Assert.Equal("old", File.ReadAllText(Path.Combine(destinationPath, "_Backup", $"12345_{dateStamp}", "Old.txt")));
        string destinationElementPath = Path.Combine(destinationPath, "12345");
        Assert.False(File.Exists(Path.Combine(destinationElementPath, "Old.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(destinationElementPath, "Sub", "Data.txt")));
        XElement[] queryRows = XDocument.Load(Path.Combine(destinationElementPath, "XML_Query.xml")).Root.Elements("Row").ToArray();
        Assert.Equal("P42", queryRows[0].Attribute("ProviderId").Value);
        // Rows without a ProviderId attribute do not get one.
        Assert.Null(queryRows[1].Attribute("ProviderId"));
        // Descendants reaches the Row nested inside Group, so nested rows are updated too.
        Assert.Equal("P42", XDocument.Load(Path.Combine(destinationElementPath, "XML_Query_EBR.xml")).Descendants("Row").Single().Attribute("ProviderId").Value);
        Assert.False(Directory.Exists(Path.Combine(destinationPath, "54321")));
    }
}
