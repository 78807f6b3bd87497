namespace DayZHygiene.Core;

/// <summary>Folder under the server dir, classified by its kind.</summary>
public sealed class ServerFolderMod
{
    public string FolderName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Path { get; init; } = "";
    public string? LinkTarget { get; init; }
    public ulong PublishedId { get; init; }
    public ServerModKind Kind { get; init; }

    /// <summary>The <c>-mod=</c> token for this folder.</summary>
    public string? ServerModArg { get; set; }

    /// <summary>
    /// Any kind other than the three named ones, including a default value, is labelled a local
    /// build.
    /// </summary>
    public string KindLabel => Kind switch
    {
        ServerModKind.WorkshopCopy => "Workshop copy",
        ServerModKind.WorkshopLink => "follows its folder",
        ServerModKind.ServerSide => "Server-side",
        _ => "local build",
    };
}
