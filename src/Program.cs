/*
 * Copies database definitions from a source tree into a destination tree, using settings read from
 * appsettings.json. Main checks the three required settings and both roots, then runs the
 * Return-Database pass and then the Elements-Database pass, each only if its fixed-named source
 * subfolder exists. The return pass merges the attributes of TabelMapping.xml rows into the
 * matching destination file, or creates a trimmed copy when that file is missing. The element pass
 * replaces whole destination folders and then rewrites ProviderId attributes in two XML files.
 * Before each change, a date-stamped backup is written to a folder named by BackupRootFolderName
 * beside the changed item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;

internal class Program
{
    /// <summary>
    /// Errors inside a single folder are caught and logged further down, so the outer catch mostly
    /// sees failures from loading settings or listing the source folders. Both exits wait for Enter
    /// so the console window stays open.
    /// </summary>
    private static void Main(string[] args)
    {
        Console.WriteLine("=============================================");
        Console.WriteLine("EBR Database Tool - Started");
        Console.WriteLine("=============================================");

        try
        {
            AppSettings settings = LoadAppSettings();

            string sourceRootPath = settings.SourceRootPath;
            string destinationRootPath = settings.DestinationRootPath;
            string providerId = settings.ProviderId;
            string backupRootFolderName = settings.BackupRootFolderName;

            // These three are required because they feed every path and the ProviderId rewrite.
            // BackupRootFolderName is not checked here because LoadAppSettings has already
            // replaced a blank value.
            if (string.IsNullOrWhiteSpace(sourceRootPath) || string.IsNullOrWhiteSpace(destinationRootPath) || string.IsNullOrWhiteSpace(providerId))
            {
                Console.WriteLine("ERROR: SourceRootPath, DestinationRootPath, and ProviderId are required in appsettings.json.");
                return;
            }

            if (!Directory.Exists(sourceRootPath))
            {
                Console.WriteLine($"ERROR: Source root path does not exist: {sourceRootPath}");
                return;
            }

            if (!Directory.Exists(destinationRootPath))
            {
                Console.WriteLine($"ERROR: Destination root path does not exist: {destinationRootPath}");
                return;
            }

            string returnDbSourcePath = Path.Combine(sourceRootPath, "Return-Database folder");
            string elementDbSourcePath = Path.Combine(sourceRootPath, "Elements-Database folder");

            // A missing database subfolder is only a warning, so a source root that holds just one
            // of the two still gets that one processed.
            if (!Directory.Exists(returnDbSourcePath))
            {
                Console.WriteLine($"WARNING: Return-Database folder not found: {returnDbSourcePath}");
            }
            else
            {
                ProcessReturnDatabase(returnDbSourcePath, destinationRootPath, backupRootFolderName);
            }

            if (!Directory.Exists(elementDbSourcePath))
            {
                Console.WriteLine($"WARNING: Elements-Database folder not found: {elementDbSourcePath}");
            }
            else
            {
                ProcessElementDatabase(elementDbSourcePath, destinationRootPath, providerId, backupRootFolderName);
            }

            Console.WriteLine("=============================================");
            Console.WriteLine("EBR Database Tool - Completed");
            Console.WriteLine("=============================================");

            Console.ReadLine();
        }
        catch (Exception ex)
        {
            Console.WriteLine("FATAL ERROR:");
            Console.WriteLine(ex.ToString());
            Console.ReadLine();
        }
    }

    /// <summary>
    /// The JSON file is mandatory (optional is false), so a missing file throws and reaches Main's
    /// fatal handler. Get returns null when the AppSettings section is absent, and that case is
    /// turned into an explicit exception.
    /// </summary>
    internal static AppSettings LoadAppSettings()
    {
        AppSettings settings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", false, false)
            .Build()
            .GetSection("AppSettings")
            .Get<AppSettings>();

        if (settings == null)
        {
            throw new InvalidOperationException("AppSettings section not found in appsettings.json.");
        }

        // A blank configured value becomes "_BackupLast", while a key left out of the JSON keeps
        // the property initializer's "_Backup". For example, "BackupRootFolderName": "" yields
        // "_BackupLast".
        settings.BackupRootFolderName = string.IsNullOrWhiteSpace(settings.BackupRootFolderName)
            ? "_BackupLast"
            : settings.BackupRootFolderName;

        return settings;
    }

    /// <summary>
    /// Each 4-digit subfolder of the source is paired with the folder of the same name directly
    /// under the destination root. Folders without such a partner are skipped, not created.
    /// </summary>
    internal static void ProcessReturnDatabase(string returnDbSourcePath, string destinationRootPath, string backupRootFolderName)
    {
        Console.WriteLine();
        Console.WriteLine("---- Processing Return-Database ----");

        string[] returnFolders = Directory.GetDirectories(returnDbSourcePath);

        foreach (string sourceReturnFolderPath in returnFolders)
        {
            string returnFolderName = Path.GetFileName(sourceReturnFolderPath);

            if (!IsNumericExactLength(returnFolderName, 4))
            {
                Console.WriteLine($"SKIP: Return folder is not a 4-digit numeric code: {returnFolderName}");
                continue;
            }

            // The try wraps one folder at a time, so an exception for one return code is logged
            // and the loop moves on to the next.
            try
            {
                string destinationReturnFolderPath = Path.Combine(destinationRootPath, returnFolderName);

                if (!Directory.Exists(destinationReturnFolderPath))
                {
                    Console.WriteLine($"SKIP: Destination folder not found for return code {returnFolderName}: {destinationReturnFolderPath}");
                    continue;
                }

                // Codes below 5000 keep TabelMapping.xml directly in the folder; for example
                // "0420" parses to 420 and uses 0420\TabelMapping.xml. Codes from 5000 up, such as
                // "5100", keep it inside version subfolders. A name that passes the digit check
                // but fails int.TryParse also takes this first branch.
                if (!int.TryParse(returnFolderName, out int returnCode) || returnCode < 5000)
                {
                    string sourceXmlPath = Path.Combine(sourceReturnFolderPath, "TabelMapping.xml");
                    string destinationXmlPath = Path.Combine(destinationReturnFolderPath, "TabelMapping.xml");

                    ProcessTabelMappingFileForFolder(
                        returnFolderName,
                        sourceXmlPath,
                        destinationXmlPath,
                        backupRootFolderName);
                }
                else
                {
                    // Version folders are listed from the source only. A matching destination
                    // version folder need not exist, because ProcessTabelMappingFileForFolder
                    // creates the directory when the destination file is missing.
                    List<string> versionFolders = GetValidVersionFolders(sourceReturnFolderPath);

                    if (versionFolders.Count == 0)
                    {
                        Console.WriteLine($"SKIP: No version folders like x.y.z found in source return folder {returnFolderName}");
                        continue;
                    }

                    foreach (string sourceVersionFolderPath in versionFolders)
                    {
                        string versionFolderName = Path.GetFileName(sourceVersionFolderPath);
                        string sourceXmlPath = Path.Combine(sourceVersionFolderPath, "TabelMapping.xml");
                        string destinationXmlPath = Path.Combine(destinationReturnFolderPath, versionFolderName, "TabelMapping.xml");

                        // The display name joins code and version with a backslash, e.g.
                        // "5100\1.2.3", and appears only in log messages.
                        ProcessTabelMappingFileForFolder(
                            $"{returnFolderName}\\{versionFolderName}",
                            sourceXmlPath,
                            destinationXmlPath,
                            backupRootFolderName);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed processing return folder {returnFolderName}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Chooses between merging into an existing destination file and creating a new one. Any
    /// exception is logged with the display name and swallowed, so the caller's loop continues.
    /// </summary>
    internal static void ProcessTabelMappingFileForFolder(
        string displayFolderName,
        string sourceXmlPath,
        string destinationXmlPath,
        string backupRootFolderName)
    {
        try
        {
            if (!File.Exists(sourceXmlPath))
            {
                Console.WriteLine($"SKIP: Source TabelMapping.xml not found for {displayFolderName}: {sourceXmlPath}");
                return;
            }

            Console.WriteLine($"Processing Return Folder: {displayFolderName}");

            // The backup is taken before the merge rewrites the file, so the content from before
            // the merge survives even if the save fails.
            if (File.Exists(destinationXmlPath))
            {
                CreateBackupCopy(destinationXmlPath, backupRootFolderName);
                UpdateDestinationXmlFromSource(sourceXmlPath, destinationXmlPath, displayFolderName);
            }
            else
            {
                // Path.GetDirectoryName returns null or empty for a root or a bare file name,
                // which is why this check guards the CreateDirectory call.
                string destinationDirectory = Path.GetDirectoryName(destinationXmlPath);

                if (string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    Console.WriteLine($"SKIP: Invalid destination XML path for {displayFolderName}: {destinationXmlPath}");
                    return;
                }

                if (!Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                Console.WriteLine($"Destination TabelMapping.xml not found. Copying from source for {displayFolderName}");
                // The new file keeps only the source rows' attributes and drops their child
                // content, whereas the merge path keeps the destination rows' children.
                CopyFileAndUpdateDestination(sourceXmlPath, destinationXmlPath);
                Console.WriteLine($"Created destination TabelMapping.xml for {displayFolderName}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: Failed processing TabelMapping.xml for {displayFolderName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Sorting compares Version values, so "1.10.0" comes after "1.9.0", which plain string
    /// ordering would reverse. Names that do not parse are filtered out before sorting.
    /// </summary>
    internal static List<string> GetValidVersionFolders(string parentFolderPath)
    {
        return Directory
            .GetDirectories(parentFolderPath)
            .Where(path => IsValidSemanticVersionFolder(Path.GetFileName(path)))
            .OrderBy(path => ParseVersionFolderName(Path.GetFileName(path)))
            .ToList();
    }

    internal static bool IsValidSemanticVersionFolder(string folderName)
    {
        return Version.TryParse(folderName, out _);
    }

    internal static Version ParseVersionFolderName(string folderName)
    {
        // An unparseable name falls back to 0.0.0, which sorts it ahead of every real version.
        if (!Version.TryParse(folderName, out Version parsedVersion))
        {
            return new Version(0, 0, 0);
        }

        return parsedVersion;
    }

    /// <summary>
    /// Builds a new document instead of copying the file. The root's name and attributes are kept,
    /// only direct Row children survive, and each is cut down to its attributes, so other root
    /// children and all row content are dropped.
    /// </summary>
    internal static void CopyFileAndUpdateDestination(string sourceXmlPath, string destinationXmlPath)
    {
        XDocument sourceDoc = LoadXmlDocument(sourceXmlPath);

        if (sourceDoc.Root == null)
        {
            throw new InvalidOperationException($"Invalid XML structure in source file: {sourceXmlPath}");
        }

        // Reuses the source's XML declaration when it has one; otherwise writes version 1.0,
        // utf-8, standalone yes.
        XDeclaration declaration = sourceDoc.Declaration != null
            ? new XDeclaration(sourceDoc.Declaration.Version, sourceDoc.Declaration.Encoding, sourceDoc.Declaration.Standalone)
            : new XDeclaration("1.0", "utf-8", "yes");

        XElement newRoot = new XElement(
            sourceDoc.Root.Name,
            sourceDoc.Root.Attributes(),
            sourceDoc.Root.Elements("Row")
                .Select(CreateRowWithAttributesOnly));

        XDocument newDoc = new XDocument(declaration, newRoot);
        SaveXmlDocument(newDoc, destinationXmlPath);
    }

    internal static XElement CreateRowWithAttributesOnly(XElement sourceRow)
    {
        return new XElement(sourceRow.Name, sourceRow.Attributes());
    }

    /// <summary>
    /// Unlike the return pass, each matched destination folder is replaced wholesale by the source
    /// folder, so files found only in the destination folder are removed; they remain in the folder
    /// backup.
    /// </summary>
    internal static void ProcessElementDatabase(string elementDbSourcePath, string destinationRootPath, string providerId, string backupRootFolderName)
    {
        Console.WriteLine();
        Console.WriteLine("---- Processing Elements-Database ----");

        string[] elementFolders = Directory.GetDirectories(elementDbSourcePath);

        foreach (string sourceElementFolder in elementFolders)
        {
            string elementFolderName = Path.GetFileName(sourceElementFolder);

            if (!IsNumericExactLength(elementFolderName, 5))
            {
                Console.WriteLine($"SKIP: Element folder is not a 5-digit numeric code: {elementFolderName}");
                continue;
            }

            try
            {
                string destinationElementFolder = Path.Combine(destinationRootPath, elementFolderName);

                if (!Directory.Exists(destinationElementFolder))
                {
                    Console.WriteLine($"SKIP: Destination folder not found for element code {elementFolderName}: {destinationElementFolder}");
                    continue;
                }

                Console.WriteLine($"Processing Element Folder: {elementFolderName}");

                // The backup must finish before the delete, because once DeleteDirectoryIfExists
                // runs, the old content exists only in the backup under the destination root. If
                // the copy then throws, the destination folder is left missing or partial and the
                // error is logged.
                CreateBackupFolderCopy(destinationElementFolder, backupRootFolderName);

                DeleteDirectoryIfExists(destinationElementFolder);

                CopyDirectory(sourceElementFolder, destinationElementFolder);

                Console.WriteLine($"Replaced destination folder for element code {elementFolderName}");

                // ProviderId is rewritten after the copy, so the values written come from
                // configuration and not from the source files. The backups taken inside
                // UpdateProviderIdInXmlFile therefore hold the freshly copied source version.
                string xmlQueryPath = Path.Combine(destinationElementFolder, "XML_Query.xml");
                string xmlQueryEbrPath = Path.Combine(destinationElementFolder, "XML_Query_EBR.xml");

                UpdateProviderIdInXmlFile(xmlQueryPath, providerId, backupRootFolderName);
                UpdateProviderIdInXmlFile(xmlQueryEbrPath, providerId, backupRootFolderName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed processing element folder {elementFolderName}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rows are paired by TableName compared case-insensitively, so source "Orders" updates
    /// destination "ORDERS". Only direct Row children of each root that carry a TableName take
    /// part. Destination rows with no source partner stay unchanged, and source rows with no
    /// destination partner are counted as not found rather than added.
    /// </summary>
    internal static void UpdateDestinationXmlFromSource(
        string sourceXmlPath,
        string destinationXmlPath,
        string folderName)
    {
        XDocument sourceDoc = LoadXmlDocument(sourceXmlPath);
        XDocument destinationDoc = LoadXmlDocument(destinationXmlPath);

        if (sourceDoc.Root == null || destinationDoc.Root == null)
        {
            Console.WriteLine($"SKIP: Invalid XML structure in folder {folderName}. Root element missing.");
            return;
        }

        List<XElement> sourceRows = sourceDoc.Root.Elements("Row")
            .Where(r => r.Attribute("TableName") != null)
            .ToList();

        List<XElement> destinationRows = destinationDoc.Root.Elements("Row")
            .Where(r => r.Attribute("TableName") != null)
            .ToList();

        int updatedCount = 0;
        int notFoundCount = 0;

        foreach (XElement sourceRow in sourceRows)
        {
            string tableName = sourceRow.Attribute("TableName")?.Value;

            if (string.IsNullOrWhiteSpace(tableName))
            {
                continue;
            }

            // FirstOrDefault takes the first destination row with that name, so later destination
            // duplicates are never updated. If the source repeats a name, each repeat rewrites the
            // same destination row and the last one wins.
            XElement matchingDestinationRow = destinationRows.FirstOrDefault(r =>
                string.Equals(r.Attribute("TableName")?.Value, tableName, StringComparison.OrdinalIgnoreCase));

            if (matchingDestinationRow == null)
            {
                Console.WriteLine($"INFO: TableName '{tableName}' not found in destination XML for folder {folderName}. Skipped.");
                notFoundCount++;
                continue;
            }

            ReplaceRowContentPreservingElements(sourceRow, matchingDestinationRow);
            updatedCount++;
        }

        // The destination is saved even when no row matched, which still reformats it through
        // SaveXmlDocument.
        SaveXmlDocument(destinationDoc, destinationXmlPath);

        Console.WriteLine($"Updated TabelMapping.xml for folder {folderName}. Updated Rows: {updatedCount}, Not Found: {notFoundCount}");
    }

    /// <summary>
    /// The destination row's attributes end up exactly equal to the source's, and any attribute
    /// only the destination had is dropped. Its child nodes stay in their original order.
    /// </summary>
    internal static void ReplaceRowContentPreservingElements(XElement sourceRow, XElement destinationRow)
    {
        // Save current child nodes from destination
        List<XNode> destinationNodes = destinationRow.Nodes().ToList();

        // Remove old attributes
        destinationRow.RemoveAttributes();

        // Add source attributes
        foreach (XAttribute sourceAttribute in sourceRow.Attributes())
        {
            // Each attribute is added after RemoveAttributes has cleared them all, so the source
            // attribute order is reproduced.
            destinationRow.SetAttributeValue(sourceAttribute.Name, sourceAttribute.Value);
        }

        // Remove old child nodes
        destinationRow.RemoveNodes();

        // Re-add destination child nodes
        foreach (XNode preservedNode in destinationNodes)
        {
            // The list taken before RemoveNodes lets the same node objects be attached again after
            // they were detached.
            destinationRow.Add(preservedNode);
        }
    }

    /// <summary>
    /// Only Row elements at any depth that already have a ProviderId attribute are changed, and
    /// none gain the attribute. A missing file is logged and skipped rather than thrown.
    /// </summary>
    internal static void UpdateProviderIdInXmlFile(string filePath, string providerId, string backupRootFolderName)
    {
        if (!File.Exists(filePath))
        {
            Console.WriteLine($"SKIP: File not found: {filePath}");
            return;
        }

        try
        {
            // The backup is written before loading, so a file that fails to parse still gets a
            // backup and is itself left as it was.
            CreateBackupCopy(filePath, backupRootFolderName);

            XDocument doc = LoadXmlDocument(filePath);

            if (doc.Root == null)
            {
                Console.WriteLine($"SKIP: Invalid XML structure. Root missing in file: {filePath}");
                return;
            }

            int updatedCount = 0;

            foreach (XElement row in doc.Descendants("Row"))
            {
                XAttribute providerAttribute = row.Attribute("ProviderId");

                if (providerAttribute != null)
                {
                    providerAttribute.Value = providerId;
                    updatedCount++;
                }
            }

            // The file is saved even when zero rows were updated.
            SaveXmlDocument(doc, filePath);

            Console.WriteLine($"Updated ProviderId in file: {filePath}. Rows Updated: {updatedCount}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: Failed updating ProviderId in file {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// DtdProcessing.Ignore skips a DOCTYPE instead of throwing as the default Prohibit setting
    /// would. PreserveWhitespace keeps whitespace text nodes so that untouched content is carried
    /// through the round trip.
    /// </summary>
    internal static XDocument LoadXmlDocument(string filePath)
    {
        XmlReaderSettings readerSettings = new XmlReaderSettings
        {
            IgnoreWhitespace = false,
            DtdProcessing = DtdProcessing.Ignore
        };

        using (FileStream fs = File.OpenRead(filePath))
        using (XmlReader reader = XmlReader.Create(fs, readerSettings))
        {
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
    }

    /// <summary>
    /// XmlWriter.Create on a path overwrites any existing file. The output uses two-space
    /// indentation and the platform newline, and always writes the declaration.
    /// </summary>
    internal static void SaveXmlDocument(XDocument doc, string filePath)
    {
        XmlWriterSettings writerSettings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = Environment.NewLine,
            NewLineHandling = NewLineHandling.Replace,
            OmitXmlDeclaration = false
        };

        using (XmlWriter writer = XmlWriter.Create(filePath, writerSettings))
        {
            doc.Save(writer);
        }
    }

    /// <summary>
    /// Example: dest\0420\TabelMapping.xml with backup folder "_Backup" is copied to
    /// dest\0420\_Backup\TabelMapping_yyyyMMdd.xml.bak, with the local date filled in. A second run
    /// on the same day overwrites that backup, so it holds the state from before the most recent
    /// run of that day.
    /// </summary>
    internal static void CreateBackupCopy(string originalFilePath, string backupRootFolderName)
    {
        if (!File.Exists(originalFilePath))
        {
            Console.WriteLine($"SKIP BACKUP: File does not exist: {originalFilePath}");
            return;
        }

        string directoryPath = Path.GetDirectoryName(originalFilePath);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalFilePath);
        string extension = Path.GetExtension(originalFilePath);

        string backupRootPath = Path.Combine(directoryPath, backupRootFolderName);
        Directory.CreateDirectory(backupRootPath);

        string dateStamp = DateTime.Now.ToString("yyyyMMdd");
        string backupFileName = $"{fileNameWithoutExtension}_{dateStamp}{extension}.bak";
        string backupFilePath = Path.Combine(backupRootPath, backupFileName);

        File.Copy(originalFilePath, backupFilePath, true);
        Console.WriteLine($"Backup created: {backupFilePath}");
    }

    /// <summary>
    /// The backup sits beside the folder: dest\12345 is copied to dest\_Backup\12345_yyyyMMdd,
    /// using the local date.
    /// </summary>
    internal static void CreateBackupFolderCopy(string originalDirectoryPath, string backupRootFolderName)
    {
        if (!Directory.Exists(originalDirectoryPath))
        {
            Console.WriteLine($"SKIP BACKUP: Directory does not exist: {originalDirectoryPath}");
            return;
        }

        string parentDirectoryPath = Directory.GetParent(originalDirectoryPath).FullName;
        string originalFolderName = Path.GetFileName(originalDirectoryPath);

        string dateStamp = DateTime.Now.ToString("yyyyMMdd");
        string backupRootPath = Path.Combine(parentDirectoryPath, backupRootFolderName);
        Directory.CreateDirectory(backupRootPath);

        string backupFolderName = $"{originalFolderName}_{dateStamp}";
        string backupFolderPath = Path.Combine(backupRootPath, backupFolderName);

        // An earlier backup from the same day is deleted first, because CopyDirectory only adds
        // and overwrites files, so stale files would otherwise stay in it.
        if (Directory.Exists(backupFolderPath))
        {
            Directory.Delete(backupFolderPath, true);
        }

        CopyDirectory(originalDirectoryPath, backupFolderPath);
        Console.WriteLine($"Folder backup created: {backupFolderPath}");
    }

    /// <summary>
    /// Copies recursively, overwriting files with the same name and never deleting extra files
    /// already in the destination. Each subfolder is created when the recursion reaches it.
    /// </summary>
    internal static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);

        foreach (string filePath in Directory.GetFiles(sourceDir))
        {
            string fileName = Path.GetFileName(filePath);
            string destinationFilePath = Path.Combine(destinationDir, fileName);
            File.Copy(filePath, destinationFilePath, true);
        }

        foreach (string subDirPath in Directory.GetDirectories(sourceDir))
        {
            string subDirName = Path.GetFileName(subDirPath);
            string destinationSubDirPath = Path.Combine(destinationDir, subDirName);
            CopyDirectory(subDirPath, destinationSubDirPath);
        }
    }

    internal static void DeleteDirectoryIfExists(string directoryPath)
    {
        if (Directory.Exists(directoryPath))
        {
            Directory.Delete(directoryPath, true);
        }
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not just 0-9. Example: "0420" with 4 passes,
    /// while "042a" and "04200" fail.
    /// </summary>
    internal static bool IsNumericExactLength(string value, int digits)
    {
        return value.Length == digits && value.All(char.IsDigit);
    }
}
