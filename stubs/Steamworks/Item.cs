// Stand-in for the Steam client API's Workshop item (Steamworks.Ugc.Item): title and time are a
// snapshot from the catalogue; the install flags and size are read live from the stand-in's state.
namespace Steamworks.Ugc;

public readonly struct Item
{
    private readonly ulong _id;

    internal Item(ulong id, string title, DateTime updated)
    {
        _id = id;
        Title = title;
        Updated = updated;
    }

    public string Title { get; }

    // Kind Utc; default when the catalogue gives no time.
    public DateTime Updated { get; }

    public bool IsInstalled => LocalSteam.Get().IsInstalled(_id);
    public bool IsDownloading => LocalSteam.Get().IsDownloading(_id);
    public bool IsDownloadPending => LocalSteam.Get().IsDownloadPending(_id);
    public bool NeedsUpdate => LocalSteam.Get().NeedsUpdate(_id);
    public long SizeBytes => LocalSteam.Get().SizeBytes(_id);

    // Resolves to null when the id is not in the catalogue. maxageseconds is ignored.
    public static Task<Item?> GetAsync(ulong id, int maxageseconds = 1800)
        => LocalSteam.Get().Queue(s => s.Find(id));

    public Task<bool> Subscribe()
    {
        var id = _id;
        return LocalSteam.Get().Queue(s => s.Subscribe(id));
    }

    // False when the item was not subscribed.
    public Task<bool> Unsubscribe()
    {
        var id = _id;
        return LocalSteam.Get().Queue(s => s.Unsubscribe(id));
    }

    // highPriority is ignored.
    public bool Download(bool highPriority = false) => LocalSteam.Get().Download(_id);
}
