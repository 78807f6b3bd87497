using System.ComponentModel;
using System.Text;
using DayZHygiene.Core;

namespace DayZHygiene.App;

/// <summary>
/// The server list shown in the center pane. Active is the default, so a fresh window opens on
/// it. Mine belongs to the owner desk; Community is a tab the owner code tests for. Favourites and
/// LastJoined open the favourite desk (Download / Play).
/// </summary>
public enum ServerListTab
{
    Active,
    Mine,
    Favourites,
    Find,
    LastJoined,
    Community,
}

/// <summary>
/// What the right pane shows. None is the default: no pane open, so the mod list stays empty.
/// </summary>
public enum PaneMode
{
    None,
    Empty,
    Selection,
    Leftovers,
    DiskAll,
    Diagnostic,
    ModBrowse,
    Log,
    Transfer,
    History,
}

/// <summary>
/// Which mods of the selected servers the Selection pane lists. All is the default.
/// </summary>
public enum SelectionSlice
{
    All,
    UniqueToSelection,
    SharedWithOtherActive,
}

/// <summary>
/// What opened a download section: Chosen is a pack picked to join, Owner refreshes a server
/// folder, Player is the player's auto update, Verify is a verify or repair run.
/// </summary>
public enum DownloadJobKind
{
    Chosen,
    Owner,
    Player,
    Verify,
}

/// <summary>
/// One row of the mod list: a Workshop mod (or a local build / server-side folder) with the
/// roles and status the current pane gives it.
/// </summary>
public sealed class ModRow : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isLocalBuild;
    private bool _isServerSide;
    private bool _justUpdatedFlash;
    private bool _sameIpOnly;
    private string? _ownerNote;
    private SelectionRole _selectionRole;
    private ModSteamFreshness _updateStatus;

    public ModRow(WorkshopModInfo model) => Model = model;

    public WorkshopModInfo Model { get; }

    public ulong Id => Model.Id;

    public string Name => Model.Name ?? "";

    public ModTag Tag => Model.Tag;

    /// <summary>Kind column text: local and server-side folders first, else the tag in words.</summary>
    public string FriendlyTag =>
        IsLocalBuild ? "Local build"
        : IsServerSide ? "Server-side"
        : Words(Tag.ToString());

    /// <summary>
    /// Only Workshop mods can be marked for Steam cleanup: never a local build, a server-side
    /// folder, an id-less row or an always-keep mod.
    /// </summary>
    public bool CanSelect =>
        Id != 0 && !IsLocalBuild && !IsServerSide && !Model.IsPinned && Tag != ModTag.Pinned;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value, nameof(IsSelected));
    }

    public bool IsLocalBuild
    {
        get => _isLocalBuild;
        set
        {
            if (Set(ref _isLocalBuild, value, nameof(IsLocalBuild)))
                Raise(nameof(FriendlyTag), nameof(CanSelect));
        }
    }

    public bool IsServerSide
    {
        get => _isServerSide;
        set
        {
            if (Set(ref _isServerSide, value, nameof(IsServerSide)))
                Raise(nameof(FriendlyTag), nameof(CanSelect));
        }
    }

    /// <summary>Shown once after a scan sees the mod freshly updated.</summary>
    public bool JustUpdatedFlash
    {
        get => _justUpdatedFlash;
        set => Set(ref _justUpdatedFlash, value, nameof(JustUpdatedFlash));
    }

    /// <summary>Unique to the selection, but a sibling server on the same IP may still need it.</summary>
    public bool SameIpOnly
    {
        get => _sameIpOnly;
        set => Set(ref _sameIpOnly, value, nameof(SameIpOnly));
    }

    /// <summary>Owner desk note (download waiting, copied, also played); null hides it.</summary>
    public string? OwnerNote
    {
        get => _ownerNote;
        set => Set(ref _ownerNote, value, nameof(OwnerNote));
    }

    public SelectionRole SelectionRole
    {
        get => _selectionRole;
        set => Set(ref _selectionRole, value, nameof(SelectionRole));
    }

    public ModSteamFreshness UpdateStatus
    {
        get => _updateStatus;
        set => Set(ref _updateStatus, value, nameof(UpdateStatus));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(params string[] names)
    {
        foreach (var n in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>"NotInData" reads "Not in data": a space before each inner capital.</summary>
    private static string Words(string name)
    {
        var sb = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (i > 0 && char.IsUpper(c))
            {
                sb.Append(' ');
                c = char.ToLowerInvariant(c);
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>Helpers the Favourites and Find lists use to filter and refresh rows.</summary>
public static class FilterPopulator
{
    /// <summary>
    /// The key a map filter compares with: the map name trimmed, "" when there is none. The
    /// comparison itself ignores case.
    /// </summary>
    public static string MapKey(string? map) => map?.Trim() ?? "";

    /// <summary>
    /// Clears players and ping on every row and cluster member, so rows that did not answer the
    /// last pass do not keep stale numbers; the live apply then writes the answered ones back.
    /// </summary>
    public static void ClearLivePlayerFields(IEnumerable<ServerRow> rows)
    {
        foreach (var row in rows)
        {
            row.ClearLivePlayers();
            foreach (var m in row.ClusterMembers)
                m.ClearLivePlayers();
        }
    }
}
