/// <summary>
/// Holds the settings read from configuration; strings default to empty, and the backup folder name
/// defaults to "_Backup".
/// </summary>
public sealed class AppSettings
{
    public string SourceRootPath { get; set; } = string.Empty;

    public string DestinationRootPath { get; set; } = string.Empty;

    public string ProviderId { get; set; } = string.Empty;

    public string BackupRootFolderName { get; set; } = "_Backup";
}
