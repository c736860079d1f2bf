using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace drarenix.Tools;

/// <summary>
/// Notifications raised on a thread whose SynchronizationContext differs from the constructing
/// thread's are posted to the captured context; with none captured, they are raised at once.
/// </summary>
public class AsyncObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Captured at construction. The collection must therefore be created on the thread whose
    /// handlers should receive the events.
    /// </summary>
    private SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

    public AsyncObservableCollection()
    {
    }

    public AsyncObservableCollection(IEnumerable<T> list) : base(list)
    {
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Posted notifications run later, so a handler may see the collection after further
        // changes.
        if(_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
        {
            // Execute the CollectionChanged event on the current thread
            RaiseCollectionChanged(e);
        }
        else
        {
            // Post the CollectionChanged event on the creator thread
            _synchronizationContext?.Post(RaiseCollectionChanged, e);
        }
    }

    private void RaiseCollectionChanged(object? param)
    {
        // We are in the creator thread, call the base implementation directly
        base.OnCollectionChanged((NotifyCollectionChangedEventArgs?)param);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if(_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
        {
            // Execute the PropertyChanged event on the current thread
            RaisePropertyChanged(e);
        }
        else
        {
            // Post the PropertyChanged event on the creator thread
            _synchronizationContext?.Post(RaisePropertyChanged, e);
        }
    }

    private void RaisePropertyChanged(object? param)
    {
        // We are in the creator thread, call the base implementation directly
        base.OnPropertyChanged((PropertyChangedEventArgs?)param);
    }
}
