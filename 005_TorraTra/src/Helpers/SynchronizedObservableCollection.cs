using System.Collections.ObjectModel;

namespace TorraTra.Helpers;

/// <summary>
/// Device collection shared by the UI and the gateway's worker threads: each change is made under
/// one lock, so concurrent adds and removes do not corrupt the list.
/// </summary>
public class SynchronizedObservableCollection<T> : ObservableCollection<T>
{
    private readonly object sync = new();

    public SynchronizedObservableCollection() { }

    protected override void InsertItem(int index, T item) { lock (sync) base.InsertItem(index, item); }
    protected override void RemoveItem(int index) { lock (sync) base.RemoveItem(index); }
    protected override void SetItem(int index, T item) { lock (sync) base.SetItem(index, item); }
    protected override void MoveItem(int oldIndex, int newIndex) { lock (sync) base.MoveItem(oldIndex, newIndex); }
    protected override void ClearItems() { lock (sync) base.ClearItems(); }
}
