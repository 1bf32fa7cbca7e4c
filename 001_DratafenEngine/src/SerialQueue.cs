using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Dratafen.Engine;

/// <summary>A serial work queue on ONE dedicated background thread.
///
/// Work posted here runs one item at a time, in order, off the caller's thread. An item that throws
/// is handed to the error callback and the queue carries on.</summary>
public sealed class SerialQueue : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private volatile bool _closed;

    public SerialQueue(string name, ThreadPriority priority = ThreadPriority.AboveNormal,
                       Action<Exception>? onError = null)
    {
        _onError = onError;
        _thread = new Thread(Run) { Name = name, IsBackground = true, Priority = priority };
        _thread.Start();
    }

    private void Run()
    {
        foreach (var a in _queue.GetConsumingEnumerable())
            try { a(); }
            catch (Exception e) { _onError?.Invoke(e); }   // one throwing item must not kill the thread –
                                                           // every later item depends on it
    }

    private readonly Action<Exception>? _onError;

    public bool OnQueue => Thread.CurrentThread == _thread;

    /// <summary>After the queue is closed a post is dropped rather than thrown: a timer firing during
    /// shutdown must not be able to crash the process it is shutting down. True when the item was
    /// queued, and so will run.</summary>
    public bool Post(Action a)
    {
        if (_closed) return false;
        // If the closed flag is read just before Dispose completes adding, Add throws; that race
        // is swallowed here.
        try { _queue.Add(a); return true; } catch (InvalidOperationException) { return false; }
    }

    public void PostAfter(long ms, Action a)
    {
        if (_closed) return;
        if (ms <= 0) { Post(a); return; }
        Timer? t = null;
        // The timer is kept referenced only by its own callback, and it disposes itself on the
        // single firing.
        t = new Timer(_ => { t?.Dispose(); Post(a); }, null, ms, Timeout.Infinite);
    }

    public void Sync(Action a)
    {
        // A call made on the queue thread runs inline, because waiting for its own queue would
        // deadlock it. After close, the action is skipped silently.
        if (OnQueue || _closed) { if (!_closed) a(); return; }
        using var done = new ManualResetEventSlim();
        Exception? err = null;
        if (Post(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } }))
            done.Wait();   // a post dropped by a closed queue never runs, so a caller would
                           // otherwise block here forever; a queued one still drains
        if (err != null) throw new AggregateException(err);
    }

    public void Dispose()
    {
        // Disposal only stops new posts. Items already queued still drain, and then the thread
        // exits when the enumeration completes.
        if (_closed) return;
        _closed = true;
        _queue.CompleteAdding();
    }
}
