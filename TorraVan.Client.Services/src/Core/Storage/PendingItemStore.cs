namespace TorraVan.Client.Core.Storage;

/// <summary>
/// A queue file shared by the client and the service, kept in order and keyed by an id string.
/// </summary>
public abstract class PendingItemStore<T>
{
    private readonly string _filePath;
    private readonly Func<T, string> _key;

    protected PendingItemStore(string? filePath, string defaultPath, Func<T, string> key)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? defaultPath : filePath!;
        _key = key;
    }

    public List<T> Load()
        => StateFileStore.Read<List<T>>(_filePath) ?? new List<T>();

    /// <summary>
    /// Removes the items with this id; does nothing when there are none, so it can be repeated.
    /// </summary>
    public void Remove(string id)
        => Update(items => items.RemoveAll(item => HasId(item, id)));

    protected bool HasId(T item, string id)
        => string.Equals(_key(item), id, StringComparison.Ordinal);

    protected void Update(Action<List<T>> change)
        => StateFileStore.Update<List<T>>(_filePath, existing =>
        {
            var items = existing ?? new List<T>();
            change(items);
            return items;
        });
}
